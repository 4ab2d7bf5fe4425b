/// <summary>HtmlFilter callback: false removes the tag.</summary>
internal delegate bool TagCheck(string tagName);
/// <summary>HtmlFilter callback: false removes the attribute.</summary>
internal delegate bool AttributeCheck(string tagName, string attrName, string attrValue);
/// <summary>HtmlFilter callback: false removes the style property.</summary>
internal delegate bool StyleCheck(string tagName, string styleName, string styleValue);
