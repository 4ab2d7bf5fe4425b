/*
 * Strips Word-specific markup from HTML by running it through an HtmlFilter set up with this
 * class's three checks; tags, attributes and style properties are each kept only when the matching
 * check returns true. Script code is disallowed, and the input is treated as a fragment rather
 * than a whole document. Null or empty input comes back unchanged.
 */
using System;

internal class WordCleaner
{


    public static string CleanWord(string code)
    {
        if (UploadHelpers.IsNullOrEmpty(code))
        {
            return code;
        }
        WordCleaner util = new WordCleaner();
        HtmlFilter filter = new HtmlFilter();
        filter.CheckTag = new TagCheck(util.IsTagAllowed);
        filter.CheckAttr = new AttributeCheck(util.IsAttributeAllowed);
        filter.CheckStyle = new StyleCheck(util.IsStyleAllowed);
        filter.AllowScriptCode = false;
        filter.EditCompleteDocument = false;
        return filter.Apply(code);
    }

    internal bool IsTagAllowed(string tagName)
    {
        // Names are compared exactly as passed, so case matters; tags starting with "v:" or "o:"
        // and a tag named "lang" are refused.
        if (tagName.StartsWith("v:"))
        {
            return false;
        }
        if (tagName.StartsWith("o:"))
        {
            return false;
        }
        if (tagName == "lang") return false;

        return true;
    }

    internal bool IsAttributeAllowed(string tagName, string attrName, string attrValue)
    {
        // Every class attribute is refused, whatever the tag or value.
        if (attrName == "class")
        {
            return false;
        }
        return true;
    }

    internal bool IsStyleAllowed(string tagName, string styleName, string styleValue)
    {
        //过滤word样式表中的mso-标签开头的,ms-标签开头的
        if (styleName.StartsWith("mso-"))
        {
            return false;
        }
        if (styleName.StartsWith("-ms-"))
        {
            return false;
        }
        //过滤无效标签
        if (styleValue == "0pt")
        {
            return false;
        }
        return true;
    }
}
