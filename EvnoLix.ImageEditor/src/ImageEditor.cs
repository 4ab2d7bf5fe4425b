/*
 * Renders a browser-side image editor as an ASP.NET control. During pre-render it builds a table
 * with top, left and bottom toolbars of clickable command images, a central ImageArea and a
 * right-hand panel of symbol images, then adds two hidden fields and client script. Every client
 * hook is tied to this instance through its ID or UniqueID, while the GUID links the rendered
 * image URL to an ApplicationRecord kept in the application cache. ImageArea reads the editor's
 * Cursor field, GUID and size when it renders, so it depends on the editor's OnPreRender having
 * run first.
 */
using System; 
using System.Drawing; 
using System.Drawing.Text; 
using System.Drawing.Drawing2D; 
using System.Drawing.Imaging; 
using System.IO; 

using System.ComponentModel; 
using System.Web; 
using System.Web.SessionState; 
using System.Web.UI;
using System.Web.UI.WebControls; 
using System.Web.UI.HtmlControls;

using EvnoLix.ImageEditor;

namespace EvnoLix.ImageEditor
{
    /// <summary>
    ///	Summary description for WebImageEditor.
    /// </summary>
    [DefaultProperty("Text"), 
     ToolboxData("<{0}:WebCustomControl1 runat=server></{0}:WebCustomControl1>"),
     EditorBrowsable(EditorBrowsableState.Advanced)
    ]
    
	public class ImageEditor : System.Web.UI.WebControls.WebControl
	{
        /// <summary>
        /// Comma-separated command names; each becomes one button whose image is
        /// images/&lt;name&gt;.gif and whose click calls DoAction with that name, so a name here
        /// must match both an image file and a client-side action.
        /// </summary>
        private static string TopToolbarConfigString =
            "new,save,undo,redo,crop,copy,paste,clear,resize,zoomin,zoomout,bestfit,actualsize,rotate,rotateleft90,rotateright90,filphorizontal,filpvertical,reload";
        private static string BottomToolbarConfigString =
           "bold,italic,under";
        private static string LeftToolbarConfigString =
            "select,drawline,text,pen,erase,drawtransparentrectangle,drawtransparentellipse,drawrectangle,drawellipse";

        #region "Private members"
        /// <summary>
        /// Default size in pixels; _width sets the layout table width and _height the height of the
        /// middle-row cells.
        /// </summary>
        private int _width    = 400;
        private int _height     = 300;
		/// <summary>
		/// Both hidden fields are created in OnPreRender, so they stay null before that stage.
		/// </summary>
		private System.Web.UI.HtmlControls.HtmlInputHidden _cursor = null;
        private System.Web.UI.HtmlControls.HtmlInputHidden _currentbutton = null;

        private string _imageurl = "";
        /// <summary>
        /// Shared by all instances so the get-or-create of the cached record list in OnPreRender is
        /// serialized across concurrent requests.
        /// </summary>
        private static readonly object RecordsLock = new object();

        [
        Category("Appearance"),
        DefaultValue(""),
        Bindable(true)
        ]
        private string _toolbarImagePath;

        private string _graphicsPath;

        [
        DefaultValue(""),
        Category("data"),
        Description("ImageUrl"),
        Bindable(true)
        ] 
        public string ImageUrl 
        {
                // An empty URL is returned as is; anything else goes through ProcessWebPath, e.g.
                // 'pic.jpg' in an application at /app becomes /app/pic.jpg.
                get {return _imageurl == "" ? _imageurl : ProcessWebPath(_imageurl); }
                set {_imageurl = value;}
        }
        private string _querystring;
        private string _tempImagePath;
        #endregion

        #region "Public Property"

        /// <summary>
        /// get the hidden field for set cursor
        /// </summary>
        public HtmlInputHidden Cursor
        {
            get { return _cursor; }
        }

        /// <summary>
        /// get the button name of current button
        /// </summary>
        public HtmlInputHidden currentbutton
        {
            get { return _currentbutton; }
        }

        [
        Category("data"),
        DefaultValue(""),
        Description("ToolbarImagePath"),
        Bindable(true)
        ]
        public string ToolbarImagePath
        {
            get { return _toolbarImagePath; }
            set { _toolbarImagePath = value; }
        }
        
        [
        Category("data"),
        DefaultValue(""),
        Description("GraphicsPath"),
        Bindable(true)
        ]
        public string GraphicsPath
        {
            get { return _graphicsPath; }
            set
            {
                // Always leaves exactly one trailing slash, e.g. 'gfx' at the site root gives
                // '/gfx/' and '~/gfx//' under /app gives '/app/gfx/'.
                _graphicsPath = ProcessWebPath(value);
                _graphicsPath = _graphicsPath.TrimEnd('/') + "/";
            }
        }

        [
        Category("data"),
        DefaultValue(""),
        Description("GraphicsPath"),
        Bindable(true)
        ]
        public string QueryString
        {
            get { return _querystring; }
            set
            {
                _querystring = value;
            }
        }
        [
        Category("data"),
        DefaultValue(""),
        Description("Temp Image Path"),
        Bindable(true)
        ]
        public string TempImagePath
        {
            get { return _tempImagePath; }
            // Stored as a physical path via MapPath, so it can only be set while the control has a
            // request context; the record list later deletes .tmp files in this folder.
            set { _tempImagePath = this.Context.Server.MapPath(value); }
        }

        /// <summary>
        /// PUBLIC PROPERTY - Global GUID for this session duration
        /// </summary>
        public string GUID
        {
            get
            {
                // Created on first read and kept for this instance, so the script variable, the
                // image URL written by ImageArea and the cached record all carry the same value
                // within one request.
                if (_guid.Length == 0)
                {
                    _guid = System.Guid.NewGuid().ToString();
                }
                return _guid;
            }
        }

        private string _guid = "";
        #endregion

        public ImageEditor()
        {
            this.Controls.Clear();
        }

        private ImageArea _imgarea = null;

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender (e);
			
            // Layout: row one holds the top toolbar across three columns; row two holds the left
            // toolbar, the image area and the symbol panel; row three holds the bottom toolbar
            // across two columns plus the OK and Cancel buttons.
            Table table = new System.Web.UI.WebControls.Table();
            TableRow row = new System.Web.UI.WebControls.TableRow();
            TableCell cell = new System.Web.UI.WebControls.TableCell();			

            table.CellPadding = 1;
            table.CellSpacing = 1;
            table.Rows.Add( row);
            row.Cells.Add( cell);
			table.Width = _width;            
            cell.ColumnSpan = 3;

            //top
			cell.Controls.Add(CreateTopToolbars( this ));

			row = new System.Web.UI.WebControls.TableRow();
			table.Rows.Add( row);
			cell = new System.Web.UI.WebControls.TableCell();
            cell.VerticalAlign = VerticalAlign.Top;

            //left
			cell.Controls.Add(CreateLeftToolbars( this ));
			row.Cells.Add( cell);

            //center
			cell = new System.Web.UI.WebControls.TableCell();						
			cell.Height = _height;
			// The image area keeps a reference to this editor and reads its size, IDs and GUID at
			// render time; its URL is assigned further down.
			_imgarea = new ImageArea( this);

			cell.Controls.Add( _imgarea);
			row.Cells.Add(cell);


            //create right
            HtmlGenericControl divright = new HtmlGenericControl("div");
            divright.Attributes["style"] ="width:120; height:100%;border:gray 1 solid;overflow-y:auto;overflow-x:hidden;background-Color:white;";
            divright.Controls.Add(CreateRightToolbars( this ));
			cell = new System.Web.UI.WebControls.TableCell();
            cell.VerticalAlign = VerticalAlign.Top;
            cell.Height = _height;
            cell.Controls.Add(divright);
            row.Cells.Add(cell);
            table.Rows.Add( row);

            //bottom toolbar
			row = new System.Web.UI.WebControls.TableRow();
			cell = new System.Web.UI.WebControls.TableCell();
			cell.ColumnSpan = 2;
			row.Cells.Add(cell);
			table.Rows.Add(row);
			cell.Controls.Add(CreateBottomToolbars( this ));
			cell = new System.Web.UI.WebControls.TableCell();
            // The OK and Cancel buttons call do_insert and do_cancel, which the page's client
            // script has to define.
            cell.Controls.Add(new LiteralControl(@"<input type=""button"" value=""[[OK]]"" onclick=""do_insert()"">&nbsp;&nbsp;<input type=""button"" value=""[[Cancel]]"" onclick=""do_cancel()"">")) ;
			cell.HorizontalAlign = HorizontalAlign.Center ;
            row.Cells.Add(cell);


            //add table
			this.Controls.Add( table);

            //add cursor 
            _cursor = new System.Web.UI.HtmlControls.HtmlInputHidden();
            this.Controls.Add(_cursor);

            _currentbutton = new System.Web.UI.HtmlControls.HtmlInputHidden();
            this.Controls.Add(_currentbutton);
            
            // set cursor name and id
			_cursor.Name = string.Format("{0}cursor", this.UniqueID) ;
			// Name and ID both derive from UniqueID, e.g. 'editor1cursor', giving each editor on a
			// page its own field, whose ID ImageArea passes to DoMouseOver.
			_cursor.ID = string.Format("{0}cursor", this.UniqueID) ;
            
            // set current button name and id
            _currentbutton.Name = string.Format("{0}currentbutton", this.UniqueID);
			_currentbutton.ID = string.Format("{0}currentbutton", this.UniqueID);

            // The shared script block is keyed by a fixed name, so the page emits it once however
            // many editors it holds; it also hands the '|' separator from WebPSConsts to the
            // client and appends QueryString to the script URL.
            this.Page.RegisterClientScriptBlock("WPSScript", string.Format("<SCRIPT LANGUAGE='JavaScript' src='xmllib.js'></SCRIPT><SCRIPT LANGUAGE='JavaScript' src='EvnoLix_ImageEditor.js.aspx?{1}'></SCRIPT><script LANGUAGE='JavaScript'>var separator = '{0}';</script>", WebPSConsts.Separator, QueryString));
            // Per-instance client variables are prefixed with UniqueID, e.g. editor1fromx, so
            // several editors keep separate selection state; the graphics path is URL-encoded
            // before it is placed in the script.
            this.Page.RegisterClientScriptBlock(string.Format("{0}variant",this.UniqueID),string.Format("<SCRIPT LANGUAGE='JavaScript'>var {0}selected = false; var {0}fromx = 0; var {0}fromy = 0; var {0}tox = 0; var {0}toy = 0; var {0}points = ''; var {0}graphicpath= '{1}';var {0}gid='{2}';</SCRIPT>",this.UniqueID,this.Page.Server.UrlEncode(this.GraphicsPath),GUID));
            _imgarea.ImageUrl = this.ImageUrl;

            //only once 
            if (!this.Page.IsStartupScriptRegistered("editorStartup"))
            {
                // Keyed by a fixed name, so only the first editor on a page gets an
                // initializeEditor call.
                this.Page.RegisterStartupScript("editorStartup", editorStartup());
            }

            // Registers this instance under its GUID, with the application root's physical path
            // and the temp folder, so later requests can find it through SearchRecord.
            ApplicationRecord item = new ApplicationRecord();
            item.GUID = GUID;
            item.GraphicPath = this.Context.Server.MapPath(ApplicationPath);
            item.TempFilePath = TempImagePath;
            
            lock (RecordsLock)
            {
                // If the cache holds no list yet, for example on first use or after eviction, the
                // new list's constructor deletes every .tmp file in this editor's temp folder
                // before the record is added.
                ApplicationRecords v = (ApplicationRecords)this.Context.Cache[WebPSConsts.AppFlags];

                if (v == null)
                v = new ApplicationRecords(item.TempFilePath);
            
                v.Add(item);

                // Re-inserted on every render with no expiry arguments.
                this.Context.Cache.Insert(WebPSConsts.AppFlags, v);
            }
		}

        /// <summary>
        /// Builds the startup script that calls initializeEditor with the server ID and the
        /// processed image URL, or an empty string when no URL is set.
        /// </summary>
        string editorStartup()
        {
            string inputImageName = "";
           if (ImageUrl != "")
            {
                //check for URL flag
                inputImageName = ImageUrl;
                
            }

            return string.Format("\r\n\t\t\t\t<script language=\"javascript\">\t\r\n\t\t\t\t\tinitializeEditor('{0}','{1}');\r\n\t\t\t\t</script>\r\n\t\t\t\t", ID, inputImageName);
        }


        protected override void Render(HtmlTextWriter output)
        {
            // Marks the response as not cacheable so the browser fetches fresh editor markup each
            // time.
            Context.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
            base.Render(output);
        }

        /// <summary>
        /// Lays the top commands out in a single row, one 20x20 button per cell, in the order of
        /// TopToolbarConfigString.
        /// </summary>
        private Table CreateTopToolbars( ImageEditor wps )
        {
        	Table table = new Table();
        	string[] buttons = TopToolbarConfigString.Split(',');
			table.CellPadding = 1;
			table.CellSpacing = 1;
			TableRow row = new System.Web.UI.WebControls.TableRow();
			table.Controls.Add(row);
			TableCell cell = null;			
			
			for(int i = 0; i < buttons.Length; i++)
			{
				cell = new System.Web.UI.WebControls.TableCell();
				cell.Controls.Add(Create_Btn( buttons[i] , 20, 20, wps ));
				row.Controls.Add(cell);
			}
			return table;
        }
        /// <summary>
        /// Stacks the left commands one per row, then adds a final row whose drawpenWidth script is
        /// given this editor's UniqueID.
        /// </summary>
        private Table CreateLeftToolbars( ImageEditor wps )
        {
			Table table = new System.Web.UI.WebControls.Table();
			table.CellPadding = 1;
			table.CellSpacing = 1;
			
			string[] buttons = LeftToolbarConfigString.Split(',');

			TableRow row = null;
			TableCell cell = null;
			for(int i = 0; i < buttons.Length; i++)
			{
				row = new System.Web.UI.WebControls.TableRow();
				cell = new System.Web.UI.WebControls.TableCell();
				table.Controls.Add(row);
				row.Controls.Add(cell);
				cell.Controls.Add(Create_Btn( buttons[i] , 20, 20, wps ));
			}
			row = new System.Web.UI.WebControls.TableRow();
			cell = new System.Web.UI.WebControls.TableCell();
			table.Controls.Add(row);
			row.Controls.Add(cell);
			cell.Controls.Add(new LiteralControl("<script>drawpenWidth('" + wps.UniqueID + "');</script>"));
			return table;
		}
        /// <summary>
        /// Builds the symbol panel from image files in the 'symbols' folder, resolved by MapPath
        /// against the current request's path, one image per row.
        /// </summary>
        private Table CreateRightToolbars( ImageEditor wps )
        {
            Table tbl = new Table();
            tbl.CellPadding = 2;
            tbl.CellSpacing = 2;
            tbl.Attributes["id"] = wps.ID + "symbols";

            string path = "symbols";
            string fn = "";

            // Any failure, such as a missing folder, is swallowed and leaves an empty table.
            try
            {
                DirectoryInfo di = new DirectoryInfo(this.Context.Server.MapPath(path));
                FileInfo[] files = di.GetFiles();

                TableRow tr = null;
                TableCell tc = null;
                foreach (FileInfo fi in files)
                {
                    // The extension match is case-insensitive via ToLower, so '.PNG' qualifies;
                    // other files are skipped.
                    if (fi.Extension.ToLower() == ".jpg" ||
                        fi.Extension.ToLower() == ".gif" ||
                        fi.Extension.ToLower() == ".bmp" ||
                        fi.Extension.ToLower() == ".png" ||
                        fi.Extension.ToLower() == ".jpeg")
                    {
                        fn = path;
                        tr = new TableRow();
                        tc = new TableCell();

                        // path is fixed to 'symbols', so this always yields a name such as
                        // 'symbols/star.gif'.
                        if (fn.EndsWith("/"))
                            fn += fi.Name;
                        else
                            fn += "/" + fi.Name;

                        tc.Attributes["onmouseover"] += "doOver(this);";
                        tc.Attributes["onmouseout"] += "doOut(this);";

                        tc.Controls.Add(new LiteralControl("<img src='" + fn + "' border=0 alt='[[drag-and-drop]]'>"));

                        tr.Cells.Add(tc);
                        tbl.Rows.Add(tr);
                    }
                }
            }
            catch
            {
            }

            return tbl;
        }
        /// <summary>
        /// Builds one row of bottom commands followed by three script cells that draw the font
        /// face, font size and colour pickers for this editor's UniqueID.
        /// </summary>
        private Table CreateBottomToolbars( ImageEditor wps )
		{			
			Table table = new System.Web.UI.WebControls.Table();
			TableRow row = new System.Web.UI.WebControls.TableRow();
			table.Controls.Add(row);			        
            TableCell cell = null;
            string[] buttons = BottomToolbarConfigString.Split(',');
            for (int i = 0; i < buttons.Length; i++)
            {
                cell = new System.Web.UI.WebControls.TableCell();
                cell.Controls.Add(Create_Btn(buttons[i], 20, 20, wps));
                row.Controls.Add(cell);
            }

            cell = new System.Web.UI.WebControls.TableCell();
            row.Controls.Add(cell);
            cell.Controls.Add(new LiteralControl("<script>Drawfontface('" + wps.UniqueID + "');</script>"));
			cell = new System.Web.UI.WebControls.TableCell();
			row.Controls.Add(cell);
			cell.Controls.Add(new LiteralControl("<script>Drawfontsize('" + wps.UniqueID + "');</script>"));
			cell = new System.Web.UI.WebControls.TableCell();
			row.Controls.Add(cell);
			cell.Controls.Add(new LiteralControl("<script>DrawColor('" + wps.UniqueID + "');</script>"));
			return table;
		}

        #region Picture and File Management
        /// <summary>
        /// Turns a page-supplied path into one rooted at the application, using ApplicationPath,
        /// which is empty at the site root: under /app, '~/a.gif' and 'a.gif' both give /app/a.gif,
        /// while '/a.gif' is kept as is.
        /// </summary>
        private string ProcessWebPath(string path)
        {
            string result = string.Empty;
            if (path.StartsWith("~/"))//asp.net "virutal path"
                result = ImageEditor.ApplicationPath + path.TrimStart('~');
            else if (!path.StartsWith("/"))//  relative path
                result = ImageEditor.ApplicationPath + "/" + path;
            else
                result = path;
            // A path starting with '//' loses all its leading slashes, e.g. '//host/a.gif' becomes
            // 'host/a.gif'.
            if (path.StartsWith("//"))
            {
                result = result.TrimStart('/');
            }
            return result;
        }

        /// <summary>
        /// Returns the request's application path with '/' mapped to empty, so callers can prefix
        /// it without producing a double slash; it reads HttpContext.Current, so it only works
        /// inside a request.
        /// </summary>
        public static string ApplicationPath
        {
            get
            {
                string path = System.Web.HttpContext.Current.Request.ApplicationPath;
                if (path == "/")
                    return string.Empty;
                else
                    return path;
            }
        }
        #endregion

        #region Tool Maker

        /// <summary>
        /// Makes one toolbar image for a command: the tooltip is the command wrapped in [[ ]], a
        /// click calls DoAction with the command and editor ID and returns false, and the element
        /// id is e.g. 'editor1_crop'.
        /// </summary>
        private System.Web.UI.WebControls.Image Create_Btn(string command, int width, int height, ImageEditor wps)
		{
			System.Web.UI.WebControls.Image image = new System.Web.UI.WebControls.Image();
			image.ToolTip = "[[" + command + "]]";
			image.CssClass = "EvnoLixButton";
			image.ImageUrl = "images/" + command + ".gif";

            image.Attributes["onclick"] += string.Format("DoAction('{0}', '{1}');return false", command, wps.ID);
			
			image.Attributes["id"] = wps.ID + "_" + command;

			// Size attributes are added only for positive values; every caller here passes 20.
			if (width > 0)
				image.Attributes.Add("Width", width.ToString());
			if (height > 0)
				image.Attributes.Add("Height", height.ToString());

			return image;			
		}
        #endregion
    }

    /// <summary>
    ///	Summary description for ImageArea.
    /// </summary>
    [DefaultProperty("Text"), 
     ToolboxData("<{0}:ImageArea runat=server></{0}:ImageArea>")
    ]
    public class ImageArea : System.Web.UI.WebControls.WebControl
    {
        #region "Image Web Control Property Extension"

        /// <summary>
        /// Gets or sets the image URL.
        /// </summary>
        /// <value>The image URL.</value>
        public string ImageUrl
        {
            get { return _imageurl; }
            set { _imageurl = value; }
        }

        private string _imageurl = "";
        #endregion

        /// <summary>
        /// Store base editor fields
        /// </summary>
        private ImageEditor _wps = null;
        /// <summary>
        /// Rendered directly in Render rather than through the Controls collection.
        /// </summary>
        private System.Web.UI.WebControls.ImageButton _image = null;

        /// <summary>
        /// Holds the owning editor, whose Cursor, ID, UniqueID, GUID and size are all read in
        /// Render.
        /// </summary>
        public ImageArea(ImageEditor wps)
        {
            _wps = wps;
            _image = new ImageButton();
        }

        /// <summary>
        /// Writes a fixed-size scrolling work area holding the image button, the hidden selection
        /// rectangle and the dialog scripts; it reads _wps.Cursor.ID, so the editor's OnPreRender
        /// must already have created the cursor field.
        /// </summary>
        protected override void Render(HtmlTextWriter output)
        {
            // The selection rectangle starts hidden at 1x1 pixels; its id, e.g.
            // 'editor1selectedarea', ties it to the editor.
            string selectdiv = string.Format("<div id ='{0}selectedarea' style = 'z-index:10;width:1px;height:1px;border:1px dotted  #000000;display:none;position:absolute;background-color:transparent;top:1;left:1;overflow:hidden;' ></div>", _wps.ID);
            
            string encodedImageUrl = "";
            if (_imageurl != "")
            {
                encodedImageUrl = this.Page.Server.UrlEncode(_imageurl);
            }

            // The image is served by ImageEditor_ShowImage.aspx with an empty action, the
            // URL-encoded file path and the GUID under which OnPreRender registers this editor.
            string drawurl = string.Format("ImageEditor_ShowImage.aspx?drawid={0}&filepath={1}&action=&GID={2}",_wps.ID, encodedImageUrl,_wps.GUID);
            _image.ImageUrl = drawurl;

            // Click and double-click return false so the ImageButton does not post the page back;
            // the mouse handlers pass the editor ID to the client drawing code.
            _image.Attributes["onclick"] = "return false;";
            _image.Attributes["ondblclick"] = "return false;";
            _image.Attributes["onmouseover"] = string.Format("javascript: DoMouseOver(event, this, '{0}')", _wps.Cursor.ID);
            _image.Attributes["onmousedown"] = string.Format("javascript: DoMouseDown(event, {0})", string.Format("'{0}'",_wps.ID));
            _image.Attributes["onmousemove"] = string.Format("javascript: DoMouseMove(event, {0})", string.Format("'{0}'",_wps.ID));
            _image.Attributes["onmouseup"] = string.Format("javascript: DoMouseUp(event, {0})", string.Format("'{0}'", _wps.ID));
            _image.Attributes["onmouseout"] = string.Format("javascript: DoMouseOut(event, {0})", string.Format("'{0}'", _wps.ID));
            _image.ID = string.Format("{0}image", _wps.ID);
            output.Write(string.Format("<div style='width:{0}; height:{1}; padding:0; background-color:white;overflow:auto; '><div style='padding:5px;width:100%;height:100%;background-color: white; overflow:auto; border:1px solid black;' id = '{2}workarea' name='{2}workarea'>", _wps.Width, _wps.Height, _wps.ID));
            _image.RenderControl(output);
            output.Write(selectdiv);
            // Each dialog setup script receives the UniqueID and the editor's width and height.
            output.Write(string.Format("<script>newdlg('{0}','{1}','{2}');</script>",_wps.UniqueID,_wps.Width,_wps.Height));
            output.Write(string.Format("<script>resizedlg('{0}','{1}','{2}');</script>",_wps.UniqueID, _wps.Width, _wps.Height));
            output.Write(string.Format("<script>saveasdlg('{0}','{1}','{2}');</script>", _wps.UniqueID, _wps.Width, _wps.Height));
            output.Write(string.Format("<script>opendlg('{0}','{1}','{2}');</script>",_wps.UniqueID, _wps.Width, _wps.Height));
            output.Write(string.Format("<script>textdlg('{0}','{1}','{2}');</script>",_wps.UniqueID, _wps.Width, _wps.Height));
            output.Write(string.Format("<script>rotatedlg('{0}','{1}','{2}');</script>",_wps.UniqueID, _wps.Width, _wps.Height));
            output.Write("</div></div>");            
            base.Render(output);
        }
    }
}
