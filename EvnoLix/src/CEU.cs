using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Web;

/// <summary>
/// Editor helpers for the dialog pages: the editor setting a dialog is opened with,
/// the gzip header, and appSettings.
/// </summary>
internal static class CEU
{
	/// <summary>
	/// Splits the dialog's <c>setting</c> query value, <c>language[;name=value&amp;...]</c>:
	/// <paramref name="language"/> is the culture name before the ';', <paramref name="setting"/>
	/// the whole value ("" when absent) and <paramref name="editor"/> the name=value pairs after
	/// the ';' (empty when there are none). The editor writes its culture name.
	/// </summary>
	public static void SplitEditorSetting(HttpContext context, out string language, out string setting, out NameValueCollection editor)
	{
		setting = context.Request.QueryString["setting"];
		if (setting == null) setting = "";
		string[] parts = setting.Split(new char[] { ';' }, 2);
		language = parts[0];
		editor = HttpUtility.ParseQueryString(parts.Length > 1 ? parts[1] : "");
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
