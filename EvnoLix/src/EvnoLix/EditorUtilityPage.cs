/*
 * Base page for editor utility pages, with per-request checks, localized strings and compressed
 * output. OnInit first rejects suspicious query strings, then loads a string table for the
 * editor's language into the resources field. GetString reads from that table. Render runs inside
 * a ResourceContext built from the same table. OnPreRender turns off browser-history caching and
 * may wrap the response filter in gzip.
 */
using System;
using System.Web.UI;
using System.Collections.Specialized;
using System.Globalization;
using System.Web.UI.HtmlControls;
using EvnoLix.Impl;
using System.Web;
using System.Web.SessionState;

namespace EvnoLix
{
	/// <summary>
	/// EditorUtilityPage has several responsibilities
	/// 1. helper functions to process web path
	/// 2. helper functions to get resources
	/// </summary>
	public class EditorUtilityPage : Page, IRequiresSessionState
	{
		/// <summary>
		/// If any query value contains &lt;, &gt;, a single quote or a double quote, the request
		/// gets a plain 404 body and processing stops. The final throw also stops the calling
		/// OnInit.
		/// </summary>
		public static void CheckQueryString(HttpContext context)
		{
			NameValueCollection querystring = context.Request.QueryString;
			foreach (string key in querystring.AllKeys)
			{
				string value = querystring[key];
				if (!string.IsNullOrEmpty(value) && value.IndexOfAny("<>'\"".ToCharArray()) != -1)
				{
					context.Response.Clear();
					context.Response.StatusCode = 404;
					context.Response.ContentType = "text/html" ;
					context.Response.Write("404-not-found");
					context.Response.Flush();
					context.Response.Close();
					context.Response.End();
					throw new Exception("end");
				}
			}
		}
		internal NameValueCollection resources = new NameValueCollection();

		public EditorUtilityPage()
			: base()
		{
		}

		public NameValueCollection GetResources()
		{
			return resources;
		}

		protected override void OnInit(EventArgs e)
		{
			CheckQueryString(Context);
			if (Context != null)
			{
				if (this.Site == null || !this.Site.DesignMode)
				{

					string language;
					string setting;
					NameValueCollection editor; // editor resources
					CEU.SplitEditorSetting(Context, out language, out setting, out editor);

					// CultureInfo throws on a null or unknown name; in that case the empty catch
					// leaves uiCulture null and the current UI culture is used instead.
					CultureInfo uiCulture = null;
					try
					{

						uiCulture = new CultureInfo(language);
					}
					catch { }
					if (uiCulture == null)
						uiCulture = CultureInfo.CurrentUICulture;
					resources = Resource.LoadResources(Context, null, uiCulture);
				}
			}
			base.OnInit(e);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			if (Context != null)
			{
				// Base pre-render runs first, so controls finish their own pre-render work before
				// caching and compression are set.
				Response.Cache.SetAllowResponseInBrowserHistory(false);
				if (CEU.AddGZipHeader(Context))
				{
					Response.Filter = GZipHelper.CreateGZipStream(new System.IO.BufferedStream(Response.Filter));
				}
			}
		}



		protected override void Render(HtmlTextWriter writer)
		{
			if (Context == null)
			{
				base.Render(writer);
				return;
			}
			using (new ResourceContext(writer, Context, resources, false))
			{
				base.Render(writer);
			}
		}

		public string GetString(string key)
		{
			string value = resources[key];
			if (value == null)
			{
				// A missing key shows up visibly in the page, for example "Save" becomes
				// "[[Save]]".
				return "[[" + key + "]]";
			}
			else
				return value;
		}

		public string ProcessWebPath(string path)
		{
			return EditorUtility.ProcessWebPath(Context, this, path);
		}

		public static string ApplicationPath
		{
			get
			{
				string result = HttpContext.Current.Request.ApplicationPath;
				// The root application path "/" becomes empty, so callers can add "/file" without
				// getting a double slash; "/app" is returned as is.
				if (result == "/")
				{
					return String.Empty;
				}
				else
				{
					return result;
				}
			}
			
		}
	}


}
