using System;
using System.Collections;
using EvnoLix.Impl;

namespace EvnoLix.Dialogs
{
	// The template browser's gallery: its folder, the files it lists and the upload check (the other part of TemplateBrowserPage).
	public partial class TemplateBrowserPage
	{
		protected virtual void InitOfType()
		{
			fileStorage.VirtualRoot = EditorUtility.ProcessWebPath(this.Context, null, secset.TemplateGalleryPath).TrimEnd('/') + "/";
		}

		protected void GetFiles(ArrayList files)
		{
			foreach (FileItem item in fileStorage.GetFileItems(CurrentDirectory))
			{
				if (AllowFileName(item.Name))
					files.Add(item);
			}
		}

		// Documents of the settings' filters.
		protected bool AllowFileName(string filename)
		{
			return secset.IsDocument(filename);
		}

		protected string CheckUploadData(ref byte[] data)
		{
			if (secset.MaxDocumentSize > 0 && data.Length > secset.MaxDocumentSize * 1024)
				return "File size exceeds the limit: " + FileStorage.FormatSize(secset.MaxDocumentSize * 1024);
			return null;
		}
	}
}
