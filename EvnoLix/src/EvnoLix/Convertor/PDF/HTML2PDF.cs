/*
 * Converts an HTML string or a downloaded web page into a PDF document. The input is preprocessed
 * first: relative references are made absolute and script blocks are removed. It is then parsed
 * into an HTMLTree, and Create builds the PDFDocument and writer around it. Render walks the tree
 * recursively with renderAux, keeping a stack of open parent rects (_currRects) and of open table
 * column grids (_tableGrid) so that tables, cells and divs nest, while positioned divs collect in
 * _floatRects. After the walk the page size is fixed from the measured content and each rect is
 * written out; Save renders on first use.
 */
#region Using directives

using System;
using System.Net;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO; 

#endregion

namespace EvnoLix.Convertor.PDF
{
    /// <summary>
    /// Summary description for HTML2PDF.
    /// </summary>
    public class HTML2PDF
    {
        private HTMLTree _tree;
        private PDFWriter _writer;
        private PDFDocument _doc;
        /// <summary>
        /// Set when the current node is block-level or sets its own centre or right alignment, so
        /// that node's text begins on a new line; it is cleared before the children are visited.
        /// </summary>
        private bool _newLine;
        private ArrayList _forms;
        /// <summary>
        /// Stack of column grids, one per table still open; the last entry belongs to the innermost
        /// table and is popped at that table's end tag.
        /// </summary>
        private ArrayList _tableGrid;
        private bool _singlePageContent;
        private int _pageWidth;		// this pageWidth might change in rendering
        private int _pageHeight;	// this pageHeight might change in rendering
        private bool _renderBegin;	// indicate whether the render process has began already
        private PDFRect _baseRect;	// This rect contains all the other rects
        private PDFRect _currRect;	// Curr rect which is choosed into for adding stuff
        /// <summary>
        /// Stack of parent rects saved whenever a table, cell or div becomes _currRect; the
        /// matching end handling pops one back.
        /// </summary>
        private ArrayList _currRects;
        /// <summary>
        /// Rects of absolutely or relatively positioned divs; they sit outside the flow, count
        /// toward the page height and are rendered after _baseRect.
        /// </summary>
        private ArrayList _floatRects;
        private string _pdf = "";
        /// <summary>
        /// Set only by the URL constructor, when fetching or parsing throws.
        /// </summary>
        private bool _empty;

        // Create a PDFDocument from html text
        public HTML2PDF(string html)
        {
            // With no base URLs given, preprocessing resolves references against
            // HttpContext.Current, so this constructor expects to run during an ASP.NET request.
            html = preProcessHTML(html,null,null);
            Create(html);
        }

        /// <summary>
        /// Gets the content of PDF
        /// </summary>
        public string PDF
        {
            get
            {
                return _pdf;
            }
        }

        public HTML2PDF(Uri url)
        {
            // Any exception is swallowed and only sets _empty; the tree, document and writer are
            // then never created, so callers should check IsEmpty before Save or Render.
            try
            {
                string dummy = EditorUtility.CleanUpHTMLCode(EditorUtility.ConvertToXml(GetUrlAsString(url),true,false,true));
                Create(GetUrlAsString(url));
            }
            catch
            {
                _empty = true;
            }
        }

        /// <summary>
        /// Downloads the page body, then preprocesses it so that references resolve against the
        /// page's own location.
        /// </summary>
        public string GetUrlAsString(Uri url)
        {
            string html;
            using (WebResponse response = WebRequest.Create(url).GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    // The body is read as UTF-8 (or as the encoding its byte order mark names).
                    using (StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        html = sr.ReadToEnd().Trim();
                    }
                }
            }
            string urlstart = url.AbsoluteUri;
            string base_url = url.GetLeftPart(UriPartial.Authority);
            // urlstart keeps everything up to and including the last slash, which is the page's
            // directory; base_url holds only the scheme, host and port.
            urlstart = urlstart.Substring(0,urlstart.LastIndexOf("/")+1);
            html = preProcessHTML(html, base_url, urlstart);

            return html;
        }

        /// <summary>
        /// Resets all render state before any rendering. Render may enlarge the starting 596 by 842
        /// page size.
        /// </summary>
        private void Create(string html)
        {
            _tree = new HTMLTree(html);
            _doc = new PDFDocument(_tree.Title);
            _writer = new PDFWriter(_doc);
            _forms = new ArrayList();
            _tableGrid = new ArrayList();
            _singlePageContent = true;
            _pageWidth = 596;
            _pageHeight = 842;
            _renderBegin = false;
            _floatRects = new ArrayList();
            _currRects = new ArrayList();
        }

        /// <summary>
        /// Relative references are rewritten first. The lazy pattern then removes each script
        /// element up to its first closing tag, ignoring case and across line breaks.
        /// </summary>
        private string preProcessHTML(string html, string base_url, string urlstart)
        {
            

            if (base_url == null || urlstart == null)
            {
                // Both values come from the current request: the authority, and the request path
                // cut after its last slash.
                base_url = System.Web.HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
                urlstart = base_url + System.Web.HttpContext.Current.Request.Path.Substring(0,System.Web.HttpContext.Current.Request.Path.LastIndexOf("/")+1);
            }

            html = EditorUtility.ConvertRelativeToAbsoluteRefs(base_url, urlstart, html);
            html = Regex.Replace(html, @"<script((.|\n)*?)</script>", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            

            return html;
        }


        
        /// <summary>
        /// Check if the conversion is valid. May not be a valid URL.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return _empty;
            }
        }

        // Save to a file
        public void Save(string filePath)
        {
            // Through Save, Render runs at most once; later saves write the already finished
            // document. PageWidth, PageHeight and RenderSinglePageContent must therefore be set
            // before the first Save.
            if(!_renderBegin) {
                Render();
            }
            _writer.Save(filePath);
        }
        // Save to a stream
        public void Save(Stream stream)
        {
            if(!_renderBegin) {
                Render();
            }
            _writer.Save(stream);
        }

        // Do all the render steps
        public void Render()
        {
            // Anchors are registered before rendering, so renderAux can link each node that
            // declares an id to its anchor.
            registerAnchors(_tree.RootNode);


            HTMLNode bodyNode = _tree.BodyNode;
            int contentWidth = GetContentWidth(bodyNode);
            // 55 is the sum of the left (20) and right (35) margins set below. For example,
            // content 600 wide widens the page from 596 to 655.
            if(_pageWidth < contentWidth+55) {
                _pageWidth = contentWidth+55;
            }

            _doc.PageWidth = _pageWidth;
            // _baseRect spans the whole page width from x 0 and is the root that every other
            // in-flow rect is added into.
            _baseRect = new PDFRect(_doc,_pageWidth,0);
            _baseRect.Rect.TopBorder.Margin = 0;
            _baseRect.Rect.LeftBorder.Margin = 20;
            _baseRect.Rect.RightBorder.Margin = 35;
            _baseRect.Rect.BottomBorder.Margin = 20;
            _currRect = _baseRect;
            _renderBegin = true;

            // The root has no enclosing list, so -1 leaves top-level li text without a bullet or
            // number.
            int defLastListOrder = -1;
            // Do actuall Render
            renderAux(_tree.RootNode,
                new FontStyle(HTMLTree.defaultFontName,HTMLTree.defaultFontSize/2,System.Drawing.Color.Black,System.Drawing.Color.Empty),
                ref defLastListOrder);

            // Finished lays out the base rect so its height is known. Float rects can reach below
            // it, so the lowest bottom edge of any of them is used instead when it is larger.
            _baseRect.Finished(); // we're done
            int maxHeight = _baseRect.Height;
            for(int t = 0; t<_floatRects.Count; t++)
            {
                PDFRect pr = (PDFRect)_floatRects[t];
                if(pr.Top+pr.Height > maxHeight)
                    maxHeight = pr.Top+pr.Height;
            }
            // In single page mode the page grows to fit all content plus 30, e.g. content reaching
            // 1000 gives height 1030; otherwise the set height is kept.
            if(_singlePageContent && maxHeight > _pageHeight)
                _pageHeight = maxHeight+30;

            _doc.PageHeight = _pageHeight;
            // The page height must be set on the document before any rect is rendered; the float
            // rects are drawn after the base rect.
            _baseRect.RenderPDF(); // we're really done
            for(int x=0;x<_floatRects.Count; x++)
                ((PDFRect)_floatRects[x]).RenderPDF();

            _doc.Finish();
            _writer.Finish();
        }

        // Get or Set if the content is renderred in a single page
        public bool RenderSinglePageContent
        {
            get
            {
                return _singlePageContent;
            }
            set
            {
                _singlePageContent = value;
            }
        }

        // Get or Set the width of output document; 0 as invalid or not set
        public int PageWidth
        {
            get
            {
                return _pageWidth;
            }
            set
            {
                _pageWidth = value;
            }
        }

        // Get or Set the height of output; 0 as invalid or not set 
        public int PageHeight
        {
            get
            {
                return _pageHeight;
            }
            set
            {
                _pageHeight = value;
            }
        }

        // Aux recursive functions
        private void renderAux(HTMLNode root, FontStyle fs, ref int listOrder)
        {
            // Returning here skips the whole subtree, including children.
            if(root.TagName.Equals("head")) { // rendering head makes no sense
                return;
            }
            // A font tag with no children and only whitespace text contributes nothing, so it is
            // dropped.
            if (root.TagName.Equals("font") && root.Nodes.Count == 0 && root.Text.Trim(new char[] { ' ', '\n', '\t', '\r' }).Equals(string.Empty))
            {
                return;
            }

            // Get if the node is an anchor
            int aIdx = -1;
            // Only the node stored as IDNode receives the anchor, so a later element that reuses
            // the same id renders as plain content.
            aIdx = _doc.Anchors.IndexOf(root.ID);
            PDFAnchor currA = null;
            if(aIdx != -1) {
                if(_doc.Anchors[aIdx].IDNode == root) {
                    currA = _doc.Anchors[aIdx];
                }
            }

            FontStyle currFs = fs;
            // Stays -1 unless this node is ul (0) or ol (1). It is passed by reference to the
            // children, so sibling li items share and advance one counter.
            int currListOrder = -1;
#region check css and param of this node
            Alignment align = Alignment.Default;
            int cssIdx = -1;

            #region visibility
            // display:none drops this node together with all its descendants.
            cssIdx = root.Css.Css.IndexOf("display",CssType.ForAll,"");
            if(cssIdx != -1 && root.Css.Css[cssIdx].Value.Trim().ToLower().Equals("none")) {
                return;
            }
            #endregion

            #region fontsize
            cssIdx = root.Css.Css.IndexOf("font-size",CssType.ForAll,"");
            string sstr, str;
            if(cssIdx == -1) {
                cssIdx = root.Css.Css.IndexOf("size",CssType.ForAll,"");
                if(cssIdx != -1) {		// if font-size not specified, use size
                    sstr = root.Css.Css[cssIdx].Value.Trim();
                    // Example: size 3 gives (3-1)*2+10 = 14, which is then doubled to 28.
                    currFs.FontSize = (uint)HTMLTree.SizeFromHTML(sstr);
                    // Size is from 1 to 7, map to 10 to 34
                    currFs.FontSize = (currFs.FontSize-1)*2+10;
                    // We need to render one time each to solve the font size problem
                    currFs.FontSize *= 2;	// !!!guess
                }
            }
            else
            {
                // An explicit font-size takes precedence over the size attribute and is used
                // without the mapping or doubling.
                str = root.Css.Css[cssIdx].Value.Trim();
                currFs.FontSize = (uint)HTMLTree.SizeFromHTML(str);
            }
            #endregion

            #region fontname
            cssIdx = root.Css.Css.IndexOf("font-family",CssType.ForAll,"");
            #endregion
            #region fontcolor
            cssIdx = root.Css.Css.IndexOf("color",CssType.ForAll,"");
            string fcStr;
            if(cssIdx != -1) {
                fcStr = root.Css.Css[cssIdx].Value.Trim();
                currFs.FontColor = HTMLTree.ColorFromHTML(fcStr);
            }
            #endregion

            #region align
            // align on a table is ignored here. For other nodes, align stays set only when it
            // differs from the inherited alignment, and only then does it trigger the line breaks
            // below.
            cssIdx = root.Css.Css.IndexOf("align",CssType.ForAll,"");
            if(cssIdx != -1 && !root.TagName.Equals("table")) {
                align = HTMLTree.AlignFromHtml(root.Css.Css[cssIdx].Value.Trim());
                // We need to handle table align attribute specially
                if(!root.TagName.Equals("table")) {
                    if(currFs.Align != align) {		// this tag is different from default tag
                        currFs.Align = align;
                    }
                    else {		// same as current one, set to false
                        align = Alignment.Default;
                    }
                }
            }
            #endregion

            #region fontbgcolor
            // No background is applied to the text style for table, tr, td or th. CSS
            // background-color takes precedence over the bgcolor attribute, and on body the colour
            // becomes the document background.
            if(!root.TagName.Equals("table") && !root.TagName.Equals("tr") && !root.TagName.Equals("td") && !root.TagName.Equals("th"))
            {
                cssIdx = root.Css.Css.IndexOf("background-color",CssType.ForAll,"");
                System.Drawing.Color color = System.Drawing.Color.Empty;
                if(cssIdx != -1) {
                    color = HTMLTree.ColorFromHTML(root.Css.Css[cssIdx].Value.Trim());
                }
                else {
                    Param bgcolorParam = root.Param.ByName("bgcolor");
                    if(bgcolorParam != null) {
                        color = HTMLTree.ColorFromHTML(bgcolorParam.Value.Trim());
                    }
                }
			
                if(color != System.Drawing.Color.Empty) {
                    if(root.TagName.Equals("body")) {
                        _doc.BGColor = color;
                    }
                    else {
                        currFs.BgColor = color;
                    }
                }
            }
            #endregion

            // set specific html tag's attribute
            switch(root.TagName) {
                // Heading sizes are fixed and replace any size taken from CSS above.
                case "h1": // h1
                    currFs.FontSize = 24;
                    currFs.IsBold = true;
                    break;
                case "h2": // h2
                    currFs.FontSize = 18;
                    currFs.IsBold = true;
                    break;
                case "h3": // h3
                    currFs.FontSize = 14;
                    currFs.IsBold = true;
                    break;
                case "h4": // h4
                    currFs.FontSize = 12;
                    currFs.IsBold = true;
                    break;
                case "h5": // h5
                    currFs.FontSize = 10;
                    currFs.IsBold = true;
                    break;
                case "h6": // h6
                    currFs.FontSize = 8;
                    currFs.IsBold = true;
                    break;
                case "i": case "em": // italic
                    currFs.IsItalic = true;
                    break;
                case "b": case "strong": // bold
                    currFs.IsBold = true;
                    break;
                case "u": // underline
                    currFs.IsUnderLine = true;
                    break;
                case "a": // anchor
                    currFs.IsUnderLine = true;
                    Param hrefParam = root.Param.ByName("href");
                    if(hrefParam != null)
                        currFs.Link = hrefParam.Value;
                    break;
                case "ul": // Un ordered list
                    currListOrder = 0;
                    break;
                case "ol": // Ordered list
                    currListOrder = 1;
                    break;
                case "li": // List item
                    // Example: ol sets the shared counter to 1, so three li children get the
                    // prefixes 1., 2. and 3., while ul keeps it at 0 and each item gets a bullet.
                    // An li outside any list receives -1 and is left unchanged.
                    if(listOrder == 0)  {// unordered
                        root.Text = "" + '·' + "    " + root.Text;
                    }
                    else if(listOrder > 0) {// ordered
                        root.Text = listOrder + ".    " + root.Text;
                        listOrder++;
                    }
                    break;
                case "center":
                    currFs.Align = Alignment.Center;
                    break;
                case "sub":
                    currFs.Raise = RaiseType.Sub;
                    break;
                case "sup":
                    currFs.Raise = RaiseType.Sup;
                    break;
            }

            // set underline
            cssIdx = root.Css.Css.IndexOf("text-decoration",CssType.ForAll,"");
            if(cssIdx != -1 && root.Css.Css[cssIdx].Value.Trim().ToLower().Equals("underline")) {
                currFs.IsUnderLine = true;
            }

            // change line after some tags
            switch(root.TagName) {
                // Block-level tags close the current line before their own content is added.
                case "div": case "p": case "hr": case "ul": case "ol": case "li": case "h1": case "h2": case "h3": case "h4": case "h5": case "h6": case "table": case "br":
                    _currRect.NewLine();
                    _newLine = true;
                    break;
                default:
                    // Inline nodes start a new line only when they set a centre or right alignment
                    // of their own.
                    if(align == Alignment.Center || align == Alignment.Right)
                        _newLine = true;
                    else
                        _newLine = false;
                    break;
            }
#endregion
            // Deal with specific tags
            if(root.TagName.Equals("table")) {
                _currRect.NewLine();
                // The table is placed as a child rect in the current line. Its width is the
                // parent's inner width, which is the width minus both margins.
                int tableWidth = _currRect.Width-_currRect.Rect.LeftBorder.Margin-_currRect.Rect.RightBorder.Margin;
                PDFTable newtable = new PDFTable(_doc,tableWidth,_currRect.CurrLine.CurrWidth);

                _currRect.CurrLine.Align = align;
                _currRect.CurrLine.AddRect(newtable);
                // The parent rect is pushed and the table's grid is added to _tableGrid; both are
                // popped when the table's children are done.
                _currRects.Add(_currRect);
                _currRect = newtable;

                TableCols tableRect = new TableCols();
                HTMLTree.ParseRectStyleFromHTML(root,tableRect.TableRect);
                _tableGrid.Add(tableRect);

                // set table style
                tableRect.RowRect.AssignTo(_currRect.Rect);
                // adjust TableRect width;
                if(tableRect.TableRect.Width < 0) {
                    // When the parsed width is negative, the table falls back to the full inner
                    // width.
                    tableRect.TableRect.Width = tableWidth;
                    _currRect.Width = tableWidth;
                }
            }
            else if(root.TagName.Equals("tr")) {
                // A tr outside any table is skipped along with its subtree.
                if(_tableGrid.Count == 0) 
                    return;

                // A row starts on a fresh line unless the current line is still empty.
                if(_currRect.CurrLine.CurrWidth > 0)
                    _currRect.NewLine();
                TableCols tableRect = (TableCols)_tableGrid[_tableGrid.Count-1];
                // Column widths for this row are taken from its cells, fitted to the table's inner
                // width; ColCount then follows the grid.
                PDFUtils.GetColsInfoFromNode(root,tableRect,_currRect.Width-_currRect.Rect.LeftBorder.Margin-_currRect.Rect.RightBorder.Margin);
                ((PDFTable)_currRect).ColCount = tableRect.Count;
            }
            else if(root.TagName.Equals("td") || root.TagName.Equals("th")) {
                // Cells with no open table, or with no current grid column, are skipped along with
                // their subtree.
                if(_tableGrid.Count == 0)
                    return;
                TableCols tablecols = (TableCols)_tableGrid[_tableGrid.Count-1];
                if(tablecols.CurrCol == null)
                    return;
                currFs.Align = tablecols.CurrCol.Rect.Align;
                int cellwidth = tablecols.CurrCol.Rect.Width;
                // A spanning cell adds the widths of the next ColSpan-1 columns, e.g. ColSpan 3 at
                // column 1 adds columns 2 and 3.
                if(tablecols.CurrCol.ColSpan > 1) {
                    for(int x=tablecols.IndexOf(tablecols.CurrCol)+1;x<tablecols.IndexOf(tablecols.CurrCol)+tablecols.CurrCol.ColSpan; x++) {
                        cellwidth += tablecols[x].Rect.Width;
                    }
                }
                #region create table field
                // Each cell is a child rect at the grid's current left offset. The table line's
                // CurrWidth grows by the cell width, and the table is pushed so the cell's end can
                // return to it.
                PDFRect pc = new PDFRect(_doc,cellwidth,tablecols.CurrLeft);
                pc.ColSpan = tablecols.CurrCol.ColSpan;
                pc.RowSpan = tablecols.CurrCol.RowSpan;
                tablecols.CurrCol.Rect.AssignTo(pc.Rect);

                _currRects.Add(_currRect);
                _currRect.CurrLine.AddRect(pc);
                _currRect.CurrLine.CurrWidth += pc.Width;
                _currRect = pc;
                #endregion
            }
            else if(root.TagName.Equals("div")) {
                // Positioned divs become float rects at their own Left and Top, outside the flow.
                // Other divs start a new line and sit in the current line. A div without a
                // positive width takes the current rect's width.
                DivPos divpos = new DivPos();
                HTMLTree.ParseDivStyle(root, divpos);
				
                if(divpos.Width <= 0) {
                    divpos.Width = _currRect.Width;
                } 


                PDFRect pr;
                if(divpos.PosType == PositionType.Absolute || divpos.PosType == PositionType.Relative)
                {
                    #region absolute div
                    pr = new PDFRect(_doc,divpos.Width,divpos.Left);
                    pr.Top = divpos.Top;
                    _floatRects.Add(pr);
                    #endregion
                } 
                else
                {
                    #region normal div
                    _currRect.NewLine();
                    pr = new PDFRect(_doc,divpos.Width,_currRect.CurrLine.CurrWidth);
                    _currRect.CurrLine.AddRect(pr);
                    #endregion
                }

                _currRects.Add(_currRect);
                _currRect = pr;
            }
            else if(HTMLTree.IsForm(root.TagName)) {
                HTMLForm form = new HTMLForm(root);
                _currRect.AddForm(form);
            }

            // No content between start and end tag, only add space char
            if(root.HasText && root.Text != string.Empty) {
                // Text directly inside a td is added only when it is not all whitespace.
                if(!root.TagName.Equals("td") || !root.Text.Trim().Equals(string.Empty)) {
                    _currRect.AddText(root.Text,currFs,_newLine,currA);
                }
            } else {
                // A node without text can still draw something: an hr draws a rule and an img
                // draws an image.
                if(root.TagName.Equals("hr")) {
                    float lineWidth = _currRect.Width;
                    Param widthParam = root.Param.ByName("width");
                    if (widthParam != null)
                    {
                        string value = widthParam.Value.Trim();
                        if (value.EndsWith("%"))
                        {
                            value = value.Substring(0,value.Length-1);
                            // A percentage scales the rect width, e.g. 50% of 500 gives 250; a
                            // plain number is used as the width directly.
                            lineWidth *= float.Parse(value) / 100;
                        }
                        else {
                            lineWidth = float.Parse(value);
                        }
                    }
                    // Thickness is 0.42 per unit of the size attribute, e.g. size 2 gives 0.84.
                    float lineHeight = 0.42f;
                    Param sizeParam = root.Param.ByName("size");
                    if(sizeParam != null) {
                        lineHeight *= float.Parse(sizeParam.Value.Trim());
                    }
                    System.Drawing.Color lineColor = currFs.FontColor;
                    Param colorParam = root.Param.ByName("color");
                    if(colorParam != null) {
                        lineColor = HTMLTree.ColorFromHTML(colorParam.Value.Trim());
                    }
                    // The left offset (width - lineWidth)/2 centres the rule, e.g. 125 for a
                    // 250-wide rule in 500.
                    LineStyle ls = new LineStyle((_currRect.Width-lineWidth)/2,1,lineWidth,lineHeight,lineColor);
                    _currRect.AddLine(ls);
                }
                else if(root.TagName.Equals("img")) {
                    Param srcParam = root.Param.ByName("src");
                    string src = "";
                    if(srcParam != null) {
                        src = srcParam.Value.Trim();
                    }
                    // An img with no usable src returns before its children and end handling are
                    // processed.
                    if(src == string.Empty || src == "#")
                        return;
                    ImageStyle ims = new ImageStyle(src);
                    Param widthParam = root.Param.ByName("width");
                    if(widthParam != null) {
                        ims.Width = HTMLTree.SizeFromHTML(widthParam.Value.Trim());
                    }
                    Param heightParam = root.Param.ByName("height");
                    if(heightParam != null) {
                        ims.Height = HTMLTree.SizeFromHTML(heightParam.Value.Trim());
                    }
                    _currRect.AddImage(ims,currFs,currA);
                }
            }

            // Do for each child node
            _newLine = false; // for all children nodes
            // Each child inherits currFs and this node's list counter, by reference.
            for(int i = 0; i < root.Nodes.Count; i++)
                renderAux(root.Nodes[i], currFs, ref currListOrder);

            // Do more for sepcific events
            if(root.TagName.Equals("table")) {
                // At the table's end: its grid is popped and cells are widened by cellpadding (0
                // if absent). The table is laid out, and control returns to the parent rect, which
                // reserves the table's height and width in its current line before breaking it.
                TableCols tc = (TableCols)_tableGrid[_tableGrid.Count-1];
                _tableGrid.RemoveAt(_tableGrid.Count-1);
                Param cpParam = root.Param.ByName("cellpadding");
                if(cpParam != null) {
                    ((PDFTable)_currRect).AdjustWidth(HTMLTree.SizeFromHTML(cpParam.Value.Trim()));
                }
                else {
                    ((PDFTable)_currRect).AdjustWidth(0);
                }
                _currRect.Finished();
                int w = _currRect.Width;
                int h = _currRect.Height;
                if(_currRects.Count > 0) {
                    _currRect = (PDFRect)_currRects[_currRects.Count-1];
                    _currRects.RemoveAt(_currRects.Count-1);
                } else {
                    _currRect = _baseRect;
                }
                _currRect.CurrLine.LineHeight = h;
                _currRect.CurrLine.CurrWidth += w;
                _currRect.NewLine();
            }
            else if(root.TagName.Equals("tr")) {
                // DecSpans runs once per row so that cells spanning several rows count down. The
                // row's rects are then given equal height and the line is closed as a paragraph
                // end.
                TableCols tablecols = (TableCols)_tableGrid[_tableGrid.Count-1];
                tablecols.DecSpans();

                _currRect.CurrLine.AdjustRectHeight();
                _currRect.CurrLine.PEnd = true;
                _currRect.NewLine();
            }
            else if(root.TagName.Equals("td") || root.TagName.Equals("th")) {
                TableCols tablecols = (TableCols)_tableGrid[_tableGrid.Count-1];
                // The cell is marked used, laid out, and raised to at least the grid column height
                // before control returns to the table.
                tablecols.CurrCol.IsUsed = true;
                _currRect.Finished();
                if(tablecols.CurrCol.Rect.Height > _currRect.Height) {
                    _currRect.Height = tablecols.CurrCol.Rect.Height;
                }
                int height = _currRect.Height;
                int showRow = _currRect.RowSpan;
                if(_currRects.Count > 0) {
                    _currRect = (PDFRect)_currRects[_currRects.Count-1];
                } else {
                    _currRect = _baseRect;
                }
                _currRects.RemoveAt(_currRects.Count-1);
                // Only a cell spanning one row can raise the row's line height, so a taller
                // rowspan cell does not stretch its first row.
                if(_currRect.CurrLine.LineHeight < height && showRow == 1) {
                    _currRect.CurrLine.LineHeight = height;
                }
                // Next advances the grid to the column for the following cell.
                tablecols.Next();
            }
            else if(root.TagName.Equals("div")) {
                // The div's height lifts the parent line only for in-flow divs. The style is
                // parsed again because the position found at the start tag is out of scope here.
                _currRect.Finished();
                int h = _currRect.Height;
                if(_currRects.Count > 0) {
                    _currRect = (PDFRect)_currRects[_currRects.Count-1];
                    _currRects.RemoveAt(_currRects.Count-1);
                } else {
                    _currRect = _baseRect;
                }
                DivPos divpos = new DivPos();
                HTMLTree.ParseDivStyle(root, divpos);
                if(divpos.PosType != PositionType.Absolute && divpos.PosType != PositionType.Relative && _currRect.CurrLine.LineHeight < h) {
                    _currRect.CurrLine.LineHeight = h;
                }
            }

            // add line break html at the end
            switch(root.TagName) {
                // Block tags and center also break the line after their content; table parts
                // handled their own line breaks above.
                case "p": case "div": case "hr": case "li": case "h1": case "h2": case "h3": case "h4": case "h5": case "h6": case "br": case "center":
                    _currRect.NewLine();
                    break;
                case "tr": case "td": case "th":
                    break;
                default:
                    if(align == Alignment.Center || align == Alignment.Right)
                        _currRect.NewLine();

                    break;
            }
        }

        /// <summary>
        /// Returns -1 when there is no body, which never widens the page.
        /// </summary>
        private int GetContentWidth(HTMLNode root) {
            if(root == null)
                return -1;
            return root.Width;
        }

        // Get All Anchors in the doccument
        private void registerAnchors(HTMLNode root) {
            // Depth-first walk: the first node carrying a given id is registered, later duplicates
            // are ignored, and empty ids are skipped.
            string idStr = root.ID;
            if(idStr != string.Empty && _doc.Anchors.IndexOf(idStr) < 0) {
                PDFAnchor pa = new PDFAnchor();
                pa.ID = idStr;
                pa.IDNode = root;
                _doc.Anchors.Add(pa);
            }
            for(int i=0;i<root.Nodes.Count;i++)
                registerAnchors(root.Nodes[i]);
        }
    }

}
