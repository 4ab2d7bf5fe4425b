using System;
using System.Collections;

namespace EvnoLix.Dialogs
{
	// The file browser's gallery: its folder, the files it lists and the upload check (the other part of FileBrowserPage).
	public partial class FileBrowserPage
	{
		protected virtual void InitOfType()
		{
			Storage.VirtualRoot = EditorUtility.ProcessWebPath(this.Context, null, secset.FilesGalleryPath).TrimEnd('/') + "/";
		}

		protected void GetFiles(ArrayList files)
		{
			foreach (EvnoLix.Impl.FileItem item in Storage.GetFileItems(CurrentDirectory))
			{
				if (AllowFileName(item.Name))
					files.Add(item);
			}
		}

		// Documents and images of the settings' filters.
		protected bool AllowFileName(string filename)
		{
			return secset.IsDocument(filename) || AllowImageFileName(filename);
		}

		protected string CheckUploadData(ref byte[] data)
		{
			if (secset.MaxDocumentSize > 0 && data.Length > secset.MaxDocumentSize * 1024)
				return "File size exceeds the limit: " + EvnoLix.Impl.FileStorage.FormatSize(secset.MaxDocumentSize * 1024);
			return null;
		}
	}
}
