using System;
using System.IO;
using System.Web;
using System.Web.UI;

namespace EvnoLix
{
	/// <summary>
	/// Path and file name helpers of the editor and its dialogs.
	/// </summary>
	public static partial class EditorUtility
	{
		/// <summary>
		/// Makes a path usable in the browser: "~/x" becomes an absolute path of the application,
		/// "/x" and URLs with a scheme stay as they are, any other path is taken relative to the
		/// folder of the control (or of the request when control is null).
		/// </summary>
		public static string ProcessWebPath(HttpContext context, Control control, string path)
		{
			if (path == null) return null;
			if (path.StartsWith("~"))
				return VirtualPathUtility.ToAbsolute(path, context.Request.ApplicationPath);
			if (path.StartsWith("/") || path.IndexOf("://") != -1)
				return path;
			string dir = control != null ? control.TemplateSourceDirectory : VirtualPathUtility.GetDirectory(context.Request.FilePath);
			return dir.TrimEnd('/') + "/" + path;
		}

		/// <summary>
		/// The physical path of a web path or URL of this site (query and host part dropped).
		/// </summary>
		public static string ProcessPhyPath(HttpContext context, Control control, string path)
		{
			string webpath = ProcessWebPath(context, control, path);
			int i = webpath.IndexOf("://");
			if (i != -1)
			{
				i = webpath.IndexOf('/', i + 3);
				webpath = i == -1 ? "/" : webpath.Substring(i);
			}
			i = webpath.IndexOf('?');
			if (i != -1) webpath = webpath.Substring(0, i);
			return context.Server.MapPath(HttpUtility.UrlDecode(webpath));
		}

		/// <summary>
		/// A file name made of the current time stamp and the extension of filename,
		/// e.g. "20240131235959123.jpg".
		/// </summary>
		public static string GetTimeStampfilename(string filename)
		{
			return DateTime.Now.ToString("yyyyMMddHHmmssfff") + Path.GetExtension(filename);
		}
	}
}
