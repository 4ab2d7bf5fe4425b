using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EvnoLix.Convertor.PDF
{
	public enum CssType
	{
		ForAll
	}

	public enum FormFieldType
	{
		Text,
		Password,
		CheckBox,
		Radio,
		Button,
		Hidden,
		TextArea,
		Select
	}

	public enum PositionType
	{
		Static,
		Absolute,
		Relative
	}

	/// <summary>
	/// An HTML document parsed into a tree of nodes, with the helpers that read HTML values.
	/// </summary>
	public class HTMLTree
	{
		public static string defaultFontName = "Times New Roman";
		// Twice the point size of plain text.
		public static uint defaultFontSize = 24;

		private static readonly string[] voidTags = { "area", "base", "basefont", "br", "col", "embed", "frame", "hr", "img", "input", "isindex", "link", "meta", "param", "source", "track", "wbr" };
		// Elements whose content is not parsed as HTML.
		private static readonly string[] rawTags = { "script", "style", "title", "textarea" };
		// Elements that start on a line of their own; white space next to them is dropped.
		private static readonly string[] blockTags = { "address", "blockquote", "body", "br", "caption", "center", "col", "colgroup", "dd", "div", "dl", "dt", "fieldset", "form", "h1", "h2", "h3", "h4", "h5", "h6", "head", "hr", "html", "li", "ol", "option", "p", "pre", "select", "table", "tbody", "td", "tfoot", "th", "thead", "title", "tr", "ul" };
		// Elements that hold only other elements; text directly inside them is dropped.
		private static readonly string[] containerTags = { "html", "head", "table", "thead", "tbody", "tfoot", "tr", "colgroup", "ul", "ol", "dl", "select" };
		// Elements that end an open paragraph.
		private static readonly string[] closePTags = { "address", "blockquote", "center", "div", "dl", "fieldset", "form", "h1", "h2", "h3", "h4", "h5", "h6", "hr", "ol", "p", "pre", "table", "ul" };
		private static readonly string[] scopeTags = { "table", "td", "th", "caption", "button", "object" };

		private HTMLNode _document;
		private ArrayList _open;
		private string _title = "";

		public HTMLTree(string html)
		{
			_document = new HTMLNode("html", new HTMLParamCollection(), null);
			_open = new ArrayList();
			_open.Add(_document);
			Parse(html == null ? "" : html);
			Normalize(_document, false);
		}

		// The parsed document (everything, including what lies outside the html element).
		internal HTMLNode Document
		{
			get { return _document; }
		}

		internal static bool IsVoid(string tagName)
		{
			return Array.IndexOf(voidTags, tagName) >= 0;
		}

		public string Title
		{
			get { return HTMLDecode(_title).Trim(); }
		}

		// The html element, or the whole document when it has none.
		public HTMLNode RootNode
		{
			get
			{
				for (int i = 0; i < _document.Nodes.Count; i++)
				{
					if (_document.Nodes[i].TagName == "html")
						return _document.Nodes[i];
				}
				return _document;
			}
		}

		public HTMLNode BodyNode
		{
			get { return Find(_document, "body"); }
		}

		private static HTMLNode Find(HTMLNode node, string tagName)
		{
			if (node.TagName == tagName)
				return node;
			for (int i = 0; i < node.Nodes.Count; i++)
			{
				HTMLNode found = Find(node.Nodes[i], tagName);
				if (found != null)
					return found;
			}
			return null;
		}

		#region parsing
		private HTMLNode Current
		{
			get { return (HTMLNode)_open[_open.Count - 1]; }
		}

		private void Parse(string html)
		{
			int pos = 0;
			int len = html.Length;
			while (pos < len)
			{
				int lt = html.IndexOf('<', pos);
				if (lt < 0)
				{
					AddText(html.Substring(pos));
					break;
				}
				char next = lt + 1 < len ? html[lt + 1] : '\0';
				if (html.Substring(lt).StartsWith("<!--"))
				{
					AddText(html.Substring(pos, lt - pos));
					int end = html.IndexOf("-->", lt + 4);
					pos = end < 0 ? len : end + 3;
				}
				else if (next == '!' || next == '?')
				{
					AddText(html.Substring(pos, lt - pos));
					int end = html.IndexOf('>', lt);
					pos = end < 0 ? len : end + 1;
				}
				else if (next == '/' && lt + 2 < len && char.IsLetter(html[lt + 2]))
				{
					AddText(html.Substring(pos, lt - pos));
					int p = lt + 2;
					string name = ReadName(html, ref p);
					int end = html.IndexOf('>', p);
					pos = end < 0 ? len : end + 1;
					CloseTag(name);
				}
				else if (char.IsLetter(next))
				{
					AddText(html.Substring(pos, lt - pos));
					pos = ReadStartTag(html, lt + 1);
				}
				else
				{
					// A '<' that starts no tag is text.
					AddText(html.Substring(pos, lt + 1 - pos));
					pos = lt + 1;
				}
			}
		}

		private static string ReadName(string html, ref int p)
		{
			int start = p;
			while (p < html.Length && !char.IsWhiteSpace(html[p]) && html[p] != '>' && html[p] != '/' && html[p] != '=')
				p++;
			return html.Substring(start, p - start).ToLower();
		}

		// Reads a start tag (p is just after '<') with its attributes; returns the position after it.
		private int ReadStartTag(string html, int p)
		{
			int len = html.Length;
			string name = ReadName(html, ref p);
			HTMLParamCollection attrs = new HTMLParamCollection();
			bool selfClose = false;
			while (p < len)
			{
				while (p < len && char.IsWhiteSpace(html[p]))
					p++;
				if (p >= len)
					break;
				if (html[p] == '>')
				{
					p++;
					break;
				}
				if (html[p] == '/')
				{
					selfClose = true;
					p++;
					continue;
				}
				string attrName = ReadName(html, ref p);
				if (attrName.Length == 0)
				{
					p++;
					continue;
				}
				selfClose = false;
				string value = "";
				int q = p;
				while (q < len && char.IsWhiteSpace(html[q]))
					q++;
				if (q < len && html[q] == '=')
				{
					q++;
					while (q < len && char.IsWhiteSpace(html[q]))
						q++;
					if (q < len && (html[q] == '"' || html[q] == '\''))
					{
						int end = html.IndexOf(html[q], q + 1);
						if (end < 0)
							end = len;
						value = html.Substring(q + 1, end - q - 1);
						q = Math.Min(end + 1, len);
					}
					else
					{
						int start = q;
						while (q < len && !char.IsWhiteSpace(html[q]) && html[q] != '>')
							q++;
						value = html.Substring(start, q - start);
					}
					p = q;
				}
				if (attrs.ByName(attrName) == null)
					attrs.Add(new Param(attrName, value));
			}

			HTMLNode node = OpenTag(name, attrs);
			if (node != null && Array.IndexOf(rawTags, name) >= 0 && !selfClose)
			{
				// The content runs up to the matching end tag.
				int end = CultureInfo.InvariantCulture.CompareInfo.IndexOf(html, "</" + name, p, CompareOptions.IgnoreCase);
				if (end < 0)
					end = len;
				string content = html.Substring(p, end - p);
				if (name == "title" || name == "textarea")
					node.Text = content;
				if (name == "title" && _title.Length == 0)
					_title = content;
				int close = html.IndexOf('>', end);
				p = close < 0 ? len : close + 1;
				_open.Remove(node);
			}
			else if (node != null && selfClose)
				_open.Remove(node);
			return p;
		}

		private void AddText(string text)
		{
			if (text.Length == 0)
				return;
			HTMLNode cur = Current;
			int n = cur.Nodes.Count;
			// Text next to text (split by a comment) joins it.
			if (n > 0 && cur.Nodes[n - 1].IsText)
				cur.Nodes[n - 1].Text += text;
			else
			{
				HTMLNode t = new HTMLNode("", new HTMLParamCollection(), cur);
				t.Text = text;
				cur.Nodes.Add(t);
			}
		}

		private HTMLNode OpenTag(string name, HTMLParamCollection attrs)
		{
			// html, head and body appear once; repeated tags only add their attributes.
			if (name == "html" || name == "head" || name == "body")
			{
				HTMLNode existing = Find(_document, name);
				if (existing != null)
				{
					for (int i = 0; i < attrs.Count; i++)
					{
						if (existing.Param.ByName(attrs[i].Name) == null)
							existing.Param.Add(attrs[i]);
					}
					return null;
				}
			}

			// End tags HTML leaves out.
			if (name == "p" || Array.IndexOf(closePTags, name) >= 0)
				CloseOpen(new string[] { "p" }, scopeTags);
			if (name == "li")
				CloseOpen(new string[] { "li" }, new string[] { "ul", "ol", "table", "td", "th" });
			else if (name == "dt" || name == "dd")
				CloseOpen(new string[] { "dt", "dd" }, new string[] { "dl", "table", "td", "th" });
			else if (name == "tr")
				CloseOpen(new string[] { "tr" }, new string[] { "table" });
			else if (name == "td" || name == "th")
				CloseOpen(new string[] { "td", "th" }, new string[] { "tr", "table" });
			else if (name == "thead" || name == "tbody" || name == "tfoot")
				CloseOpen(new string[] { "thead", "tbody", "tfoot" }, new string[] { "table" });
			else if (name == "option")
				CloseOpen(new string[] { "option" }, new string[] { "select" });
			else if (name == "body")
				CloseOpen(new string[] { "head" }, new string[0]);

			HTMLNode node = new HTMLNode(name, attrs, Current);
			Current.Nodes.Add(node);
			if (Array.IndexOf(voidTags, name) < 0)
				_open.Add(node);
			return node;
		}

		// Closes the innermost open element named in names, unless one named in stops comes first.
		private void CloseOpen(string[] names, string[] stops)
		{
			for (int i = _open.Count - 1; i > 0; i--)
			{
				string tag = ((HTMLNode)_open[i]).TagName;
				if (Array.IndexOf(names, tag) >= 0)
				{
					_open.RemoveRange(i, _open.Count - i);
					return;
				}
				if (Array.IndexOf(stops, tag) >= 0)
					return;
			}
		}

		private void CloseTag(string name)
		{
			for (int i = _open.Count - 1; i > 0; i--)
			{
				string tag = ((HTMLNode)_open[i]).TagName;
				if (tag == name)
				{
					_open.RemoveRange(i, _open.Count - i);
					return;
				}
				// An end tag does not close anything outside the table it is in.
				if (tag == "table" && name != "table")
					return;
			}
		}

		private static bool IsBlock(HTMLNode node)
		{
			return !node.IsText && Array.IndexOf(blockTags, node.TagName) >= 0;
		}

		/// <summary>
		/// Collapses white space as a browser does, drops the white space next to block elements and
		/// the text inside table and list structure, and moves each element's leading text into its
		/// Text (the rest of its text stays in text nodes between its child elements).
		/// </summary>
		private static void Normalize(HTMLNode node, bool pre)
		{
			pre = pre || node.TagName == "pre";
			ArrayList kids = node.Nodes.List;
			for (int i = 0; i < kids.Count; i++)
			{
				HTMLNode t = (HTMLNode)kids[i];
				if (!t.IsText)
					continue;
				// (A fragment's text lies in the document node, which has no parent.)
				if (Array.IndexOf(containerTags, node.TagName) >= 0 && node.Parent != null)
				{
					kids.RemoveAt(i--);
					continue;
				}
				HTMLNode prev = i > 0 ? (HTMLNode)kids[i - 1] : null;
				HTMLNode next = i + 1 < kids.Count ? (HTMLNode)kids[i + 1] : null;
				bool lineStart = prev == null ? IsBlock(node) : IsBlock(prev);
				if (pre)
				{
					// Lines of preformatted text are kept, each line break becomes a br.
					string text = t.Text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");
					if (prev == null && text.StartsWith("\n"))
						text = text.Substring(1);
					string[] lines = text.Split('\n');
					kids.RemoveAt(i);
					for (int l = 0; l < lines.Length; l++)
					{
						if (l > 0)
							kids.Insert(i++, new HTMLNode("br", new HTMLParamCollection(), node));
						if (lines[l].Length > 0)
						{
							HTMLNode line = new HTMLNode("", new HTMLParamCollection(), node);
							line.Text = lines[l];
							kids.Insert(i++, line);
						}
					}
					i--;
					continue;
				}
				t.Text = Regex.Replace(t.Text, @"[ \t\r\n\f]+", " ");
				if (lineStart)
					t.Text = t.Text.TrimStart(' ');
				if (t.Text.Length == 0 || (t.Text == " " && ((next == null && IsBlock(node)) || (next != null && IsBlock(next)))))
					kids.RemoveAt(i--);
			}
			if (kids.Count > 0 && ((HTMLNode)kids[0]).IsText)
			{
				node.Text += ((HTMLNode)kids[0]).Text;
				kids.RemoveAt(0);
			}
			for (int i = 0; i < kids.Count; i++)
				Normalize((HTMLNode)kids[i], pre);
		}
		#endregion

		#region value helpers
		public static string HTMLDecode(string text)
		{
			return System.Net.WebUtility.HtmlDecode(text);
		}

		/// <summary>
		/// A size (font size, width, height, padding) from an HTML or CSS value, in points: numbers
		/// and px/pt are taken as they are, em and % are relative to the default font size; the font
		/// size keywords give their usual sizes.
		/// </summary>
		public static int SizeFromHTML(string value)
		{
			int normal = (int)(defaultFontSize / 2);
			string v = value.Trim().ToLower();
			switch (v)
			{
				case "xx-small": return normal * 9 / 16;
				case "x-small": return normal * 10 / 16;
				case "small": case "smaller": return normal * 13 / 16;
				case "medium": return normal;
				case "large": case "larger": return normal * 18 / 16;
				case "x-large": return normal * 24 / 16;
				case "xx-large": return normal * 32 / 16;
			}
			Match m = Regex.Match(v, @"^([+-]?[0-9]*\.?[0-9]+)\s*([a-z%]*)");
			if (!m.Success)
				return normal;
			double d = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
			switch (m.Groups[2].Value)
			{
				case "em": d *= normal; break;
				case "%": d = d * normal / 100; break;
				case "in": d *= 72; break;
				case "cm": d *= 72 / 2.54; break;
				case "mm": d *= 72 / 25.4; break;
			}
			// The legacy font sizes +n and -n are relative to size 3.
			if (m.Groups[1].Value.StartsWith("+") || m.Groups[1].Value.StartsWith("-"))
				d += 3;
			return (int)Math.Round(d);
		}

		/// <summary>
		/// A colour from #rgb, #rrggbb, rgb(r,g,b) or a colour name; Color.Empty when none is given.
		/// </summary>
		public static Color ColorFromHTML(string value)
		{
			string v = value.Trim().ToLower();
			try
			{
				if (v.StartsWith("#"))
				{
					string hex = v.Substring(1);
					if (hex.Length == 3)
						hex = new string(new char[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
					int rgb = int.Parse(hex.Substring(0, 6), NumberStyles.HexNumber);
					return Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
				}
				Match m = Regex.Match(v, @"^rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)");
				if (m.Success)
					return Color.FromArgb(Math.Min(255, int.Parse(m.Groups[1].Value)), Math.Min(255, int.Parse(m.Groups[2].Value)), Math.Min(255, int.Parse(m.Groups[3].Value)));
				if (v.Length == 0 || v == "transparent")
					return Color.Empty;
				if (Regex.IsMatch(v, "^[0-9a-f]{6}$"))
					return ColorFromHTML("#" + v);
				Color c = Color.FromName(v);
				if (c.IsKnownColor)
					return c;
			}
			catch (FormatException)
			{
			}
			catch (ArgumentException)
			{
			}
			return Color.Empty;
		}

		public static Alignment AlignFromHtml(string value)
		{
			switch (value.Trim().ToLower())
			{
				case "left": return Alignment.Left;
				case "center": case "middle": return Alignment.Center;
				case "right": return Alignment.Right;
			}
			return Alignment.Default;
		}

		// A CSS property of the node's style, or else the attribute of the same meaning; null if none.
		private static string StyleValue(HTMLNode node, string cssName, string attrName)
		{
			int i = node.Css.Css.IndexOf(cssName, CssType.ForAll, "");
			if (i != -1)
				return node.Css.Css[i].Value.Trim();
			if (attrName != null)
			{
				Param p = node.Param.ByName(attrName);
				if (p != null)
					return p.Value.Trim();
			}
			return null;
		}

		/// <summary>
		/// Reads the box style of a table or cell: width, height, alignment, background and border.
		/// </summary>
		public static void ParseRectStyleFromHTML(HTMLNode node, RectStyle style)
		{
			string v = StyleValue(node, "width", "width");
			if (v != null && !v.EndsWith("%") && v != "auto")
			{
				style.Width = SizeFromHTML(v);
				style.OriginWidth = style.Width;
			}
			v = StyleValue(node, "height", "height");
			if (v != null && !v.EndsWith("%") && v != "auto")
				style.Height = SizeFromHTML(v);
			v = StyleValue(node, "align", null);
			if (v != null)
				style.Align = AlignFromHtml(v);
			v = StyleValue(node, "background-color", "bgcolor");
			if (v != null && ColorFromHTML(v) != Color.Empty)
				style.BGColor = ColorFromHTML(v);

			int width = -1;
			Color color = Color.Black;
			Param border = node.Param.ByName("border");
			if (border != null)
				width = border.Value.Trim().Length == 0 ? 1 : SizeFromHTML(border.Value);
			v = StyleValue(node, "border", null);
			if (v != null)
			{
				// border: <width> <style> <colour>, in any order.
				width = 1;
				foreach (string part in v.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				{
					if (part == "none" || part == "hidden")
						width = 0;
					else if (char.IsDigit(part[0]))
						width = SizeFromHTML(part);
					else if (ColorFromHTML(part) != Color.Empty)
						color = ColorFromHTML(part);
				}
			}
			v = StyleValue(node, "border-color", "bordercolor");
			if (v != null && ColorFromHTML(v) != Color.Empty)
				color = ColorFromHTML(v);
			if (width >= 0)
			{
				RectBorder[] sides = { style.LeftBorder, style.RightBorder, style.TopBorder, style.BottomBorder };
				foreach (RectBorder side in sides)
				{
					side.Type = width > 0 ? RectBorderType.Solid : RectBorderType.None;
					side.Width = width;
					side.BorderColor = color;
				}
			}
		}

		/// <summary>
		/// Reads the position and width of a div.
		/// </summary>
		public static void ParseDivStyle(HTMLNode node, DivPos pos)
		{
			string v = StyleValue(node, "width", "width");
			if (v != null && !v.EndsWith("%") && v != "auto")
				pos.Width = SizeFromHTML(v);
			v = StyleValue(node, "position", null);
			if (v != null)
			{
				switch (v.ToLower())
				{
					case "absolute": case "fixed": pos.PosType = PositionType.Absolute; break;
					case "relative": pos.PosType = PositionType.Relative; break;
				}
			}
			v = StyleValue(node, "left", null);
			if (v != null && v != "auto")
				pos.Left = SizeFromHTML(v);
			v = StyleValue(node, "top", null);
			if (v != null && v != "auto")
				pos.Top = SizeFromHTML(v);
		}

		public static bool IsForm(string tagName)
		{
			return tagName == "input" || tagName == "textarea" || tagName == "select";
		}
		#endregion
	}

	/// <summary>
	/// An element, or (with an empty TagName) a piece of text between elements. Text is the text
	/// before the element's first child element.
	/// </summary>
	public class HTMLNode
	{
		private string _tagName;
		private string _text = "";
		private HTMLParamCollection _param;
		private HTMLCss _css;
		private HTMLNodeCollection _nodes = new HTMLNodeCollection();
		private HTMLNode _parent;

		public HTMLNode(string tagName, HTMLParamCollection param, HTMLNode parent)
		{
			_tagName = tagName;
			_param = param;
			_parent = parent;
		}

		public string TagName
		{
			get { return _tagName; }
		}

		// The id (or an a element's name) in lower case, the form links look anchors up in; "" if none.
		public string ID
		{
			get
			{
				Param p = _param.ByName("id");
				if (p == null && _tagName == "a")
					p = _param.ByName("name");
				return p == null ? string.Empty : p.Value.Trim().ToLower();
			}
		}

		public HTMLCss Css
		{
			get
			{
				if (_css == null)
					_css = new HTMLCss(this);
				return _css;
			}
		}

		public HTMLParamCollection Param
		{
			get { return _param; }
		}

		public bool HasText
		{
			get { return _text.Length > 0; }
		}

		public string Text
		{
			get { return _text; }
			set { _text = value == null ? "" : value; }
		}

		public HTMLNodeCollection Nodes
		{
			get { return _nodes; }
		}

		public HTMLNode Parent
		{
			get { return _parent; }
		}

		internal bool IsText
		{
			get { return _tagName.Length == 0; }
		}

		// The width the element asks for, -1 when none (or a percentage).
		public int Width
		{
			get
			{
				string v = null;
				int i = Css.Css.IndexOf("width", CssType.ForAll, "");
				if (i != -1)
					v = Css.Css[i].Value.Trim();
				if (v == null || v.EndsWith("%") || v == "auto")
					return -1;
				return HTMLTree.SizeFromHTML(v);
			}
		}
	}

	public class HTMLNodeCollection
	{
		private ArrayList _list = new ArrayList();

		public int Count
		{
			get { return _list.Count; }
		}

		public HTMLNode this[int index]
		{
			get { return (HTMLNode)_list[index]; }
		}

		public void Add(HTMLNode node)
		{
			_list.Add(node);
		}

		internal ArrayList List
		{
			get { return _list; }
		}
	}

	/// <summary>
	/// The style of an element: the declarations of its style attribute, then the presentational
	/// attributes that stand for styles (align, width, height; size, color and face of font).
	/// </summary>
	public class HTMLCss
	{
		private CssCollection _css = new CssCollection();

		public HTMLCss(HTMLNode node)
		{
			Param style = node.Param.ByName("style");
			if (style != null)
			{
				foreach (string decl in HTMLTree.HTMLDecode(style.Value).Split(';'))
				{
					int colon = decl.IndexOf(':');
					if (colon <= 0)
						continue;
					string name = decl.Substring(0, colon).Trim().ToLower();
					string value = Regex.Replace(decl.Substring(colon + 1), @"!\s*important", "", RegexOptions.IgnoreCase).Trim();
					_css.Add(new CssItem(name, value, CssType.ForAll, ""));
					if (name == "text-align")
						_css.Add(new CssItem("align", value, CssType.ForAll, ""));
				}
			}
			string[] attrs = node.TagName == "font" || node.TagName == "basefont"
				? new string[] { "align", "width", "height", "size", "color", "face" }
				: new string[] { "align", "width", "height" };
			foreach (string name in attrs)
			{
				Param p = node.Param.ByName(name);
				if (p != null)
					_css.Add(new CssItem(name, p.Value, CssType.ForAll, ""));
			}
		}

		public CssCollection Css
		{
			get { return _css; }
		}
	}

	public class CssCollection
	{
		private ArrayList _items = new ArrayList();

		public int Count
		{
			get { return _items.Count; }
		}

		public CssItem this[int index]
		{
			get { return (CssItem)_items[index]; }
		}

		public void Add(CssItem item)
		{
			_items.Add(item);
		}

		// The first item of that name, type and selector; -1 if there is none.
		public int IndexOf(string name, CssType type, string selector)
		{
			for (int i = 0; i < _items.Count; i++)
			{
				CssItem item = (CssItem)_items[i];
				if (item.Type == type && item.Selector == selector && string.Compare(item.Name, name, true, CultureInfo.InvariantCulture) == 0)
					return i;
			}
			return -1;
		}
	}

	public class CssItem
	{
		private string _name;
		private string _value;
		private CssType _type;
		private string _selector;

		public CssItem(string name, string value, CssType type, string selector)
		{
			_name = name;
			_value = value;
			_type = type;
			_selector = selector;
		}

		public string Name
		{
			get { return _name; }
		}

		public string Value
		{
			get { return _value; }
		}

		public CssType Type
		{
			get { return _type; }
		}

		public string Selector
		{
			get { return _selector; }
		}
	}

	public class HTMLParamCollection
	{
		private ArrayList _items = new ArrayList();

		public int Count
		{
			get { return _items.Count; }
		}

		public Param this[int index]
		{
			get { return (Param)_items[index]; }
		}

		public void Add(Param param)
		{
			_items.Add(param);
		}

		// The attribute of that name (any case); null if the element has none.
		public Param ByName(string name)
		{
			for (int i = 0; i < _items.Count; i++)
			{
				if (string.Compare(((Param)_items[i]).Name, name, true, CultureInfo.InvariantCulture) == 0)
					return (Param)_items[i];
			}
			return null;
		}
	}

	/// <summary>
	/// An attribute of an element, its value as written in the HTML.
	/// </summary>
	public class Param
	{
		private string _name;
		private string _value;

		public Param(string name, string value)
		{
			_name = name;
			_value = value;
		}

		public string Name
		{
			get { return _name; }
		}

		public string Value
		{
			get { return _value; }
		}
	}

	/// <summary>
	/// A form control element (input, textarea, select): its kind, value and width.
	/// </summary>
	public class HTMLForm
	{
		private FormFieldType _type = FormFieldType.Text;
		private string _value = "";
		private int _width = 120;

		public HTMLForm(HTMLNode node)
		{
			Param p;
			if (node.TagName == "textarea")
			{
				_type = FormFieldType.TextArea;
				_value = HTMLTree.HTMLDecode(node.Text);
			}
			else if (node.TagName == "select")
				_type = FormFieldType.Select;
			else
			{
				p = node.Param.ByName("type");
				switch (p == null ? "text" : p.Value.Trim().ToLower())
				{
					case "password": _type = FormFieldType.Password; break;
					case "checkbox": _type = FormFieldType.CheckBox; break;
					case "radio": _type = FormFieldType.Radio; break;
					case "hidden": _type = FormFieldType.Hidden; break;
					case "submit": case "reset": case "button": case "image": _type = FormFieldType.Button; break;
					default: _type = FormFieldType.Text; break;
				}
				p = node.Param.ByName("value");
				if (p != null)
					_value = HTMLTree.HTMLDecode(p.Value);
			}
			p = node.Param.ByName("size");
			int size;
			if (p != null && int.TryParse(p.Value.Trim(), out size))
				_width = size * 7;
			if (node.Width > 0)
				_width = node.Width;
		}

		public FormFieldType Type
		{
			get { return _type; }
		}

		public string Value
		{
			get { return _value; }
		}

		public int Width
		{
			get { return _width; }
		}
	}

	/// <summary>
	/// Position and width of a div.
	/// </summary>
	public class DivPos
	{
		private int _width = -1;
		private int _left;
		private int _top;
		private PositionType _posType = PositionType.Static;

		public int Width
		{
			get { return _width; }
			set { _width = value; }
		}

		public int Left
		{
			get { return _left; }
			set { _left = value; }
		}

		public int Top
		{
			get { return _top; }
			set { _top = value; }
		}

		public PositionType PosType
		{
			get { return _posType; }
			set { _posType = value; }
		}
	}
}
