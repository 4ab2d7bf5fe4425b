/*
 * Shows the folders and files of the current storage directory in a table. From it the user can
 * create folders, copy, move, delete, rename and upload, and each action is gated by security
 * settings loaded per request. OnInit creates the storage and provider, loads the settings and
 * sets button states. OnLoad builds the table, caching the listing in view state so postbacks
 * rebuild the same rows. Actions come from button clicks or from a hidden action field, and most
 * end in Refresh, which reloads the listing and restores the checked rows by path. Messages and
 * urls go back to client script through hidden fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security;
using System.IO;

namespace EvnoLix.Dialogs
{
    public partial class FileBrowserPage : EditorUtilityPage
    {
        /// <summary>
        /// Extensions that have a matching icon. GetExtImage builds the icon name from the
        /// extension, so ".pdf" gives "pdf.gif", and any extension not listed falls back to
        /// unknown.gif. The lookup lowercases the extension first, so entries here must be
        /// lowercase.
        /// </summary>
        string[] PossibleFileExtension = new string[]{".rtf",
			".arj",
			".asa",
			".asax",
			".ascx",
			".asmx",
			".asp",
			".aspx",
			".au",
			".avi",
			".bat",
			".bmp",
			".cab",
			".chm",
			".com",
			".config",
			".cs",
			".css",
			".disco",
			".dll",
			".doc",
			".docx",
			".exe",
			".gif",
			".hlp",
			".htm",
			".html",
			".jpg",
			".jpeg",
			".inc",
			".ini",
			".log",
			".mdb",
			".mid",
			".midi",
			".mov",
			".mp3",
			".mpg",
			".mpeg",
			".pdf",
			".ppt",
			".swf",
			".sys",
			".txt",
			".tif",
			".vb",
			".vbs",
			".vsdisco",
			".wav",
			".wri",
			".xls",
			".xlsx",
			".xml",
			".zip",
			".png",
			".flv"};
        /// <summary>
        /// Extensions for which FillFolderAndFilesItem may load a file's content into the row's
        /// htmlcode attribute. The loading condition there also requires the extension ".txt", so
        /// only text files have content read.
        /// </summary>
        string[] htmlcode_includeables = new string[]{".asa",
			".asax",
			".ascx",
			".asmx",
			".asp",
			".aspx",
			".doc",
			".docx",
			".cs",
			".css",
			".xls",
			".xlsx",
			".htm",
			".html",
			".rtf",
			".log",
			".txt",
			".vb",
			".vbs",
			".xml"};


        /// <summary>
        /// Fields shared between client script and server code: hiddenDirectory backs
        /// CurrentDirectory, hiddenFile backs CurrentFile, hiddenAlert carries messages back,
        /// hiddenAction names an operation and hiddenActionData holds its argument.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenDirectory;
        protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenFile;
        protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenAlert;
        protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenAction;
        protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenActionData;
        protected System.Web.UI.WebControls.Label FolderDescription;		
        protected System.Web.UI.WebControls.ImageButton CreateDir;
        protected System.Web.UI.WebControls.ImageButton Copy;
        protected System.Web.UI.WebControls.ImageButton Move;
        protected System.Web.UI.WebControls.ImageButton Delete;
        protected System.Web.UI.WebControls.ImageButton DoRefresh;
        /// <summary>
        /// Its first row is kept as the header; FillFoldersAndFiles removes every row after it
        /// before adding FileBrowserRow rows, and the action loops skip it because it is not a
        /// FileBrowserRow.
        /// </summary>
        protected System.Web.UI.WebControls.Table FoldersAndFiles;
        /// <summary>
        /// Receives a url or path for client script: the uploaded or renamed file, the existing
        /// file on a name clash, or an empty value after a delete.
        /// </summary>
        protected HtmlInputText TargetUrl;

        /// <summary>
        /// Its FileUploaded event is wired to InputFile_FileUploaded in OnInit.
        /// </summary>
        protected Uploader InputFile;
        
		
        /// <summary>
        /// All three are created in OnInit for every request; the event handlers and the listing
        /// code read them without null checks, so they rely on OnInit running first.
        /// </summary>
        protected EvnoLix.Impl.FileStorage Storage;
        protected EvnoLix.Impl.EditorProvider provider;
        protected EvnoLix.Impl.SecuritySetting secset;

        /// <summary>
        /// Lowercases the extension before looking it up, so ".JPG" becomes ".jpg" and yields
        /// "Load.ashx?type=image&amp;file=jpg.gif". A null or unlisted extension returns the
        /// unknown icon.
        /// </summary>
        virtual protected string GetExtImage(string ext)
        {
			if (ext != null)
				ext = ext.ToLower();
			if (Array.IndexOf<string>(this.PossibleFileExtension, ext) > -1)
			{
				return "Load.ashx?type=image&file="+ext.TrimStart(new char[]{'.'})+".gif";
			}
			else
			{
				return "Load.ashx?type=image&file=unknown.gif";
			}
		}


        /// <summary>
        /// -1 marks the value as not yet computed; once computed it is reused for the rest of this
        /// page instance.
        /// </summary>
        private double __rootDirectorySize = -1;

        /// <summary>
        /// Queries the total size of the storage root once per page instance. When Storage is null
        /// it returns 0 without caching it. The upload handler compares it with MaxImageFolderSize
        /// multiplied by 1024.
        /// </summary>
        public double RootDirectorySize
        {
            get
            {
                if (__rootDirectorySize != -1)
                    return __rootDirectorySize;
                if (Storage == null)
                    return 0;
                
                __rootDirectorySize = Storage.GetDirectorySize(Storage.VirtualRoot);

                return  __rootDirectorySize;
            }
        }


		/// <summary>
		/// Storage, provider and secset must exist before the button states are set from secset and
		/// before any postback handler runs, so they are created here first. base.OnInit runs last.
		/// </summary>
		protected override void OnInit(System.EventArgs e)
		{
            this.InputFile.FileUploaded += new UploaderEventHandler(InputFile_FileUploaded);
			Storage = EvnoLix.Impl.FileStorage.CreateInstance(Context);
			provider = EvnoLix.Impl.EditorProvider.CreateInstance(Context);
			secset = provider.LoadSecurity();

			// The client functions run before the postback, and a false return cancels it.
			CreateDir.Attributes["onclick"] = "return CreateDir_click()";
			Move.Attributes["onclick"] = "return Move_click()";
			Copy.Attributes["onclick"] = "return Copy_click()";
			Delete.Attributes["onclick"] = "return Delete_click()";

			//permission
            CreateDir.Enabled = secset.AllowCreateFolder;
            if (secset.AllowCreateFolder)
                CreateDir.CssClass = "dialogButton";
            else
                CreateDir.CssClass = "EvnoLixButtonDisabled";

			Move.Enabled = secset.AllowMove;
            if (secset.AllowMove)
                Move.CssClass = "dialogButton";
            else
                Move.CssClass = "EvnoLixButtonDisabled";

			Copy.Enabled = secset.AllowCopy;
            if (secset.AllowCopy)
                Copy.CssClass = "dialogButton";
            else
                Copy.CssClass = "EvnoLixButtonDisabled";

			Delete.Enabled = secset.AllowDelete;
            if (secset.AllowDelete)
                Delete.CssClass = "dialogButton";
            else
                Delete.CssClass = "EvnoLixButtonDisabled";

            // Hiding the upload control is not the only guard, because InputFile_FileUploaded also
            // checks AllowUpload.
            this.InputFile.Visible = secset.AllowUpload;
			InputFile.MultipleFilesUpload = true;
			InputFile.InsertText = "[[Upload]]";
			InputFile.CancelText = "[[Cancel]]";
			InputFile.UploadingMsg = "[[Uploading]]";
			InputFile.ShowProgressBar = true;
			InputFile.ShowProgressInfo = true;

			InitOfType();

			base.OnInit(e);
		}

		/// <summary>
		/// Rebuilds the table on every request. The click and action handlers iterate these rows
		/// and read SelectBox.Checked, so the rows are rebuilt from the view-state cache to match
		/// the ones that were posted.
		/// </summary>
		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad (e);
			FillFoldersAndFiles();
 		}

		/// <summary>
		/// Set at PreRender so the text reflects any directory change that an action made during
		/// this postback.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			FolderDescription.Text = Storage.GetDirectoryText(CurrentDirectory);
		}

        /// <summary>
        /// Splits a '|' separated setting into matchers and skips empty segments. A segment
        /// starting with '^' becomes a case-insensitive Regex, one starting with '~' is resolved by
        /// ProcessWebPath and then lowercased, and any other is lowercased. For example
        /// "^/temp/.*|/data.xml" gives a Regex and the string "/data.xml". Callers pass only
        /// non-empty strings.
        /// </summary>
        ArrayList GetFilterList(string filterstring)
        {
            ArrayList al = new ArrayList();
            foreach (string s in filterstring.Split(new char[] { '|' }))
            {
                if (s == "")
                    continue;
                if (s.StartsWith("^"))
                {
                    System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(s, System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    al.Add(r);
                }
                else
                {
                    if (s.StartsWith("~"))
                        al.Add(EditorUtility.ProcessWebPath(Context, this, s).ToLower());
                    else
                        al.Add(s.ToLower());
                }
            }
            return al;
        }

		/// <summary>
		/// Returns false for an empty list. Otherwise the path is lowercased and, if it starts with
		/// the lowercased virtual root, made relative to it with a leading slash. With root
		/// "/uploads", "/Uploads/Private" becomes "/private". A Regex entry needs IsMatch on that
		/// path; a string entry needs exact equality. The first match returns true.
		/// </summary>
		protected virtual bool TestItem(ArrayList list, string itempath)
		{

            if (list.Count == 0)
                return false;
			itempath = itempath.ToLower ();
			string root = Storage.VirtualRoot.ToLower ();
			if (itempath.StartsWith (root))
			{
				itempath = itempath.Remove (0, root.Length);
				if (!itempath.StartsWith ("/"))
					itempath = "/" + itempath;
			}
            
            foreach (object o in list)
            {
                System.Text.RegularExpressions.Regex r = o as System.Text.RegularExpressions.Regex;
                if (r != null)
                {  //using regex
                    if (r.IsMatch(itempath))
                        return true;
                }
                else
                {
                    if (itempath.Equals((string)o))
				        return true;
                }
            }
			return false;
		}

        /// <summary>
        /// Built lazily on first use. They stay null while the matching setting is empty, so that
        /// setting is checked again on each call.
        /// </summary>
        ArrayList HideDirfilters;
        ArrayList HideFilefilters;


        /// <summary>
        /// Hides a directory when its path matches an entry of HideDirectoryList; with no list
        /// configured nothing is hidden.
        /// </summary>
        protected virtual bool HideDirectoryItem(EvnoLix.Impl.DirectoryItem item)
		{
			if (HideDirfilters == null)
			{
				if (secset == null || secset.HideDirectoryList == null || secset.HideDirectoryList.Length == 0 )
					return false;
                HideDirfilters = GetFilterList(secset.HideDirectoryList);
			}
			return TestItem(HideDirfilters, item.Path);
		}
		
		/// <summary>
		/// Same as HideDirectoryItem, but uses HideFileList and its own cached filter list.
		/// </summary>
		protected virtual bool HideFileItem(EvnoLix.Impl.FileItem item)
		{
			if (HideFilefilters == null)
			{
				if (secset == null || secset.HideFileList == null || secset.HideFileList.Length == 0 )
					return false;
                HideFilefilters = GetFilterList(secset.HideFileList);
			}
			return TestItem(HideFilefilters, item.Path);
		}
	

        /// <summary>
        /// Removes every row except the header, then gets the listing. If the view-state cache is
        /// empty it queries storage and drops hidden items; otherwise it rebuilds the items from
        /// the cached tuples. It then adds the parent row, the directories and the files in that
        /// order. Refresh clears the cache to force a new query.
        /// </summary>
        protected void FillFoldersAndFiles()
        {
            while (FoldersAndFiles.Rows.Count > 1)
            {
                FoldersAndFiles.Rows.RemoveAt(FoldersAndFiles.Rows.Count - 1);
            }
            ArrayList dirs = null;
            ArrayList files = null;
            // Tuple layouts: directories as [Name, Path, ChildCount], files as [Name, Path,
            // Length, Url, CreationTime, LastWriteTime]. The write branch and the read branch must
            // use the same indexes.
            ArrayList dirstemp = (ArrayList)ViewState["dirs"];
            ArrayList filestemp = (ArrayList)ViewState["files"];
            if (dirstemp == null)
            {
                dirs = new ArrayList();
                foreach (EvnoLix.Impl.DirectoryItem dirinfo in Storage.GetDirectoryItems(CurrentDirectory, true))
                {
                    if (!HideDirectoryItem(dirinfo))
                    {
                        dirs.Add(dirinfo);
                    }
                }
                dirstemp = new ArrayList();
                for (int i = 0; i < dirs.Count; i++)
                {
                     EvnoLix.Impl.DirectoryItem diritem = (EvnoLix.Impl.DirectoryItem)dirs[i];
                     dirstemp.Add(new object[] { diritem.Name, diritem.Path, diritem.ChildCount});
                }
            }
            else
            {
                dirs = new ArrayList();
                for (int i = 0; i < dirstemp.Count; i++) {
                    object[] o = (object[])dirstemp[i];
                    EvnoLix.Impl.DirectoryItem diritem = new EvnoLix.Impl.DirectoryItem();
                    diritem.Name = (string)o[0];
                    diritem.Path = (string)o[1];
                    // Unboxing needs the exact stored type, so these casts only work because the
                    // write branch stored ChildCount as int, Length as long and the times as
                    // DateTime.
                    diritem.ChildCount = (int)o[2];
                    dirs.Add(diritem);
                }
            }

            if (filestemp == null)
            {
                files = new ArrayList();
                // GetFiles fills the list for the current directory; hidden files are removed from
                // it afterwards.
                GetFiles(files);
                for (int i = 0; i < files.Count; i++)
                {
                    if (HideFileItem((EvnoLix.Impl.FileItem)files[i]))
                    {
                        // Removes the hidden file in place, and i-- makes the next pass read the
                        // element that shifted into position i.
                        files.RemoveAt(i);
                        i--;
                    }
                }
                filestemp = new ArrayList();
                for (int i = 0; i < files.Count; i++)
                {
					EvnoLix.Impl.FileItem fileitem = (EvnoLix.Impl.FileItem)files[i];
                    filestemp.Add(new object[] { fileitem.Name, fileitem.Path, fileitem.Length, fileitem.Url, fileitem.CreationTime, fileitem.LastWriteTime});
                }
            }
            else
            {
                files = new ArrayList();
                for (int i = 0; i < filestemp.Count; i++)
                {
                    object[] o = (object[])filestemp[i];
                    EvnoLix.Impl.FileItem fileitem = new EvnoLix.Impl.FileItem(); 
                    fileitem.Name = (string)o[0];
                    fileitem.Path = (string)o[1];
                    fileitem.Length = (long)o[2];
                    fileitem.Url = (string)o[3];
                    fileitem.CreationTime = (DateTime)o[4];
                    fileitem.LastWriteTime = (DateTime)o[5];
                    files.Add(fileitem);
                }
            }

            ViewState["dirs"] = dirstemp;
            ViewState["files"] = filestemp;

            // Marks both entries dirty so they are saved into view state even when the same list
            // object was read back from it.
            ViewState.SetItemDirty("dirs", true);
            ViewState.SetItemDirty("files", true);


            // Numbers the rows. FillFolderAndFilesItem increments it before its checks, so the
            // parent row added first is the one that sees index 1.
            int index = 0;
            // The parent entry is always first and has size 0, so its size cell stays empty.
            FillFolderAndFilesItem(ref index, true, Storage.GetParentDirectory(CurrentDirectory), "..", null, 0);
        
            foreach (EvnoLix.Impl.DirectoryItem dirinfo in dirs)
            {
                // Directories pass ChildCount as the size, so their size column shows a child
                // count rather than bytes.
                FillFolderAndFilesItem(ref index, true, dirinfo.Path, dirinfo.Name, null, dirinfo.ChildCount);
            }
	
            foreach (EvnoLix.Impl.FileItem fileinfo in files)
            {
                FillFolderAndFilesItem(ref index, false, fileinfo.Path, fileinfo.Name, fileinfo.Url, fileinfo.Length);
            }


        }


        /// <summary>
        /// Creates one FileBrowserRow with ID "row0", "row1" and so on. It sets the icon, name,
        /// size cell and rename icon, and appends the row to the table. Row index 1 (the ".."
        /// entry) is treated as the parent row.
        /// </summary>
        protected void FillFolderAndFilesItem(ref int index, bool isdir, string path, string text, string url, long size)
        {
            string file = Storage.GetFileName(path);
            string ext = Path.GetExtension(file);
            if (ext != null)
                ext = ext.ToLower();
            bool includehtmlcode = false;
            includehtmlcode = Array.IndexOf(this.htmlcode_includeables, ext) > -1;
            FileBrowserRow row = new FileBrowserRow();
            row.ID = "row" + index.ToString();
            index++;
            row.isdir = isdir;
            row.path = path;
            row.text = text;
            row.url = url;
            // File content is loaded only for files whose extension is listed and is ".txt", and
            // whose url has no "aspx?". A failed read is ignored and leaves htmlcode null. For
            // files the url must be non-null here.
            if (!isdir && includehtmlcode && url.IndexOf("aspx?") < 0 && ext==".txt")
            {
                try
                {
                    row.htmlcode = LoadFromFileAsUtf8(url);
                }
                catch { }
            }
            // The parent row is disabled when the current directory is empty or equals the virtual
            // root, ignoring case; every other row gets a pointer cursor.
            if (index == 1)
            {
                if (CurrentDirectory == "" || String.Compare(this.CurrentDirectory, Storage.VirtualRoot, true) == 0)
                {
                    row.Enabled = false;
                }
                else
                {
                    row.Style["cursor"] = "pointer";
                }
            }
            else
                row.Style["cursor"] = "pointer";
            
            
            if (index == 1)
            {
                // The parent row's checkbox is hidden, and its icon shows a plain folder at the
                // root or a parent-folder icon below it.
                row.SelectBox.Style["visibility"] = "hidden";

                if (CurrentDirectory == "" || String.Compare(this.CurrentDirectory, Storage.VirtualRoot, true) == 0)
                {
                    row.img.ImageUrl = "Load.ashx?type=image&file=closedfolder.gif" ;
                }
                else
                {
                    row.img.ImageUrl = "Load.ashx?type=image&file=parentfolder.gif";
                }
            }
            else
            {
                if (isdir)
                {
                    row.img.ImageUrl = "Load.ashx?type=image&file=closedfolder.gif";
                }
                else
                {
                    // The icon comes from the raw extension; GetExtImage lowercases it again
                    // itself.
                    row.img.ImageUrl = GetExtImage(Path.GetExtension(file));
                }
            }


            row.cell2.Controls.Add(new LiteralControl(text));

            // Files with a positive size get a formatted byte size, and directories get their raw
            // child count. A size of 0 leaves the cell empty. The second test uses the
            // non-short-circuit '&', which gives the same result for these bools.
            if (size > 0 && !isdir)
            {
                row.cell3.Text = EvnoLix.Impl.FileStorage.FormatSize(size);
            }
            if (size > 0 & isdir)
            {
                row.cell3.Text = size.ToString();
            }
            // Every row but the parent gets a rename icon. Only with AllowRename does it get the
            // click handler; otherwise it gets a disabled class.
            if (index != 1)
            {
                if (secset.AllowRename)
                {
                    row.cell4.Controls.Add(new LiteralControl("<img src='Load.ashx?type=image&file=Edit.gif' alt='[[rename]]' class='editimg' onclick='EditImg_click(this)'/>"));
                }
                else
                {
                    row.cell4.Controls.Add(new LiteralControl("<img src='Load.ashx?type=image&file=Edit.gif' alt='[[rename]]' class='editimgDisabled'/>"));
                }
            }

            // Both branches add the row the same way.
            if (isdir)
            {
                FoldersAndFiles.Rows.Add(row);
            }
            else //not directory
            {
                FoldersAndFiles.Rows.Add(row);
            }
        }

        /// <summary>
        /// Kept in a hidden input, so it survives postbacks and can be set by client script; an
        /// empty value is treated as the root in FillFolderAndFilesItem.
        /// </summary>
        protected string CurrentDirectory
        {
            get
            {
                return this.hiddenDirectory.Value;
            }
            set
            {
                this.hiddenDirectory.Value = value;
            }
        }
        /// <summary>
        /// An empty hidden value is returned as null.
        /// </summary>
        protected string CurrentFile
        {
            get
            {
                string s = this.hiddenFile.Value;
                if (s == "")
                    s = null;
                return s;
            }
            set
            {
                this.hiddenFile.Value = value;
            }
        }


        /// <summary>
        /// Runs the operation named in hiddenAction, with hiddenActionData as its argument: a
        /// folder name, a target directory, a new directory or a rename triple. An unknown value
        /// does nothing. Permission failures and errors only set hiddenAlert.
        /// </summary>
        protected void hiddenAction_ServerChange(object sender, EventArgs e)
        {
            string action = hiddenAction.Value;


            switch (action)
            {
                case "refresh":
                    {
                        this.Refresh();
                        return;
                    }
                case "createdir":
                    {
                        // createdir creates the folder named in hiddenActionData inside the
                        // current directory, then refreshes.
                        if (!secset.AllowCreateFolder)
                        {
                            hiddenAlert.Value = "[[NoPermission]]";
                            return;
                        }
                        try
                        {
                            Storage.CreateDirectory(this.CurrentDirectory, this.hiddenActionData.Value);
                        }
                        catch (Exception)
                        {
                            hiddenAlert.Value = "[[UnableCreateFolder]]";
                            return;
                        }
                        this.Refresh();
                        return;
                    }
                case "move":
                    {
                        // Refresh runs before the permission check, so the table is rebuilt with
                        // the checked paths restored even when the move is refused.
                        this.Refresh();
                        if (!secset.AllowMove)
                        {
                            hiddenAlert.Value = "[[NoPermission]]";
                            return;
                        }
                        // Resolves the target from the current directory and the posted text.
                        string target = Storage.TranslateTargetDirectory(this.CurrentDirectory, this.hiddenActionData.Value);

                        // Each checked row is moved on its own. A failure sets the alert but the
                        // loop goes on, so other selected items are still moved.
                        foreach (object o in this.FoldersAndFiles.Rows)
                        {
                            FileBrowserRow row = o as FileBrowserRow;
                            if (row == null)
                                continue;
                            if (row.SelectBox.Checked)
                            {
                                try
                                {
                                    if (row.isdir)
                                    {
                                        Storage.MoveDirectory(row.path, target);
                                    }
                                    else
                                    {
                                        Storage.MoveFile(row.path, target);
                                    }
                                }
                                catch (Exception)
                                {
                                    hiddenAlert.Value = "[[UnableMovefile]]";
                                }
                            }
                        }
                        this.Refresh();
                        return;
                    }
                case "copy":
                    {
                        if (!secset.AllowCopy)
                        {
                            hiddenAlert.Value = "[[NoPermission]]";
                            return;
                        }
                        // Same flow as move, with copy calls, and without the refresh before the
                        // permission check.
                        string target = Storage.TranslateTargetDirectory(this.CurrentDirectory, this.hiddenActionData.Value);
                        foreach (object o in this.FoldersAndFiles.Rows)
                        {
                            FileBrowserRow row = o as FileBrowserRow;
                            if (row == null)
                                continue;
                            if (row.SelectBox.Checked)
                            {
                                try
                                {
                                    if (row.isdir)
                                    {
                                        Storage.CopyDirectory(row.path, target);
                                    }
                                    else
                                    {
                                        Storage.CopyFile(row.path, target);
                                    }
                                }
                                catch (Exception)
                                {
                                    hiddenAlert.Value = "[[UnableCopyfile]]";
                                }
                            }
                        }
                        this.Refresh();
                        return;
                    }
                case "changedir":
                    {
                        // Sets the posted value as the current directory with no check on it and
                        // lists it at once.
                        this.CurrentDirectory = this.hiddenActionData.Value;
                        this.Refresh();
                        return;
                    }
                case "rename":
                    {
                        if (!secset.AllowRename)
                        {
                            hiddenAlert.Value = "[[NoPermission]]";
                            return;
                        }
                        // Expects "isdir:originpath:newname" split on ':' and read by position;
                        // bool.Parse accepts only "true" or "false" in any case, and fewer than
                        // three parts throw on indexing.
                        string[] originitem = this.hiddenActionData.Value.Split(":".ToCharArray());
                        bool isdir = bool.Parse(originitem[0]);
                        string originpath = originitem[1];
                        string newname = originitem[2];

                        //check valid name
                        if(!System.Text.RegularExpressions.Regex.IsMatch(newname, secset.filenamePattern, System.Text.RegularExpressions.RegexOptions.Compiled))
                        {
                            // The new name must match filenamePattern first; the message says
                            // folder or file depending on the item type.
                            if(isdir)
                                hiddenAlert.Value = "[[FoldernameNotsupported]]";
                            else
                                hiddenAlert.Value = "[[FilenameNotsupported]]";
                            return;
                        }
						
                        string newpath;

                        try
                        {
                            if (isdir)
                            {
                                newpath = Storage.RenameDirectory(originpath, newname);
                            }
                            else
                            {
                                // For files, the parent path keeps its trailing slash, so
                                // "/docs/a.txt" gives "/docs/". A name clash and a disallowed
                                // extension are both checked before renaming, and TargetUrl
                                // becomes "/docs/" plus the new name.
                                string parentPath = GetParentPath(originpath);
                                if (Storage.FileExists(parentPath, newname))
                                {
                                    hiddenAlert.Value = "[[FileWithNameExist]]";
                                    return;
                                }

                                if (!AllowFileName(newname))
                                {
                                    hiddenAlert.Value = "[[FileformatNotsupported]]";
                                    return;
                                }

                                newpath = Storage.RenameFile(originpath, newname);

                                this.TargetUrl.Value = parentPath + newname;
                            }
                        }
                        catch (Exception)
                        {
                            hiddenAlert.Value = "[[Unable to rename the item]]";
                            return;
                        }
                        //path must be changed
                        foreach (object o in this.FoldersAndFiles.Rows)
                        {
                            // Updates the renamed row's path so that Refresh, which restores
                            // checked rows by path, keeps the renamed item checked.
                            FileBrowserRow row = o as FileBrowserRow;
                            if (row == null)
                                continue;
                            if (row.path == originpath)
                            {
                                row.path = newpath;
                                break;
                            }
                        }
                        this.Refresh();
                        return;
                    }

            }

        }

        /// <summary>
        /// Same steps as the createdir action, taking the folder name from hiddenActionData.
        /// </summary>
        protected void CreateDir_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {

            if (!secset.AllowCreateFolder)
            {
                hiddenAlert.Value = "[[NoPermission]]";
                return;
            }
            try
            {
                Storage.CreateDirectory(this.CurrentDirectory, this.hiddenActionData.Value);
            }
            catch (Exception)
            {
                hiddenAlert.Value = "[[UnableCreateFolder]]";
                return;
            }
            this.Refresh();
        }
	
        /// <summary>
        /// Copies every checked row to the target resolved from hiddenActionData. A failed item
        /// sets the alert and the others continue.
        /// </summary>
        protected void Copy_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            if (!secset.AllowCopy)
            {
                hiddenAlert.Value = "[[NoPermission]]";
                return;
            }
            string target = Storage.TranslateTargetDirectory(this.CurrentDirectory, this.hiddenActionData.Value);
            foreach (object o in this.FoldersAndFiles.Rows)
            {
                FileBrowserRow row = o as FileBrowserRow;
                if (row == null)
                    continue;
                if (row.SelectBox.Checked)
                {
                    try
                    {
                        if (row.isdir)
                        {
                            Storage.CopyDirectory(row.path, target);
                        }
                        else
                        {
                            Storage.CopyFile(row.path, target);
                        }
                    }
                    catch (Exception)
                    {
                        hiddenAlert.Value = "[[UnableCopyfile]]";
                    }
                }
            }
            this.Refresh();
        }

        /// <summary>
        /// Moves every checked row to the resolved target. The permission check comes before
        /// anything else, and each failure sets the alert without stopping the loop.
        /// </summary>
        protected void Move_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            if (!secset.AllowMove)
            {
                hiddenAlert.Value = "[[NoPermission]]";
                return;
            }
            string target = Storage.TranslateTargetDirectory(this.CurrentDirectory, this.hiddenActionData.Value);

            foreach (object o in this.FoldersAndFiles.Rows)
            {
                FileBrowserRow row = o as FileBrowserRow;
                if (row == null)
                    continue;
                if (row.SelectBox.Checked)
                {
                    try
                    {
                        if (row.isdir)
                        {
                            Storage.MoveDirectory(row.path, target);
                        }
                        else
                        {
                            Storage.MoveFile(row.path, target);
                        }
                    }
                    catch (Exception)
                    {
                        hiddenAlert.Value = "[[UnableMovefile]]";
                    }
                }
            }
            this.Refresh();
        }

        /// <summary>
        /// Works in two passes. When deleting folders is not allowed, any checked directory stops
        /// the whole request before anything is deleted. The second pass deletes each checked item,
        /// clears TargetUrl after each success, and on failure sets the alert and continues.
        /// </summary>
        protected void Delete_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            if (!secset.AllowDelete)
            {
                hiddenAlert.Value = "[[NoPermission]]";
                return;
            }
            if (!secset.AllowDeleteFolder)
            {
                foreach (object o in this.FoldersAndFiles.Rows)
                {
                    FileBrowserRow row = o as FileBrowserRow;
                    if (row == null)
                        continue;
                    if (row.SelectBox.Checked)
                    {
                        if (row.isdir)
                        {
                            hiddenAlert.Value = "[[NoPermission]]";
                            return;
                        }
                    }
                }
            }

            foreach (object o in this.FoldersAndFiles.Rows)
            {
                FileBrowserRow row = o as FileBrowserRow;
                if (row == null)
                    continue;
                if (row.SelectBox.Checked)
                {
                    try
                    {
                        if (row.isdir)
                        {
                            Storage.DeleteDirectory(row.path);
                        }
                        else
                        {
                            Storage.DeleteFile(row.path);
                        }
                        TargetUrl.Value = "";
                    }
                    catch (Exception)
                    {
                        hiddenAlert.Value = "[[UnableDeletefile]]";
                    }
                }
            }
            this.Refresh();
        }

		/// <summary>
		/// Checks, possibly resizes and stores one uploaded file in the current directory. The name
		/// is built from the client file name, the prefix and the optional timestamp, then checked
		/// against the pattern, the allowed extensions and existing files. Image data then passes
		/// the quota, dimension and size limits. Every rejection sets hiddenAlert and returns
		/// without refreshing.
		/// </summary>
		private void InputFile_FileUploaded(object o, UploaderEventArgs e)
		{
            if (!secset.AllowUpload)
            {
                hiddenAlert.Value = "[[NoPermission]]";
                return;
            }
			if (e == null)
				return;
			if (e.FileName == null || e.FileName == "")
				return;
			// Path.GetFileName keeps only the name part of the posted file name.
			string name = Path.GetFileName(e.FileName);
			if (secset.FileNamePrefix != "")
			{
				name = secset.FileNamePrefix + name;
			}
            // With timestamp renaming on, the prefixed name goes through GetTimeStampfilename and
            // the prefix is added again to its result.
            if (secset.UseTimeStampRenameUploadedFiles)
            {
                name = EditorUtility.GetTimeStampfilename(name);
                if (secset.FileNamePrefix != "")
                {
                    name = secset.FileNamePrefix + name;
                }
            }
            if(!System.Text.RegularExpressions.Regex.IsMatch(name, secset.filenamePattern, System.Text.RegularExpressions.RegexOptions.Compiled))
			{
	            hiddenAlert.Value = "[[FilenameNotsupported]]";
	            return;
			}
            if (!AllowFileName(name))
            {
                hiddenAlert.Value = "[[FileformatNotsupported]]";
                return;
            }
			// When overwriting is off, an existing name stops the upload. TargetUrl then points at
			// the existing file: directory text "/images/" and name "a.png" give "/images/a.png".
			if (!secset.OverWriteExistingUploadedFile)
			{
				if (Storage.FileExists(CurrentDirectory, name))
				{
					this.TargetUrl.Value = Storage.GetDirectoryText(CurrentDirectory).TrimEnd(new char[]{'/'})+"/"+name;
                    hiddenAlert.Value = "[[FileWithNameExist]]";
					return;
				}
			}

            // Throws instead of setting an alert, so this case ends the request with an exception.
            if (!provider.AllowFileSystem)
            {
                throw new ArgumentException("EvnoLix needs read/write permission to the system temp folder. If your host doesn't allow such access, you can specify a different path by adding an entry to your Web.config file. <add key='EvnoLixTempPath' value='/mydirectory' /> ");
            }

            using (Stream uploadStream = e.OpenStream())
            {
			    // Reads e.FileSize bytes from the start of the upload stream; resetting the base
			    // stream's Position needs a seekable stream. The same bytes are copied into a
			    // MemoryStream for image decoding.
			    int length = e.FileSize;
                MemoryStream filestream = new MemoryStream(length);
			    byte[] data = new BinaryReader(uploadStream){BaseStream={Position=0}}.ReadBytes(length);
                filestream.Write(data, 0, length);
                filestream.Position = 0;
				
                // data is passed by ref, so CheckUploadData may replace the array; a non-null
                // result is shown as the alert and stops the upload.
                string err = CheckUploadData(ref data);
				if (err != null)
				{
					hiddenAlert.Value = err;
					return;
				}
                System.Drawing.Image uploadImage = null;
                try
                {
                    try
                    {
                        // Image.FromStream throws on data that is no image; under Mono the Bitmap
                        // constructor does not (only the image's members do).
                        uploadImage = System.Drawing.Image.FromStream(filestream);
                    }
                    catch { }
                    // Data that does not decode is rejected only if its file name matches
                    // ImageFilters; other files that do not decode are stored as plain data.
                    if (uploadImage == null && AllowImageFileName(e.FileName))
                    {
                        hiddenAlert.Value = "[[WrongFormatImage]]";
                        return;
                    }
                    if (uploadImage != null)
                    {
                        // The setting is multiplied by 1024 before the comparison, so 500 becomes
                        // 512000 against RootDirectorySize.
                        if (secset.MaxImageFolderSize > 0 && RootDirectorySize >= secset.MaxImageFolderSize*1024)
                        {
                            hiddenAlert.Value = "Image folder size exceeds the limit: " + EvnoLix.Impl.FileStorage.FormatSize(secset.MaxImageFolderSize * 1024);
                            return;
                        }
                        // An oversized image is refused only when dimension restriction is on and
                        // auto-resize is off. Otherwise it is drawn at the maximum width and
                        // height, stretched if auto-resize is off. With auto-resize the smaller
                        // ratio keeps the aspect: 4000x1000 with limits 800x600 gives min(0.2,
                        // 0.6)=0.2, so 800x200.
                        if (uploadImage.Width > secset.MaxImageWidth || uploadImage.Height > secset.MaxImageHeight)
                        {
                            if (!secset.AutoResizeUploadedImages && secset.RestrictUploadedImageDimension)
                            {
                                hiddenAlert.Value = string.Format("Image dimension ({0} x {1} pixels) exceeding limits.", uploadImage.Width, uploadImage.Height);
                                return;
                            }
                            int newWidth = secset.MaxImageWidth;
                            int newHeight = secset.MaxImageHeight;
                            if (secset.AutoResizeUploadedImages)
                            {
                                double ratio = Math.Min((double)(newWidth) / uploadImage.Width, (double)(newHeight) / uploadImage.Height);
                                if (ratio < 1)
                                {
                                    newWidth = (int)(uploadImage.Width * ratio);
                                    newHeight = (int)(uploadImage.Height * ratio);
                                }
                            }
                            using (MemoryStream outstream = new MemoryStream())
                            {
                                System.Drawing.Bitmap newImage = new System.Drawing.Bitmap(newWidth, newHeight);
                                System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newImage);
                                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                                // Copies the metadata property items to the new bitmap; items that
                                // cannot be set are skipped.
                                foreach (int id in uploadImage.PropertyIdList)
                                    try
                                    {
                                        newImage.SetPropertyItem(uploadImage.GetPropertyItem(id));
                                    }
                                    catch
                                    {
                                    }

                                g.DrawImage(uploadImage, 0, 0, newWidth, newHeight);
                                g.Dispose();
                                // Saves in the source image's format, and the resized bytes
                                // replace data for the size check and storage.
                                newImage.Save(outstream, uploadImage.RawFormat);
                                newImage.Dispose();
                                data = outstream.ToArray();
                            }
                        }
                        // The byte limit applies to the final data, after any resizing;
                        // MaxImageSize is multiplied by 1024 as well.
                        if (data.Length > secset.MaxImageSize * 1024)
                        {
                            hiddenAlert.Value = "[[ImageFileIsTooLarge]]" + EvnoLix.Impl.FileStorage.FormatSize(secset.MaxImageSize * 1024)
                                                + "\n" + e.FileName + ": " + EvnoLix.Impl.FileStorage.FormatSize(data.Length);
                            return;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the block, including the early returns, so the
                    // decoded image is always disposed.
                    if (uploadImage != null)
                        uploadImage.Dispose();
                }

                try
                {
                    // CreateFile returns the stored file's path, kept as CurrentFile. On failure
                    // the exception text goes into FolderDescription's tooltip.
                    this.CurrentFile = Storage.CreateFile(CurrentDirectory, name, data);
                    hiddenAlert.Value = "[[uploadSuccessfully]]:" + name;
                }
                catch (Exception ex)
                {
                    this.FolderDescription.ToolTip = ex.ToString();
                    hiddenAlert.Value = "[[UnableUploadfile]]";
                    return;
                }
                // The earlier success alert is replaced by the newline form.
                this.TargetUrl.Value = Storage.GetFileUrl(this.CurrentFile);
                hiddenAlert.Value = "[[uploadSuccessfully]]\n" + name;
            }
			// Reached only after a successful store; every rejection above returns before it.
			this.Refresh();
		}

		/// <summary>
		/// Backslashes become '/', and the result runs up to and including the last slash:
		/// "docs\\a.txt" gives "docs/". A path without a slash returns null, and a null or empty
		/// path throws.
		/// </summary>
		private string GetParentPath(string filepath)
		{
			if (filepath == null || filepath == "")
				throw new ArgumentNullException("filepath");
			filepath = filepath.Replace('\\', '/');
			int n = filepath.LastIndexOf("/");
			if (n == -1)
				return null;
			return filepath.Substring(0, n+1);
		}	
	
		/// <summary>
		/// Rebuilds the listing from storage when the refresh button is clicked.
		/// </summary>
		protected void DoRefresh_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			Refresh();
		}
		

		/// <summary>
		/// Collects the paths of the checked rows, clears the view-state cache so the listing is
		/// queried again, and rebuilds the table. The checkboxes of rows whose path was checked
		/// before are set again on the new rows.
		/// </summary>
		protected void Refresh()
		{
			ArrayList checkedpaths = new ArrayList();
			foreach (object o in this.FoldersAndFiles.Rows)
            {
                FileBrowserRow row = o as FileBrowserRow;
                if (row == null)
                    continue;
                if (row.SelectBox.Checked)
                {
                    checkedpaths.Add(row.path);
                }
            }	
			
			ViewState["dirs"] = null;
			ViewState["files"] = null;
                
			FillFoldersAndFiles();
			
			foreach (object o in this.FoldersAndFiles.Rows)
            {
                FileBrowserRow row = o as FileBrowserRow;
                if (row == null)
                    continue;
                if (checkedpaths.Contains(row.path))
                {
                    row.SelectBox.Checked = true;
                }
            }	
		}
		
		
        /// <summary>
        /// Maps the virtual path to a server path and reads all the text. Any failure, such as a
        /// missing file, returns an empty string.
        /// </summary>
        public string LoadFromFile(string _filename)
        {
            string strResponse = "";

            try
            {
                //打开文件
                StreamReader objReader = System.IO.File.OpenText(HttpContext.Current.Server.MapPath(_filename));

                //读出内存
                strResponse = objReader.ReadToEnd();

                //关闭文件
                objReader.Close();
            }
            catch (Exception)
            {
                
                strResponse = "";
            }
           
            return strResponse;
        }

        /// <summary>
        /// Reads the mapped file as UTF-8, letting a byte order mark choose the encoding.
        /// Exceptions reach the caller, and FillFolderAndFilesItem ignores them.
        /// </summary>
        private string LoadFromFileAsUtf8(string _filename)
        {
            using (StreamReader objReader = new StreamReader(HttpContext.Current.Server.MapPath(_filename), System.Text.Encoding.UTF8, true))
            {
                //读出内存
                return objReader.ReadToEnd();
            }

        }

        /// <summary>
        /// Matches by case-insensitive suffix and skips null or empty filters, so a ".jpg" filter
        /// matches "Photo.JPG".
        /// </summary>
        protected bool AllowImageFileName(string filename)
        {
            filename = filename.ToLower();
            foreach (string filter in secset.ImageFilters)
            {
                if (filter == null || filter.Length == 0)
                    continue;
                if (filename.EndsWith(filter.ToLower()))
                    return true;
            }
            return false;
        }


        /// <summary>
        /// A table row with five cells: checkbox, icon, name, size and rename icon. As a naming
        /// container it gives each row's checkbox "cb" a unique client id from the row ID. Its
        /// public fields hold the item data, which is written out as attributes.
        /// </summary>
        public class FileBrowserRow : TableRow, INamingContainer
		{
			public bool isdir;
			public string path;
			public string text;
			public string url;
            public string htmlcode;

            public TableCell cell0 = new TableCell();
            public TableCell cell1 = new TableCell();
            public TableCell cell2 = new TableCell();
            public TableCell cell3 = new TableCell();
            public TableCell cell4 = new TableCell();
            public CheckBox SelectBox = new CheckBox();
            public Image img = new Image();

			public FileBrowserRow()
			{
				this.CssClass = "row";

                cell0.CssClass = "cell0";
                cell1.CssClass =  "cell1";
                cell2.CssClass = "cell2";
                cell3.CssClass =  "cell3";
                cell4.CssClass =  "cell4";
                SelectBox.ID = "cb";
                SelectBox.CssClass =  "cb";
                img.CssClass = "itemimg";
                cell0.Controls.Add(SelectBox);
                cell1.Controls.Add(img);
				this.Cells.Add(cell0);
				this.Cells.Add(cell1);
				this.Cells.Add(cell2);
				this.Cells.Add(cell3);
				this.Cells.Add(cell4);
			}
		
			/// <summary>
			/// Writes the item data for the client row_click handler. url and htmlcode are written
			/// only when present, path and text fall back to empty strings, and isdir is written
			/// only for directories.
			/// </summary>
			protected override void AddAttributesToRender(HtmlTextWriter writer)
			{
                base.AddAttributesToRender(writer);
				writer.AddAttribute("onclick", "row_click(this)");
				if (this.url != null)
					writer.AddAttribute("url", url);
                if (htmlcode != null && htmlcode.Length > 0)
                    writer.AddAttribute("htmlcode", htmlcode);
				writer.AddAttribute("path", path == null ? "" : path);
				writer.AddAttribute("text", text == null ? "" : text);
				if (isdir)
					writer.AddAttribute("isdir", "true");
			}
		}		
	}

}
