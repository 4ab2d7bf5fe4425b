using System;
using System.Configuration;
using System.IO;
using System.Web;

/// <summary>
/// Client files of the editor: the folder of the site that holds its pages, scripts,
/// language files and images, and the editor's temporary folder.
/// </summary>
internal static class EditorClientFiles
{
	/// <summary>appSettings key of the client-files folder (a virtual path, default ~/EvnoLixClient).</summary>
	public const string FilesPathKey = "EvnoLixFilesPath";
	/// <summary>appSettings key of the editor's temporary folder.</summary>
	public const string TempPathKey = "EvnoLixTempPath";

	/// <summary>The client-files folder as an absolute virtual path without a trailing slash.</summary>
	public static string FilesAbsolutePath
	{
		get
		{
			string path = ConfigurationManager.AppSettings[FilesPathKey];
			if (path == null || path.Length == 0) path = "~/EvnoLixClient";
			if (path.StartsWith("~")) path = VirtualPathUtility.ToAbsolute(path);
			return path.TrimEnd('/');
		}
	}

	/// <summary>The physical temporary folder from web.config, or "" when none is set.</summary>
	public static string GetEditorTempPath()
	{
		string path = ConfigurationManager.AppSettings[TempPathKey];
		if (path == null || path.Length == 0) return "";
		if (!Path.IsPathRooted(path) && HttpContext.Current != null)
			path = HttpContext.Current.Server.MapPath(path);
		return path;
	}

	public static bool FileExists(string filepath)
	{
		return File.Exists(filepath);
	}

	public static Stream OpenFileStream(string filepath)
	{
		return new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
	}

	/// <summary>The URL of a file in the client-files folder.</summary>
	public static string ResolveResource(HttpContext context, string name)
	{
		return FilesAbsolutePath + "/" + name;
	}
}
