/*
 * Defines the node types the HTML filter works on: text, comments, raw code blocks, tags and
 * attributes, all sharing raw source text and PrevNode/NextNode links. Tags keep their attributes
 * in a separate list built from those same links. Each node writes its original text unless
 * IsModified is set; then tags and attributes rebuild their markup from the parsed parts. Changing
 * an attribute value or removing an attribute sets the flag on the owning tag too. HtmlDecode and
 * HtmlEncode are the shared pair used to normalize entities.
 */
using System;
using System.Text;
using System.Web;


internal class HtmlNode
{
    public string RawCode;
    public HtmlNode PrevNode;
    public HtmlNode NextNode;
    public TagNode Parent;
    public bool IsModified;

    public virtual void WriteHtmlCode(StringBuilder builder)
    {
        builder.Append(RawCode);
    }

    public virtual void EncodeToEntity()
    {
    }

    /// <summary>
    /// Reads a name of letters, digits, !, :, - and _ starting at index, and returns null when the
    /// first character is none of these.
    /// </summary>
    public static string ParseNodeName(string code, int index)
    {
        int c = index;
        for (; c < code.Length; c++)
        {
            char ch = code[c];
            if (!Char.IsLetterOrDigit(ch) && ch != '!' && ch != ':' && ch != '-' && ch != '_')
                break;
        }
        if (c > index)
            return code.Substring(index, c - index);
        else
            return null;
    }

    public static void SkipWhiteSpace(string code, ref int index)
    {
        while (index < code.Length)
        {
            if (!Char.IsWhiteSpace(code[index]))
                return;
            index++;
        }
    }

    public static string HtmlDecode(string code)
    {
        // Null decodes to an empty string. A numeric reference missing its semicolon gets one
        // first, so &#65B decodes to AB.
        if (code == null) return "";
        code = RobustEntityDecode(code);
        return HttpUtility.HtmlDecode(code);
    }

    private static string RobustEntityDecode(string htmlcode)
    {
        int p = htmlcode.IndexOf('&');
        if (p == -1)
            return htmlcode;

        // Both apostrophe forms are replaced directly, before the scan.
        htmlcode = htmlcode.Replace("&apos;", "'");
        htmlcode = htmlcode.Replace("&#39;", "'");

        StringBuilder sb = null;
        int codelen = htmlcode.Length;
        while (p != -1)
        {
            p++;
            if (sb == null)
            {
                // Until the first insertion the scan reads the unchanged string; a reference
                // running to the end returns with ';' appended, so &#65 gives &#65;.
                if (p + 1 < codelen && htmlcode[p] == '#' && Char.IsDigit(htmlcode[p + 1]))
                {
                    p += 2;
                    while (true)
                    {
                        if (p >= codelen)
                            return htmlcode + ";";
                        char c = htmlcode[p];
                        if (c == ';') break;
                        if (!Char.IsDigit(c))
                        {
                            // The first missing semicolon copies the string into sb, and later
                            // positions are in sb's coordinates.
                            sb = new StringBuilder(htmlcode);
                            sb.Insert(p, ";");
                            codelen++;
                            break;
                        }
                        p++;
                    }
                }
            }
            else
            {
                if (p + 1 < codelen && sb[p] == '#' && Char.IsDigit(sb[p + 1]))
                {
                    p += 2;
                    while (true)
                    {
                        if (p >= codelen)
                        {
                            sb.Append(";");
                            return sb.ToString();
                        }
                        char c = sb[p];
                        if (c == ';') break;
                        if (!Char.IsDigit(c))
                        {
                            sb.Insert(p, ";");
                            codelen++;
                            break;
                        }
                        p++;
                    }
                }
            }

            if (sb != null)
            {
                // htmlcode itself is never changed. The next '&' is found there by subtracting the
                // diff inserted semicolons from p, then adding diff back to map the result into
                // sb.
                int diff = codelen - htmlcode.Length;
                p = htmlcode.IndexOf('&', p - diff);
                if (p != -1) p += diff;
            }
            else
            {
                p = htmlcode.IndexOf('&', p);
            }


        }

        if (sb != null) return sb.ToString();
        else return htmlcode;
    }


    public static string HtmlEncode(string code)
    {
        // After encoding, &#160; is written as &nbsp; and apostrophes as &#39;.
        code = HttpUtility.HtmlEncode(code);
        code = code.Replace("&#160;", "&nbsp;");
        return code.Replace("'", "&#39;");
    }
}

internal class TextNode : HtmlNode
{
    /// <summary>
    /// Holds the normalized text and is written only when IsModified is set.
    /// </summary>
    public string NewCode;

    public TextNode(string code)
    {
        this.RawCode = code;
    }
    public override void WriteHtmlCode(StringBuilder builder)
    {
        if (this.IsModified)
            builder.Append(this.NewCode);
        else
            builder.Append(this.RawCode);
    }

    public override void EncodeToEntity()
    {
        // Decoding before encoding keeps already-encoded text stable: a &amp; b stays the same,
        // while a & b becomes a &amp; b and is marked modified.
        string newcode = HtmlEncode(HtmlDecode(RawCode));
        if (newcode != RawCode)
        {
            IsModified = true;
            NewCode = newcode;
        }
    }


}

internal class CommentNode : HtmlNode
{
    public CommentNode(string code)
    {
        this.RawCode = code;
    }

}

internal class CodeNode : HtmlNode
{
    public CodeNode(string code)
    {
        this.RawCode = code;
    }
}

internal class TagNode : HtmlNode
{
    public string Name;
    public string NameLower;
    public bool IsValid;
    /// <summary>
    /// Set by BuildNodeTree when a matching end tag is found; Remove uses it to find the element's
    /// extent.
    /// </summary>
    public TagNode EndTag;
    public bool IsEndTag;
    /// <summary>
    /// True for a start tag written with a slash just before the final '&gt;'.
    /// </summary>
    public bool IsClosed;
    public AttributeNode HeadAttribute;
    public AttributeNode LastAttribute;
    public string BBCodeEndTagCode;

    /// <summary>
    /// Expects code to start with '&lt;' and end with '&gt;'. IsValid stays false in several cases:
    /// no name follows, an attribute is malformed, a quote is unterminated, or a '/' appears
    /// anywhere but just before the final '&gt;' of a start tag. The parser then drops the tag.
    /// </summary>
    public TagNode(string code)
    {
        this.RawCode = code;
        int n = code.Length;

        char c = code[1];
        if (c == '/')
            IsEndTag = true;

        this.Name = ParseNodeName(code, IsEndTag ? 2 : 1);

        if (Name == null) return;
        NameLower = Name.ToLower();
        int p = this.Name.Length + (IsEndTag ? 2 : 1);
        int i = p;
        while (i < n)
        {
            c = code[i];
            if (Char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            if (c == '>')
            {
                IsValid = true;
                return;
            }
            if (c == '/')
            {
                if (i == n - 2 && !IsEndTag)
                {
                    this.IsClosed = true;
                    this.IsValid = true;
                }
                return;
            }
            // Reached only when the character right after the name is not whitespace, '>' or '/',
            // as in <a"x">, which leaves the tag invalid.
            if (i == p) return;

            string attrname = ParseNodeName(code, i);
            if (attrname == null) return;


            int attrstart = i;
            i += attrname.Length;
            SkipWhiteSpace(code, ref i);

            c = code[i];
            if (c != '=')
            {
                // An attribute without '=' is stored bare, with no value.
                AddAttribute(new AttributeNode(code.Substring(attrstart, i - attrstart), attrname));
                continue;
            }
            i++;
            SkipWhiteSpace(code, ref i);
            c = code[i];
            if (c == '>')
            {
                AddAttribute(new AttributeNode(code.Substring(attrstart, i - attrstart), attrname));
                break;
            }
            if (c == '"' || c == '\'')
            {
                i++;
                int q = code.IndexOf(c, i);
                if (q == -1) return;
                // The attribute's raw text runs from its name through the closing quote, and the
                // value between the quotes is kept in its encoded form.
                AttributeNode attrnode = new AttributeNode(code.Substring(attrstart, q + 1 - attrstart), attrname);
                attrnode.Quote = c.ToString();
                attrnode.SetValueCode(code.Substring(i, q - i));
                AddAttribute(attrnode);
                i = q + 1;
                continue;
            }
            else
            {
                // Unquoted values end at whitespace, at '>' or at a '/' just before the final '>',
                // so <img src=a.png/> still reads as a closed tag.
                int q = i + 1;
                for (; q < n; q++)
                {
                    c = code[q];
                    if (c == '>' || (c == '/' && q == n - 2) || Char.IsWhiteSpace(c))
                        break;

                }
                AttributeNode attrnode = new AttributeNode(code.Substring(attrstart, q - attrstart), attrname);
                attrnode.SetValueCode(code.Substring(i, q - i));
                AddAttribute(attrnode);
                i = q;
                continue;
            }
        }
        this.IsValid = true;
    }

    // all的值分为true,false
    // true   删除该TAG及其结束TAG之间的所有东西
    // false  只删除该TAG (保留所包含的元素，且同时删除结束TAG)
    public void Remove(bool all)
    {
        HtmlNode prev = this.PrevNode;
        HtmlNode next = this.NextNode;
        // EndTag is set only when BuildNodeTree paired the tag; without it both modes unlink just
        // this tag.
        if (EndTag != null)
        {
            if (all)
                next = EndTag.NextNode;
            else
            {
                // The end tag has no EndTag of its own, so this call only unlinks it.
                EndTag.Remove(false);
                next = this.NextNode;
            }
        }
        // The removed nodes keep their own links; only the neighbors are relinked.
        if (prev != null)
            prev.NextNode = next;
        if (next != null)
            next.PrevNode = prev;
    }

    public string GetAttribute(string namelower)
    {
        // Returns the decoded value of the first attribute with that lowercased name, or null when
        // none matches or it has no value.
        AttributeNode p = HeadAttribute;
        while (p != null)
        {
            if (p.NameLower == namelower)
                return p.Value;
            p = (AttributeNode)p.NextNode;
        }
        return null;
    }

    public void RemoveAttribute(AttributeNode attr)
    {
        HtmlNode prev = attr.PrevNode;
        HtmlNode next = attr.NextNode;

        if (prev != null)
            prev.NextNode = next;
        else
            HeadAttribute = (AttributeNode)next;

        if (next != null)
            next.PrevNode = prev;
        else
            LastAttribute = (AttributeNode)prev;

        // Marks the tag so it is written from its parts, without the removed attribute.
        this.IsModified = true;
    }


    public override void EncodeToEntity()
    {
        // Only attribute values are normalized; the tag name is written as parsed.
        AttributeNode p = HeadAttribute;
        while (p != null)
        {
            p.EncodeToEntity();
            p = (AttributeNode)p.NextNode;
        }

    }


    private void AddAttribute(AttributeNode attr)
    {
        attr.Parent = this;
        if (HeadAttribute == null)
        {
            HeadAttribute = attr;
            this.LastAttribute = attr;
        }
        else
        {
            attr.PrevNode = LastAttribute;
            LastAttribute.NextNode = attr;
            LastAttribute = attr;
        }
    }


    public override void WriteHtmlCode(StringBuilder builder)
    {
        if (!this.IsModified)
        {
            builder.Append(this.RawCode);
            return;
        }



        // A rebuilt tag puts single spaces between attributes, so the original spacing is not
        // kept.
        if (IsEndTag)
        {
            builder.Append("</");
            builder.Append(Name);
            builder.Append(">");
        }
        else
        {
            builder.Append("<");
            builder.Append(Name);
            AttributeNode attribute = HeadAttribute;
            while (attribute != null)
            {
                builder.Append(" ");
                attribute.WriteHtmlCode(builder);
                attribute = (AttributeNode)attribute.NextNode;
            }

            if (IsClosed)
                builder.Append("/");
            builder.Append(">");
        }
    }

    public bool IsTSS()
    {
        // These elements hold raw content: the parser keeps their bodies as one CodeNode, and
        // filters removing them take the body along.
        string Tag = this.NameLower;
        return (Tag == "script" || Tag == "style" || Tag == "textarea");
    }
}

internal class AttributeNode : HtmlNode
{
    public string Name;
    public string NameLower;
    /// <summary>
    /// _encodedvalue is the value as written in the source and is dropped once the value changes;
    /// _decodedvalue and its lowercase form are filled lazily from it.
    /// </summary>
    string _encodedvalue;
    string _decodedvalue;
    string _decodedvaluelower;
    public string Quote;

    public AttributeNode(string code, string attrname)
    {
        this.RawCode = code;
        this.Name = attrname;
        this.NameLower = Name.ToLower();
    }

    public override void WriteHtmlCode(StringBuilder builder)
    {
        if (!this.IsModified)
        {
            builder.Append(this.RawCode);
            return;
        }



        builder.Append(this.Name);
        // A bare attribute, or one written as name= with nothing after it, is rebuilt as just its
        // name.
        if (_decodedvalue == null && _encodedvalue == null)
            return;


        builder.Append("=");
        // The original quote character is reused, and an unquoted value stays unquoted.
        if (Quote != null)
            builder.Append(Quote);
        if (_encodedvalue != null)
            builder.Append(_encodedvalue);
        else
            builder.Append(HtmlEncode(_decodedvalue));
        if (Quote != null)
            builder.Append(Quote);
    }

    public override void EncodeToEntity()
    {
        // Values already changed through the Value setter are encoded at write time, so only
        // source values are checked here.
        if (_encodedvalue == null)
            return;
        _decodedvaluelower = null;
        _decodedvalue = HtmlDecode(_encodedvalue);
        // Nothing changes when re-encoding gives the same text. Otherwise, as when a&b would
        // become a&amp;b, the source form is dropped and the encoded decoded value is written.
        if (HtmlEncode(_decodedvalue) == _encodedvalue)
            return;
        _encodedvalue = null;
        IsModified = true;
        if (Parent != null)
            Parent.IsModified = true;
    }

    public string ValueLower
    {
        get
        {
            if (this._decodedvaluelower != null)
                return _decodedvaluelower;
            // Calling Value fills _decodedvalue, which is then lowercased and cached.
            if (Value == null) return null;

            _decodedvaluelower = _decodedvalue.ToLower();
            return _decodedvaluelower;
        }
    }

    public string Value
    {
        get
        {
            if (_decodedvalue != null) return _decodedvalue;
            if (_encodedvalue == null)
                return null;
            _decodedvalue = HtmlDecode(_encodedvalue);
            return _decodedvalue;

        }
        set
        {
            // Takes a decoded value, which is HTML-encoded when written; both the attribute and
            // its tag are marked for rewriting.
            _decodedvalue = value;
            _encodedvalue = null;
            _decodedvaluelower = null;
            IsModified = true;
            if (Parent != null)
                Parent.IsModified = true;
        }
    }

    public void SetValueCode(string valcode)
    {
        // Stores the value as it appears in the source without marking anything modified, so the
        // attribute is written from RawCode until it changes.
        _decodedvalue = null;
        _encodedvalue = valcode;
        _decodedvaluelower = null;
    }
}
