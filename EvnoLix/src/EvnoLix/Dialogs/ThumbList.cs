/*
 * Renders one page of a folder's images as an HTML table of thumbnails with a pager row.
 * RenderContents calls GetImages, which lists the folder through FileStorage, keeps files whose
 * names end with one of the filters and sorts them with ItemComparer. It then cuts out the page
 * named in the query string and writes Columns cells per row. Pager links rebuild the current URL
 * with only the page value changed, so other query values survive paging.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EvnoLix.Impl;

namespace EvnoLix.Dialogs
{
	/// <summary>
	/// The gallery's thumbnail grid: the images of folder VPath under VRoot that match Type
	/// ("*.*" for every image type of the settings, else "*.ext"), ordered by Sort
	/// ("" by name, DateDesc, DateAsc, SizeDesc, SizeAsc), Columns x Rows a page, each at most
	/// Width x Height pixels. A click on a thumbnail calls the page's SelectImage(url).
	/// The page shown is the query value "page" (from 1).
	/// </summary>
	public class ThumbList : WebControl
	{
		public string VRoot { get; set; }
		public string VPath { get; set; }
		public string Type { get; set; }
		public int Columns { get; set; }
		public int Rows { get; set; }
		public string Sort { get; set; }

		/// <summary>
		/// The control's own element is the table; RenderContents writes its rows directly.
		/// </summary>
		public ThumbList() : base(HtmlTextWriterTag.Table)
		{
		}

		// Width and Height size the thumbnails, not the grid.
		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			// The base method is not called, so Style, Width and Height are not written on the
			// table element.
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			if (CssClass.Length > 0)
				writer.AddAttribute(HtmlTextWriterAttribute.Class, CssClass);
		}

		ArrayList GetImages()
		{
			FileStorage storage = FileStorage.CreateInstance(Context);
			storage.VirtualRoot = VRoot;
			ArrayList filters = new ArrayList();
			// An empty or "*.*" Type uses the settings' image filters; otherwise "*.jpg" becomes
			// ".jpg", matched as a name suffix ignoring case.
			if (Type == null || Type == "" || Type == "*.*")
				filters = EditorProvider.CreateInstance(Context).LoadSecurity().ImageFilters;
			else
				filters.Add(Type.TrimStart('*'));
			ArrayList images = new ArrayList();
			foreach (FileItem item in storage.GetFileItems(VPath))
			{
				foreach (string filter in filters)
				{
					// Empty filters are skipped because every name ends with the empty string; the
					// break adds a file only once when several filters match.
					if (filter.Length > 0 && item.Name.EndsWith(filter, StringComparison.OrdinalIgnoreCase))
					{
						images.Add(item);
						break;
					}
				}
			}
			images.Sort(new ItemComparer(Sort));
			return images;
		}

		class ItemComparer : IComparer
		{
			string sort;
			public ItemComparer(string sort)
			{
				this.sort = sort;
			}
			public int Compare(object x, object y)
			{
				FileItem a = (FileItem)x, b = (FileItem)y;
				switch (sort)
				{
					case "DateDesc": return b.LastWriteTime.CompareTo(a.LastWriteTime);
					case "DateAsc": return a.LastWriteTime.CompareTo(b.LastWriteTime);
					case "SizeDesc": return b.Length.CompareTo(a.Length);
					case "SizeAsc": return a.Length.CompareTo(b.Length);
				}
				// Any other Sort value, null or "" included, orders by name ignoring case.
				return String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
			}
		}

		protected override void RenderContents(HtmlTextWriter writer)
		{
			ArrayList images = GetImages();
			// Zero or negative Columns and Rows count as 1, so pagesize is never 0.
			int columns = Math.Max(1, Columns), pagesize = columns * Math.Max(1, Rows);
			// Ceiling division: 23 images with pagesize 10 give (23 + 9) / 10 = 3 pages; an empty
			// folder still gives one page.
			int pages = Math.Max(1, (images.Count + pagesize - 1) / pagesize);
			int page;
			// A missing, unparsable or out-of-range page value shows page 1.
			if (!int.TryParse(Context.Request.QueryString["page"], out page) || page < 1 || page > pages)
				page = 1;
			// Width and Height are taken as plain numbers, whatever their unit.
			int width = (int)Width.Value, height = (int)Height.Value;
			// Example: page 3 of 23 images with pagesize 10 shows indexes 20 to 22.
			int first = (page - 1) * pagesize, last = Math.Min(images.Count, first + pagesize);
			for (int i = first; i < last; i++)
			{
				FileItem item = (FileItem)images[i];
				if ((i - first) % columns == 0)
					writer.Write("<tr>");
				// Each cell is 10 pixels wider than the thumbnail's maximum width.
				writer.Write("<td class=\"thumb\" align=\"center\" valign=\"bottom\" style=\"width:{0}px\">", width + 10);
				// The URL goes into both src and a url attribute, and the onclick handler passes
				// the url attribute to SelectImage.
				writer.Write("<img class=\"thumbimg\" src=\"{0}\" url=\"{0}\" alt=\"{1}\" title=\"{1} ({2})\" style=\"max-width:{3}px;max-height:{4}px;cursor:pointer\" onclick=\"SelectImage(this.getAttribute('url'))\" />",
					HttpUtility.HtmlAttributeEncode(item.Url), HttpUtility.HtmlAttributeEncode(item.Name), FileStorage.FormatSize(item.Length), width, height);
				writer.Write("<br/>{0}</td>", HttpUtility.HtmlEncode(item.Name));
				// A row closes after its last column or after the last image, so a short final row
				// is closed too.
				if ((i - first) % columns == columns - 1 || i == last - 1)
					writer.Write("</tr>");
			}
			if (pages > 1)
			{
				writer.Write("<tr><td colspan=\"{0}\" class=\"pager\">", columns);
				for (int p = 1; p <= pages; p++)
				{
					if (p == page)
						writer.Write(" <b>{0}</b>", p);
					else
						writer.Write(" <a href=\"{0}\">{1}</a>", HttpUtility.HtmlAttributeEncode(PageUrl(p)), p);
				}
				writer.Write("</td></tr>");
			}
		}

		string PageUrl(int page)
		{
			System.Collections.Specialized.NameValueCollection query = HttpUtility.ParseQueryString(Context.Request.Url.Query);
			query["page"] = page.ToString();
			// FilePath leaves out any path info of the request URL.
			return Context.Request.FilePath + "?" + query.ToString();
		}
	}
}
