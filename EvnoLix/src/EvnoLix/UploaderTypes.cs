using System;
using System.IO;

namespace EvnoLix
{
	/// <summary>
	/// What an UploaderProvider asks of the uploader it stores files for.
	/// </summary>
	public interface IAjaxUploader
	{
		string GetTempDirectory();
		UploaderProvider GetUploaderProvider();
	}

	/// <summary>
	/// A provider that can give a stored file a new name.
	/// </summary>
	public interface IUploaderRenameProvider
	{
		void Rename(Guid guid, string newname);
	}

	/// <summary>
	/// Own storage for the items of UploadAttachments (UploadAttachments.CustomProvider).
	/// </summary>
	public interface IAttachmentProvider
	{
		object OpenQuery(Guid fileGuid);
		void CloseQuery(object query);
		bool FileExists(Guid fileGuid, object query);
		/// <summary>A physical path of the file, or null when the provider has none.</summary>
		string HasTempPath(Guid fileGuid, object query);
		string GetFileName(Guid fileGuid, object query);
		int GetFileSize(Guid fileGuid, object query);
		Stream OpenFileStream(Guid fileGuid, object query);
		void DeleteFile(Guid fileGuid, object query);
	}

	public delegate void UploaderEventHandler(object sender, UploaderEventArgs args);

	public delegate void UploaderBatchEventHandler(object sender, UploaderEventArgs[] args);

	public delegate void AttachmentItemEventHandler(object sender, AttachmentItemEventArgs args);

	public enum AttachmentItemBehavior
	{
		None = 0,
		AutoRemove,
		HideAndUncheck,
		Delete
	}

	public enum AttachmentItemTemplatePosition
	{
		AnotherCell,
		BeforeCheckBox,
		AfterCheckBox,
		BeforeText,
		ReplaceText,
		AfterText
	}

	/// <summary>
	/// Each name is also read from appSettings "EvnoLix.AjaxUploader.&lt;name&gt;".
	/// </summary>
	public enum UploaderAdvancedOption
	{
		NoFlash
	}

	/// <summary>
	/// File-system actions with an extra wait read from appSettings "EvnoLix.AjaxUploader.WaitFor&lt;name&gt;".
	/// </summary>
	public enum UploaderFSAction
	{
		Common,
		Perist
	}

	public enum UploadAddonButtonMode
	{
		Auto
	}

	public enum UploadType
	{
		Auto
	}

	public enum UploadCursor
	{
		Auto
	}

	public enum ProgressBarType
	{
		Continuous
	}

	/// <summary>
	/// A file uploaded through an uploader, found again by its GUID (UploaderBase.GetUploadedFile).
	/// </summary>
	public class MvcUploadFile
	{
		internal UploaderBase uploader;
		internal string filename;
		internal int filesize;
		internal Guid guid;

		public string FileName
		{
			get
			{
				return filename;
			}
		}

		public int FileSize
		{
			get
			{
				return filesize;
			}
		}

		public Guid FileGuid
		{
			get
			{
				return guid;
			}
		}

		public Stream OpenStream()
		{
			return uploader.GetUploaderProvider().OpenStream(guid);
		}
	}
}
