namespace EvnoLix.Convertor.RTF
{
	/// <summary>
	/// Kind of an RTF token or tree node.
	/// </summary>
	public enum RTFObjectType
	{
		Root,
		Group,
		GroupStart,
		GroupEnd,
		KeyWord,
		Control,
		Text,
		EOF
	}
}
