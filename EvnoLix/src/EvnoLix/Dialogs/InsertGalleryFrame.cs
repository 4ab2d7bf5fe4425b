/*
 * Serves an ASP.NET dialog for an image gallery: it browses folders under a configured root, shows
 * thumbnails with a chosen size, grid, type filter and sort order, and accepts image uploads.
 * OnInit builds the editor provider, its security settings and the file storage, then InitOfType
 * fixes the storage root. Page_Load reads the folder (C_GP) and theme from the query string,
 * copies limits from the settings, fills the dropdowns on the first request and passes the choices
 * to ThumbList1. The uploader's FileUploaded handler checks name, extension, folder quota and
 * dimensions, may re-encode the image, stores it and sets reload so OnPreRender redirects back to
 * the same folder. Outcomes reach the browser as bracketed message keys or plain text in
 * hiddenAlert.
 */
using System;
using System.Collections;
using System.Web;
using System.Text.RegularExpressions;
using System.IO;
using System.Drawing.Imaging;
using System.Web.UI.WebControls;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace EvnoLix.Dialogs
{
    public class InsertGalleryFrame : EditorUtilityPage
    {
        /// <summary>
        /// The dropdowns keep their items in view state, so they are filled only on the first
        /// request and read on every request.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList cbThumbSize;
        protected System.Web.UI.WebControls.DropDownList cbColumns;
        protected System.Web.UI.WebControls.DropDownList cbRows;
        protected System.Web.UI.WebControls.DropDownList cbTypes;
        protected System.Web.UI.WebControls.DropDownList cbSorts;

        protected string Str_imageTitle;
        protected string Str_Cancel;
        protected string Str_Size;
        protected string Str_Columns;
        protected string Str_Rows;
        protected string Str_Types;

        /// <summary>
        /// Receives the root, folder, type filter, thumbnail size, grid and sort on every request
        /// from Page_Load.
        /// </summary>
        protected ThumbList ThumbList1;
        protected Uploader myuploadFile;

        protected System.Web.UI.WebControls.Table FoldersAndFiles;
        protected System.Web.UI.WebControls.Label StatusMessage;
        protected System.Web.UI.WebControls.Label FolderDescription;
        /// <summary>
        /// Every upload outcome, success or failure, is written here for the client to show; an
        /// empty value means nothing happened.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenAlert;
        string DirPath = string.Empty;
        string theme = string.Empty;
        string queryStr = string.Empty;
        string PageToLink = string.Empty;
        /// <summary>
        /// Virtual so a derived page can point the storage at another root; it reads secset and
        /// writes fs, so it must run after both are created in OnInit. A configured path such as
        /// "/gallery//" becomes "/gallery/": trailing slashes are trimmed and exactly one is put
        /// back.
        /// </summary>
        protected virtual void InitOfType()
        {
            fs.VirtualRoot = EditorUtility.ProcessWebPath(this.Context, null, secset.ImageGalleryPath).TrimEnd('/') + "/" ;
        }
        protected String Str_PopupColor;


        /// <summary>
        /// The default of 5 is replaced in every Page_Load by secset.MaxImageSize.
        /// </summary>
        int MaxFileSize = 5;
        int thumbDefaultWidth;
        int thumbDefaultHeight;
        int thumbDefaultColumns;
        int thumbDefaultRows;
        int maxWidth;
        int maxHeight;
        /// <summary>
        /// Parsed from the thumbnail-size dropdown on each request.
        /// </summary>
        int userWidth;
        int userHeight;
        bool AutoResizeImages;
        bool RestrictImageSize;
        protected EvnoLix.Impl.FileStorage fs = null;
        protected EvnoLix.Impl.EditorProvider provider = null;
        protected EvnoLix.Impl.SecuritySetting secset = null;
        /// <summary>
        /// -1 marks a size not yet measured; the first real measurement is cached for the rest of
        /// the request.
        /// </summary>
        double rootsize = -1;
        /// <summary>
        /// Total size of the storage root, measured at most once per page instance; before fs
        /// exists it returns 0 without caching, so a later read still measures.
        /// </summary>
        public double RootDirectorySize
        {
            get
            {
                if (rootsize != -1)
                {
                    return rootsize;
                }
                if (fs == null)
                {
                    return 0;
                }
                rootsize = fs.GetDirectorySize(fs.VirtualRoot);
                return rootsize;
            }
        }
        bool AllowUpload;
        /// <summary>
        /// The upload handler and Page_Load are attached before base.OnInit. Then the provider must
        /// come first because the security settings load from it, and fs must exist before
        /// InitOfType sets its root.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            this.myuploadFile.FileUploaded += new UploaderEventHandler(myuploadFile_FileUploaded);

            this.Load += new EventHandler(Page_Load);
            base.OnInit(e);

            //prepare the provider
            provider = EvnoLix.Impl.EditorProvider.CreateInstance(Context);

            //get security settings
            secset = provider.LoadSecurity();

            //prepare the file storage provider
            fs = EvnoLix.Impl.FileStorage.CreateInstance(this.Context);

            InitOfType();
        }

        /// <summary>
        /// Runs from the Load event, which base.OnLoad raises before FillFolders, so PageToLink,
        /// queryStr and theme are ready when the folder links are built.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs e)
        {
            Str_PopupColor = "";
            DirPath = fs.VirtualRoot;
            queryStr = Request.QueryString["C_GP"];
            theme = Request.QueryString["theme"];
            if (theme == null) theme = "";
            // A missing or empty C_GP value means the current folder is the empty path.
            if (queryStr == null || queryStr == "")
            {
                queryStr = "";
            }
            else
            {
                // Any ".." in the requested folder ends the request with an exception instead of
                // showing a page.
                if (queryStr.IndexOf("..") != -1)
                    throw new Exception("!");
            }

            // The folder must begin with the storage root, ignoring case; for root "/gallery/",
            // "/Gallery/cars" is kept while "/other" is reset to empty.
            if (!queryStr.ToLower().StartsWith(DirPath.ToLower(), StringComparison.Ordinal))
                queryStr = "";
            FolderDescription.Text = fs.GetDirectoryText(queryStr);
            thumbDefaultWidth = secset.ThumbnailWidth;
            thumbDefaultHeight = secset.ThumbnailHeight;
            thumbDefaultColumns = secset.ThumbnailColumns;
            thumbDefaultRows = secset.ThumbnailRows;
            AllowUpload = secset.AllowUpload;
            maxWidth = secset.MaxImageWidth;
            maxHeight = secset.MaxImageHeight;
            RestrictImageSize = secset.RestrictUploadedImageDimension;
            AutoResizeImages = secset.AutoResizeUploadedImages;
            // Upload limits come from the security settings every request, so a settings change
            // applies without restarting the page.
            MaxFileSize = secset.MaxImageSize;     

            myuploadFile.MultipleFilesUpload = true;
            this.myuploadFile.InsertText = GetString("Upload");
            this.myuploadFile.CancelText = GetString("Cancel");
            this.myuploadFile.UploadingMsg = GetString("Uploading");
            myuploadFile.ValidateOption.MaxSizeKB = secset.MaxImageSize;
            myuploadFile.ValidateOption.AllowedFileExtensions = string.Join(",", (string[])secset.ImageFilters.ToArray(typeof(string)));

            myuploadFile.ShowProgressBar = true;
            myuploadFile.ShowProgressInfo = true;
            // Only the first request builds the dropdowns; on postbacks view state restores both
            // the items and the user's selections.
            if (!IsPostBack)
            {
                if (AllowUpload)
                {
                    myuploadFile.Visible = true;
                }
                else
                {
                    myuploadFile.Visible = false;
                }
                // The configured default goes first so it is selected initially; the loop then
                // adds nine square sizes, 40x40 through 200x200 in steps of 20, so the default can
                // appear twice.
                cbThumbSize.Items.Add(new ListItem(string.Format("{0}x{1}", thumbDefaultWidth, thumbDefaultHeight), string.Format("{0}x{1}", thumbDefaultWidth, thumbDefaultHeight)));
                for (int i = 40; i <= 200; i += 20)
                {
                    cbThumbSize.Items.Add(new ListItem(string.Format("{0}x{1}", i, i), string.Format("{0}x{1}", i, i)));
                }
                cbThumbSize.Attributes.Add("style", "margin-left:5; width:80px; font:8pt Verdana;vertical-align:middle;");


                // Same pattern for the grid: the configured default first, then 1 to 10.
                cbColumns.Items.Add(new ListItem(thumbDefaultColumns.ToString(), thumbDefaultColumns.ToString()));
                for (int i = 1; i <= 10; i++)
                {
                    cbColumns.Items.Add(new ListItem(i.ToString(), i.ToString()));
                }
                cbColumns.Attributes.Add("style", "margin-left:5; width:40px;font:8pt Verdana;vertical-align:middle;");


                cbRows.Items.Add(new ListItem(thumbDefaultRows.ToString(), thumbDefaultRows.ToString()));
                for (int i = 1; i <= 10; i++)
                {
                    cbRows.Items.Add(new ListItem(i.ToString(), i.ToString()));
                }
                cbRows.Attributes.Add("style", "margin-left:5; width:40px;font:8pt Verdana;vertical-align:middle;");


                cbTypes.Items.Add(new ListItem(GetString("All"), "*.*"));
                cbTypes.Items.Add(new ListItem("JPG", "*.jpg"));
                cbTypes.Items.Add(new ListItem("GIF", "*.gif"));
                cbTypes.Items.Add(new ListItem("BMP", "*.bmp"));
                cbTypes.Items.Add(new ListItem("PNG", "*.png"));
                cbTypes.Items.Add(new ListItem("JPEG", "*.jpeg"));
                // Adds each configured filter not already offered, comparing "*" plus the filter
                // without case, so a filter ".JPG" matches "*.jpg" and is skipped while ".tif"
                // adds "*.tif" as both text and value.
                foreach (string type in secset.ImageFilters)
                {
                    if (type == null || type.Length == 0)
                    {
                        continue;
                    }
                    bool listed = false;
                    foreach (ListItem li in cbTypes.Items)
                    {
                        if (string.Compare("*" + type, li.Value, true) == 0)
                        {
                            listed = true;
                            break;
                        }
                    }
                    if (!listed)
                    {
                        cbTypes.Items.Add(new ListItem("*" + type));
                    }
                }
                cbTypes.Attributes.Add("style", "margin-left:5; width:60px;font:8pt Verdana;vertical-align:middle;");

                // The empty value stands for the default order; the others go unchanged to
                // ThumbList1.Sort.
                cbSorts.Items.Add(new ListItem("[[Sort]]", ""));
                cbSorts.Items.Add(new ListItem("[[SortByDateDesc]]", "DateDesc"));
                cbSorts.Items.Add(new ListItem("[[SortByDateAsc]]", "DateAsc"));
                cbSorts.Items.Add(new ListItem("[[SortBySizeDesc]]", "SizeDesc"));
                cbSorts.Items.Add(new ListItem("[[SortBySizeAsc]]", "SizeAsc"));
                cbSorts.Attributes.Add("style", "margin-left:5; width:100px;font:8pt Verdana;vertical-align:middle;");

                cbTypes.SelectedIndex = 0;
                cbSorts.SelectedIndex = 0;
            }
            // Only the setting query value is carried in the base link; folder and theme are
            // appended wherever a link or redirect is built.
            PageToLink = Request.FilePath + "?setting=" + Context.Request.QueryString["setting"];
            // The size value is "WxH"; for "120x80", idx is 3, width parses "120" and height
            // parses "80".
            string s = cbThumbSize.SelectedItem.Value;
            int idx = s.IndexOf('x');
            userWidth = int.Parse(s.Substring(0, idx));
            userHeight = int.Parse(s.Substring(idx + 1));
            ThumbList1.VRoot = fs.VirtualRoot;
            ThumbList1.VPath = queryStr;
            ThumbList1.Type = cbTypes.SelectedItem.Value;
            ThumbList1.Width = userWidth;
            ThumbList1.Height = userHeight;
            ThumbList1.Columns = int.Parse(cbColumns.SelectedItem.Value);
            ThumbList1.Rows = int.Parse(cbRows.SelectedItem.Value);
            ThumbList1.Sort = cbSorts.SelectedItem.Value;

        }

        /// <summary>
        /// base.OnLoad raises Load first, so Page_Load has prepared the folder state before the
        /// folder table is built.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FillFolders();
        }
        /// <summary>
        /// Case-insensitive suffix test against each configured filter; empty filters are skipped,
        /// and with no usable filter every name is refused.
        /// </summary>
        protected bool AllowFileName(string filename)
        {
            filename = filename.ToLower();
            foreach (string type in secset.ImageFilters)
            {
                if (type == null || type.Length == 0)
                {
                    continue;
                }

                if (filename.EndsWith(type.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Checks run in order and each failure writes hiddenAlert and returns, so reload stays
        /// false and no redirect happens. The file is stored under queryStr, the folder chosen in
        /// Page_Load.
        /// </summary>
        private void myuploadFile_FileUploaded(object sender, UploaderEventArgs e)
        {
            if (!secset.AllowUpload)
            {
                this.hiddenAlert.Value = "[[NoPermission]]";
                return;
            }
            if (e == null) return;

            if (e.FileName == null || e.FileName == "")
            {
                return;
            }
            // GetFileName drops any client-side directory part and keeps only the bare name.
            string strfilename = System.IO.Path.GetFileName(e.FileName);
            // The prefix is applied first, then an optional timestamp rename, and the final name
            // is what the pattern, existence and extension checks test.
            if (secset.FileNamePrefix != "")
                strfilename = secset.FileNamePrefix + strfilename;
            if (secset.UseTimeStampRenameUploadedFiles)
            {
                strfilename = EditorUtility.GetTimeStampfilename(strfilename);
                if (secset.FileNamePrefix != "")
                    strfilename = secset.FileNamePrefix + strfilename;
            }
            if (!Regex.IsMatch(strfilename, secset.filenamePattern, RegexOptions.Compiled))
            {
                this.hiddenAlert.Value = "[[FilenameNotsupported]]";
                return;
            }


            // An existing file of the same name blocks the upload only when overwriting is
            // disabled.
            if (secset.OverWriteExistingUploadedFile == false && fs.FileExists(queryStr, strfilename))
            {
                this.hiddenAlert.Value = "[[FileWithNameExist]] \n" + strfilename;
                return;
            }


            if (!AllowFileName(strfilename))
            {

                this.hiddenAlert.Value = "[[FileformatNotsupported]]";
                return;
            }
            // File system access is required from here on; without it the upload fails with an
            // exception instead of an alert.
            if (!provider.AllowFileSystem)
            {
                throw new ArgumentException("EvnoLix needs read/write permission to the system temp folder. If your host doesn't allow such access, you can specify a different path by adding an entry to your Web.config file. <add key='EvnoLixTempPath' value='/mydirectory' /> ");
            }
            // A limit of zero or less turns the quota off; otherwise the measured root size is
            // compared with the limit times 1024, and reaching the limit already blocks the
            // upload.
            if (secset.MaxImageFolderSize > 0 && RootDirectorySize >= secset.MaxImageFolderSize * 1024)
            {
                this.hiddenAlert.Value = "Image folder size exceeds the limit: " + EvnoLix.Impl.FileStorage.FormatSize(secset.MaxImageFolderSize * 1024);
                return;
            }

            int intLength = e.FileSize;
            System.Drawing.Image webImage = null;
            System.Drawing.Bitmap destImage = null;

            // Stream.Read may return fewer bytes than asked, so the loop keeps reading until
            // FileSize bytes arrive or the stream ends; an early end leaves the rest of the buffer
            // zero.
            byte[] ddata = new Byte[intLength];
            using (Stream instr = e.OpenStream())
            {
                int offset = 0;
                while (offset < intLength)
                {
                    int read = instr.Read(ddata, offset, intLength - offset);
                    if (read <= 0)
                        break;
                    offset += read;
                }
            }
            var toupload = new MemoryStream(ddata);
            // Anything System.Drawing cannot decode as an image is refused here before any size
            // rules apply.
            try
            {
                webImage = System.Drawing.Image.FromStream(toupload);
            }
            catch
            {
                this.hiddenAlert.Value = "[[WrongFormatImage]] ";
                return;
            }
            // Only images wider or taller than the maximum are redrawn; smaller ones are stored
            // byte for byte in the else branch.
            if (webImage.Width > secset.MaxImageWidth || webImage.Height > secset.MaxImageHeight)
            {
                // Without auto-resize, restriction on refuses the image; restriction off lets it
                // through and it is redrawn at exactly the maximum width and height.
                if (!secset.AutoResizeUploadedImages)
                {
                    if (RestrictImageSize)
                    {
                        this.hiddenAlert.Value = string.Format("Image dimension ({0} x {1} pixels) exceeding limits.", webImage.Width, webImage.Height);
                        webImage.Dispose();
                        return;
                    }
                }
                int width = secset.MaxImageWidth, height = secset.MaxImageHeight;

                if (secset.AutoResizeUploadedImages)
                {
                    // Scaling keeps the aspect ratio by using the smaller ratio; with a maximum of
                    // 800x600 and a 1600x900 image the ratios are 0.5 and 0.667, so it becomes
                    // 800x450.
                    double ratio = Math.Min((double)width / (double)webImage.Width, (double)height / (double)webImage.Height);
                    if (ratio < 1)
                    {
                        width = (int)(webImage.Width * ratio);
                        height = (int)(webImage.Height * ratio);
                    }
                }
                using (System.IO.MemoryStream stream = new MemoryStream())
                {
                    destImage = new Bitmap(width, height);
                    Graphics gs = Graphics.FromImage(destImage);
                    gs.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    gs.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    gs.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    gs.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    gs.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    // Metadata such as EXIF is copied to the new bitmap one item at a time; items
                    // the bitmap refuses are skipped without stopping the upload.
                    int[] propertyIds = webImage.PropertyIdList;
                    foreach (int id in propertyIds)
                    {
                        try
                        {
                            destImage.SetPropertyItem(webImage.GetPropertyItem(id));
                        }
                        catch { }
                    }
                    gs.DrawImage(webImage, 0, 0, width, height);
                    gs.Dispose();
                    // Saving in the source's RawFormat keeps the original image format, so the
                    // stored bytes match the file name's extension.
                    destImage.Save(stream, webImage.RawFormat);
                    destImage.Dispose();
                    ddata = stream.ToArray();
                }
                webImage.Dispose();
                // The re-encoded bytes are checked against the size limit in KB, since redrawing
                // changes the file size.
                if (ddata.Length > secset.MaxImageSize * 1024)
                {
                    this.hiddenAlert.Value = "[[ImageFileIsTooLarge]]" + EvnoLix.Impl.FileStorage.FormatSize(secset.MaxImageSize * 1024) + "\n" + e.FileName + ": " + EvnoLix.Impl.FileStorage.FormatSize(ddata.Length);
                    return;
                }
                try
                {
                    fs.CreateFile(fs.GetDirectoryText(queryStr), strfilename, ddata);
                    this.hiddenAlert.Value = "[[uploadSuccessfully]]:" + strfilename;
                }
                catch (Exception exc)
                {
                    // The full exception text is kept on the folder label's tooltip while the user
                    // sees only the generic failure key.
                    FolderDescription.ToolTip = exc.ToString();
                    this.hiddenAlert.Value = "[[UnableUploadfile]]";
                    return;
                }
            }
            else
            {
                webImage.Dispose();
                try
                {
                    fs.CreateFile(fs.GetDirectoryText(queryStr), strfilename, ddata);
                    this.hiddenAlert.Value = "[[uploadSuccessfully]]:" + strfilename;
                }
                catch (Exception)
                {
                    this.hiddenAlert.Value = "[[UnableUploadfile]]";
                    return;

                }
            }

            // Reached only after a successful write; OnPreRender then redirects to show the new
            // file.
            reload = true;
        }
        bool reload = false;
        /// <summary>
        /// The redirect rebuilds the URL for the same folder and theme, so the listing reloads with
        /// a GET; the default Response.Redirect overload ends the response, so base.OnPreRender is
        /// not reached then.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (reload == true)
            {
                Response.Redirect(PageToLink + "&C_GP=" + queryStr + "&theme=" + theme);
            }
            base.OnPreRender(e);
        }
        /// <summary>
        /// Splits a '|'-separated setting: entries starting with "^" become case-insensitive
        /// regular expressions, entries starting with "~" are resolved as web paths and lowercased,
        /// others are lowercased, and empty entries are dropped. For "^/temp|/private" the list
        /// holds one Regex and "/private".
        /// </summary>
        private ArrayList getItemList(string pListitem)
        {
            ArrayList list = new ArrayList();
            string[] items = pListitem.Split('|');
            foreach (string itempath in items)
            {
                if (itempath == "")
                {
                    continue;
                }
                if (itempath.StartsWith("^"))
                {
                    Regex regexp = new Regex(itempath, RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    list.Add(regexp);
                }
                else if (itempath.StartsWith("~"))
                {
                    string path = EditorUtility.ProcessWebPath(Context, this, itempath).ToLower();
                    list.Add(path);
                }
                else
                {
                    list.Add(itempath.ToLower());
                }
            }
            return list;
        }
        /// <summary>
        /// Built lazily from the settings on first use; null means not yet built.
        /// </summary>
        ArrayList hideDirs;
        ArrayList hideFiles;

        /// <summary>
        /// Paths under the storage root are made root-relative with a leading slash before
        /// matching; with root "/gallery/", "/Gallery/Cars" becomes "/cars". A Regex entry matches
        /// anywhere it succeeds, while a string entry needs exact equality with the lowercased
        /// path.
        /// </summary>
        protected virtual bool TestItem(ArrayList list, string itempath)
        {
            if (list.Count == 0)
            {
                return false;
            }
            itempath = itempath.ToLower();
            string virtualdir = fs.VirtualRoot.ToLower();
            if (itempath.StartsWith(virtualdir))
            {
                itempath = itempath.Remove(0, virtualdir.Length);
                if (!itempath.StartsWith("/"))
                {
                    itempath = "/" + itempath;
                }
            }
            foreach (object ob in list)
            {
                Regex regexp = ob as Regex;
                if (regexp != null)
                {
                    if (!regexp.IsMatch(itempath))
                    {
                        continue;
                    }
                    return true;
                }
                if (itempath.Equals(ob))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// An empty or missing setting hides nothing and leaves hideDirs null, so the setting is
        /// checked again next time.
        /// </summary>
        protected virtual bool HideDirectoryItem(EvnoLix.Impl.DirectoryItem item)
        {
            if (hideDirs == null)
            {
                if (secset == null || secset.HideDirectoryList == null || secset.HideDirectoryList.Length == 0)
                {
                    return false;
                }
                hideDirs = this.getItemList(secset.HideDirectoryList);
            }
            return this.TestItem(hideDirs, item.Path);
        }
        /// <summary>
        /// Same lazy pattern as directories, using the hidden-file setting and its own list.
        /// </summary>
        protected virtual bool HideFileItem(EvnoLix.Impl.FileItem item)
        {
            if (hideFiles == null)
            {
                if (secset == null || secset.HideFileList == null || secset.HideFileList.Length == 0)
                {
                    return false;
                }
                hideFiles = this.getItemList(secset.HideFileList);
            }
            return this.TestItem(hideFiles, item.Path);
        }
        /// <summary>
        /// Builds the folder table: a first row linking to the parent folder, then one row per
        /// visible subfolder. Each row has an empty spacer cell, an icon link and a text link, both
        /// pointing at the same URL.
        /// </summary>
        private void FillFolders()
        {
            TableRow row = new TableRow();
            TableCell rightCell = new TableCell();
            TableCell cell1;
            HyperLink rootHL;
            HyperLink mygraph;
            rightCell.Width = 20;
            cell1 = new TableCell();
            cell1.Width=460;
            rootHL = new HyperLink();

            // Links carry the folder in C_GP and the theme, so the next request's Page_Load checks
            // the folder again.
            rootHL.NavigateUrl = PageToLink + "&C_GP=" + fs.GetParentDirectory(queryStr) + "&theme=" + theme;
            rootHL.Text = " ... ";
            mygraph = new HyperLink();
            mygraph.Text = "<img src='Load.ashx?type=image&file=ParentFolder.gif' alt='Go up one level' valign=middle border=0>";
            mygraph.NavigateUrl = rootHL.NavigateUrl;
            rightCell.Controls.Add(mygraph);
            rightCell.HorizontalAlign = HorizontalAlign.Right;
            cell1.Controls.Add(rootHL);
            cell1.HorizontalAlign = HorizontalAlign.Left;
            row.Cells.Add(new TableCell());
            row.Cells.Add(rightCell);
            row.Cells.Add(cell1);
            FoldersAndFiles.Rows.Add(row);




            // Only subfolders are listed here; files are shown by ThumbList1.
            foreach (EvnoLix.Impl.DirectoryItem de in fs.GetDirectoryItems(queryStr, false ))
            {
                if (this.HideDirectoryItem(de))
                {
                    continue;
                }
                row = new TableRow();


                cell1 = new TableCell();
                rootHL = new HyperLink();
                rightCell = new TableCell();
                mygraph = new HyperLink();
                rightCell.Width = 20;
                cell1.Width =460;
                rootHL.NavigateUrl = PageToLink + "&C_GP=" + de.Path + "&theme=" + theme;
                rootHL.Text = de.Name;
                cell1.Controls.Add(rootHL);
                mygraph.Text = "<img src='Load.ashx?type=image&file=closedfolder.gif' alt='Open this folder' valign=middle border=0>";
                mygraph.NavigateUrl = rootHL.NavigateUrl;
                rightCell.Controls.Add(mygraph);
                rightCell.HorizontalAlign = HorizontalAlign.Right;
                cell1.HorizontalAlign = HorizontalAlign.Left;

                row.Cells.Add(new TableCell());
                row.Cells.Add(rightCell);
                row.Cells.Add(cell1);




                FoldersAndFiles.Rows.Add(row);
            }

        }
        /// <summary>
        /// Accepts a posted file only when it is present, its content type starts with "image/",
        /// its length is above zero and its lowercased name ends with a configured filter.
        /// </summary>
        private bool ValidFileUpload(HttpPostedFile ifile)
        {
            if (ifile != null && System.Text.RegularExpressions.Regex.IsMatch(ifile.ContentType, @"image/\S+") && ifile.ContentLength > 0)
            {
                string tmpStr = ifile.FileName.ToLower();
                foreach (string type in secset.ImageFilters)
                {
                    if (type == null || type.Length == 0)
                    {
                        continue;
                    }

                    if (tmpStr.EndsWith(type.ToLower()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Errors go to the same hidden field the upload handler uses for its messages.
        /// </summary>
        private void ReportError(string errMsg)
        {
            this.hiddenAlert.Value = errMsg;
        }
    }
}
