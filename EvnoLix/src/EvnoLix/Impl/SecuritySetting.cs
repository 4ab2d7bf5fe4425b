using System;
using System.Collections;

namespace EvnoLix.Impl
{
	/// <summary>
	/// What the dialogs may do and where, read by EditorProvider.LoadSecurity from the settings
	/// file among the client files (Security.config). Sizes are in KB.
	/// </summary>
	public class SecuritySetting
	{
		public string ImageGalleryPath = "~/Uploads/Images/";
		public string FilesGalleryPath = "~/Uploads/Files/";
		public string TemplateGalleryPath = "~/Uploads/Templates/";

		public bool AllowUpload;
		public bool AllowCreateFolder;
		public bool AllowRename;
		public bool AllowMove;
		public bool AllowCopy;
		public bool AllowDelete;
		public bool AllowDeleteFolder;
		public bool AllowModify;

		public bool UseTimeStampRenameUploadedFiles;
		public bool OverWriteExistingUploadedFile;
		public bool AutoResizeUploadedImages;
		public bool RestrictUploadedImageDimension;

		public int MaxDocumentSize;
		public int MaxImageSize;
		public int MaxImageFolderSize;
		public int MaxImageWidth;
		public int MaxImageHeight;
		public int ThumbnailWidth;
		public int ThumbnailHeight;
		public int ThumbnailColumns;
		public int ThumbnailRows;

		public ArrayList DocumentFilters = new ArrayList();
		public ArrayList ImageFilters = new ArrayList();

		public string HideDirectoryList = "";
		public string HideFileList = "";
		public string FileNamePrefix = "";
		public string filenamePattern = ".*";

		// Whether the file name ends with one of the document filters.
		public bool IsDocument(string filename)
		{
			filename = filename.ToLower();
			foreach (string type in DocumentFilters)
			{
				if (type != null && type.Length > 0 && filename.EndsWith(type.ToLower()))
					return true;
			}
			return false;
		}
	}
}
