/*
 * Shows a browser dialog for template files. On every load it lists the current directory's
 * subfolders and files from a FileStorage into the FoldersAndFiles table, one TemplateItemRow per
 * entry, after a leading parent-folder row. Client script drives the page through hidden inputs:
 * hiddenDirectory holds the current directory, hiddenAction and hiddenActionData carry a command
 * and its argument, and hiddenAlert returns a message token. Each command and button handler
 * checks the matching SecuritySetting flag loaded in OnInit before it touches storage, then calls
 * Refresh, which drops the listing cached in ViewState and rebuilds the rows while keeping checked
 * selections. Text-like files have their contents embedded in their row, and RTF and DOC files are
 * converted to HTML first.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EvnoLix.Impl;
using EvnoLix.Convertor.RTF;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;

namespace EvnoLix.Dialogs
{
	/// <summary>
	/// Dialog page that lists template folders and files.
	/// </summary>
	public partial class TemplateBrowserPage : EditorUtilityPage
	{
		protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenHTML;
		/// <summary>
		/// Holds the current directory between postbacks so that client script can change it;
		/// CurrentDirectory reads and writes this value.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenDirectory;
		protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenFile;

		/// <summary>
		/// Receives a bracketed message token after an operation; when permission is denied or a
		/// storage call fails, the handlers write here instead of throwing.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenAlert;
		/// <summary>
		/// Command name set by client script before posting back. hiddenAction_ServerChange
		/// dispatches on it and reads its argument from hiddenActionData.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenAction;
		protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenActionData;
		protected System.Web.UI.WebControls.Label FolderDescription;

		protected System.Web.UI.WebControls.ImageButton NewTemplate;
		protected System.Web.UI.WebControls.ImageButton CreateDir;
		protected System.Web.UI.WebControls.ImageButton Copy;
		protected System.Web.UI.WebControls.ImageButton Move;
		protected System.Web.UI.WebControls.ImageButton Delete;
		protected System.Web.UI.WebControls.ImageButton DoRefresh;

		protected System.Web.UI.WebControls.Table FoldersAndFiles;
	
		protected System.Web.UI.WebControls.Table filesTable;
		protected System.Web.UI.HtmlControls.HtmlInputHidden TargetUrl;

		protected Uploader InputFile;
		protected System.Web.UI.WebControls.Label htmlcodePreview;

		protected FileStorage fileStorage;
		protected EditorProvider provider;
		protected SecuritySetting secset;

	    string[] system_types = 
			 {".rtf", ".arj",".asa",".asax",".ascx",".asmx",".asp",".aspx",".au",".avi",".bat",
			 ".bmp",  ".cab",".chm",".com",  ".config",".cs", ".css",".disco",".dll",
			 ".doc",".docx",  ".exe", ".gif",    ".hlp",".htm",  ".html", ".jpg", ".jpeg",".inc",
			 ".ini",  ".log",   ".mdb",  ".mid", ".midi", ".mov",  ".mp3", ".mpg", ".mpeg", ".pdf", 
			 ".ppt",  ".swf",  ".sys",  ".txt", ".tif", ".vb",   ".vbs", ".vsdisco",".wav",  ".wri",
			 ".xls",".xlsx",".xml",  ".zip",".png",".flv"  };

		// must be lower case
		string[] htmlcode_includeables = { ".asa",".asax",".ascx",".asmx",".asp",".aspx",".doc",".docx",".cs", 
											 ".css",".xls",".xlsx",".htm",  ".html", ".rtf",  ".log",  ".txt", ".vb",   ".vbs",".xml" };

		/// <summary>
		/// Hide rules are parsed lazily from the security settings on first use. Each entry is
		/// either a Regex or a lower-case path string, as GetList produces them.
		/// </summary>
		ArrayList hideDirs;
		ArrayList hideFiles;

		/// <summary>
		/// A value of -1 marks the size as not yet computed, so the storage walk in
		/// RootDirectorySize runs at most once per page instance.
		/// </summary>
		double cachedRootDirectorySize = -1;
		public double RootDirectorySize
		{
			get
			{
				if(cachedRootDirectorySize != -1)
					return cachedRootDirectorySize;

				// Without storage the property returns 0 and caches nothing, so a later call can
				// still compute the size.
				if(fileStorage == null)
					return 0;

				cachedRootDirectorySize = fileStorage.GetDirectorySize( fileStorage.VirtualRoot );

				return cachedRootDirectorySize;
			}
		}

		/// <summary>
		/// Wires the upload handler, creates the storage and provider for this request and loads
		/// secset before any event handler runs, because every handler reads it. A button whose
		/// permission is off is disabled and gets the disabled CSS class. The client onclick
		/// functions return a value that decides whether the postback goes ahead.
		/// </summary>
		protected override void OnInit(System.EventArgs e)
		{
			InputFile.FileUploaded += new UploaderEventHandler(Upload_FileUploaded);
			
			fileStorage =  FileStorage.CreateInstance(this.Context);	
			provider = EditorProvider.CreateInstance(this.Context);
			secset = provider.LoadSecurity();
			
			CreateDir.Attributes["onclick"] =  "return CreateDir_click()";
			NewTemplate.Attributes["onclick"] = "return NewTemplate_Click()";
			Move.Attributes["onclick"] =  "return Move_click()";
			Copy.Attributes["onclick"] = "return Copy_click()";
			Delete.Attributes["onclick"] =  "return Delete_click()";
			
			CreateDir.Enabled = secset.AllowCreateFolder;
			if(secset.AllowCreateFolder) CreateDir.CssClass = "dialogButton"; else CreateDir.CssClass = "EvnoLixButtonDisabled";

			Move.Enabled = secset.AllowMove;
			if(secset.AllowMove) Move.CssClass = "dialogButton"; else Move.CssClass = "EvnoLixButtonDisabled";

			Copy.Enabled = secset.AllowCopy;
			if(secset.AllowCopy) Copy.CssClass = "dialogButton"; else Copy.CssClass = "EvnoLixButtonDisabled";

			Delete.Enabled = secset.AllowDelete;
			if(secset.AllowDelete) Delete.CssClass = "dialogButton"; else Delete.CssClass = "EvnoLixButtonDisabled";

			NewTemplate.Enabled =  secset.AllowModify;
			if(NewTemplate.Enabled) NewTemplate.CssClass = "dialogButton"; else NewTemplate.CssClass = "EvnoLixButtonDisabled";

			// Hiding the uploader is the page-level gate; Upload_FileUploaded still checks
			// AllowUpload again on the server.
			InputFile.Visible = secset.AllowUpload;

			InputFile.MultipleFilesUpload = true;
			InputFile.InsertText = "[[Upload]]";
			InputFile.CancelText = "[[Cancel]]";
			InputFile.UploadingMsg = "[[Uploading]]";

			InputFile.ValidateOption.MaxSizeKB  = secset.MaxDocumentSize;
			// The extension filters are joined into one comma-separated string, so entries ".txt"
			// and ".htm" give ".txt,.htm".
			InputFile.ValidateOption.AllowedFileExtensions = String.Join(",", (string[])secset.DocumentFilters.ToArray(typeof(string)));
			InputFile.ShowProgressBar = true;
			InputFile.ShowProgressInfo = true;
			
			InitOfType();

			base.OnInit (e);
		}

		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad (e);

			// The rows are rebuilt on every load, before postback events fire, so the handlers
			// find the same rows with their posted checkbox states and can act on the checked
			// ones.
			FillFoldersAndFiles ();
		}
		protected override void OnPreRender(System.EventArgs e)
		{
			base.OnPreRender(e);
			// This runs in PreRender so the description reflects a directory that an event handler
			// changed during this request.
			FolderDescription.Text = HttpUtility.HtmlEncode(fileStorage.GetDirectoryText(CurrentDirectory));
		}


		/// <summary>
		/// Splits a '|'-separated hide setting into match rules. An entry starting with '^' becomes
		/// a case-insensitive Regex, one starting with '~' is resolved as a web path and lowered,
		/// and anything else is kept lower-cased for exact comparison. Empty entries are skipped,
		/// and a null setting gives an empty list. For example, "^/tmp/.*|~/drafts|/Old" yields a
		/// Regex, a resolved path and "/old".
		/// </summary>
		private ArrayList GetList(string hide)
		{
			ArrayList tempExcludeList = new ArrayList();
			if(hide == null)
				return tempExcludeList;
			string[] items = hide.Split("|".ToCharArray());
			foreach(string temp in items) {
				if(temp == "")
					continue;
				if(temp.StartsWith("^")) {
					Regex reg = new Regex(temp, RegexOptions.IgnoreCase | RegexOptions.Singleline);
					tempExcludeList.Add(reg);
				}
				else if(temp.StartsWith("~")) {
					string path = EditorUtility.ProcessWebPath(this.Context, this, temp).ToLower();
					tempExcludeList.Add(path);
				}
				else
					tempExcludeList.Add(temp.ToLower());
			}
			return tempExcludeList;
		}
		/// <summary>
		/// Lower-cases the item path and strips the storage virtual root, so the rules compare
		/// against a root-relative path that starts with '/'. For example, root "/templates" and
		/// path "/Templates/Old" become "/old", which equals the plain entry "/old". A Regex entry
		/// matches wherever IsMatch finds it; a string entry needs the whole path to be equal.
		/// </summary>
		protected virtual bool TestItem(ArrayList list, string itempath)
		{
			if(list.Count == 0)
				return false;

			itempath = itempath.ToLower();

			string virtualroot = fileStorage.VirtualRoot.ToLower();
			if(itempath.StartsWith(virtualroot)) {
				itempath = itempath.Remove(0, virtualroot.Length);
				if(!itempath.StartsWith("/"))
					itempath = "/" + itempath;
			}

			foreach(object o in list) {
				Regex reg = o as Regex;
				if(reg != null) {
					if(reg.IsMatch(itempath))
						return true;
				}
				else if(itempath.Equals(o))
					return true;
			}
			return false;
		}

		/// <summary>
		/// The hide list is parsed once per page instance. When the setting is empty nothing is
		/// cached, so the setting is checked again on each call and every directory is shown.
		/// </summary>
		protected virtual bool HideDirectoryItem(DirectoryItem item)
		{
			if(hideDirs == null) {
				if(secset == null || secset.HideDirectoryList == null || secset.HideDirectoryList.Length == 0)
					return false;
				hideDirs = GetList(secset.HideDirectoryList);
			}
			return TestItem(hideDirs, item.Path);
		}

		protected virtual bool HideFileItem(EvnoLix.Impl.FileItem item)
		{
			if(hideFiles == null) {
				if(secset == null || secset.HideFileList == null || secset.HideFileList.Length == 0)
					return false;
				hideFiles = GetList(secset.HideFileList);
			}
			return TestItem(hideFiles, item.Path);
		}

		protected void FillFoldersAndFiles()
		{

			// Every row except the first is removed; the first row is left as it is and the item
			// rows follow it.
			while(FoldersAndFiles.Rows.Count > 1)
				FoldersAndFiles.Rows.RemoveAt(FoldersAndFiles.Rows.Count - 1);


			// Directory and file lists are taken from ViewState when present, so a postback
			// redraws exactly the items the user saw. Refresh clears these lists to force a fresh
			// read from storage. Hidden items are filtered out before the lists are cached.
			ArrayList tempdirs = (ArrayList) ViewState["dirs"];
			if(tempdirs == null) {
				tempdirs = new ArrayList();
				foreach(DirectoryItem item in fileStorage.GetDirectoryItems(CurrentDirectory, true)) {
					if(!HideDirectoryItem(item))
						tempdirs.Add(item);
				}
			}

			ArrayList tempfiles = (ArrayList) ViewState["files"];
			if(tempfiles == null) {
				ArrayList allFiles = new ArrayList();
				tempfiles = new ArrayList();
				GetFiles(allFiles);
				foreach(FileItem item in allFiles) {
					if(!HideFileItem(item))
						tempfiles.Add(item);
				}
			}

			// The lists are written back and marked dirty so that they are persisted into view
			// state for the next postback.
			ViewState["dirs"] = tempdirs;
			ViewState["files"] = tempfiles;
			ViewState.SetItemDirty("dirs", true);
			ViewState.SetItemDirty("files", true);


			// index numbers the row IDs. The parent-directory row is always built first, at index
			// 0, and FillFolderAndFilesItem recognises it because index becomes 1 right after it.
			int index = 0;
			FillFolderAndFilesItem(ref index, true, fileStorage.GetParentDirectory(CurrentDirectory), "..", null, "",0);

			
			foreach(DirectoryItem item in tempdirs) {
				// For folders, the size argument carries ChildCount rather than a byte length.
				FillFolderAndFilesItem(ref index, true, item.Path, item.Name, null, "", item.ChildCount);
			}

			foreach(FileItem item in tempfiles) {
				FillFolderAndFilesItem(ref index,   false, item.Path, item.Name, item.Url, "", item.Length);
			}
		}


		/// <summary>
		/// Builds one TemplateItemRow and appends it to FoldersAndFiles, incrementing index so the
		/// row IDs stay unique (row0, row1, ...). The first row built is the parent-folder link: it
		/// has no usable checkbox and no rename or edit icons, and it is disabled when the current
		/// directory is empty or equals the virtual root.
		/// </summary>
		protected void FillFolderAndFilesItem(ref int index,  bool isdir, string path, string text, string url, string htmlcode, long size)
		{
			// The extension is lower-cased so it can be looked up in htmlcode_includeables; for
			// example, "Report.HTML" gives ".html".
			string ext = System.IO.Path.GetExtension(fileStorage.GetFileName(path));
			if(ext != null)
				ext = ext.ToLower();

			bool includehtmlcode = false;
			includehtmlcode = Array.IndexOf(htmlcode_includeables, ext) > -1;
			
			
			TemplateItemRow fileRow = new TemplateItemRow();

			fileRow.ID = "row" + index;
			index++;
			fileRow.isdir = isdir;
			fileRow.path = path;
			fileRow.text = text;
			fileRow.url = url;

			// Contents are embedded only for files whose extension is includeable and whose URL
			// does not contain "aspx?". The remaining files are read from the physical path that
			// their URL maps to.
			if(!isdir && includehtmlcode && url.IndexOf("aspx?") < 0) {
				// RTF and DOC files are parsed to HTML by RTF2HTML. If that throws, the raw text
				// is read instead, and if that also fails the row simply has no htmlcode.
				if(ext == ".rtf" || ext == ".doc") {
					try {
						
						RTF2HTML rtf = null;
						rtf = new RTF2HTML(EditorUtility.ProcessPhyPath(this.Context, this, url));
						fileRow.htmlcode = rtf.ParseRTF();
					}
					catch {
						try {
							fileRow.htmlcode = ReadSource(url);	
						}
						catch {
						}
					}
					
				} else {
					// Read failures are swallowed, so an unreadable file leaves its row without
					// contents and the listing continues.
					try {
						fileRow.htmlcode = ReadSource(url);	
					}
					catch {
					}
				}
			}

			// index has already been incremented, so index == 1 means this is the parent-folder
			// row. At the root that row is disabled rather than clickable.
			if((index == 1 && (CurrentDirectory == "" || string.Compare(CurrentDirectory, fileStorage.VirtualRoot, true) == 0)))
				fileRow.Enabled = false;
			else {
				fileRow.Style["cursor"] = "pointer";
			}


			// The parent row's checkbox is hidden, so that row cannot be checked for copy, move or
			// delete.
			if(index == 1) {			
				fileRow.SelectCheckBox.Style["visibility"] = "hidden";
				if(CurrentDirectory == null)
					fileRow.img.ImageUrl = "Load.ashx?type=image&file=closedfolder.gif";
				else
					fileRow.img.ImageUrl = "Load.ashx?type=image&file=parentfolder.gif";
			}
			else if(isdir)
				fileRow.img.ImageUrl = "Load.ashx?type=image&file=closedfolder.gif";
			else
				fileRow.img.ImageUrl = "Load.ashx?type=image&file=template.gif";
			
			
			fileRow.cell2.Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(text)));
			// Files show a formatted byte size and folders show their child count; a size of zero
			// leaves the cell empty.
			if(size > 0 && !isdir) {
				fileRow.cell3.Text = EvnoLix.Impl.FileStorage.FormatSize(size);
			}
			if(size > 0 & isdir) {
				fileRow.cell3.Text = size.ToString();
			}

			// Rename and edit icons are added to every row except the parent one. Without the
			// permission they get the disabled class and no click handler.
			if(index != 1) {
				if(secset.AllowRename)
					fileRow.cell4.Controls.Add(new LiteralControl("<img src='Load.ashx?type=image&file=Edit.gif' alt='[[Rename]]' class='editimg' onclick='RenImg_click(this)'/>"));
				else
					fileRow.cell4.Controls.Add(new LiteralControl("<img src='Load.ashx?type=image&file=Edit.gif' alt='[[Rename]]' class='editimgDisabled'/>"));

				if(secset.AllowModify)
					fileRow.cell5.Controls.Add(new LiteralControl("<img src='Load.ashx?type=image&file=Edit2.gif' alt='[[Edit]]' class='editimg' onclick='EditImg_click(this)'/>"));
				else
					fileRow.cell5.Controls.Add(new LiteralControl("<img src='Load.ashx?type=image&file=Edit2.gif' alt='[[Edit]]' class='editimgDisabled'/>"));

			}

			if(isdir) {
				FoldersAndFiles.Rows.Add(fileRow);

			} else {
				FoldersAndFiles.Rows.Add(fileRow);
			}
		}



		/// <summary>
		/// Runs when client script has changed hiddenAction before a postback. changedir stores the
		/// new directory and then refreshes. The createdir, move, copy and rename commands repeat
		/// the permission checks and storage calls of the matching button handlers. Move and copy
		/// continue after a failed item, so the rest of the selection is still processed and only
		/// the alert records the failure.
		/// </summary>
		protected void hiddenAction_ServerChange(object sender, System.EventArgs e)
		{
			string action = hiddenAction.Value;
			switch(action)
			{
				
			case "refresh":
				Refresh();
				break;
			case "changedir":
				CurrentDirectory = hiddenActionData.Value;
				Refresh();
				break;
			case "createdir":
				if(!secset.AllowCreateFolder) { hiddenAlert.Value = "[[NoPermission]]";break; }
				try {
					fileStorage.CreateDirectory(CurrentDirectory, hiddenActionData.Value);
				}
				catch(Exception) {
					hiddenAlert.Value = "[[UnableCreateFolder]]";
					break;
				}
				Refresh();
				break;
			case "move":
			{
				if(!secset.AllowMove) { hiddenAlert.Value = "[[NoPermission]]";break; }
				// TranslateTargetDirectory resolves the requested target relative to the current
				// directory. Checked rows are then moved one by one, with folders and files going
				// through separate storage calls.
				string target = fileStorage.TranslateTargetDirectory(CurrentDirectory, hiddenActionData.Value);
				foreach(Control c in FoldersAndFiles.Rows) {
					TemplateItemRow temp = c as TemplateItemRow;
					if(temp != null) {
						if(temp.SelectCheckBox.Checked) {
							try {
								if(temp.isdir) 	fileStorage.MoveDirectory(temp.path, target);
								else
									fileStorage.MoveFile(temp.path, target);
							}
							catch(Exception) {
								hiddenAlert.Value = "[[UnableMovefile]]";
							}
						}
					}
				}
				Refresh();
			}
				break;
			case "copy":
			{
				if(!secset.AllowCopy) { hiddenAlert.Value = "[[NoPermission]]";break; }
				string target = fileStorage.TranslateTargetDirectory(CurrentDirectory, hiddenActionData.Value);
				foreach(Control c in FoldersAndFiles.Rows) {
					TemplateItemRow temp = c as TemplateItemRow;
					if(temp != null) {
						if(temp.SelectCheckBox.Checked) {
							try {
								if(temp.isdir) 	fileStorage.CopyDirectory	(temp.path, target);
								else
									fileStorage.CopyFile(temp.path, target);
							}
							catch(Exception) {
								hiddenAlert.Value = "[[UnableCopyfile]]";
							}
						}
					}
				}
				Refresh();
			}
				break;
			case "rename":
			{
				if(!secset.AllowRename) { hiddenAlert.Value = "[[NoPermission]]";break; }

				// The action data is split on ':' into the folder flag, the current path and the
				// new name; for example, "false:/templates/a.htm:b.htm".
				string[] args = hiddenActionData.Value.Split(":".ToCharArray());
				bool isdir = bool.Parse(args[0]);
				string path = args[1];
				string name = args[2];
				string newpath;
				try {
					if(isdir) {
						newpath = fileStorage.RenameDirectory(path, name);
					}
					else {

						// For a file, the new name is checked against the file's containing
						// directory (the path up to its last '/'). A name clash or a disallowed
						// name returns at once, without refreshing.
						string temp = GetDirectory(path);
						if(fileStorage.FileExists(temp, name))
						{
							hiddenAlert.Value = "[[FileWithNameExist]]";
							return;
						}
						if(!AllowFileName(name)) {
							hiddenAlert.Value = "[[FileformatNotsupported]]";
							return;
						}

						newpath = fileStorage.RenameFile(path, name);
						// TargetUrl becomes the directory plus the new name; for example,
						// "/templates/" + "b.htm" gives "/templates/b.htm".
						TargetUrl.Value = temp + name;
					}
				}
				catch(Exception) {
					hiddenAlert.Value = "[[Unable to rename the item]]";
					break;
				}
				// The row that holds the old path is updated to the new path before Refresh runs.
				// Refresh reads row paths to restore the checked selection, so a checked renamed
				// item stays checked.
				foreach(Control c in FoldersAndFiles.Rows) {
					TemplateItemRow temp = c as TemplateItemRow;
					if(temp != null) {
						if(temp.path == path) {
							temp.path = newpath;
							break;
						}
					}
				}
				Refresh();
				}
				break;
			}
		}
		/// <summary>
		/// Maps a web path to a physical file and reads it as text, using UTF-8 unless a byte-order
		/// mark indicates another encoding. Errors such as a missing file propagate to callers, and
		/// the callers shown here catch them.
		/// </summary>
		private string ReadSource(string path)
		{
			using(StreamReader stream = new StreamReader(HttpContext.Current.Server.MapPath(path), Encoding.UTF8 ,true))
			{
				return stream.ReadToEnd();
			}
		}
		protected string CurrentDirectory
		{
			get
			{
				return hiddenDirectory.Value;
			}
			set
			{
				hiddenDirectory.Value = value;
			}
		}

		/// <summary>
		/// Returns null instead of an empty value when the hidden input holds no file.
		/// </summary>
		protected string CurrentFile
		{
			get
			{
				string file = hiddenFile.Value;
				if(file == "")
					return null;
				return file;
			}
			set
			{
				hiddenFile.Value = value;
			}
		}

		/// <summary>
		/// Checks the modify permission and refreshes the listing; nothing else happens here.
		/// </summary>
		protected void NewTemplate_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if(!secset.AllowModify) { hiddenAlert.Value = "[[NoPermission]]";return; }
			Refresh();
		}

		/// <summary>
		/// Button counterpart of the createdir command. The new folder name is read from
		/// hiddenActionData, which must hold it at the time of the postback.
		/// </summary>
		protected void CreateDir_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{

			if(!secset.AllowCreateFolder) { hiddenAlert.Value = "[[NoPermission]]";return; }

			try {
				fileStorage.CreateDirectory(CurrentDirectory, hiddenActionData.Value);
			}
			catch(Exception) {
				hiddenAlert.Value = "[[UnableCreateFolder]]";
				return;
			}
			Refresh();
		}

		/// <summary>
		/// Same steps as the copy command: resolve the target, copy each checked row, record
		/// failures in hiddenAlert and keep going, then refresh.
		/// </summary>
		protected void Copy_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if(!secset.AllowCopy) { hiddenAlert.Value = "[[NoPermission]]";return; }

			string target = fileStorage.TranslateTargetDirectory(CurrentDirectory, hiddenActionData.Value);
			foreach(Control c in FoldersAndFiles.Rows) {
				TemplateItemRow temp = c as TemplateItemRow;
				if(temp != null) {
					if(temp.SelectCheckBox.Checked) {
						try {
							if(temp.isdir) 	fileStorage.CopyDirectory(temp.path, target);
							else
								fileStorage.CopyFile(temp.path, target);
						}
						catch(Exception) {
							hiddenAlert.Value = "[[UnableCopyfile]]";
						}
					}
				}
			}
			Refresh();
		}

		/// <summary>
		/// Same steps as the move command, with failures recorded per item and the remaining
		/// checked rows still processed.
		/// </summary>
		protected void Move_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if(!secset.AllowMove) { hiddenAlert.Value = "[[NoPermission]]";return; }


			string target = fileStorage.TranslateTargetDirectory(CurrentDirectory, hiddenActionData.Value);
			foreach(Control c in FoldersAndFiles.Rows) {
				TemplateItemRow temp = c as TemplateItemRow;
				if(temp != null) {
					if(temp.SelectCheckBox.Checked) {
						try {
							if(temp.isdir) 	fileStorage.MoveDirectory(temp.path, target);
							else
								fileStorage.MoveFile(temp.path, target);
						}
						catch(Exception) {
							hiddenAlert.Value = "[[UnableMovefile]]";
						}
					}
				}
			}
			Refresh();
		}

		/// <summary>
		/// When folder deletion is not allowed, the whole request is refused if any checked row is
		/// a folder. That check runs before anything is deleted, so a mixed selection is not partly
		/// removed.
		/// </summary>
		protected void Delete_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if(!secset.AllowDelete) { hiddenAlert.Value = "[[NoPermission]]";return; }
			if(!secset.AllowDeleteFolder)  {
				foreach(Control c in FoldersAndFiles.Rows) {
					TemplateItemRow temp = c as TemplateItemRow;
					if(temp != null) {
						if(temp.SelectCheckBox.Checked && temp.isdir) {
							hiddenAlert.Value = "[[NoPermission]]";
							return;
						}
					}
				}
			}
			// Each checked item is deleted through the folder or file call that matches its row. A
			// failure sets hiddenAlert, and the loop continues with the remaining items.
			foreach(Control c in FoldersAndFiles.Rows) {
				TemplateItemRow temp = c as TemplateItemRow;
				if(temp != null) {
					if(temp.SelectCheckBox.Checked) {
						try {
							if(temp.isdir) 	fileStorage.DeleteDirectory(temp.path);
							else
								fileStorage.DeleteFile(temp.path);
							hiddenHTML.Value = "   ";
						}
						catch(Exception) {
							hiddenAlert.Value = "[[UnableDeletefile]]";
						}
					}
				}
			}
			Refresh();
		}

		/// <summary>
		/// Handles each uploaded file in order: check the permission, build the stored name,
		/// validate it, read the stream into a byte array, run CheckUploadData, then write the
		/// bytes through fileStorage.CreateFile. Every rejection sets a message token in
		/// hiddenAlert and returns without refreshing the listing.
		/// </summary>
		private void Upload_FileUploaded(object sender, UploaderEventArgs e)
			
		{
			if(!secset.AllowUpload) 
			{ 
				hiddenAlert.Value = "[[NoPermission]]";
				return;
			}
			if(e == null)
				return;
			if(e.FileName == null || e.FileName == "")
				return;
			// Path.GetFileName keeps only the final name, dropping any directory part that was
			// sent with the upload.
			string fileName = System.IO.Path.GetFileName(e.FileName);
			if(secset.FileNamePrefix != "") fileName = secset.FileNamePrefix + fileName;

			if(secset.UseTimeStampRenameUploadedFiles) {
				fileName = EditorUtility.GetTimeStampfilename(fileName);
				if(secset.FileNamePrefix != "")
					fileName = secset.FileNamePrefix + fileName;
			}

			// The final name, after any prefix and timestamp, must match the configured filename
			// pattern.
			if(!Regex.IsMatch(fileName, secset.filenamePattern, RegexOptions.Compiled)) {
				hiddenAlert.Value = "[[FilenameNotsupported]]";
				return;
			}

			// Unless overwriting is allowed, an existing file is detected by mapping the current
			// directory text plus the name to a physical path. Trailing slashes are trimmed first
			// so exactly one '/' separates the two; for example, "/templates/" and "a.htm" give
			// "/templates/a.htm".
			if(!secset.OverWriteExistingUploadedFile && File.Exists(Context.Server.MapPath(fileStorage.GetDirectoryText(CurrentDirectory).TrimEnd("/".ToCharArray()) + "/" + fileName) )) {
				hiddenAlert.Value = "[[FileWithNameExist]]";
				return;
			}

			if(!AllowFileName(fileName)) {
				hiddenAlert.Value = "[[FileformatNotsupported]]";
				return;
			}


			if(!provider.AllowFileSystem) {
				throw new ArgumentException(@"EvnoLix needs read/write permission to the system temp folder. If your host doesn't allow such access, you can specify a different path by adding an entry to your Web.config file. <add key='EvnoLixTempPath' value='c:/mysite/mydirectory' /> ");
			}

			// The stream is read in full, e.FileSize bytes from position 0, into data.
			// CheckUploadData receives that array by reference, and a non-null result is shown as
			// the alert and stops the upload.
			using(Stream fileStream  = e.OpenStream()) {
				int length = e.FileSize;
				MemoryStream ms = new MemoryStream(length);
				
				BinaryReader reader = new BinaryReader(fileStream);
				reader.BaseStream.Position = 0;
				byte[] data = reader.ReadBytes(length);
				ms.Write(data, 0, length);
				ms.Position = 0;
				
				string message;
				if((message = CheckUploadData(ref data)) != null)
				{
					hiddenAlert.Value = message;
					return;
				}	

				// After a successful create, CurrentFile and TargetUrl point at the new file and
				// its text is read into hiddenHTML, with read failures ignored. A storage failure
				// puts the exception text in the FolderDescription tooltip.
				try {
					CurrentFile = fileStorage.CreateFile(CurrentDirectory, fileName, data);
					hiddenAlert.Value = "[[uploadSuccessfully]]" + ":" + fileName;
					TargetUrl.Value = fileStorage.GetFileUrl(CurrentFile);
					try {
						hiddenHTML.Value = ReadSource(TargetUrl.Value);	
					}
					catch {
					}
				}
				catch(Exception ex) {
					FolderDescription.ToolTip = ex.ToString();
					hiddenAlert.Value = "[[UnableUploadfile]]";
					return;
				}
			}
			hiddenAlert.Value = "[[uploadSuccessfully]]";
			Refresh();
		}
		/// <summary>
		/// Returns the part of a path up to and including its last slash, after turning backslashes
		/// into '/'; for example, "a\b\c.htm" gives "a/b/". A path with no slash gives null, and a
		/// null or empty path throws.
		/// </summary>
		private string GetDirectory(string filepath)
		{
			if(filepath == null || filepath == "")
				throw new ArgumentNullException("filepath");
			filepath = filepath.Replace('\\', '/');
			int index = filepath.LastIndexOf("/");
			if(index == -1)
				return null;
			return filepath.Substring(0, index + 1);
		}
		protected void DoRefresh_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			Refresh();
		}

		/// <summary>
		/// Records the paths of the checked rows, then drops the ViewState listing so
		/// FillFoldersAndFiles reads storage again. Afterwards it re-checks the rows whose paths
		/// are still present, so items that were moved or deleted simply lose their selection.
		/// </summary>
		protected void Refresh()
		{
			ArrayList selectedFilePath = new ArrayList();
			foreach(Control c in FoldersAndFiles.Rows) {
				TemplateItemRow temp = c as TemplateItemRow;
				if(temp != null) {
					if(temp.SelectCheckBox.Checked)
						selectedFilePath.Add(temp.path);
				}
			}
			ViewState["dirs"] = null;
			ViewState["files"] = null;

			FillFoldersAndFiles();

			foreach(Control c in FoldersAndFiles.Rows) {
				TemplateItemRow temp = c as TemplateItemRow;
				if(temp != null) {
					if(selectedFilePath.Contains(temp.path))
						temp.SelectCheckBox.Checked = true;
				}
			}
		}

		/// <summary>
		/// One table row per listed entry, with six cells: checkbox, icon, name, size, rename icon
		/// and edit icon. As a naming container it puts each row's checkbox "cb" under the row's
		/// own ID, which is why FillFolderAndFilesItem gives every row a distinct ID.
		/// </summary>
		public class TemplateItemRow : TableRow, INamingContainer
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
			public TableCell cell5 = new TableCell();
			public CheckBox SelectCheckBox = new CheckBox();
			public Image img = new Image();
			
			public TemplateItemRow()
			{
				CssClass = "row";
				cell0.CssClass = "cell0";
				cell1.CssClass = "cell1";
				cell2.CssClass = "cell2";
				cell3.CssClass = "cell3";
				cell4.CssClass = "cell4";
				cell5.CssClass = "cell5";
				SelectCheckBox.ID = "cb";
				SelectCheckBox.CssClass = "cb";
				img.CssClass = "itemimg";
				cell0.Controls.Add(SelectCheckBox);
				cell1.Controls.Add(img);
				Cells.Add(cell0);
				Cells.Add(cell1);
				Cells.Add(cell2);
				Cells.Add(cell3);
				Cells.Add(cell4);
				Cells.Add(cell5);
			}

			/// <summary>
			/// Emits the item data as attributes on the row element for client script. url and
			/// htmlcode are written only when present, path and text are always written (empty when
			/// null), and isdir is written only for folders.
			/// </summary>
			protected override void AddAttributesToRender(HtmlTextWriter writer)
			{
				base.AddAttributesToRender (writer);
				writer.AddAttribute("onclick", "row_click(this)");
				if(url != null)
					writer.AddAttribute("url", url);
				if(htmlcode != null && htmlcode.Length > 0)
					writer.AddAttribute("htmlcode", htmlcode);
				writer.AddAttribute("path", path == null ? "" : path);
				writer.AddAttribute("text", text == null ? "" : text);
				if(isdir)
					writer.AddAttribute("isdir", "true");

			}
		}
	}
}
