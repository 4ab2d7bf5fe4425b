using System;
using System.Text;
using System.Text.RegularExpressions;
using EvnoLix.Convertor.PDF;

namespace EvnoLix
{
	/// <summary>
	/// The HTML helpers the HTML to PDF conversion uses.
	/// </summary>
	public static partial class EditorUtility
	{
		/// <summary>
		/// Makes the src, href, background and action URLs of html absolute: "/x" against baseUrl
		/// (scheme and host), "x" against urlStart (the folder of the page), "//host/x" with
		/// baseUrl's scheme. URLs with a scheme and "#name" links stay as they are.
		/// </summary>
		public static string ConvertRelativeToAbsoluteRefs(string baseUrl, string urlStart, string html)
		{
			return Regex.Replace(html, @"(\s(?:src|href|background|action)\s*=\s*)(?:""([^""]*)""|'([^']*)'|([^\s>""']+))",
				delegate(Match m)
				{
					string quote = m.Groups[2].Success ? "\"" : m.Groups[3].Success ? "'" : "";
					string url = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
					return m.Groups[1].Value + quote + AbsoluteUrl(baseUrl, urlStart, url) + quote;
				},
				RegexOptions.IgnoreCase);
		}

		private static string AbsoluteUrl(string baseUrl, string urlStart, string url)
		{
			string u = url.Trim();
			if (u.Length == 0 || u.StartsWith("#") || Regex.IsMatch(u, @"^[a-zA-Z][a-zA-Z0-9+.\-]*:"))
				return url;
			if (u.StartsWith("//"))
				return baseUrl.Substring(0, baseUrl.IndexOf(':') + 1) + u;
			if (u.StartsWith("/"))
				return baseUrl.TrimEnd('/') + u;
			return urlStart + u;
		}

		/// <summary>
		/// Removes what carries no content from HTML: comments, XML declarations and processing
		/// instructions, Office namespace tags (o:p and the like) and Mso class names.
		/// </summary>
		public static string CleanUpHTMLCode(string html)
		{
			html = Regex.Replace(html, @"<!--.*?-->", "", RegexOptions.Singleline);
			html = Regex.Replace(html, @"<\?.*?\?>", "", RegexOptions.Singleline);
			html = Regex.Replace(html, @"</?[a-zA-Z]+:[^>]*>", "");
			html = Regex.Replace(html, @"\s+class\s*=\s*(?:""Mso[^""]*""|'Mso[^']*'|Mso\w*)", "", RegexOptions.IgnoreCase);
			return html;
		}

		/// <summary>
		/// Rewrites HTML as well-formed XML: every element closed, attributes quoted, entities
		/// resolved and characters escaped. lowerCase writes names in lower case (else upper case),
		/// declaration puts an XML declaration first, closeEmpty writes empty elements as &lt;br /&gt;
		/// (else &lt;br&gt;&lt;/br&gt;).
		/// </summary>
		public static string ConvertToXml(string html, bool lowerCase, bool declaration, bool closeEmpty)
		{
			HTMLTree tree = new HTMLTree(html);
			StringBuilder sb = new StringBuilder();
			if (declaration)
				sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
			HTMLNode doc = tree.Document;
			if (doc.Nodes.Count == 1 && doc.Nodes[0].TagName == "html" && doc.Text.Trim().Length == 0)
				WriteXml(sb, doc.Nodes[0], lowerCase, closeEmpty);
			else
				WriteXml(sb, doc, lowerCase, closeEmpty);
			return sb.ToString();
		}

		private static void WriteXml(StringBuilder sb, HTMLNode node, bool lowerCase, bool closeEmpty)
		{
			if (node.TagName.Length == 0 || !Regex.IsMatch(node.TagName, @"^[a-z_][a-z0-9_.\-]*$"))
			{
				// Text, or an element whose name XML cannot hold: only its content is kept.
				WriteContent(sb, node, lowerCase, closeEmpty);
				return;
			}
			string name = lowerCase ? node.TagName : node.TagName.ToUpper();
			sb.Append('<').Append(name);
			for (int i = 0; i < node.Param.Count; i++)
			{
				string attr = node.Param[i].Name;
				if (!Regex.IsMatch(attr, @"^[a-z_][a-z0-9_.\-]*$"))
					continue;
				sb.Append(' ').Append(lowerCase ? attr : attr.ToUpper()).Append("=\"")
					.Append(XmlEscape(HTMLTree.HTMLDecode(node.Param[i].Value))).Append('"');
			}
			if (node.Text.Length == 0 && node.Nodes.Count == 0 && closeEmpty && HTMLTree.IsVoid(node.TagName))
			{
				sb.Append(" />");
				return;
			}
			sb.Append('>');
			WriteContent(sb, node, lowerCase, closeEmpty);
			sb.Append("</").Append(name).Append('>');
		}

		private static void WriteContent(StringBuilder sb, HTMLNode node, bool lowerCase, bool closeEmpty)
		{
			sb.Append(XmlEscape(HTMLTree.HTMLDecode(node.Text)));
			for (int i = 0; i < node.Nodes.Count; i++)
				WriteXml(sb, node.Nodes[i], lowerCase, closeEmpty);
		}

		private static string XmlEscape(string text)
		{
			StringBuilder sb = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				switch (c)
				{
					case '&': sb.Append("&amp;"); break;
					case '<': sb.Append("&lt;"); break;
					case '>': sb.Append("&gt;"); break;
					case '"': sb.Append("&quot;"); break;
					default:
						// Control characters XML 1.0 does not allow are left out.
						if (c >= 32 || c == '\t' || c == '\n' || c == '\r')
							sb.Append(c);
						break;
				}
			}
			return sb.ToString();
		}
	}
}
