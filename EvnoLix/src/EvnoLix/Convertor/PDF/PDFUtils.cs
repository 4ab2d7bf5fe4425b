using System;
using System.Collections;
using System.Text;

namespace EvnoLix.Convertor.PDF
{
	/// <summary>
	/// Text measuring, table column set-up and dates for the PDF layout.
	/// </summary>
	public class PDFUtils
	{
		// Advance widths (1/1000 em) for the WinAnsi codes 32 to 255: the mean of Times-Roman and
		// Times-Bold, the standard fonts text is drawn in (Adobe's font metrics). PDFFont gives them
		// to those fonts, so one measure holds for plain, bold and italic runs.
		private static readonly short[] widths = {
			250,333,482,500,500,917,806,229,333,333,500,567,250,333,250,278,500,500,500,500,500,500,500,500,500,500,306,306,567,567,567,472,
			926,722,667,695,722,639,584,750,750,361,445,750,639,917,722,750,584,750,695,556,639,722,722,972,722,722,639,333,278,333,525,500,
			333,472,528,444,528,444,333,500,528,278,306,528,278,806,528,500,528,528,389,389,306,528,500,722,500,500,444,437,210,437,531,350,
			500,350,333,500,472,1000,500,500,333,1000,556,333,945,350,639,350,350,333,333,472,472,350,500,1000,333,990,389,333,722,350,444,722,
			250,333,500,500,500,500,210,500,333,754,288,500,567,333,754,333,400,567,300,300,333,556,497,250,333,300,320,500,750,750,750,472,
			722,722,722,722,722,722,945,695,639,639,639,639,361,361,361,361,722,722,750,750,750,750,750,567,750,722,722,722,722,722,584,528,
			472,472,472,472,472,472,695,444,444,444,444,444,278,278,278,278,500,528,500,500,500,500,500,567,500,528,528,528,528,500,528,500 };

		// Text that GetLenText last could not fit at all; asked again for the same text (now on a
		// fresh line), it breaks inside the word instead.
		[ThreadStatic]
		private static string lastUnfit;

		// The widths as a PDF number list.
		internal static string WidthList
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				foreach (short w in widths)
					sb.Append(w).Append(' ');
				return sb.ToString().TrimEnd();
			}
		}

		private static int CharWidth(char c)
		{
			int code = PDFEncoder.WinAnsiCode(c);
			if (code < 32)
				return 0;
			return widths[code - 32];
		}

		/// <summary>
		/// Width in points of text at the given font size.
		/// </summary>
		public static float StrLen(string text, uint fontSize)
		{
			int w = 0;
			for (int i = 0; i < text.Length; i++)
				w += CharWidth(text[i]);
			return w * (float)fontSize / 1000f;
		}

		/// <summary>
		/// Takes from the start of text the words that fit into freeWidth and returns them; text keeps
		/// the rest. Returns "" when not even the first word fits, unless the same text did not fit
		/// the time before either: then the word is broken.
		/// </summary>
		public static string GetLenText(ref string text, uint fontSize, int freeWidth)
		{
			if (StrLen(text, fontSize) <= freeWidth)
			{
				string all = text;
				text = string.Empty;
				lastUnfit = null;
				return all;
			}
			float w = 0;
			int fit = 0;		// characters that fit
			int lastBreak = -1;	// end of the last whole word that fits
			for (int i = 0; i < text.Length; i++)
			{
				w += CharWidth(text[i]) * (float)fontSize / 1000f;
				if (w > freeWidth)
					break;
				fit = i + 1;
				if (text[i] == ' ')
					lastBreak = i + 1;
			}
			if (fit < text.Length && text[fit] == ' ')
				lastBreak = fit;
			int take;
			if (lastBreak > 0)
				take = lastBreak;
			else if (lastUnfit == text)
				take = Math.Max(fit, 1);
			else
			{
				lastUnfit = text;
				return string.Empty;
			}
			lastUnfit = null;
			string sub = text.Substring(0, take);
			text = text.Substring(take).TrimStart(' ');
			return sub;
		}

		/// <summary>
		/// Sets up the columns of a table row: the columns still held by cells spanning rows from
		/// above stay, every other cell of the row gets the next free column(s) with its style,
		/// spans and width; the width left over is shared by the columns without one.
		/// </summary>
		public static void GetColsInfoFromNode(HTMLNode node, TableCols cols, int width)
		{
			// Reset the columns no spanning cell holds.
			for (int i = 0; i < cols.Count; i++)
			{
				if (!(cols[i].RowSpan > 1 && cols[i].IsUsed))
					cols[i] = new TableCol();
			}

			int tableWidth = cols.TableRect.Width >= 0 && cols.TableRect.Width <= width ? cols.TableRect.Width : width;
			int padding = 2;
			HTMLNode table = node.Parent;
			while (table != null && table.TagName != "table")
				table = table.Parent;
			if (table != null)
			{
				Param cp = table.Param.ByName("cellpadding");
				if (cp != null)
					padding = HTMLTree.SizeFromHTML(cp.Value.Trim());
			}
			Param rowBg = node.Param.ByName("bgcolor");

			int col = 0;
			for (int n = 0; n < node.Nodes.Count; n++)
			{
				HTMLNode cell = node.Nodes[n];
				if (cell.TagName != "td" && cell.TagName != "th")
					continue;
				// Skip the columns held from rows above.
				while (col < cols.Count && cols[col].RowSpan > 1 && cols[col].IsUsed)
					col++;
				int colspan = Math.Max(1, SpanFromHTML(cell, "colspan"));
				int rowspan = Math.Max(1, SpanFromHTML(cell, "rowspan"));
				while (cols.Count < col + colspan)
					cols.Add(new TableCol());

				TableCol tc = cols[col];
				// Cells take the table's border, the cell's own style comes on top.
				cols.TableRect.AssignTo(tc.Rect);
				tc.Rect.Width = -1;
				tc.Rect.OriginWidth = -1;
				tc.Rect.Height = -1;
				tc.Rect.Align = Alignment.Default;
				if (rowBg != null)
					tc.Rect.BGColor = HTMLTree.ColorFromHTML(rowBg.Value.Trim());
				// The table's border width is its outer frame; cells are ruled one point wide.
				if (tc.Rect.LeftBorder.Type != RectBorderType.None)
				{
					tc.Rect.LeftBorder.Width = 1;
					tc.Rect.RightBorder.Width = 1;
					tc.Rect.TopBorder.Width = 1;
					tc.Rect.BottomBorder.Width = 1;
				}
				// PDFRect.RenderPDF draws the lines of a nested rect higher, relative to its border,
				// than those of the page, so the top takes a little more and the bottom none.
				tc.Rect.LeftBorder.Margin = padding;
				tc.Rect.RightBorder.Margin = padding;
				tc.Rect.TopBorder.Margin = padding + 3;
				tc.Rect.BottomBorder.Margin = 0;
				if (cell.TagName == "th")
					tc.Rect.Align = Alignment.Center;
				HTMLTree.ParseRectStyleFromHTML(cell, tc.Rect);
				Param wp = cell.Param.ByName("width");
				if (wp != null && wp.Value.Trim().EndsWith("%"))
					tc.Rect.OriginWidth = tableWidth * HTMLTree.SizeFromHTML(wp.Value.Trim().TrimEnd('%')) / 100;
				tc.Rect.Width = tc.Rect.OriginWidth;
				tc.ColSpan = colspan;
				tc.RowSpan = rowspan > 1 ? rowspan + 1 : 1;
				tc.IsUsed = false;
				col += colspan;
			}

			// Share the width not taken by fixed columns among the others.
			int fixedWidth = 0, free = 0;
			for (int i = 0; i < cols.Count; i++)
			{
				if (cols[i].Rect.Width >= 0)
					fixedWidth += cols[i].Rect.Width;
				else
					free++;
			}
			if (free > 0)
			{
				int each = Math.Max(tableWidth - fixedWidth, 0) / free;
				for (int i = 0; i < cols.Count; i++)
				{
					if (cols[i].Rect.Width < 0)
						cols[i].Rect.Width = each;
				}
			}
			cols.First(false);
		}

		private static int SpanFromHTML(HTMLNode node, string name)
		{
			Param p = node.Param.ByName(name);
			int v;
			if (p != null && int.TryParse(p.Value.Trim(), out v))
				return v;
			return 1;
		}

		/// <summary>
		/// The current time as a PDF date (D:YYYYMMDDHHmmSS).
		/// </summary>
		public static string GetDateTime()
		{
			return "D:" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Turns text into PDF string and byte form (WinAnsi, the encoding the fonts use).
	/// </summary>
	public class PDFEncoder
	{
		// Unicode characters of the WinAnsi codes 128 to 159.
		private const string winAnsi80 = "\u20ac\u0081\u201a\u0192\u201e\u2026\u2020\u2021\u02c6\u2030\u0160\u2039\u0152\u008d\u017d\u008f\u0090\u2018\u2019\u201c\u201d\u2022\u2013\u2014\u02dc\u2122\u0161\u203a\u0153\u009d\u017e\u0178";

		/// <summary>
		/// The WinAnsi code of a character; '?' for characters it does not hold.
		/// </summary>
		public static int WinAnsiCode(char c)
		{
			if (c < 128 || (c >= 160 && c <= 255))
				return c;
			int i = winAnsi80.IndexOf(c);
			if (i >= 0)
				return 128 + i;
			return '?';
		}

		/// <summary>
		/// Text as the inside of a PDF literal string: WinAnsi codes, with \, ( and ) escaped and
		/// codes outside printable ASCII written as octal escapes.
		/// </summary>
		public static string PDFStringEncoder(string text)
		{
			StringBuilder sb = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				int code = WinAnsiCode(text[i]);
				if (code == '\\' || code == '(' || code == ')')
					sb.Append('\\').Append((char)code);
				else if (code < 32 || code > 126)
					sb.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
				else
					sb.Append((char)code);
			}
			return sb.ToString();
		}

		/// <summary>
		/// The bytes of text in the named encoding; with none, one byte per character (Latin-1, the
		/// PDF document encoding for these codes).
		/// </summary>
		public static byte[] convertToBytes(string text, string encoding)
		{
			if (encoding != null)
				return Encoding.GetEncoding(encoding).GetBytes(text);
			byte[] b = new byte[text.Length];
			for (int i = 0; i < text.Length; i++)
				b[i] = text[i] < 256 ? (byte)text[i] : (byte)'?';
			return b;
		}
	}
}
