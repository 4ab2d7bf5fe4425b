/*
 * Sanitizes an HTML fragment by parsing it into a doubly linked list of nodes and wiring parent
 * and end-tag links over it. It then runs the enabled filters in a fixed order before writing HTML
 * or BBCode. ParseHtmlCode puts an empty HtmlNode at each end of the list, so every real node has
 * a non-null PrevNode. The removal loops rely on this: they step back to PrevNode before
 * unlinking, so NextNode continues after the removed range. Entity normalization runs last, so it
 * sees attribute values as the earlier filters left them.
 */
using System;
using System.Collections;
using System.Text;
using System.Web;
using EvnoLix;

internal class HtmlFilter
{
    /// <summary>
    /// Chooses the output form in Apply: HTML2BBCode converts the node list, and any other value
    /// rebuilds HTML.
    /// </summary>
    public RTEFilterOption Option;
    public bool AllowScriptCode;
    public bool EditCompleteDocument;
    /// <summary>
    /// Each check is called with lowercased names and values and returns false to drop the item;
    /// setting any one of them enables FilterTagStyleAttr.
    /// </summary>
    public TagCheck CheckTag;
    public AttributeCheck CheckAttr;
    public StyleCheck CheckStyle;
    /// <summary>
    /// NoChange skips FilterURLs; SiteRelative and Absolute rewrite src and href values.
    /// </summary>
    public RTEURLType URLType;
    public bool UseHTMLEntities = true;

    public string Apply(string htmlcode)
    {
        // Null input gives an empty string rather than an exception.
        if (htmlcode == null) return "";


        HtmlNode node = ParseHtmlCode(htmlcode);
        BuildNodeTree(node);

        if (!AllowScriptCode) CutScript(node);
        if (!EditCompleteDocument) CutHtmlDocument(node);

        if (CheckTag != null || CheckAttr != null || CheckStyle != null)
            FilterTagStyleAttr(node);
        if (URLType != RTEURLType.NoChange)
            FilterURLs(node);

        if (UseHTMLEntities)
            FilterHTMLEntities(node);

        if (Option == RTEFilterOption.HTML2BBCode)
            return Html2BBCode(node);
        else
            return RebuildHtmlCode(node);
    }

    private string Html2BBCode(HtmlNode root)
    {
        return HtmlBBCodeConverter.HTML2BBCode(root);
    }

    private void FilterURLs(HtmlNode root)
    {
        string[] urlparts=HttpContext.Current.Request.Url.ToString().Split('#')[0].Split('?')[0].Split('/');
        string host = string.Join("/", urlparts, 0, 3);
        string currdir = string.Join("/", urlparts, 0, urlparts.Length - 1) + "/";


        for (HtmlNode node = root; node != null; node = node.NextNode)
        {
            TagNode ele = node as TagNode;
            if (ele != null)
            {
                for (HtmlNode attr = ele.HeadAttribute; attr != null; attr = attr == null ? ele.HeadAttribute : attr.NextNode)
                {
                    AttributeNode atn = (AttributeNode)attr;
                    string url = atn.Value;
                    if (UploadHelpers.IsNullOrEmpty(url))
                        continue;
                    // Only src and href are rewritten; empty values were skipped above, so url[0]
                    // below is in range.
                    if (atn.NameLower != "src" && atn.NameLower != "href") continue;

                    if (URLType == RTEURLType.SiteRelative)
                    {
                        if (
                            !url.StartsWith("javascript:") &&
                            !url.StartsWith("mailto:") &&
                            url.IndexOf("://") != -1 &&

                            url.Length >= host.Length + 1 &&
                            url[host.Length] == '/' &&
                            url.StartsWith(host))
                        {
                            atn.Value = url.Substring(host.Length);
                        }

                    }
                    else if (URLType == RTEURLType.Absolute)
                    {
                        // Values with no scheme are made absolute: /img/x.png gets host prefixed,
                        // while img/x.png gets currdir prefixed.
                        if (url.IndexOf("://") == -1)
                        {

                            if (url[0] == '/')
                            {
                                atn.Value = host + url;
                            }
                            else
                            {
                                atn.Value = currdir + url;
                            }
                        }
                    }
                }
            }
        }
    }

    private void FilterTagStyleAttr(HtmlNode root)
    {
        // Attributes are walked only when an attribute or style check exists.
        bool useAttr = false;
        if (CheckAttr != null)
            useAttr = true;
        else if (CheckStyle != null)
            useAttr = true;

        for (HtmlNode node = root; node != null; node = node.NextNode)
        {
            TagNode ele = node as TagNode;
            if (ele != null)
            {
                // A rejected tag is unlinked. For script, style and textarea its contents go too;
                // for other tags only the tag and its end tag go, and the children stay in place.
                if (CheckTag != null && !CheckTag(ele.NameLower))
                {
                    node = ele.PrevNode;
                    ele.Remove(ele.IsTSS());
                    continue;
                }

                if (!useAttr) continue;

                // A removal sets attr to PrevNode, so the step moves on to the next attribute. A
                // null PrevNode means the head was removed, so the step restarts from the new
                // HeadAttribute.
                for (HtmlNode attr = ele.HeadAttribute; attr != null; attr = attr == null ? ele.HeadAttribute : attr.NextNode)
                {
                    AttributeNode an = (AttributeNode)attr;
                    if (CheckAttr != null && !CheckAttr(ele.NameLower, an.NameLower, an.ValueLower))
                    {
                        attr = an.PrevNode;
                        ele.RemoveAttribute(an);
                    }
                    else
                    {

                        if (CheckStyle != null && an.NameLower == "style" && an.Value != null)
                        {
                            // Splits declarations on ';' and separates name from value at the
                            // first ':' only, so a value that itself holds ':' stays whole. Empty
                            // pieces are dropped without counting as a change; malformed, blank or
                            // rejected ones force a rewrite.
                            string[] prs = an.Value.Split(';');
                            bool modified = false;
                            for (int i = 0; i < prs.Length; i++)
                            {
                                string pr = prs[i].Trim();
                                if (pr.Length == 0)
                                {
                                    prs[i] = null;
                                    continue;
                                }
                                string[] prv = pr.Split(new char[] { ':' }, 2);
                                if (prv.Length == 1)
                                {
                                    prs[i] = null;
                                    modified = true;
                                    continue;
                                }
                                string prn = prv[0].Trim().ToLower();
                                string value = prv[1].Trim().ToLower();
                                if (prn.Length == 0 || value.Length == 0)
                                {
                                    prs[i] = null;
                                    modified = true;
                                    continue;
                                }
                                // The style check sees the lowercased name and value, but
                                // surviving declarations are written back with their original
                                // case.
                                if (!CheckStyle(ele.NameLower, prn, value))
                                {
                                    prs[i] = null;
                                    modified = true;
                                }

                            }

                            // Rebuilds the value from the trimmed survivors joined by ';', so
                            // color:red; position:fixed with position rejected becomes color:red.
                            // The Value setter marks the attribute and the tag for rewriting.
                            if (modified)
                            {
                                StringBuilder sb = new StringBuilder();
                                foreach (string pr in prs)
                                    if (pr != null && pr.Length > 0)
                                    {
                                        if (sb.Length != 0)
                                            sb.Append(";");
                                        sb.Append(pr);
                                    }
                                an.Value = sb.ToString();
                            }
                        }
                    }
                }
            }
        }
    }

    private void FilterHTMLEntities(HtmlNode root)
    {
        for (HtmlNode node = root; node != null; node = node.NextNode)
        {
            // Parent comes from BuildNodeTree; nodes directly inside a script element keep their
            // raw text.
            TagNode ele = node.Parent;
            if (ele != null && ele.NameLower == "script") continue;

            node.EncodeToEntity();
        }
    }

    private void CutHtmlDocument(HtmlNode root)
    {
        for (HtmlNode node = root; node != null; node = node.NextNode)
        {
            TagNode ele = node as TagNode;
            if (ele == null) continue;
            // html and body are unwrapped and their contents kept; the other tags are removed with
            // everything up to their end tag.
            switch (ele.NameLower)
            {
                case "html":
                case "body":
                    node = ele.PrevNode;
                    ele.Remove(false);
                    break;
                case "head":
                case "meta":
                case "base":
                case "!doctype":
                case "basefont":
                case "title":
                    node = ele.PrevNode;
                    ele.Remove(true);
                    break;
            }
        }
    }

    private void CutScript(HtmlNode root)
    {
        for (HtmlNode node = root; node != null; node = node.NextNode)
        {
            TagNode ele=node as TagNode;
            if(ele==null)continue;
            // Script, link and style elements go with everything up to their paired end tag;
            // without a pair only the tag itself is unlinked.
            if (ele.NameLower == "script" || ele.NameLower == "link")
            {
                node = ele.PrevNode;
                ele.Remove(true);
                continue;
            }
            if(ele.NameLower=="style")
            {
                node = ele.PrevNode;
                ele.Remove(true);
                continue;
            }

            for (HtmlNode attr = ele.HeadAttribute; attr != null; attr = attr == null ? ele.HeadAttribute : attr.NextNode)
            {
                AttributeNode an = (AttributeNode)attr;
                // Any attribute whose name starts with on, such as onclick, is removed.
                if (an.NameLower.Length > 1 && an.NameLower[0] == 'o' && an.NameLower[1] == 'n')
                {
                    attr = an.PrevNode;
                    ele.RemoveAttribute(an);
                    continue;
                }

                if (an.Value == null) continue;
                if (HasScriptScheme(an.ValueLower))
                {
                    attr = an.PrevNode;
                    ele.RemoveAttribute(an);
                    continue;
                }

                // Style values containing behavior or expression anywhere are dropped whole.
                if (an.NameLower == "style")
                    if (an.ValueLower.IndexOf("behavior") != -1
                            || an.ValueLower.IndexOf("expression") != -1)
                    {
                        attr = an.PrevNode;
                        ele.RemoveAttribute(an);
                        continue;
                    }
            }

        }
    }

    private static bool HasScriptScheme(string valuelower)
    {
        // Whitespace and control characters are removed before the search, so java script: with a
        // space or tab inside still matches javascript:. Callers pass the lowercased value.
        StringBuilder sb = new StringBuilder(valuelower.Length);
        foreach (char ch in valuelower)
            if (!Char.IsWhiteSpace(ch) && !Char.IsControl(ch))
                sb.Append(ch);
        string compact = sb.ToString();
        return compact.IndexOf("javascript:") != -1 || compact.IndexOf("vbscript:") != -1;
    }

    private static string RebuildHtmlCode(HtmlNode root)
    {
        // The empty end nodes have a null RawCode, which StringBuilder.Append writes as nothing.
        StringBuilder builder=new StringBuilder();
        for (HtmlNode node = root; node != null; node = node.NextNode)
            node.WriteHtmlCode(builder);

        return builder.ToString();
    }

    private static void BuildNodeTree(HtmlNode lastnode)
    {
        // Holds the open tags in document order. Each node's Parent is the tag on top of the stack
        // when the node is reached, before the node itself changes the stack.
        Stack stack = new Stack();

        for (HtmlNode node = lastnode; node != null; node = node.NextNode)
        {
            if (stack.Count > 0)
                node.Parent = (TagNode)stack.Peek();

            TagNode ele = node as TagNode;
            if (ele == null) continue;


            if (ele.IsEndTag)
            {
                // Pops until a tag of the same name is found and pairs the two. Open tags passed
                // over stay without an EndTag, and an end tag with no match empties the stack.
                while (stack.Count > 0)
                {
                    TagNode opentag = (TagNode)stack.Pop();
                    if (opentag.NameLower == ele.NameLower)
                    {
                        opentag.EndTag = ele;
                        break;
                    }

                }
            }
            else if (!ele.IsClosed)
            {
                // Tags written with /> are never pushed. Other start tags, including ones like br
                // that have no end tag, stay open until a matching or enclosing end tag pops them.
                stack.Push(ele);
                continue;
            }

        }


    }

    private static string SafeSubstring(string text, int startIndex, int length)
    {
        // Out-of-range requests give an empty string instead of throwing.
        if (length <= 0 || startIndex < 0) return "";
        if (startIndex + length > text.Length) return "";
        return text.Substring(startIndex, length);
    }

    public HtmlNode ParseHtmlCode(string htmlcode)
    {
        HtmlNode firstnode = new HtmlNode();
        HtmlNode lastnode = firstnode;
        int codelength;
        int i;
        int n;


        codelength = htmlcode.Length;
        i = 0;
        while (i < codelength)
        {
            // Text before each '<' becomes a TextNode; when no '<' remains, or it is the last
            // character, the rest becomes text.
            n = htmlcode.IndexOf('<', i);
            if (n == -1 || n == codelength - 1)
            {
                InsertNode(new TextNode(SafeSubstring(htmlcode, i, codelength - i)), ref lastnode);
                break;
            }
            if (n > i)
            {
                InsertNode(new TextNode(SafeSubstring(htmlcode, i, n - i)), ref lastnode);
                i = n;
            }
            char c = htmlcode[n + 1];
            if (c == '!')
            {
                // <!-- runs to --> or, if unterminated, to the end of the input. Other <! forms
                // fall through to tag parsing, where ! is allowed in names, so <!DOCTYPE html>
                // becomes a tag named !DOCTYPE.
                if (n + 3 < codelength && htmlcode[n + 2] == '-' && htmlcode[n + 3] == '-')
                {
                    int p = htmlcode.IndexOf("-->", n + 3);
                    if (p != -1) p += 3;
                    else p = codelength;

                    InsertNode(new CommentNode(SafeSubstring(htmlcode, n, p - n)), ref lastnode);
                    i = p;
                    continue;
                }
            }
            else if (c == '%' || c == '?')
            {
                // c + ">" builds the string %> or ?>, and the block runs to it or to the end of
                // the input.
                int p = n + 3 < codelength ? htmlcode.IndexOf(c + ">", n + 3) : -1;
                if (p != -1) p += 2;
                else p = codelength;

                InsertNode(new CodeNode(SafeSubstring(htmlcode, n, p - n)), ref lastnode);
                i = p;
                continue;
            }
            else if (c != '/' && !Char.IsLetter(c))
            {
                // A '<' followed by anything else, as in a < b, is kept as text together with that
                // one character.
                InsertNode(new TextNode("<" + c), ref lastnode);
                i = n + 2;
                continue;
            }

            // The tag runs from '<' to the next '>'; without one, the rest is text.
            n = htmlcode.IndexOf('>', n + 1);
            if (n == -1)
            {
                InsertNode(new TextNode(SafeSubstring(htmlcode, i, codelength - i)), ref lastnode);
                break;
            }
            n++;
            TagNode ele = new TagNode(SafeSubstring(htmlcode, i, n - i));
            // A tag that fails to parse is not inserted, so its text is left out of the output.
            if (ele.IsValid)
            {
                InsertNode(ele, ref lastnode);
                if (ele.IsTSS())
                {
                    // The body of script, style and textarea, up to the closing tag matched
                    // case-insensitively, is kept as one CodeNode so markup inside it is not
                    // parsed. Without a closing tag, the body is parsed normally.
                    int q = htmlcode.IndexOf("</" + ele.NameLower + ">", n, StringComparison.OrdinalIgnoreCase);
                    if (q != -1)
                    {
                        InsertNode(new CodeNode(SafeSubstring(htmlcode, n, q - n)), ref lastnode);
                        n = q;
                    }
                }
            }
            i = n;
        }

        // Closes the list with an empty node, matching the one at the start.
        lastnode.NextNode = new HtmlNode();
        lastnode.NextNode.PrevNode = lastnode;

        return firstnode;
    }

    /// <summary>
    /// Appends after lastnode and moves lastnode to the new node through the ref.
    /// </summary>
    public static void InsertNode(HtmlNode node, ref HtmlNode lastnode)
    {
        lastnode.NextNode = node;
        node.PrevNode = lastnode;
        lastnode = node;
    }
}
