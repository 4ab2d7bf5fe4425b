/*
 * Turns an RTF file into an HTML fragment of <p> paragraphs. ParseRTF loads the tree, resets all
 * conversion state and walks the root group. Walk sends each child to a handler by node type.
 * Group skips tables and non-body destinations and recurses with a copied State, so formatting set
 * inside braces ends at the closing brace. Text reaches Write, which adds it to the current run;
 * the run is escaped and written to html when formatting changes or a paragraph ends. \'hh bytes
 * are buffered and decoded together in the font's code page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvnoLix.Convertor.RTF
{
	/// <summary>
	/// Converts an RTF file to HTML through RTFTree: paragraphs, bold, italic, underline, font size and colour.
	/// </summary>
	public class RTF2HTML
	{
		// Destinations whose text is not part of the document body.
		private static readonly string[] Destinations = {"stylesheet", "info", "pict", "nonshppict", "object",
			"header", "headerl", "headerr", "headerf", "footer", "footerl", "footerr", "footerf", "footnote",
			"listtable", "listoverridetable", "revtbl", "filetbl", "fldinst"};
		// \fcharset value to Windows code page.
		private static readonly Dictionary<int, int> Charsets = new Dictionary<int, int> {{77, 10000}, {128, 932},
			{129, 949}, {130, 1361}, {134, 936}, {136, 950}, {161, 1253}, {162, 1254}, {163, 1258}, {177, 1255},
			{178, 1256}, {186, 1257}, {204, 1251}, {222, 874}, {238, 1250}, {255, 437}};
		/// <summary>
		/// Keywords that each stand for one fixed character; KeyWord's default case looks them up.
		/// </summary>
		private static readonly Dictionary<string, string> Specials = new Dictionary<string, string> {
			{"emdash", "\u2014"}, {"endash", "\u2013"}, {"bullet", "\u2022"}, {"lquote", "\u2018"},
			{"rquote", "\u2019"}, {"ldblquote", "\u201c"}, {"rdblquote", "\u201d"}};

		private string path;
		private StringBuilder html;
		private StringBuilder run;
		/// <summary>
		/// runOpen and runClose are the tags around the text collected in run; Write compares
		/// runOpen to decide whether a new run starts.
		/// </summary>
		private string runOpen;
		private string runClose;
		private bool inParagraph;
		/// <summary>
		/// bytes collects consecutive \' escapes until FlushBytes decodes them.
		/// </summary>
		private List<byte> bytes;
		private int codePage;
		/// <summary>
		/// fontCodePages maps a font-table number to its code page; colors is the colour table,
		/// with null for an entry without colour words.
		/// </summary>
		private Dictionary<int, int> fontCodePages;
		private List<string> colors;
		private int skip;

		// Character formatting; each group works on its own copy.
		private class State
		{
			public bool Bold;
			public bool Italic;
			public bool Underline;
			public int FontSize;
			public int Color;
			/// <summary>
			/// -1 means no font chosen; it is also the key FontTable uses for charset words met
			/// before any \f.
			/// </summary>
			public int Font = -1;
			public int UnicodeSkip = 1;

			public State Clone()
			{
				return (State)this.MemberwiseClone();
			}
		}

		public RTF2HTML(string physicalPath)
		{
			this.path = physicalPath;
		}

		public string ParseRTF()
		{
			RTFTree tree = new RTFTree();
			tree.LoadRTFFile(this.path);
			this.html = new StringBuilder();
			this.run = new StringBuilder();
			this.runOpen = this.runClose = "";
			this.inParagraph = false;
			this.bytes = new List<byte>();
			// The document code page until \ansicpg or a similar keyword sets another.
			this.codePage = 1252;
			this.fontCodePages = new Dictionary<int, int>();
			this.colors = new List<string>();
			this.skip = 0;
			this.Walk(tree.RootNode, new State());
			// The final call closes a paragraph left open but adds no blank one when the text
			// already ended with \par.
			this.EndParagraph(false);
			return this.html.ToString();
		}

		private void Walk(RTFTreeNode group, State state)
		{
			foreach (RTFTreeNode node in group.Children)
			{
				// Any node other than a \' escape ends a byte sequence, so pending bytes are
				// decoded under the formatting they were read with, before this node can change
				// it.
				if (node.ObjectType != RTFObjectType.Control || node.Key != "'")
					this.FlushBytes(state);
				switch (node.ObjectType)
				{
					case RTFObjectType.Group:
						this.Group(node, state);
						break;
					case RTFObjectType.KeyWord:
						this.KeyWord(node, state);
						break;
					case RTFObjectType.Control:
						this.Control(node, state);
						break;
					case RTFObjectType.Text:
						// Line breaks in RTF source are not text; characters after \u are its fallback.
						string text = node.Key.Replace("\r", "").Replace("\n", "");
						int n = Math.Min(this.skip, text.Length);
						this.skip -= n;
						this.Write(text.Substring(n), state);
						break;
				}
			}
			this.FlushBytes(state);
		}

		private void Group(RTFTreeNode group, State state)
		{
			// A group boundary cancels any fallback still to be skipped, both on entry and after
			// the group.
			this.skip = 0;
			RTFTreeNode first = group.FirstChild;
			// Groups that start with \* are optional destinations and are dropped whole.
			if (first != null && first.ObjectType == RTFObjectType.Control && first.Key == "*")
				return;
			if (first != null && first.ObjectType == RTFObjectType.KeyWord)
			{
				if (first.Key == "fonttbl")
				{
					// \f and its \fcharset can sit in nested groups, so font is passed by ref
					// through the recursion.
					int font = -1;
					this.FontTable(group, ref font);
					return;
				}
				if (first.Key == "colortbl")
				{
					this.ColorTable(group);
					return;
				}
				if (Array.IndexOf(Destinations, first.Key) >= 0)
					return;
			}
			// The clone keeps changes made inside the group from reaching the caller's state.
			this.Walk(group, state.Clone());
			this.skip = 0;
		}

		private void FontTable(RTFTreeNode group, ref int font)
		{
			foreach (RTFTreeNode node in group.Children)
			{
				// For one font, whichever of \fcharset and \cpg comes last sets its code page; an
				// unknown charset number adds no entry.
				if (node.ObjectType == RTFObjectType.Group)
					this.FontTable(node, ref font);
				else if (node.ObjectType != RTFObjectType.KeyWord)
					continue;
				else if (node.Key == "f")
					font = node.Param;
				else if (node.Key == "fcharset" && Charsets.ContainsKey(node.Param))
					this.fontCodePages[font] = Charsets[node.Param];
				else if (node.Key == "cpg")
					this.fontCodePages[font] = node.Param;
			}
		}

		private void ColorTable(RTFTreeNode group)
		{
			int red = 0, green = 0, blue = 0;
			bool set = false;
			foreach (RTFTreeNode node in group.Children)
			{
				if (node.ObjectType == RTFObjectType.KeyWord)
				{
					if (node.Key == "red")
						red = node.Param;
					else if (node.Key == "green")
						green = node.Param;
					else if (node.Key == "blue")
						blue = node.Param;
					else
						continue;
					set = true;
				}
				else if (node.ObjectType == RTFObjectType.Text)
				{
					// Each ';' ends an entry; an entry without colour words is the automatic colour.
					foreach (char c in node.Key)
					{
						if (c != ';')
							continue;
						// Example: \red255\green0\blue0; adds "#ff0000", and a bare ";" adds null.
						// Write never uses index 0.
						this.colors.Add(set ? string.Format("#{0:x2}{1:x2}{2:x2}", red, green, blue) : null);
						red = green = blue = 0;
						set = false;
					}
				}
			}
		}

		private void KeyWord(RTFTreeNode node, State state)
		{
			// A keyword without a parameter, or with one other than 0, switches on: \b and \b1 set
			// Bold, \b0 clears it.
			bool on = !node.HasParam || node.Param != 0;
			switch (node.Key)
			{
				case "ansi":
					this.codePage = 1252;
					break;
				case "ansicpg":
					this.codePage = node.Param;
					break;
				case "mac":
					this.codePage = 10000;
					break;
				case "pc":
					this.codePage = 437;
					break;
				case "pca":
					this.codePage = 850;
					break;
				case "par":
				case "sect":
				case "page":
					// Section and page breaks end a paragraph too; passing true writes an empty
					// paragraph when nothing was written since the last one.
					this.EndParagraph(true);
					break;
				case "line":
					// The run is flushed first so the <br /> lands after the text before it, and
					// the paragraph stays open.
					this.FlushRun();
					this.StartParagraph();
					this.html.Append("<br />");
					break;
				case "tab":
					this.Write("\t", state);
					break;
				case "plain":
					state.Bold = state.Italic = state.Underline = false;
					state.FontSize = state.Color = 0;
					state.Font = -1;
					break;
				case "b":
					state.Bold = on;
					break;
				case "i":
					state.Italic = on;
					break;
				case "ul":
					state.Underline = on;
					break;
				case "ulnone":
					state.Underline = false;
					break;
				case "fs":
					state.FontSize = node.Param;
					break;
				case "cf":
					state.Color = node.Param;
					break;
				case "f":
					state.Font = node.Param;
					break;
				case "uc":
					state.UnicodeSkip = node.Param;
					break;
				case "u":
					this.Write(((char)(node.Param < 0 ? node.Param + 65536 : node.Param)).ToString(), state);
					// The next UnicodeSkip characters or \' bytes are the fallback for this
					// character and are skipped.
					this.skip = state.UnicodeSkip;
					break;
				default:
					if (Specials.ContainsKey(node.Key))
						this.Write(Specials[node.Key], state);
					break;
			}
		}

		private void Control(RTFTreeNode node, State state)
		{
			switch (node.Key)
			{
				case "'":
					if (this.skip > 0)
						this.skip--;
					else
						this.bytes.Add((byte)node.Param);
					break;
				case "\\":
				case "{":
				case "}":
					this.Write(node.Key, state);
					break;
				case "~":
					this.Write("\u00a0", state);
					break;
				case "_":
					this.Write("\u2011", state);
					break;
				case "\r":
				// A backslash followed by a line break in the source ends a paragraph like \par.
				case "\n":
					this.EndParagraph(true);
					break;
			}
		}

		// Decodes the \'hh bytes read so far together, so double-byte characters stay whole.
		private void FlushBytes(State state)
		{
			if (this.bytes.Count == 0)
				return;
			int cp;
			// The current font's code page comes before the document's; a font missing from the
			// table uses codePage.
			if (!this.fontCodePages.TryGetValue(state.Font, out cp))
				cp = this.codePage;
			this.Write(Encoding.GetEncoding(cp).GetString(this.bytes.ToArray()), state);
			this.bytes.Clear();
		}

		private void Write(string text, State state)
		{
			if (text.Length == 0)
				return;
			string open = "", close = "", style = "";
			if (state.FontSize > 0)
				style += "font-size:" + (state.FontSize / 2.0).ToString(CultureInfo.InvariantCulture) + "pt;";
			// Colour 0 and indexes past the table add no colour style.
			if (state.Color > 0 && state.Color < this.colors.Count && this.colors[state.Color] != null)
				style += "color:" + this.colors[state.Color] + ";";
			if (style != "")
			{
				open = "<span style=\"" + style + "\">";
				close = "</span>";
			}
			if (state.Bold)
			{
				open += "<b>";
				close = "</b>" + close;
			}
			if (state.Italic)
			{
				open += "<i>";
				close = "</i>" + close;
			}
			if (state.Underline)
			{
				open += "<u>";
				close = "</u>" + close;
			}
			// Runs are compared only by their opening tags; text with the same formatting joins
			// the current run and shares one set of tags.
			if (open != this.runOpen)
			{
				this.FlushRun();
				this.runOpen = open;
				this.runClose = close;
			}
			this.StartParagraph();
			this.run.Append(text);
		}

		private void FlushRun()
		{
			if (this.run.Length == 0)
				return;
			// Escaping happens once per run; tabs become em spaces because HTML collapses them.
			string text = this.run.ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\t", "&emsp;");
			this.html.Append(this.runOpen).Append(text).Append(this.runClose);
			this.run.Length = 0;
		}

		private void StartParagraph()
		{
			if (this.inParagraph)
				return;
			this.html.Append("<p>");
			this.inParagraph = true;
		}

		// Closes the open paragraph; with always, an empty one is written as a blank line.
		private void EndParagraph(bool always)
		{
			this.FlushRun();
			if (!this.inParagraph && !always)
				return;
			// With always and no open paragraph, a paragraph holding only a non-breaking space
			// keeps an empty RTF paragraph visible.
			if (!this.inParagraph)
				this.html.Append("<p>&nbsp;");
			this.html.Append("</p>\r\n");
			this.inParagraph = false;
		}
	}
}
