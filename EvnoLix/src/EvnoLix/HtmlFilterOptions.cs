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
