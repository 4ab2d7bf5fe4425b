/*
 * Converts between HTML and a BBCode markup in both directions. HTML2BBCode walks a parsed chain
 * of HTML nodes, writing each opening tag's BBCode and stacking the matching closing codes onto
 * that tag's end tag, so they come out when the walk reaches it. BBCode2HTML first splits the text
 * into a linked chain of text and tag nodes (ParseFromBBCode), pairs each closing tag with its
 * opener (BuildParent), and then walks the chain writing HTML for each node. Text is HTML-encoded
 * on the way out, and link and image addresses pass through FilterUrl.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Web;

internal class HtmlBBCodeConverter
{
    /// <summary>
    /// Walks forward from headnode through NextNode until null; only text nodes and tag nodes
    /// produce output, and other node kinds are skipped.
    /// </summary>
    public static string HTML2BBCode(HtmlNode headnode)
    {
        StringBuilder sb = new StringBuilder();
        StringWriter outSw = new StringWriter(sb);

        for (HtmlNode n = headnode; n != null; n = n.NextNode)
        {
            TextNode t = n as TextNode;
            if (t != null)
            {
                // Text is HTML-decoded, so "&amp;" becomes "&" in the output; a modified node's
                // NewCode wins over its RawCode.
                HttpUtility.HtmlDecode(t.IsModified ? t.NewCode : t.RawCode, outSw);
                continue;
            }

            TagNode e = n as TagNode;
            if (e == null) continue;

            if (e.IsEndTag)
            {
                // Writes every closing code that opening tags prepended to this end tag; because
                // each one is prepended, the last opened closes first. Example: <b
                // style='color:red'> writes "[b][color=red]" and leaves "[/color][/b]" here.
                outSw.Write(e.BBCodeEndTagCode);
                continue;
            }

            string style, src;
            if (e.IsClosed)
            {
                switch (e.NameLower)
                {
                    case "br":
                    case "hr":
                        outSw.WriteLine();
                        break;
                    case "img":
                        src = e.GetAttribute("src");
                        // An img without a src writes nothing.
                        if (UploadHelpers.IsNullOrEmpty(src)) continue;
                        outSw.Write("[img]");
                        outSw.Write(src);
                        outSw.Write("[/img]");
                        break;
                }
                continue;
            }

            // An opening tag with no matching end tag is skipped entirely, style included, since
            // its closing code would have nowhere to go.
            if (e.EndTag == null) continue;
            switch (e.NameLower)
            {
                case "font":
                    // The face comes from the tag's name attribute. Face and size each add their
                    // own pair, with face outside size: "[face=x][size=2]" closes as
                    // "[/size][/face]".
                    string face = e.GetAttribute("name");
                    if (!UploadHelpers.IsNullOrEmpty(face))
                    {
                        outSw.Write("[face=" + face + "]");
                        e.EndTag.BBCodeEndTagCode = "[/face]" + e.EndTag.BBCodeEndTagCode;
                    }

                    string size = e.GetAttribute("size");
                    if (!UploadHelpers.IsNullOrEmpty(size))
                    {
                        outSw.Write("[size=" + size + "]");
                        e.EndTag.BBCodeEndTagCode = "[/size]" + e.EndTag.BBCodeEndTagCode;
                    }
                    break;
                case "strike":
                case "s":
                    outSw.Write("[s]");
                    e.EndTag.BBCodeEndTagCode = "[/s]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "u":
                    outSw.Write("[u]");
                    e.EndTag.BBCodeEndTagCode = "[/u]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "em":
                case "i":
                    outSw.Write("[i]");
                    e.EndTag.BBCodeEndTagCode = "[/i]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "strong":
                case "b":
                    outSw.Write("[b]");
                    e.EndTag.BBCodeEndTagCode = "[/b]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "sup":
                    outSw.Write("[sup]");
                    e.EndTag.BBCodeEndTagCode = "[/sup]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "sub":
                    outSw.Write("[sub]");
                    e.EndTag.BBCodeEndTagCode = "[/sub]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                case "h6":
                    // The level is the digit after 'h': <h3> becomes [h=3].
                    outSw.Write("[h=" + e.NameLower.Substring(1) + "]");
                    e.EndTag.BBCodeEndTagCode = "[/h]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "pre":
                    outSw.Write("[pre]");
                    e.EndTag.BBCodeEndTagCode = "[/pre]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "div":
                case "fieldset":
                case "p":
                    outSw.Write("[p]");
                    e.EndTag.BBCodeEndTagCode = "[/p]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "legend":
                    // A legend writes no opening code, only a line break just ahead of its end
                    // tag's closing codes.
                    e.EndTag.BBCodeEndTagCode = "\r\n" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "blockquote":
                    outSw.Write("[quote]");
                    e.EndTag.BBCodeEndTagCode = "[/quote]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "tr":
                case "td":
                case "table":
                    outSw.Write("[" + e.NameLower + "]");
                    e.EndTag.BBCodeEndTagCode = "[/" + e.NameLower + "]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "th":
                    // Header cells map to plain [td], so the difference from ordinary cells is
                    // lost.
                    outSw.Write("[td]");
                    e.EndTag.BBCodeEndTagCode = "[/td]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "a":
                    string href = e.GetAttribute("href");
                    // A link without an href writes no [url], but its style is still converted
                    // below.
                    if (UploadHelpers.IsNullOrEmpty(href)) break;
                    outSw.Write("[url=" + href + "]");
                    e.EndTag.BBCodeEndTagCode = "[/url]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "textarea":
                    outSw.Write("[code]");
                    e.EndTag.BBCodeEndTagCode = "[/code]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "ul":
                    outSw.Write("[list]");
                    e.EndTag.BBCodeEndTagCode = "[/list]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "ol":
                    outSw.Write("[list=1]");
                    e.EndTag.BBCodeEndTagCode = "[/list]" + e.EndTag.BBCodeEndTagCode;
                    break;
                case "li":
                    // [*] gets no closing code.
                    outSw.Write("[*]");
                    break;
                case "center":
                    outSw.Write("[align=center]");
                    e.EndTag.BBCodeEndTagCode = "[/align]" + e.EndTag.BBCodeEndTagCode;
                    break;
            }

            // Style runs after the tag switch, so its codes open inside the tag's own code and
            // close before it.
            style = e.GetAttribute("style");
            if (UploadHelpers.IsNullOrEmpty(style)) continue;

            string[] parts = style.Split(';');
            int pos;
            string strVal;
            foreach (string part in parts)
            {
                pos = part.IndexOf(':');
                if (pos == -1) continue;

                strVal = part.Substring(pos + 1).Trim();
                if (strVal.Length == 0) continue;
                // Values containing '[' or ']' are skipped, so style values never carry brackets
                // into the output.
                if (strVal.IndexOf('[') != -1 || strVal.IndexOf(']') != -1) continue;

                // Property names are trimmed and lower-cased, and values are trimmed: " Font-Size
                // : 12px " gives [size=12px]. Values keep their case except in the comparisons
                // below.
                switch (part.Substring(0, pos).Trim().ToLower())
                {
                    case "vertical-align":
                        if (strVal.ToLower() == "sub")
                        {
                            outSw.Write("[sub]");
                            e.EndTag.BBCodeEndTagCode = "[/sub]" + e.EndTag.BBCodeEndTagCode;
                        }
                        if (strVal.ToLower() == "super")
                        {
                            outSw.Write("[sup]");
                            e.EndTag.BBCodeEndTagCode = "[/sup]" + e.EndTag.BBCodeEndTagCode;
                        }
                        break;
                    case "text-align":
                        outSw.Write("[align=" + strVal + "]");
                        e.EndTag.BBCodeEndTagCode = "[/align]" + e.EndTag.BBCodeEndTagCode;
                        break;
                    case "font-weight":
                        if (strVal.ToLower() == "bold")
                        {
                            outSw.Write("[b]");
                            e.EndTag.BBCodeEndTagCode = "[/b]" + e.EndTag.BBCodeEndTagCode;
                        }
                        break;
                    case "font-style":
                        if (strVal.ToLower() == "italic")
                        {
                            outSw.Write("[i]");
                            e.EndTag.BBCodeEndTagCode = "[/i]" + e.EndTag.BBCodeEndTagCode;
                        }
                        break;
                    case "text-decoration":
                        // A text-decoration naming both underline and line-through yields [u] and
                        // then [s].
                        if (strVal.ToLower().IndexOf("underline") != -1)
                        {
                            outSw.Write("[u]");
                            e.EndTag.BBCodeEndTagCode = "[/u]" + e.EndTag.BBCodeEndTagCode;
                        }
                        if (strVal.ToLower().IndexOf("line-through") != -1)
                        {
                            outSw.Write("[s]");
                            e.EndTag.BBCodeEndTagCode = "[/s]" + e.EndTag.BBCodeEndTagCode;
                        }
                        break;
                    case "font-family":
                        outSw.Write("[face=" + strVal + "]");
                        e.EndTag.BBCodeEndTagCode = "[/face]" + e.EndTag.BBCodeEndTagCode;
                        break;
                    case "font-size":
                        outSw.Write("[size=" + strVal + "]");
                        e.EndTag.BBCodeEndTagCode = "[/size]" + e.EndTag.BBCodeEndTagCode;
                        break;
                    case "color":
                        outSw.Write("[color=" + strVal + "]");
                        e.EndTag.BBCodeEndTagCode = "[/color]" + e.EndTag.BBCodeEndTagCode;
                        break;
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// //////将包含有ubb标记的字符串转化为HTML字符串/////
    /// </summary>
    public static string BBCode2HTML(string code)
    {
        // Null input gives an empty string.
        if (code == null) return "";

        StringWriter sw = new StringWriter();
        BBCodeNode parent = ParseFromBBCode(code);
        BuildParent(parent);
        
        // The walk starts at the chain's empty head node and ends at its empty tail node; neither
        // has a name or a value, so both write nothing.
        for (BBCodeNode n = parent; n != null; n = n.NextNode)
        {
            if (n.Name == null)
            {
                // Text is HTML-encoded, carriage returns are dropped and each line feed becomes
                // <br/>: "a<b\r\nc" turns into "a&lt;b<br/>c".
                if (n.Value != null)
                    sw.Write(HttpUtility.HtmlEncode(n.Value).Replace("\r", "").Replace("\n", "<br/>"));
            }
            else
            {
                // Names are matched in lower case, so [B] and [b] are the same tag. The default
                // case sits among the others but runs only when no label matches.
                switch (n.Name.ToLower())
                {
                    case "*":
                        sw.Write("<li>");
                        break;
                    case "list":
                        // [list] opens a bulleted list and [list=1] a numbered one; the value is
                        // copied to the paired [/list] so it closes the same kind.
                        if (n.EndTag != null) n.EndTag.Value = n.Value;
                        sw.Write(n.Value == null ? "<ul>" : "<ol>");
                        break;
                    case "/list":
                        // The value here is the one copied from the paired [list]; an unpaired
                        // [/list] closes as </ul>.
                        sw.Write(n.Value == null ? "</ul>" : "</ol>");
                        break;
                    case "sub":
                        sw.Write("<sub>");
                        break;
                    case "/sub":
                        sw.Write("</sub>");
                        break;
                    case "sup":
                        sw.Write("<sup>");
                        break;
                    case "/sup":
                        sw.Write("</sup>");
                        break;
                    case "s":
                        sw.Write("<s>");
                        break;
                    case "/s":
                        sw.Write("</s>");
                        break;
                    case "u":
                        sw.Write("<u>");
                        break;
                    case "/u":
                        sw.Write("</u>");
                        break;
                    case "i":
                        sw.Write("<i>");
                        break;
                    case "/i":
                        sw.Write("</i>");
                        break;
                    case "b":
                        sw.Write("<b>");
                        break;
                    case "/b":
                        sw.Write("</b>");
                        break;
                    case "h":
                        // A heading opens only when a closing [/h] was paired with it and its level
                        // is a number; the level is copied to that end tag, which otherwise has no
                        // value.
                        if (n.EndTag == null || !IsNumberValue(n.Value)) break;
                        n.EndTag.Value = n.Value;
                        sw.Write("<h" + n.Value + ">");
                        break;
                    case "/h":
                        // A [/h] whose opener did not qualify has no value and writes nothing.
                        if (n.Value == null) break;
                        sw.Write("</h" + n.Value + ">");
                        break;
                    case "img":
                        // The image address is the tag value, as in "[img=...]"; "[img]src[/img]"
                        // takes the encoded text up to the [/img] into the src, so it opens only
                        // when its own [/img] is the next tag and no other tag's quote ends the src.
                        if (n.Value == null)
                        {
                            BBCodeNode next = n.NextNode;
                            while (next.Name == null && next.NextNode != null) next = next.NextNode;
                            if (next != n.EndTag) break;
                        }
                        sw.Write("<img src='");
                        if (n.Value == null) break;
                        sw.Write(HttpUtility.HtmlEncode(FilterUrl(n.Value)));
                        sw.Write("'/>");
                        break;
                    case "/img":
                        sw.Write("'/>");
                        break;
                    default:
                        // Any unknown name, opening or closing, is echoed back as "[name]" with
                        // its value dropped: "[foo=1]" becomes "[foo]" and "[/foo]" stays
                        // "[/foo]".
                        sw.Write("[");
                        sw.Write(n.Name);
                        sw.Write("]");
                        break;
                    case "url":
                        sw.Write("<a href='");
                        if (n.Value != null)
                        {
                            sw.Write(HttpUtility.HtmlEncode(FilterUrl(n.Value)));
                        }
                        else
                        {
                            // With no value, the address is the text up to the next tag:
                            // "[url]a.com[/url]" links to a.com, and that text is still written
                            // afterwards as the link's content.
                            sw.Write(HttpUtility.HtmlEncode(FilterUrl(n.GetInnerText())));
                        }
                        sw.Write("'>");
                        break;
                    case "/url":
                        sw.Write("</a>");
                        break;
                    case "email":
                        sw.Write("<a href='mailto:");
                        if (n.Value != null)
                        {
                            // The mail address is HTML-encoded but does not pass through
                            // FilterUrl.
                            sw.Write(HttpUtility.HtmlEncode(n.Value));
                        }
                        else
                        {
                            sw.Write(HttpUtility.HtmlEncode(n.GetInnerText()));
                        }
                        sw.Write("'>");

                        break;
                    case "/email":
                        sw.Write("</a>");
                        break;
                    case "color":
                        sw.Write("<font");
                        if (n.Value != null)
                        {
                            sw.Write(" color='");
                            sw.Write(HttpUtility.HtmlEncode(n.Value));
                            sw.Write("'");
                        }
                        sw.Write(">");

                        break;
                    case "/color":
                        sw.Write("</font>");
                        break;
                    case "face":
                        sw.Write("<font");
                        if (n.Value != null)
                        {
                            sw.Write(" name='");
                            sw.Write(HttpUtility.HtmlEncode(n.Value));
                            sw.Write("'");
                        }
                        sw.Write(">");

                        break;
                    case "/face":
                        sw.Write("</font>");
                        break;
                    case "size":
                        sw.Write("<font");
                        if (n.Value != null)
                        {
                            // A numeric value becomes the size attribute and anything else a CSS
                            // font-size: [size=3] gives size='3', while [size=12px] gives
                            // style='font-size:12px'.
                            if (IsNumberValue(n.Value))
                            {
                                sw.Write(" size='");
                                sw.Write(HttpUtility.HtmlEncode(n.Value));
                                sw.Write("'");

                            }
                            else
                            {
                                sw.Write(" style='font-size:");
                                sw.Write(HttpUtility.HtmlEncode(n.Value));
                                sw.Write("'");
                            }
                        }
                        sw.Write(">");
                        break;
                    case "/size":
                        sw.Write("</font>");
                        break;
                    case "align":
                        sw.Write("<div style='");
                        if (n.Value != null)
                        {
                            sw.Write("text-align:");
                            sw.Write(HttpUtility.HtmlEncode(n.Value));
                        }
                        sw.Write("'>");
                        break;
                    case "/align":
                        sw.Write("</div>");
                        break;
                    case "quote":
                        sw.Write("<blockquote>");
                        break;
                    case "/quote":
                        sw.Write("</blockquote>");
                        break;
                    case "pre":
                        sw.Write("<pre>");
                        break;
                    case "/pre":
                        sw.Write("</pre>");
                        break;
                    case "p":
                        sw.Write("<p>");
                        break;
                    case "/p":
                        sw.Write("</p>");
                        break;
                    case "table":
                        sw.Write("<table>");
                        break;
                    case "/table":
                        sw.Write("</table>");
                        break;
                    case "tr":
                        sw.Write("<tr>");
                        break;
                    case "/tr":
                        sw.Write("</tr>");
                        break;
                    case "td":
                        sw.Write("<td>");
                        break;
                    case "/td":
                        sw.Write("</td>");
                        break;
                    case "code":
                        // Code blocks become a fixed-size textarea; the text inside is still
                        // encoded, and its line feeds still become <br/>.
                        sw.Write("<textarea class='ubb_tag_code' style='width:400px;height:240px;'>");
                        break;
                    case "/code":
                        sw.Write("</textarea>");
                        break;
                }
            }
        }
        return sw.ToString();
    }

    /// <summary>
    /// Returns "" for an address whose scheme is javascript: or vbscript:, checked after whitespace
    /// and control characters are removed and case is lowered, so " Java Script:x" is caught. Any
    /// other address comes back unchanged, whitespace included.
    /// </summary>
    private static string FilterUrl(string url)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c in url)
        {
            if (!Char.IsWhiteSpace(c) && !Char.IsControl(c)) sb.Append(c);
        }
        string s = sb.ToString().ToLower();
        if (s.StartsWith("javascript:") || s.StartsWith("vbscript:")) return "";
        return url;
    }

    /// <summary>
    /// Returns "" instead of throwing when the start is negative, the length is not positive, or
    /// the range runs past the end: Substring("abc", 1, 5) gives "".
    /// </summary>
    private static string Substring(string str, int startIndex, int length)
    {
        if (length <= 0 || startIndex < 0) return "";

        if (startIndex + length > str.Length) return "";

        return str.Substring(startIndex, length);
    }

    /// <summary>
    /// A node in the doubly linked chain. A null Name marks a text node whose text is in Value;
    /// otherwise Name is the tag name, with a leading '/' for closing tags, and Value is the part
    /// after '=' or null.
    /// </summary>
    private class BBCodeNode
    {
        public string Name;
        public string Value;
        public BBCodeNode PrevNode;
        public BBCodeNode NextNode;
        /// <summary>
        /// Set on an opening tag by BuildParent when a matching closing tag is found, and null
        /// otherwise; BBCode2HTML copies values onto it.
        /// </summary>
        public BBCodeNode EndTag;
        public BBCodeNode Parent;
        public bool IsClosed;

        public bool IsEndTag
        {
            get
            {
                if (Name == null) return false;
                if (Name.Length == 0) return false;
                if (Name[0] == '/') return true;
                return false;
            }
        }

        public static BBCodeNode CreateText(string txt)
        {
            BBCodeNode node = new BBCodeNode();
            node.Value = txt;
            return node;
        }

        public static BBCodeNode CreateTag(string name, string val)
        {
            BBCodeNode node = new BBCodeNode();
            node.Name = name;
            node.Value = val;
            return node;
        }

        public string GetInnerText()
        {
            StringBuilder sb = new StringBuilder();

            // Collects text from the nodes right after this one and stops at the first tag, so it
            // returns "" when a tag follows at once.
            for (BBCodeNode n = NextNode; n != null; n = n.NextNode)
            {
                if (n.Name != null) break;
                if (n.Value != null)
                    sb.Append(n.Value);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Scans left to right from preBlock, the start of unconsumed input, turning each bracketed tag
    /// into a tag node and everything else into text nodes. A tag name is '/' or a letter followed
    /// only by letters: "[color=red]" gives name "color" and value "red", and "[/b]" gives name
    /// "/b". The chain starts with an empty head node and ends with an empty tail node.
    /// </summary>
    private static BBCodeNode ParseFromBBCode(string ubb)
    {
        BBCodeNode head = new BBCodeNode();
        BBCodeNode currentNode = head;

        int len = ubb.Length;
        int len_1 = len - 1;
        int preBlock = 0;
        int pos = 0;
        char c;
        while (preBlock < len)
        {
            pos = ubb.IndexOf('[', preBlock);
            // A '[' that is the last character cannot start a tag, so the rest becomes text.
            if (pos == -1 || pos == len_1)
            {
                AddNode(BBCodeNode.CreateText(Substring(ubb, preBlock, len - preBlock)), ref currentNode);
                break;
            }

            int closePos = ubb.IndexOf(']', pos);
            // With no ']' anywhere after this '[', nothing later can be a tag either, so the rest
            // is text.
            if (closePos == -1)
            {
                AddNode(BBCodeNode.CreateText(Substring(ubb, preBlock, len - preBlock)), ref currentNode);
                break;
            }
            if (pos > preBlock)
            {
                AddNode(BBCodeNode.CreateText(Substring(ubb, preBlock, pos - preBlock)), ref currentNode);
                preBlock = pos;
            }

            // pos is below len - 1 here, so pos + 1 is in range.
            c = ubb[pos + 1];
            if (!(c == '/' || Char.IsLetter(c)))
            {
                // Only the exact "[*]" becomes a list item tag. "[*x]" or "[1]" keep the "[" and
                // the next character as text, and scanning resumes after them.
                if (c == '*' && pos + 2 == closePos)
                {
                    AddNode(BBCodeNode.CreateTag("*", null), ref currentNode);
                    preBlock = pos + 3;
                }
                else
                {
                    AddNode(BBCodeNode.CreateText("[" + c.ToString()), ref currentNode);
                    preBlock = pos + 2;
                }
                continue;
            }

            bool tagAdded = false;
            // The first name character was checked above, so the scan starts at the second.
            pos = preBlock + 2;
            for (; pos < len; pos++)
            {
                c = ubb[pos];
                if (c == ']')
                {
                    // Only letters came before this ']', and closePos is the first ']' after the
                    // '[', so pos equals closePos here.
                    AddNode(BBCodeNode.CreateTag(Substring(ubb, preBlock + 1, pos - preBlock - 1), null), ref currentNode);
                    preBlock = closePos + 1;
                    tagAdded = true;
                    break;
                }
                if (c == '=')
                {
                    // The value runs from after '=' to the first ']', so it may hold any character
                    // except ']': "[url=a b]" gives "a b", and "[size=]" gives "".
                    AddNode(BBCodeNode.CreateTag(Substring(ubb, preBlock + 1, pos - preBlock - 1), Substring(ubb, pos + 1, closePos - pos - 1)), ref currentNode);
                    preBlock = closePos + 1;
                    tagAdded = true;
                    break;
                }
                // A digit ends the name, so "[h1]" is not a tag and becomes text.
                if (!Char.IsLetter(c)) break;
            }
            // A non-letter in the name means this is not a tag. The "[" is kept as text and the
            // next loop goes on after it.
            if (!tagAdded)
            {
                AddNode(BBCodeNode.CreateText("["), ref currentNode);
                preBlock++;
            }
        }

        // The empty tail node gives every real node a non-null NextNode, which the img look-ahead
        // in BBCode2HTML depends on.
        currentNode.NextNode = new BBCodeNode();
        currentNode.NextNode.PrevNode = currentNode;
        return head;
    }

    /// <summary>
    /// Pairs closing tags with their openers using a stack of open tags. At a closing tag, openers
    /// are popped until one matches the closing name after '/', ignoring case, and openers popped
    /// on the way keep EndTag null. Example: "[b][i]x[/b]" pops [i] unpaired and pairs [b]. A
    /// closing tag with no opener empties the stack.
    /// </summary>
    private static void BuildParent(BBCodeNode head)
    {
        Stack tags = new Stack();
        for (BBCodeNode currentNode = head; currentNode != null; currentNode = currentNode.NextNode)
        {
            if (currentNode.Name == null) continue;

            if (currentNode.IsEndTag)
            {
                while (tags.Count > 0)
                {
                    BBCodeNode node = (BBCodeNode)tags.Pop();
                    if (string.Compare(node.Name, 0, currentNode.Name, 1, node.Name.Length, true) == 0)
                    {
                        node.EndTag = currentNode;
                        break;
                    }
                }
                continue;
            }

            // Parent is the innermost tag still open at this point.
            if (tags.Count > 0) currentNode.Parent = (BBCodeNode)tags.Peek();
            if (!currentNode.IsClosed) tags.Push(currentNode);
        }
    }

    private static void AddNode(BBCodeNode node, ref BBCodeNode lastNode)
    {
        // Links node after lastNode and moves the caller's cursor onto it, so successive calls
        // build the chain in order.
        lastNode.NextNode = node;
        node.PrevNode = lastNode;
        lastNode = node;
    }
    static bool IsNumberValue(string value)
    {
        // Null and empty count as numeric. Char.IsNumber also accepts non-ASCII numeric
        // characters, not only 0 to 9.
        if (value == null || value.Length == 0) return true;
        foreach (char c in value)
        {
            if (!Char.IsNumber(c)) return false;
        }
        return true;
    }
}
