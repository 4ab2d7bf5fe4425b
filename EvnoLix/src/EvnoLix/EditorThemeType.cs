namespace EvnoLix
{
	/// <summary>
	/// The theme of the editor: the name of its folder under Themes/ in the client files.
	/// </summary>
	public enum EditorThemeType
	{
		Default
	}
}
