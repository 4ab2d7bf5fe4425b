using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Web;
using System.Web.SessionState;

/// <summary>
/// Editor helpers for the dialog pages: the editor setting a dialog is opened with,
/// the gzip header, and appSettings.
/// </summary>
internal static class CEU
{
	/// <summary>Session key prefix under which an editor keeps the settings its dialogs read.</summary>
	public const string SessionKeyPrefix = "EvnoLix.Editor.Setting:";

	/// <summary>
	/// Splits the dialog's <c>setting</c> query value, written by the editor as
	/// <c>language;key</c>: <paramref name="language"/> is the culture name before the ';',
	/// <paramref name="setting"/> the whole value ("" when absent) and <paramref name="editor"/> the
	/// settings the editor stored in the session under the key (empty when there are none).
	/// </summary>
	public static void SplitEditorSetting(HttpContext context, out string language, out string setting, out NameValueCollection editor)
	{
		setting = context.Request.QueryString["setting"];
		if (setting == null) setting = "";
		string[] parts = setting.Split(new char[] { ';' }, 2);
		language = parts[0];
		editor = null;
		HttpSessionState session = context.Session;
		if (parts.Length > 1 && session != null)
			editor = session[SessionKeyPrefix + parts[1]] as NameValueCollection;
		if (editor == null)
			editor = new NameValueCollection();
	}

	/// <summary>
	/// Adds "Content-Encoding: gzip" and returns true when the browser accepts gzip;
	/// otherwise leaves the response alone and returns false.
	/// </summary>
	public static bool AddGZipHeader(HttpContext context)
	{
		string accept = context.Request.Headers["Accept-Encoding"];
		if (accept == null || accept.ToLower().IndexOf("gzip") == -1)
			return false;
		context.Response.AppendHeader("Content-Encoding", "gzip");
		return true;
	}

	public static string GetAppSetting(string key)
	{
		return ConfigurationManager.AppSettings[key];
	}
}
