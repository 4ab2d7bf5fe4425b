namespace EvnoLix
{
	/// <summary>What HtmlFilter.Apply returns: HTML (the default) or BBCode.</summary>
	public enum RTEFilterOption
	{
		Default = 0,
		HTML2BBCode
	}

	/// <summary>How HtmlFilter rewrites src and href URLs (NoChange, the default, leaves them).</summary>
	public enum RTEURLType
	{
		NoChange = 0,
		SiteRelative,
		Absolute
	}
}

/// <summary>HtmlFilter callback: false removes the tag.</summary>
internal delegate bool TagCheck(string tagName);
/// <summary>HtmlFilter callback: false removes the attribute.</summary>
internal delegate bool AttributeCheck(string tagName, string attrName, string attrValue);
/// <summary>HtmlFilter callback: false removes the style property.</summary>
internal delegate bool StyleCheck(string tagName, string styleName, string styleValue);
