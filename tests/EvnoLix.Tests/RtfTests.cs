/*
 * Parses one RTF sample into a tree with RTFTree and into HTML with RTF2HTML. Dump flattens a tree
 * into a compact string, so one equality check covers the tree's shape, keys and parameters.
 * Another test checks that LoadRtfText returns -1 when braces do not balance.
 */
using System.IO;
using System.Text;
using EvnoLix.Convertor.RTF;
using Xunit;

namespace EvnoLix.Tests
{
    public class RtfTests
    {
        // Nested groups, keywords with parameters, a \'hh symbol (0xE9 is "й" in code page 1251),
        // a font table, a colour table and a \* destination that must not show as text.
        private const string Sample =
            "{\\rtf1\\ansi\\ansicpg1251{\\fonttbl{\\f0 Arial;}}{\\colortbl;\\red255\\green0\\blue0;}{\\*\\generator x;}\r\n" +
            "\\pard Plain {\\b bold {\\i both}} caf\\'e9\\par\r\n" +
            "{\\cf1\\ul\\fs28 red}\\par}";

        /// <summary>
        /// Flattens a node's children recursively. A group is wrapped in braces and text in square
        /// brackets. A control symbol is written as "\c" plus its key, and a keyword as "\" plus
        /// its key. Either one is followed by its parameter if it has one, so \'e9 comes out as
        /// \c'233.
        /// </summary>
        private static string Dump(RTFTreeNode node)
        {
            var sb = new StringBuilder();
            foreach (RTFTreeNode child in node.Children)
            {
                if (child.ObjectType == RTFObjectType.Group)
                    sb.Append("{").Append(Dump(child)).Append("}");
                else if (child.ObjectType == RTFObjectType.Text)
                    sb.Append("[").Append(child.Key).Append("]");
                else
                    sb.Append(child.ObjectType == RTFObjectType.Control ? "\\c" : "\\").Append(child.Key)
                      .Append(child.HasParam ? child.Param.ToString() : "");
            }
            return sb.ToString();
        }

        [Fact]
        public void LoadRtfText_BuildsTreeOfGroupsKeywordsSymbolsAndText()
        {
            var tree = new RTFTree();
            Assert.Equal(0, tree.LoadRtfText(Sample));
            Assert.Equal(RTFObjectType.Root, tree.RootNode.ObjectType);
            Assert.Equal(
                "{\\rtf1\\ansi\\ansicpg1251{\\fonttbl{\\f0[Arial;]}}{\\colortbl[;]\\red255\\green0\\blue0[;]}{\\c*\\generator[x;]}" +
                "\\pard[Plain ]{\\b[bold ]{\\i[both]}}[ caf]\\c'233\\par{\\cf1\\ul\\fs28[red]}\\par}",
                Dump(tree.RootNode));
            // Index 8 of the outer group is the {\b ...} group, after \rtf1, \ansi, \ansicpg1251,
            // the three table groups, \pard and "Plain ". Its child 2 is the nested {\i both}
            // group. That group's Root is the tree's root node, not the outer group.
            RTFTreeNode bold = tree.RootNode.FirstChild.Children[8];
            Assert.Same(tree.RootNode, bold.Children[2].Root);
            Assert.Same(bold, bold.Children[2].Parent);
        }

        [Fact]
        public void LoadRtfText_UnbalancedBraces_ReturnsMinusOne()
        {
            // The first input has one closing brace too few. The second has one too many, followed
            // by trailing text.
            Assert.Equal(-1, new RTFTree().LoadRtfText("{\\rtf1{\\b x}"));
            Assert.Equal(-1, new RTFTree().LoadRtfText("{\\rtf1 x}}y"));
        }

        [Fact]
        public void ParseRTF_GivesParagraphsWithBoldItalicUnderlineSizeAndColour()
        {
            string path = Path.GetTempFileName();
            try
            {
                // The sample is pure ASCII. \'e9 only becomes "й" through the \ansicpg1251
                // keyword, not through the file's encoding.
                File.WriteAllText(path, Sample, Encoding.ASCII);
                Assert.Equal(
                    "<p>Plain <b>bold </b><b><i>both</i></b> caf\u0439</p>\r\n" +
                    "<p><span style=\"font-size:14pt;color:#ff0000;\"><u>red</u></span></p>\r\n",
                    new RTF2HTML(path).ParseRTF());
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
