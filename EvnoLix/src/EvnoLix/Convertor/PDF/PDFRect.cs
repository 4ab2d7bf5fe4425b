/*
 * Lays out HTML-derived content into boxes and writes it as PDF content-stream operators. A
 * PDFRect holds PDFTextLine rows. Its Add methods put text runs, images, rules, form fields and
 * nested rects on the current line and open new lines when content overflows. Finished then sums
 * the line heights into the box height. RenderPDF finds the page for the box, draws borders and
 * background, and has each line emit its operators into the current page, breaking to a new page
 * when a line would pass the bottom. PDFTable is a PDFRect whose rows hold cell rects, which
 * AdjustWidth sizes and aligns before rendering; TableCols keeps a column cursor while rows are
 * built.
 */
using System;

using System.IO;

using System.Web;

using System.Web.UI;



using System.Collections;

using System.Drawing;

using System.Drawing.Imaging;

using System.Text;



namespace EvnoLix.Convertor.PDF

{



	/// <summary>
	/// One row of content, kept as an ordered list of PDFSubText items that each carry a type and a
	/// width; rendering places the items left to right from an x chosen by the alignment.
	/// </summary>
	public class PDFTextLine

	{

		/// <summary>
		/// Running sum of item widths, kept by callers: the Add methods here never change it, so
		/// PDFRect adds each width to CurrWidth itself.
		/// </summary>
		private int m_Width = 0;

		private int m_Height = 0;

		/// <summary>
		/// Y coordinate of the line's top in PDF space (origin bottom-left), set by
		/// PDFRect.RenderPDF before each render; items are drawn below it by height and margin.
		/// </summary>
		private int m_LastY = 0;

		private int m_LastX = 0;

		/// <summary>
		/// Vertical gap that RenderPDF subtracts when placing items and that PDFRect adds to the
		/// row's height; the constructor sets it to 3.
		/// </summary>
		private int m_LineMargin;

		private System.Collections.ArrayList m_array;

		private Alignment m_Align = Alignment.Left;

		/// <summary>
		/// m_Left and m_ContentWidth come from RenderPDF's arguments so AdjustX can align within
		/// that box.
		/// </summary>
		private int m_Left;

		private int m_ContentWidth;

		private int m_Top=0;

		/// <summary>
		/// Marks the line as the end of a paragraph; AdjustContentWidth reads it to decide whether
		/// the next line's items may be merged onto this one when reflowing.
		/// </summary>
		private bool m_PEnd = false;

		private PDFDocument m_Doc;



		public PDFTextLine(PDFDocument doc)

		{

			m_array = new System.Collections.ArrayList();

			LineMargin = 3;

			m_Doc = doc;

			m_PEnd = false;

		}



		/// <summary>
		/// Picks the starting x from the alignment. With content width 200, left 10 and CurrWidth
		/// 80, Center gives (200-80)/2+10 = 70 and Right gives 10+120 = 130; any other value leaves
		/// the x unchanged.
		/// </summary>
		private void AdjustX()

		{

			switch (m_Align)

			{

				case Alignment.Left:

				case Alignment.Default:

					m_LastX = m_Left;

					break;



				case Alignment.Center:

					m_LastX = (m_ContentWidth - CurrWidth)/2 + m_Left;

					break;



				case Alignment.Right:

					m_LastX = m_Left + (m_ContentWidth - CurrWidth);

					break;

			}

		}



		public int CurrWidth

		{

			get

			{

				return m_Width;

			}

			set

			{

				m_Width = value;

			}

		}



		public int LineHeight

		{

			get

			{

				return m_Height;

			}

			set

			{

				m_Height = value;

			}

		}



		public Alignment Align

		{

			get

			{

				return m_Align;

			}

			set

			{

				m_Align = value;

			}

		}



		public int LastY

		{

			get

			{

				return m_LastY;

			}

			set

			{

				m_LastY = value;

			}

		}



		public int X

		{

			get

			{

				return m_LastX;

			}

			set

			{

				m_LastX = value;

			}

		}



		public int Top

		{

			get

			{

				return m_Top;

			}

			set

			{

				m_Top = value;

			}

		}


		public int LineMargin

		{

			get

			{

				return m_LineMargin;

			}

			set

			{

				m_LineMargin = value;

			}

		}



		public bool PEnd

		{

			get

			{

				return m_PEnd;

			}

			set

			{

				m_PEnd = value;

			}

		}



		public int SubCount

		{

			get

			{

				return m_array.Count;

			}

		}



		/// <summary>
		/// Returns the cell rect at index, or null when that item is not a rect, so table code can
		/// tell cells from other items; an index out of range throws from ArrayList.
		/// </summary>
		public PDFRect SubRect(int index)

		{

			PDFSubText text = (PDFSubText)m_array[index];

			if (text.Type == ContentType.Rect)

				return (PDFRect)text.Content;

			else

				return null;

		}



		public PDFSubText SubText(int index)

		{

			return (PDFSubText)m_array[index];

		}



		/// <summary>
		/// True when every item is a rect; an empty line also returns true.
		/// </summary>
		public bool IsRowLine()

		{

			for (int i=0;i<m_array.Count;i++)

				if (SubText(i).Type != ContentType.Rect)

					return false;



			return true;

		}



		/// <summary>
		/// Builds all operators for the line in one string and adds it to the current page at the
		/// end. Callers must set LastY and Top first. startx accumulates item widths, so each item
		/// is drawn at X + startx.
		/// </summary>
		public void RenderPDF(PDFDocument doc, int contentWidth, int left)

		{

			m_ContentWidth = contentWidth;

			m_Left = left;

			AdjustX();



			StringBuilder sb = new StringBuilder();

			int startx = 0;



			for (int i = 0; i < m_array.Count; i++)

			{

				PDFSubText text = (PDFSubText)m_array[i];

				switch (text.Type)

				{

					case ContentType.Image:

						// Scales the named image XObject to the item width and the line height
						// with a cm transform, its bottom at LastY - height - margin; the image is
						// also registered on the page so its name resolves there.
						sb.Append(string.Format("q {0} 0 0 {1} {2} {3} cm {4} Q\n", text.Width, m_Height, startx + X, m_LastY - m_Height - LineMargin, text.Content));

						doc.CurrentPage.AddImage((PDFImageObject)text.ImageObject);

						break;



					case ContentType.Line:

						LineStyle line = (LineStyle)text.Content;

						// A rule is a filled rectangle in its own color, shifted right by
						// line.Left within the item.
						sb.Append(string.Format("q {4} {5} {6} rg {0} {1} {2} {3} re\rf\n Q\n", startx + X + line.Left, m_LastY - LineMargin, line.Width, line.Height,line.LineColor.red, line.LineColor.green, line.LineColor.blue));

						break;



					// A nested rect takes its Top from this line and has X added to its Left in
					// place, so each render of this line adds X again; it renders itself through
					// its own RenderPDF, not into sb.
					case ContentType.Rect:

						((PDFRect)text.Content).Top = m_Top;

						((PDFRect)text.Content).Left += X;

						((PDFRect)text.Content).RenderPDF();

						break;



					// Raw operator text, such as the fill color that PDFRect.AddText puts first;
					// it has zero width and applies to the items after it.
					case ContentType.Command:

						sb.Append(((string)text.Content));

						break;

					// A form field gets a widget rectangle at the item's x with the line height
					// and is attached to the current page's annotations.
					case ContentType.Form:

						((PDFField)text.Content).Rect = new Rectangle(startx + X, m_LastY - LineHeight - (LineMargin * 2), text.Width, LineHeight);

						((PDFField)text.Content).Parent = doc.CurrentPage;

						doc.CurrentPage.AddAnnots((PDFField)text.Content);

						break;



					default:

						// Text runs carry a FontStyle; a background color is painted as a
						// rectangle first so the glyphs draw over it.
						FontStyle fs = (FontStyle)text.Style;

						if (fs.BgColor != Color.Empty)

						{

							PDFColor cl = new PDFColor(fs.BgColor);

							sb.Append(string.Format("q {0} {1} {2} rg {3} {4} {5} {6} re\rf\n Q\n", cl.red, cl.green, cl.blue, startx + X, m_LastY - LineHeight - (LineMargin * 2), text.Width, LineHeight+1));

						}



						// Escapes the run for use inside a PDF literal string between parentheses.
						string content = PDFEncoder.PDFStringEncoder((string)text.Content);

						int curr = doc.GetFontIndex(fs);



						// Sub and Sup shift the baseline with Ts by half the font size, down or
						// up, and reset it to 0 afterwards so later runs are unaffected; size 12
						// with Sub gives -6 Ts.
						switch(fs.Raise)

						{

							case RaiseType.Sub:

								content = string.Format("/F{0} {1} Tf\n -{3} Ts \n ({2}) Tj\n 0 Ts \n",curr, fs.FontSize, content,fs.FontSize / 2);

								break;

							case RaiseType.Sup:

								content = string.Format("/F{0} {1} Tf\n {3} Ts \n ({2}) Tj\n 0 Ts \n", curr, fs.FontSize, content, fs.FontSize/2);

								break;

							default:

								content = string.Format("/F{0} {1} Tf\n ({2}) Tj\n",curr, fs.FontSize, content);

								break;

						}



						// Each run gets its own BT/ET block, so TD starts from the origin and acts
						// as an absolute position.
						sb.Append(string.Format("BT\n {0} {1} TD {2} \nET\n", X + startx, LastY - LineMargin - LineHeight, content));



						if (fs.IsUnderLine)

						{

							// The underline is a filled rectangle 0.42 high just below the line's
							// bottom edge.
							sb.Append(string.Format("{0} {1} {2} {3} re\rf\n", startx + X, m_LastY - m_Height - LineMargin - 1, text.Width, 0.42f));

						}

						break;

				}



				// Links apply to every item type. For a PDFAnchor, the GoTo action of the link
				// pointing at it, if any, gets this page and this item's position as its
				// destination; any other link object gets a Rect spanning the item and becomes a
				// page annotation.
				if (text.LinkObject!=null)

				{

					if (text.LinkObject is PDFAnchor)

					{

						PDFAnchor obj = (PDFAnchor)text.LinkObject;

						if (obj.AnchorObj != null)

						{

							obj.AnchorObj.AddAttribute("A", string.Format("<< /Type /Action /S /GoTo /D [{0} 0 R /XYZ {1} {2} null] >>", doc.CurrentPage.ObjectIndex, startx + X, m_LastY));

						}

					}

					else

					{

						string rect = string.Format("[{0} {1} {2} {3}]", startx + X, m_LastY - LineHeight - LineMargin, startx + X + text.Width, m_LastY);

						((PDFObject)text.LinkObject).AddAttribute("Rect", rect);

						doc.CurrentPage.AddAnnots((PDFObject)text.LinkObject);

					}

				}

				startx += text.Width;

			}



			doc.CurrentPage.AddContent(sb.ToString());

		}



		/// <summary>
		/// Stretches every cell rect shorter than the line height up to it so the cells of a row
		/// draw with equal height; taller cells are left as they are.
		/// </summary>
		public void AdjustRectHeight()

		{

            for (int i = 0; i < m_array.Count; i++)

			{

				PDFSubText text = (PDFSubText)m_array[i];

				if(text.Type == ContentType.Rect)

				{

					if (((PDFRect)text.Content).Height < m_Height)

					{

						((PDFRect)text.Content).Height = m_Height;

					}

				}

			}

		}



		/// <summary>
		/// Adds a text run without touching CurrWidth; the caller must add the width itself.
		/// </summary>
		public PDFSubText AddText(string content, object style, int width,object link)

		{

			PDFSubText text = new PDFSubText(content, width, style, ContentType.Text, link);

			this.m_array.Add(text);

			return text;

		}



		public PDFSubText AddText(string content, int width, object style)

		{

			return AddText(content,style,width,null);

		}



		public void AddCommand(string command)

		{

			PDFSubText text = new PDFSubText(command, 0, null, ContentType.Command, null);

			this.m_array.Add(text);

		}



		public PDFSubText AddImage(string content, int width,object image, object link)

		{

			PDFSubText text = new PDFSubText(content, width, null, ContentType.Image, link);

			text.ImageObject=image;

			this.m_array.Add(text);

			return text;

		}



		public void AddLine(LineStyle line)

		{

			// The rule's float width is truncated to int for layout.
			PDFSubText text = new PDFSubText(line, (int)line.Width, null, ContentType.Line, null);

			this.m_array.Add(text);

		}



		public void AddRect(PDFRect rect)

		{

			PDFSubText text = new PDFSubText(rect, rect.Width, null, ContentType.Rect, null);

			this.m_array.Add(text);

		}



		public void AddSubText(PDFSubText text)

		{

			this.m_array.Add(text);

		}



		public void AddField(PDFField field, int width)

		{

			PDFSubText text = new PDFSubText(field, width, null, ContentType.Form, null);

			this.m_array.Add(text);

		}

	}



	/// <summary>
	/// Collection of TableCol with a cursor, m_Index, moved by First and Next while table rows are
	/// built, skipping columns still held by a cell from an earlier row.
	/// </summary>
	public class TableCols:System.Collections.CollectionBase

	{

		private int m_Index;

		private RectStyle m_TableRect;

		private RectStyle m_RowRect;



		public TableCols()

		{

			m_TableRect = new RectStyle();

			m_RowRect = new RectStyle();

		}



		/// <summary>
		/// Reading out of range returns null instead of throwing; writing goes straight to the
		/// underlying list.
		/// </summary>
		public TableCol this[int index]

		{

			get

			{

				if (index < 0 || index >= Count)

					return null;



				return (TableCol)List[index];

			}

			set

			{

				List[index] = value;

			}

		}



		public int Add(TableCol col)

		{

			List.Add(col);

			return Count-1;

		}



		/// <summary>
		/// Sum of the widths of the columns before the cursor; zero or negative widths add nothing.
		/// </summary>
		public int CurrLeft

		{

			get

			{

				int width = 0;

				for (int i = 0; i < m_Index; i++)

				{

					if (this[i].Rect.Width > 0)

						width += this[i].Rect.Width;

				}

				return width;

			}

		}



		/// <summary>
		/// With force the cursor goes to column 0. Otherwise it goes to the first column that has
		/// RowSpan 1 or is a spanning column not yet used, and stays at 0 if none qualifies.
		/// </summary>
		public void First(bool force)

		{

			m_Index = 0;

			if (!force)

			{

                for (int i = 0; i < Count; i++)

				{

					if (this[i].RowSpan == 1 || (this[i].RowSpan > 1 && !this[i].IsUsed))

					{

						m_Index = i;

						break;

					}

				}

			}

		}



		/// <summary>
		/// Moves past the current cell's ColSpan, clamps to the last column, then steps over used
		/// spanning columns. If the stepping runs past the end, the indexer returns null, the
		/// exception is caught and the cursor is left at Count, where CurrCol reads null.
		/// </summary>
		public void Next()

		{

			m_Index+=this[m_Index].ColSpan;



			if (m_Index >= Count)

				m_Index = Count-1;



			try

			{

				while(this[m_Index].RowSpan > 1 && this[m_Index].IsUsed == true)

				{

					m_Index++;

				}

			}

			catch(Exception e)

			{



			}

		}



		public TableCol CurrCol

		{

			get

			{

				return this[m_Index];

			}

		}



		public RectStyle TableRect

		{

			get

			{

				return m_TableRect;

			}

		}



		public RectStyle RowRect

		{

			get

			{

				return m_RowRect;

			}

		}

		/// <summary>
		/// Tallest column among single-row cells and used cells with RowSpan 2. Heights 20 (span 1)
		/// and 50 (span 3) give 20.
		/// </summary>
		public int MaxHeight

		{

			get

			{

				int max=0;





				for(int i=0;i<Count;i++)

				{

					if (this[i].Rect.Height > max)

					{

						if (this[i].RowSpan<=1||(this[i].Rect.Height > max && this[i].RowSpan==2&&this[i].IsUsed==true))

						{

							max = this[i].Rect.Height;

						}

					}

				}



				return max;

			}

		}



		/// <summary>
		/// Called between rows: each row span counts down by one and column spans reset to 1.
		/// </summary>
		public void DecSpans()

		{

			for (int i = 0; i < Count; i++)

			{

				if (this[i].RowSpan > 1)

					this[i].RowSpan--;



				if (this[i].ColSpan > 1)

					this[i].ColSpan = 1;

			}

		}



		/// <summary>
		/// After a row, spanning columns lose that row's height from what remains, and the others
		/// are reset to 0. With MaxHeight 30, a spanning height of 50 becomes 20 and one of 20
		/// becomes 0 after clamping.
		/// </summary>
		public void DecRowHeight()

		{

			int height = MaxHeight;



            for (int i = 0; i < Count; i++)

			{

				if (this[i].RowSpan > 1)

				{

					this[i].Rect.Height -= height;

				}

				else

				{

					this[i].Rect.Height = -1;

				}



				if (this[i].Rect.Height < 0)

					this[i].Rect.Height = 0;

			}

		}



		public int IndexOf(TableCol col)

		{

			return List.IndexOf(col);

		}

	}



	/// <summary>
	/// A box with a border style, a width and a left offset that holds lines of content; its height
	/// stays 10 until Finished computes it.
	/// </summary>
	public class PDFRect

	{



		private System.Collections.ArrayList m_Lines;

		private int m_Width;

		/// <summary>
		/// Width less the left and right border margins; each Add recomputes it so margin changes
		/// made after construction count.
		/// </summary>
		private int m_InnerWidth;

		/// <summary>
		/// Outer height including the top and bottom margins, set by Finished and by table row
		/// stretching.
		/// </summary>
		private int m_Height = 10;

		/// <summary>
		/// Sum of line heights and line margins, without border margins; used to size the box again
		/// after a page break.
		/// </summary>
		private int m_RectHeight;

		private int m_Left;

		/// <summary>
		/// Offset downward from the top of the first page's content; RenderPDF turns it into a page
		/// and a PDF y.
		/// </summary>
		private int m_Top;

		private RectStyle m_Style;

		private PDFTextLine m_CurrLine;

		private PDFDocument m_Doc;

		private bool m_Finished=false;

		private int m_RowSpan=1;

		private int m_ColSpan=1;



		/// <summary>
		/// NewLine runs before m_Doc is assigned, so the first line gets null as its document.
		/// </summary>
		public PDFRect(PDFDocument doc,int width, int left)

		{

			m_Lines = new System.Collections.ArrayList();

			m_Style = new RectStyle();

			m_InnerWidth = width;

			m_Width = width;

			m_Left = left;

			m_Height = 10;

			NewLine();

			m_Doc = doc;

			m_RowSpan = 1;

			m_ColSpan = 1;

		}



		private void AdjustInnerWidth()

		{

			m_InnerWidth = m_Width - m_Style.LeftBorder.Margin - m_Style.RightBorder.Margin;

		}



		/// <summary>
		/// Draws a LineStyle as a filled rectangle whose top edge is at line.Top, into the page's
		/// border content rather than its main content.
		/// </summary>
		private void  RenderLine(LineStyle line)

		{

			m_Doc.CurrentPage.AddBorder(string.Format("q {0} {1} {2} rg {3} {4} {5} {6} re\rf\n Q \n", line.LineColor.red, line.LineColor.green, line.LineColor.blue, line.Left, line.Top - line.Height, line.Width, line.Height));

		}



		/// <summary>
		/// Draws the side borders as vertical bars of height h down from top, then the background.
		/// h is capped near the page bottom: top 100 and height 200 give 100-20+3 = 83, while top
		/// 500 gives 200+3 = 203. Border widths are scaled by 0.42.
		/// </summary>
		private void RenderRect(int top, int height)

		{

			LineStyle line;

			line = new LineStyle();

			line.Left = m_Left;

			line.Top = top;

			int h = height ;

			if (top - 20 < height)

				h = top - 20+3;

            else

                h = height+3;

			line.Height = h ;

			if (m_Style.LeftBorder.Type != RectBorderType.None)

			{

				line.Width = m_Style.LeftBorder.Width * 0.42f;

				line.LineColor = new PDFColor(m_Style.LeftBorder.BorderColor);

				RenderLine(line);

			}



			if (m_Style.RightBorder.Type != RectBorderType.None)

			{

				// The same LineStyle is reused, so the right border keeps the left one's Top and
				// Height and only moves to the right edge.
				line.Left = m_Left + m_Width;

				line.Width = m_Style.RightBorder.Width * 0.42f;

				line.LineColor = new PDFColor(m_Style.RightBorder.BorderColor);

				RenderLine(line);

			}



			if (m_Style.HasBgColor)

			{

				line.Left = m_Left + m_Style.LeftBorder.Width * 0.42f + m_Style.RightBorder.Width * 0.42f;

				line.Top = top - m_Style.TopBorder.Width * 0.42f - m_Style.BottomBorder.Width * 0.42f;

				line.Height = h+1;

				line.Width = m_Width - m_Style.LeftBorder.Width * 0.42f - m_Style.RightBorder.Width * 0.42f - 1;

				line.LineColor = new PDFColor(m_Style.BGColor);

				RenderLine(line);

			}

		}



		/// <summary>
		/// Finishes the box if needed, then walks pages from the first until m_Top falls inside
		/// one, reducing the offset by ContentHeight - 15 per page. With ContentHeight 700, m_Top
		/// 1500 and a top margin of 0, it goes 1500, 815, 130 and lands two pages on.
		/// </summary>
		public void RenderPDF()

		{

            if (!m_Finished)
            {
                Finished();
            }
            // The page search counts forward from where this call leaves the page cursor.
            m_Doc.Pages.First();

			int offtop = m_Top;

			int top = m_Style.TopBorder.Margin;

			int lastheight = 0;



			while (m_Doc.ContentHeight < offtop + top)

			{

				m_Doc.NextPage();

				offtop += 15;

				offtop -= m_Doc.ContentHeight;

			}



			PDFPageObject page = m_Doc.Pages.CurrentPage;



			LineStyle line;

			line = new LineStyle();

			line.Left = m_Left;

			// Converts the offset into a PDF y measured from the page top, with 15 kept clear.
			line.Top = m_Doc.PageHeight - 15 - offtop;



			if (m_Style.TopBorder.Type != RectBorderType.None)

			{

				line.Width = m_Width;

				line.Height = m_Style.TopBorder.Width * 0.42f;

				line.LineColor = new PDFColor(m_Style.TopBorder.BorderColor);

				RenderLine(line);

			}



			// Side borders and background are drawn for the full m_Height before any line is
			// rendered.
			RenderRect(m_Doc.PageHeight - 15 - offtop, m_Height);



			for (int i = 0; i < m_Lines.Count; i++)

			{

				// A nested rect rendered by the previous line can change CurrentPage, so the page
				// this rect is on is restored before each line.
				m_Doc.CurrentPage = page;



				PDFTextLine subline = (PDFTextLine)m_Lines[i];

				// The test uses PageHeight, not ContentHeight. On a break the offset restarts at 0
				// and top at 15, and the side borders and background are drawn again for the
				// height still left, m_RectHeight - lastheight.
				if (subline.LineHeight + subline.LineMargin + top + offtop + m_Style.BottomBorder.Margin > m_Doc.PageHeight)

				{

					m_Doc.NextPage();

					page = m_Doc.CurrentPage;

					offtop = 0;

					RenderRect(m_Doc.ContentHeight, m_RectHeight - lastheight);

					top = 15;

				}



				// The line's y is its running offset from the page top, converted to PDF space and
				// lowered by 6.
				subline.LastY = m_Doc.PageHeight - (top + offtop) - 6;

				// Nested rects in this line get m_Top plus the height already laid out as their
				// own m_Top, so their page search starts from the document top.
				subline.Top = m_Top+lastheight;



				// Lines are laid out inside the left border margin, using the inner width.
				subline.RenderPDF(m_Doc, m_InnerWidth, m_Left + m_Style.LeftBorder.Margin);



				top += subline.LineHeight + subline.LineMargin;

				lastheight += subline.LineHeight + subline.LineMargin;

			}



			if (m_Style.BottomBorder.Type != RectBorderType.None)

			{

				// Uses the final offtop, which a page break reset to 0.
				line.Top = m_Doc.ContentHeight + 20 - (offtop + m_Height) - 3;

				line.Width = m_Width;

				line.Height = m_Style.BottomBorder.Width * 0.42f;

				line.LineColor = new PDFColor(m_Style.BottomBorder.BorderColor);

				RenderLine(line);

			}

		}



		/// <summary>
		/// Example: lines of 12+3 and 10+3 with top and bottom margins of 2 give m_RectHeight 28
		/// and m_Height 32. Any height set earlier, as by AdjustRectHeight, is overwritten.
		/// </summary>
		public void Finished()

		{

			m_Finished = true;

			int height = 0;

			for (int i = 0; i < m_Lines.Count; i++)

			{

				height += ((PDFTextLine)m_Lines[i]).LineHeight + ((PDFTextLine)m_Lines[i]).LineMargin;

			}

			m_RectHeight = height;

			m_Height = m_RectHeight + m_Style.BottomBorder.Margin + m_Style.TopBorder.Margin;

		}



		/// <summary>
		/// Decodes HTML entities, sets the fill color with a command item, then splits the text
		/// across lines: GetLenText takes what fits into freesize and leaves the rest in text for
		/// the next line. Line height grows to the font size. Returns the last run added, or null
		/// for empty text.
		/// </summary>
		public object AddText(string text, FontStyle fontStyle, bool wrap,PDFAnchor anchor)

		{

			AdjustInnerWidth();

			object subText=null;



			text = HTMLTree.HTMLDecode(text);



			if (wrap)

			{

				if (m_CurrLine.SubCount > 0)

				{

					m_CurrLine.PEnd = true;

					m_CurrLine = new PDFTextLine(m_Doc);

					m_Lines.Add(m_CurrLine);

				}

			}



			// URL links create a URL object here, once per call, and a link object inside the loop
			// for each piece.
			if (fontStyle.Link!=string.Empty&&!fontStyle.Link.StartsWith("#"))
			{

				m_Doc.CreateLinkURLObj(fontStyle.Link);
			}

			m_CurrLine.Align = fontStyle.Align;

			PDFColor clr = new PDFColor(fontStyle.FontColor);

			m_CurrLine.AddCommand(string.Format("{0} {1} {2} rg\n", clr.red, clr.green, clr.blue));

			while (text != string.Empty)
			{

				// Free space is measured against m_Width, not the inner width.
				int freesize = m_Width - m_CurrLine.CurrWidth;



				if (fontStyle.FontSize > m_CurrLine.LineHeight)

					m_CurrLine.LineHeight = (int)fontStyle.FontSize;



				string sub = PDFUtils.GetLenText(ref text, fontStyle.FontSize, freesize);

				object linkobj = anchor;

				if (fontStyle.Link!=string.Empty&&!fontStyle.Link.StartsWith("#"))
				{

					linkobj = m_Doc.CreateLinkObj();

				}
				else if (fontStyle.Link.StartsWith("#")){

					// A "#name" link looks up the anchor by its lowercased name; if found, each
					// piece gets a new GoTo link object recorded on the target anchor, so later
					// pieces replace earlier ones there. If not found, the passed anchor stays as
					// the link.
					string anchorName = fontStyle.Link.Substring(1).ToLower();

					int anchorindex = m_Doc.Anchors.IndexOf(anchorName);

					if (anchorindex!=-1)

					{

						PDFAnchor target = m_Doc.Anchors[anchorindex];

						linkobj = m_Doc.CreateGoToLinkObj();

						target.AnchorObj = (PDFObject)linkobj;

					}



				}

				subText = m_CurrLine.AddText(sub, fontStyle, (int)PDFUtils.StrLen(sub, fontStyle.FontSize),linkobj);

				// The anchor points at the first piece only and is cleared so later pieces do not
				// take it.
				if (anchor!=null)

				{

					anchor.TargetObj = (PDFSubText)subText;

					anchor = null;

				}



				

				m_CurrLine.CurrWidth += (int)PDFUtils.StrLen(sub, fontStyle.FontSize);



				// Remaining text goes on a fresh line with the same alignment.
				if (text != string.Empty)

				{

					m_CurrLine = new PDFTextLine(m_Doc);

					m_Lines.Add(m_CurrLine);

					m_CurrLine.Align = fontStyle.Align;

				}

			}

			return subText;

		}



		/// <summary>
		/// A rule gets a line of its own: a non-empty current line is closed first, the width is
		/// clamped to the inner width, the height is fixed at 10, and a new line follows.
		/// </summary>
		public void AddLine(LineStyle line)

		{

			AdjustInnerWidth();

			if (m_CurrLine.CurrWidth > 0)

			{

				m_CurrLine.PEnd = true;

				m_CurrLine = new PDFTextLine(m_Doc);

				m_Lines.Add(m_CurrLine);

			}



			if (line.Width > m_InnerWidth)

				line.Width = m_InnerWidth;



			m_CurrLine.AddLine(line);

			m_CurrLine.CurrWidth += (int)line.Width;

			m_CurrLine.PEnd = true;

			m_CurrLine.LineHeight = 10;

			m_CurrLine = new PDFTextLine(m_Doc);

			m_Lines.Add(m_CurrLine);

		}



		/// <summary>
		/// Loads the image from a file or a URI and returns null if loading fails; the Uri
		/// constructor throws on a malformed URL. The image is named Im{n}, n being the index
		/// returned by m_Doc.AddImage plus 1.
		/// </summary>
		public object AddImage(ImageStyle image, FontStyle fontStyle, PDFAnchor anchor)

		{

			if (fontStyle.Link!=string.Empty&&!fontStyle.Link.StartsWith("#"))

			{

				m_Doc.CreateLinkURLObj(fontStyle.Link);

			}

			AdjustInnerWidth();



			PDFImageObject pdfImage = new PDFImageObject();

			bool ret = true;



			if(image.Type==ImageLoadType.File)

				ret = pdfImage.LoadFromFile(image.Url);



			else

			{

				Uri uri = new Uri(image.Url);

				ret = pdfImage.LoadFromURI(uri);

			}



			if(!ret)

				return null;

			pdfImage.AddAttribute("Name");



			int index = m_Doc.AddImage(pdfImage) + 1;

			pdfImage.AddAttribute("Im"+index);



			int height = image.Height;

			int width = image.Width;



			// A -1 dimension comes from the aspect ratio: natural 400x300 with width 200 gives
			// height 150; both -1 keep the natural size.
			if (height == -1)

			{

				if (width == -1)

					height = pdfImage.Height;

				else

					height = width * pdfImage.Height / pdfImage.Width;

			}



			if (width == -1)

			{

				if (height == -1)

					width = pdfImage.Width;

				else

					width = height * pdfImage.Width / pdfImage.Height;

			}



			// Images wider than the inner width are scaled down: 600x300 into 400 becomes 400x200.
			if (width > m_InnerWidth)

			{

				height = m_InnerWidth * height / width;

				width = m_InnerWidth;

			}



			if (m_CurrLine.CurrWidth + width > m_InnerWidth)

			{

				m_CurrLine = new PDFTextLine(m_Doc);

				m_Lines.Add(m_CurrLine);

			}

			object linkobj = anchor;

			if (fontStyle.Link != string.Empty && !fontStyle.Link.StartsWith("#"))

			{

				linkobj = m_Doc.CreateLinkObj();

			}

			else if (fontStyle.Link.StartsWith("#"))

			{

				string anchorName = fontStyle.Link.Substring(1).ToLower();

				int anchorindex = m_Doc.Anchors.IndexOf(anchorName);

				if (anchorindex != -1)

				{

					PDFAnchor target = m_Doc.Anchors[anchorindex];

					linkobj = m_Doc.CreateGoToLinkObj();

					target.AnchorObj = (PDFObject)linkobj;

				}



			}



			m_CurrLine.Align = fontStyle.Align;

			// The item's content is the Do operator that draws the named XObject.
			PDFSubText imageText = m_CurrLine.AddImage(" /Im" + index + " Do", width, pdfImage,linkobj);

			if (anchor!=null)

			{

				anchor.TargetObj = imageText;

			}



			m_CurrLine.CurrWidth += width;



			if (m_CurrLine.LineHeight < height)

				m_CurrLine.LineHeight = height;



			return imageText;

		}



		/// <summary>
		/// Only text fields create a PDFField; for other types pdffield stays null, the first
		/// assignment throws, and the catch leaves the box unchanged. The field's ObjectIndex is
		/// the object list count after it is added.
		/// </summary>
		public void AddForm(HTMLForm field)

		{

			PDFField pdffield=null;

			if(field.Type==FormFieldType.Text)

			{

				pdffield = new PDFTextField(m_Doc);

			}

			try

			{

				pdffield.Value = field.Value;

				pdffield.DefaultValue = field.Value;

				m_Doc.AcroForm.AddField(pdffield);

				m_Doc.PDFObjectList.Add(pdffield);

				pdffield.ObjectIndex = m_Doc.PDFObjectList.Count;



				if (m_CurrLine.CurrWidth + field.Width > this.Width)

				{

					this.m_CurrLine = new PDFTextLine(m_Doc);

					m_Lines.Add(m_CurrLine);

				}

				m_CurrLine.AddField(pdffield,field.Width);

				m_CurrLine.CurrWidth += field.Width;

			}

			catch(Exception e)

			{

			}

		}

		

		public PDFTextLine this[int index]

		{

			get

			{

				return (PDFTextLine)m_Lines[index];

			}

		}



		public int Count

		{

			get

			{

				return m_Lines.Count;

			}

		}



		/// <summary>
		/// The line being left is marked as ending a paragraph.
		/// </summary>
		public void NewLine()

		{

			if (m_CurrLine != null)

				m_CurrLine.PEnd = true;



			m_CurrLine = new PDFTextLine(m_Doc);

			m_Lines.Add(m_CurrLine);

		}



		public void AddRect(PDFRect rect)

		{

			m_CurrLine.AddRect(rect);

		}



		public PDFTextLine CurrLine

		{

			get

			{

				return m_CurrLine;

			}

		}



		public int Height

		{

			get

			{

				return m_Height;

			}

			set

			{

				m_Height = value;

			}

		}



		public int Top

		{

			get

			{

				return m_Top;

			}

			set

			{

				m_Top = value;

			}

		}



		public int Left

		{

			get

			{

				return m_Left;

			}

			set

			{

				m_Left = value;

			}

		}



		public int Width

		{

			get

			{

				return m_Width;

			}

			set

			{

				m_Width = value;

			}

		}



		public RectStyle Rect

		{

			get

			{

				return m_Style;

			}

		}



		/// <summary>
		/// Widest line's CurrWidth, which AdjustWidth uses to size auto columns.
		/// </summary>
		public int ContentWidth

		{

			get

			{

				int width = 0;

				for (int i = 0; i < m_Lines.Count; i++)

				{

					if (this[i].CurrWidth > width)

						width = this[i].CurrWidth;

				}



				return width;

			}

		}



		/// <summary>
		/// Reflows to a new width; tables are skipped. The first line object is kept. A later
		/// line's items join the current output line unless it ended a paragraph. An item that does
		/// not fit starts a new line; a text run is split, with the part that fits left behind and
		/// the rest moved whole, unsplit, to the new line. Finished then recomputes the height.
		/// </summary>
		public void AdjustContentWidth(int width)

		{

			if (this is PDFTable)

				return;



			Width = width;

			m_Style.Width = width;

			AdjustInnerWidth();



			ArrayList newLines = new ArrayList();

			PDFTextLine subline = this[0];

			newLines.Add(subline);



			for (int i = 1; i < m_Lines.Count; i++)

			{

				if (subline.PEnd)

				{

					subline = new PDFTextLine(m_Doc);

					newLines.Add(subline);

					subline.Align = this[i].Align;

					subline.PEnd = this[i].PEnd;

					subline.LineHeight = this[i].LineHeight;

				}



				for (int j = 0; j < this[i].SubCount; j++)

				{

					// The test is strict: at width 100 with 60 used, an item of 50 gives 110,
					// which is not below 100, so it is split.
					if (subline.CurrWidth + this[i].SubText(j).Width < width)

					{

						subline.AddSubText(this[i].SubText(j));

						subline.CurrWidth += this[i].SubText(j).Width;

					}

					else

					{

						PDFTextLine newline = new PDFTextLine(m_Doc);

						newLines.Add(newline);

						newline.Align = this[i].Align;

						newline.PEnd = this[i].PEnd;

						newline.LineHeight = this[i].LineHeight;



						if (this[i].SubText(j).Type == ContentType.Text)

						{

							string text = (string)this[i].SubText(j).Content;

							FontStyle fontstyle = (FontStyle)this[i].SubText(j).Style;

							string sub = PDFUtils.GetLenText(ref text, fontstyle.FontSize, width - subline.CurrWidth);

							subline.AddText(sub, fontstyle,(int)PDFUtils.StrLen(sub, fontstyle.FontSize),(PDFObject)this[i].SubText(j).LinkObject);

							subline.CurrWidth += (int)PDFUtils.StrLen(sub, fontstyle.FontSize);



							newline.AddText(text, fontstyle, (int)PDFUtils.StrLen(text, fontstyle.FontSize),(PDFObject)this[i].SubText(j).LinkObject);

							newline.CurrWidth += (int)PDFUtils.StrLen(text, fontstyle.FontSize);

						}

						else

						{

							newline.AddSubText(this[i].SubText(j));

							newline.CurrWidth += this[i].SubText(j).Width;

						}



						subline = newline;

					}

				}



				// The output line takes the paragraph flag of the last source line merged into it.
				subline.PEnd = this[i].PEnd;

			}



			m_Lines.Clear();

			m_Lines = null;

			m_Lines = newLines;



			Finished();

		}



		/// <summary>
		/// Values above 1 are stored minus one, so setting 3 reads back 2 and setting 2 reads back
		/// 1; 1 or less gives 1.
		/// </summary>
		public int RowSpan

		{

			get

			{

				return m_RowSpan;

			}

			set

			{

				if (value <= 1)

				{

					m_RowSpan = 1;

				}

				else

					m_RowSpan = value - 1;

			}

		}



		public int ColSpan

		{

			get

			{

				return m_ColSpan;

			}

			set

			{

				// Values below 1 become 1.
				if (value <= 1)

					m_ColSpan = 1;

				else

					m_ColSpan = value;

			}

		}

	}



	/// <summary>
	/// Each line is a row whose items are cell rects added with AddRect; ColCount must be set
	/// before AdjustWidth.
	/// </summary>
	public class PDFTable : PDFRect

	{

		public PDFTable(PDFDocument doc, int width, int left)

			: base(doc,width, left)

		{



		}



		private int m_ColCount;



		public int ColCount

		{

			get

			{

				return m_ColCount;

			}

			set

			{

				m_ColCount = value;

			}

		}



		/// <summary>
		/// Column by column, sizes each column from explicit cell widths or from content width plus
		/// padding, reflows auto columns' cells and sets cell Left at their first column. It then
		/// gives leftover width to the last auto column and stretches rows to fit cells spanning
		/// several rows.
		/// </summary>
		public void AdjustWidth(int padding)

		{

			int tablewidth = Width - Rect.LeftBorder.Margin - Rect.RightBorder.Margin;

			if (Rect.OriginWidth != -1)

				tablewidth = Rect.OriginWidth;



			int[] cols = new int[m_ColCount];



			bool[] autoCols = new bool[m_ColCount];

			int startleft = 0;

			for (int i = 0; i < m_ColCount; i++)

			{

				autoCols[i] = true;

				for (int j = 0; j < Count; j++)

				{

					int subindex = GetSubIndex(this[j], i);



					if (subindex != -1)

					{

						// A cell with an explicit width fixes the column at that width. The column
						// is then excluded from the auto-fit and surplus passes (autoCols false).
						if (this[j].SubRect(subindex).Rect.OriginWidth != -1)

						{

							cols[i] = this[j].SubRect(subindex).Rect.OriginWidth;

							autoCols[i] = false;

							break;

						}

						else

						{

							int width = this[j].SubRect(subindex).ContentWidth;

							if (width > cols[i])

							{



								// A spanning cell counts only at its last column, which gets the
								// width it needs beyond the earlier columns it covers: content
								// 150, padding 4 and earlier columns of 60 and 40 give 54, if that
								// is larger.
								if (this[j].SubRect(subindex).ColSpan > 1)

								{

									if (IsEndRect(this[j], i, subindex))

									{

										int all = 0;

										for (int k = i - this[j].SubRect(subindex).ColSpan + 1; k < i; k++)

										{

											all += cols[k];

										}

										if (width + padding - all > cols[i])

										{

											cols[i] = width + padding - all;

										}

									}

								}

								else

								{

									cols[i] = this[j].SubRect(subindex).ContentWidth + padding;

								}

							}

						}

					}

				}



				if (autoCols[i])

				{

					for (int j = 0; j < Count; j++)

					{



						int subindex = GetSubIndex(this[j], i);

						if (subindex != -1)

						{

							if (IsEndRect(this[j], i, subindex))

							{

								int all = 0;

								// This sums the widths of every column the cell covers, including
								// the current one, to test whether the cell already fits exactly.
								// Otherwise the cell is re-flowed to that width.
								for (int k = i - this[j].SubRect(subindex).ColSpan + 1;  k <= i; k++)

								{

									all += cols[k];

								}



								if (this[j].SubRect(subindex).Width != all)

								{

									this[j].SubRect(subindex).AdjustContentWidth(all);



								}

								else

								{

									this[j].SubRect(subindex).Finished();

								}

							}

							if (IsStartRect(this[j], i, subindex))
								this[j].SubRect(subindex).Left = startleft;

						}

					}

				}

				else

				{

					for (int j = 0; j < Count; j++)

					{



						int subindex = GetSubIndex(this[j], i);

						if (subindex != -1 && IsStartRect(this[j], i, subindex))

						{

							this[j].SubRect(subindex).Left = startleft;

						}

					}

				}

				startleft += cols[i];

			}

			// The target total is the first row's CurrWidth. If every column is fixed, last stays
			// -1, no cell matches it and nothing is added.
			tablewidth = this[0].CurrWidth;

			if(tablewidth-startleft>0)

			{

				// Example: a row width of 500 against columns summing to 440 adds 60 to the last
				// auto column, and the cells after it in each row move right by 60.
				int add = tablewidth - startleft;



				int last = -1;

				for (int i = m_ColCount - 1; i >= 0; i--)

				{

					if (autoCols[i])

					{

						last = i;

						break;

					}

				}



				for (int i = 0; i < Count; i++)

				{

					int subindex = GetSubIndex(this[i], last);

					if (subindex != -1)

					{

						int curheight = 0;

						this[i].SubRect(subindex).AdjustContentWidth(cols[last]+add);

						for (int j = subindex + 1; j < this[i].SubCount; j++)

						{

							this[i].SubRect(j).Left += add;

						}



						// Row height is taken again as the tallest single-row cell after reflow,
						// and the shorter cells are stretched to it.
						for (int j = 0; j < this[i].SubCount; j++)

						{

							if (this[i].SubRect(j).Height > curheight && this[i].SubRect(j).RowSpan<=1)

							{

								curheight = this[i].SubRect(j).Height;

							}

						}

						this[i].LineHeight = curheight;

						this[i].AdjustRectHeight();

					}

				}

			}



			for (int cur = 0; cur < Count; cur++)

			{

				for (int j = 0; j < this[cur].SubCount; j++)

				{

					PDFRect rect = this[cur].SubRect(j);

					if (rect != null && rect.RowSpan > 1)

					{

						int rows = rect.RowSpan;

						int rectHeight = rect.Height;

						int rowsHeight = 0;

						for (int i = cur; i < Count && rows > 0; rows--, i++)

						{

							rowsHeight += this[i].LineHeight;

						}

						// A cell spanning several rows (RowSpan > 1) is compared with the summed
						// heights of the rows it covers, starting at its own row. For example,
						// rows of 20 and 25 under a cell of 60 give 45 < 60, so the last row grows
						// by 60 - 45 - 3 = 12.
						if (rowsHeight > rectHeight)

						{

							rect.Height = rowsHeight;

						}

						else

						{

							// When the spanned rows are shorter than the cell, the shortfall (less
							// 3) is added to the last spanned row, and that row's cells are
							// re-stretched to match. A span reaching past the table's end stops at its
							// last row.
							this[Math.Min(cur + rect.RowSpan, Count) - 1].LineHeight += rectHeight - rowsHeight - 3;

							this[Math.Min(cur + rect.RowSpan, Count) - 1].AdjustRectHeight();

						}

					}

				}

			}

		}



		/// <summary>
		/// Maps a logical column index to the position of the cell covering it in a row line. Each
		/// rect covers ColSpan columns from its StartCol. Returns -1 when no cell covers the
		/// column.
		/// </summary>
		private int GetSubIndex(PDFTextLine line, int colindex)

		{

			int i = 0;

			int j = 0;

			while (i < line.SubCount)

			{

				if (line.SubRect(i) != null)

				{

					j = StartCol(line, i);
					if (line.SubRect(i).ColSpan + j - 1 >= colindex && colindex >= j)

					{

						return i;

					}

					else

					{

						j += line.SubRect(i).ColSpan;

					}

				}

				i++;

			}

			return -1;

		}



		private bool IsEndRect(PDFTextLine line, int colindex, int subindex)

		{

			int j = StartCol(line, subindex);

			// This is true when colindex is the last column the cell at subindex spans. For
			// example, with this cell starting at column 2 and ColSpan 3, it ends at column 4.
			return j + line.SubRect(subindex).ColSpan - colindex == 1;

		}



		/// <summary>
		/// True when colindex is the first column of the cell at subindex.
		/// </summary>
		private bool IsStartRect(PDFTextLine line, int colindex, int subindex)

		{

			return colindex == StartCol(line, subindex);

		}

		// The first column of the cell at subindex: each cell of a row takes the next columns
		// not still held by a cell spanning rows (RowSpan) from a row above.
		private int StartCol(PDFTextLine line, int subindex)
		{
			// held[k] counts the following rows column k is still claimed for; it is set to a
			// cell's RowSpan and decreased after each row, so a stored RowSpan of 2 blocks the
			// column in the next row only. The scan stops at the asked-for cell and returns -1 if
			// line is not a row here.
			int[] held = new int[m_ColCount];
			for (int r = 0; r < Count; r++)
			{
				int j = 0;
				for (int i = 0; i < this[r].SubCount; i++)
				{
					PDFRect rect = this[r].SubRect(i);
					if (rect == null)
						continue;
					while (j < m_ColCount && held[j] > 0)
						j++;
					if (this[r] == line && i == subindex)
						return j;
					for (int k = j; k < j + rect.ColSpan && k < m_ColCount; k++)
						held[k] = rect.RowSpan;
					j += rect.ColSpan;
				}
				for (int k = 0; k < m_ColCount; k++)
				{
					if (held[k] > 0)
						held[k]--;
				}
			}
			return -1;
		}

	}



}
