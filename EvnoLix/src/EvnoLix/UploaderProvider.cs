using System;
using System.IO;
using System.Threading;
using System.Web;

namespace EvnoLix
{
	public abstract class UploaderProvider: IDisposable
	{
		/// <summary>
		/// Initlazie the uploader
		/// </summary>
		/// <param name="context"></param>
		public abstract void Init(IAjaxUploader uploader, HttpContext context);

		/// <summary>
		/// Save to the provider
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="filename"></param>
		/// <param name="stream"></param>
		public abstract void Save(Guid guid, string filename, Stream stream) ;

		/// <summary>
		/// Append bytes to the end of the file
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="filename"></param>
		/// <param name="stream"></param>
		public abstract void AppendData(Guid guid, string filename, Stream stream);


		/// <summary>
		/// Get the info about the file
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="filename"></param>
		/// <param name="filesize"></param>
		/// <returns></returns>
		public abstract bool GetInfo(Guid guid, out string filename, out int filesize, out bool persist) ;

        /// <summary>
        /// Indicates whether the filesystem can be accessed
        /// FS means "file system"
        /// </summary>
        public abstract bool SupportFS
        {
            get;
        }

        /// <summary>
        /// If the provider can access the file system, then a physical file path
        /// must be returned.
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public abstract string GetFSPath(Guid guid);

		/// <summary>
		/// Mark the file as 'persisted', so it will not be auto deleted 
		/// on maintainence
		/// </summary>
		/// <param name="guid"></param>
		public abstract void Persist(Guid guid);
	
	
		/// <summary>
		/// Mark the file as 'temporary', it will be deleted 
		/// on maintainence
		/// </summary>
		/// <param name="guid"></param>
		public abstract void UnPersist(Guid guid);

		/// <summary>
		/// Delete a give uploaded file
		/// </summary>
		/// <param name="guid"></param>
		public abstract void Delete(Guid guid);

		/// <summary>
		/// Open a read stream
		/// </summary>
		/// <param name="guid"></param>
		/// <returns></returns>
		public abstract Stream OpenStream(Guid guid);
		
	
		static object lock_maintain = new object();
		static DateTime LastMaintain = DateTime.MinValue;


		/// <summary>
		/// Create the UploaderProvider instance
		/// </summary>
		/// <returns></returns>
		internal static UploaderProvider CreateProvider(HttpContext context, IAjaxUploader uploader, bool impersonate)
		{
			if ( context == null )
				throw new ArgumentNullException("context");

			//  The default provider
			UploaderProvider provider = null;

			string typeName = UploadHelpers.AppSettings["EvnoLix.AjaxUploader.Provider"];
			if (!UploadHelpers.IsNullOrEmpty(typeName))
				provider = (UploaderProvider)Activator.CreateInstance(Type.GetType(typeName, true));
			else
				provider = new DefaultUploaderProvider();

			if (uploader == null)
			{
				SecureAjaxUploader info = new SecureAjaxUploader();
				string encoded = UploadHelpers.GetUploadParam(context, "ContextValue" );
				if ( !UploadHelpers.IsNullOrEmpty(encoded) )
				{
					UploadState clientSetting = UploadState.FromSerialized(encoded);
					info.LoadUploaderSecurity(clientSetting, context);
				}
				uploader = info;
			}

			// Impersonation starts before Init, so Init and every later call run under it until
			// Dispose.
			if (impersonate)
				provider.impersonator = ImpersonationScope.Impersonate();

			if (provider.impersonator == null)
				// no impersonator
				provider.Init(uploader, context);
			else
			{
				// If Init fails, the impersonation scope is released before rethrowing, because
				// the caller never receives the provider and cannot dispose it.
				try
				{
					// If we use impersonator and the initlize failed, we must be sure to delete it
					provider.Init( uploader, context );
				}
				catch
				{
					provider.impersonator.Dispose();
					throw;
				}
			}
			return provider;
		}

		/// <summary>
		/// Save to a file, it works by moving the physical file.
		/// If the provider does not support file system, the stream data
		/// is used.
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="filename"></param>
		/// <param name="temppath"></param>
		public virtual void Save(Guid guid, string filename, string temppath)
		{
			using (FileStream stream = new FileStream(temppath, FileMode.Open, FileAccess.Read, FileShare.Read) )
			{
				this.Save(guid, filename, stream);
			}
		}

        /// <summary>
        /// Trim the current data in the provider to the length stated.
		/// This can be used to resume an upload started
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="length"></param>
        public virtual void TrimToLength(Guid guid, long length)
        {
            if (GetSize(guid) == length)
                return;
            
            throw new Exception("The uploader provider " + GetType().Name + " do not support TrimToLength, uploader is not able to resume the progress");
        }

#region "Common methods"

		/// <summary>
		/// Try to maintain temp files
		/// </summary>
		internal void MaintainIfDue()
		{
			// This is a shared method , use a lock
			lock (lock_maintain)
			{
				DateTime now = DateTime.Now;
				if (  (now - LastMaintain).TotalSeconds < 10  )
					return;
				LastMaintain = now;
			} // unlock

			this.Maintain();
		}

		/// <summary>
		/// Subclass can override this method to maintain temporary files.
		/// It is called every 10s
		/// </summary>
		public virtual void Maintain()
		{
		}

		#endregion
		
#region "Not overridable methods"

		bool disposed = false;
		IDisposable impersonator;

		/// <summary>
		/// Release resources of the provider.
		/// </summary>
		public virtual void Dispose()
		{
			if (!this.disposed)
			{
				this.disposed = true;
				if (impersonator != null)
				{
					impersonator.Dispose();
					impersonator = null;
				}

			}
		}

		/// <summary>
		/// Indicates whether the provider is disposed
		/// </summary>
		public bool IsDisposed
		{
			get
			{
				return this.disposed;
			}
		}

		/// <summary>
		/// Indicate whether the file exists
		/// </summary>
		/// <param name="guid"></param>
		/// <returns></returns>
		public bool Exists(Guid guid)
		{
			string name;
			int size;
			bool persist;
			return GetInfo(guid, out name, out size, out persist);
		}

		/// <summary>
		/// Get the filename of a Uploaded file
		/// </summary>
		/// <param name="guid"></param>
		/// <returns></returns>
		public string GetName(Guid guid)
		{
			string name;
			int size;
			bool persist;
			GetInfo(guid, out name, out size, out persist);
			return name;
		}

		/// <summary>
		/// Get the size of the uploaded file
		/// </summary>
		/// <returns></returns>
		public int GetSize(Guid guid)
		{
			string name;
			int size;
			bool persist;
			GetInfo(guid, out name, out size, out persist);
			return size;
		}

		/// <summary>
		/// Move a uploaded file to a new path.
		/// This function will try to move the physical file if the provider 
		/// supports FileSystem, otherwise it will read out the file data 
		/// and save to the new path.
		/// </summary>
		/// <param name="fileguid"></param>
		/// <param name="newpath"></param>
        public virtual void MoveTo(Guid fileguid, string newpath)
        {
            if (!this.SupportFS)
                this.CopyTo(fileguid, newpath);
            else
            {
                string path = GetFSPath(fileguid);
                File.Move(path, newpath);
            }
        }

		/// <summary>
		/// Copy a uploaded file to a new path.
		/// This function will try to copy the physical file if the provider 
		/// supports FileSystem, otherwise it will read out the file data 
		/// and save to the new path.
		/// </summary>
		/// <param name="fileguid"></param>
		/// <param name="newpath"></param>
        public virtual void CopyTo(Guid fileguid, string newpath)
        {
			if ( newpath == null )
				throw new ArgumentNullException("newpath");

            if (!this.SupportFS)
            {
                using (Stream stream = OpenStream(fileguid))
                {
                    using (Stream writer = new FileStream(newpath, FileMode.Create, FileAccess.Write))
                    {
						byte[] buffer = new byte[65536];
						while (true)
						{
							// it (read chucks smaller then we expected, so the data is truncated) is our IIS may bugs
							int read;
							try
							{
								read = stream.Read(buffer, 0, buffer.Length );
							}
							catch(EndOfStreamException)
							{
								break;
							}
							if (read <= 0)
								break;
							writer.Write(buffer, 0, read);
						}
                    }
					UploadHelpers.FixIOBug(newpath);
                }
            }
            else
            {
                string path = GetFSPath(fileguid);
                File.Copy(path, newpath, true);
            }
        }
		#endregion

		private class SecureAjaxUploader : IAjaxUploader
		{
			HttpContext context;
			string tempDirectory = "~/UploaderTemp";

			string IAjaxUploader.GetTempDirectory()
			{
				return tempDirectory;
			}

			public void LoadUploaderSecurity(UploadState setting, HttpContext context)
			{
				this.context = context;
				if (setting.TempDirectory != null)
					tempDirectory = setting.TempDirectory;
			}

			public UploaderProvider GetUploaderProvider()
			{
				throw new NotSupportedException();
			}
		}
	}

	/// <summary>
	/// Each upload is stored in the temp folder as "&lt;prefix&gt;&lt;guid&gt;.&lt;name&gt;.resx".
	/// The prefix is either "uploading." or "persisted.", and both are exactly PREFIXLENGTH (10)
	/// characters long. All of the name parsing below depends on that equal length.
	/// </summary>
	public class UploaderFileSystemProvider : UploaderProvider, IUploaderRenameProvider
	{

		/// <summary>
		/// The size of the prefix with which we ascii file names
		/// </summary>
		public const int PREFIXLENGTH = 10;
		/// <summary>
		/// Prefix of temporary uploaded file
		/// </summary>
		public const string UPLOAD_PREFIX = "uploading.";
		/// <summary>
		/// Perisisted uploaded file
		/// </summary>
		public const string PERSIST_PREFIX = "persisted.";



		IAjaxUploader uploader;
		HttpContext context;



		/// <summary>
		/// Initlazie the uploader
		/// </summary>
		/// <param name="context"></param>
		public override void Init(IAjaxUploader uploader, HttpContext context)
		{
			this.uploader = uploader;
			this.context = context;
		}

		/// <summary>
		/// Resolve the temporary path
		/// </summary>
		/// <returns></returns>
		internal string ResolveTempDirectory()
		{
			string temp = uploader.GetTempDirectory();
			
			string path;
			// Physical paths are used as given; anything else is treated as a virtual path and
			// mapped through the current request.
			if (UploadHelpers.IsPhysicalPath(temp))
				path = temp;
			else
				path = context.Server.MapPath(temp);

			return path;
		}

		internal string BuildUploadPath(Guid guid, string filename)
		{
			string savefile = UPLOAD_PREFIX + guid.ToString() + "." + filename + ".resx";
			string path = ResolveTempDirectory();
			string result = CombineInFolder(path, savefile);
			// The folder is created on first save, so the other methods may find it missing and
			// treat the file as absent.
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			return result;
		}

		/// <summary>
		/// Rejects any name that would resolve outside the folder itself, such as one containing
		/// separators or "..". The combined path's parent directory must equal the folder, compared
		/// case-insensitively.
		/// </summary>
		private static string CombineInFolder(string folder, string file)
		{
			char[] seps = new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
			string result = System.IO.Path.Combine(folder, file);
			string baseDir = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd(seps);
			string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(result));
			if (dir == null || !string.Equals(dir.TrimEnd(seps), baseDir, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Invalid file name : " + file);
			return result;
		}

		/// <summary>
		/// Save the client sent data to a file
		/// </summary>
		public override void Save(Guid guid, string filename, Stream inputStream)
		{
			string path = BuildUploadPath(guid, filename);

			byte[] buffer = new byte[65536];
			// CreateNew throws if a file with the same guid and name already exists, rather than
			// overwriting it.
			using (FileStream writer = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
			{
				while (true)
				{
					// it (read chucks smaller then we expected, so the data is truncated) is our IIS may bugs
					int read;
					try
					{
						read = inputStream.Read(buffer, 0, buffer.Length );
					}
					catch(EndOfStreamException)
					{
						break;
					}
					if (read <= 0)
						break;
					writer.Write(buffer, 0, read);
				}
			}
			UploadHelpers.WaitForFS(UploaderFSAction.Common);
			UploadHelpers.FixIOBug(path);
		}

		/// <summary>
		/// Move the file to a given path
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="filename"></param>
		/// <param name="temppath"></param>
		public override void Save(Guid guid, string filename, string temppath)
		{
			// The temporary file is moved rather than copied, so it no longer exists at temppath
			// afterwards.
			string path = BuildUploadPath(guid, filename);
			// since it is already a temp file, just move it
			File.Move(temppath, path);
			UploadHelpers.WaitForFS(UploaderFSAction.Common);
		}

		public override void TrimToLength(Guid guid, long length)
		{
			if (length < 0)
				throw new Exception("Target length is smaller then zero");

			string path = GetFSPath(guid);
			if (path == null)
				return;

			// When the file is shorter than the target, the loop re-checks up to 11 times, 10 ms
			// apart (about 110 ms in total), to allow for pending writes. PREFIXLENGTH is used
			// here only as the retry count.
			int wait = 0;
			while(true)
			{
				FileInfo info = new FileInfo(path);
				long curr = info.Length;
				if (curr == length)
					return;

				if (curr < length)
				{
					if (wait <= PREFIXLENGTH)
					{
						// the file may still be growing, wait for a while
						wait++;
						Thread.Sleep(10);
						continue;
					}
					else
						throw new Exception("Target length is bigger then file size!");
				}
				break;
			}

			// Reached only when the file is longer than the target, so SetLength always shrinks
			// it.
			using(FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Write))
			{
				stream.SetLength(length);
			}
			UploadHelpers.WaitForFS(UploaderFSAction.Common);
		}

		/// <summary>
		/// Append bytes to the end of the file
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="filename"></param>
		/// <param name="inputStream"></param>
		public override void AppendData(Guid guid, string filename, Stream inputStream)
		{
			// Appending to a guid that has no stored file does nothing and raises no error.
			string path = GetFSPath(guid);
			if (path == null)
				return;

			byte[] buffer = new byte[65536];
			using (FileStream writer = new FileStream(path, FileMode.Append, FileAccess.Write))
			{
				while (true)
				{
					// it (read chucks smaller then we expected, so the data is truncated) is our IIS may bugs
					int read;
					try
					{
						read = inputStream.Read(buffer, 0, buffer.Length);
					}
					catch(EndOfStreamException)
					{
						break;
					}
					if (read <= 0)
						break;
					writer.Write(buffer, 0, read);
				}
			}
			UploadHelpers.WaitForFS(UploaderFSAction.Common);
			UploadHelpers.FixIOBug(path);
		}

        public override bool SupportFS
        {
            get
            {
                return true;
            }
        }

        public override string GetFSPath(Guid guid)
        {
            string path = ResolveTempDirectory();
            if (!Directory.Exists(path))
                return null;

            // This pattern matches either prefix, so a file is found whether it is persisted or
            // not. Only the first match is returned.
            string pattern = "*." + guid.ToString() + ".*.resx";
            string[] files = Directory.GetFiles(path, pattern);
            foreach (string s in files)
            {
                return s;
            }
            return null;
        }

		/// <summary>
		/// Get the uploaded file info
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="filename"></param>
		/// <param name="filesize"></param>
		/// <returns></returns>
		public override bool GetInfo(Guid guid, out string filename, out int filesize, out bool persist)
		{
            string path = GetFSPath(guid);
            if (path != null)
            {
                // GetFileNameWithoutExtension strips ".resx". The code then removes 10 + 36 + 1 =
                // 47 characters: the prefix, the guid and the following dot. For example,
                // "uploading.<guid>.a.txt" becomes "a.txt".
                filename = System.IO.Path.GetFileNameWithoutExtension(path);
                persist = filename.StartsWith(PERSIST_PREFIX);

                // remove prefix
                filename = filename.Remove(0, PREFIXLENGTH + guid.ToString().Length + 1);

                FileInfo info = new FileInfo(path);
                // The size is reported as an int, so a file longer than int.MaxValue bytes does
                // not fit.
                filesize = (int)info.Length;
                return true;
            }
            else
            {
                filename = null;
                filesize = 0;
                persist = false;
                return false;
            }
		}

		/// <summary>
		/// Rename the file. A required method, used for support 'uploading' while editing file name
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="newname"></param>
		public void Rename(Guid guid, string newname)
		{
			string path = GetFSPath(guid);
			if (path == null)
				throw new Exception("Rename : file not exists!");

			string tempfile;
			tempfile = System.IO.Path.GetFileNameWithoutExtension(path);
			bool persist = tempfile.StartsWith(PERSIST_PREFIX);
			tempfile = tempfile.Remove(0, PREFIXLENGTH + guid.ToString().Length + 1);
			if (tempfile == newname)
				return;

			string newfile;
			if (!persist)
			{
				newfile = UPLOAD_PREFIX + guid.ToString() + "." + newname + ".resx";
			}
			else
			{
				newfile = PERSIST_PREFIX + guid.ToString() + "." + newname + ".resx";
			}
			// The new name is checked by CombineInFolder, so it cannot move the file out of the
			// temp folder.
			string newpath = CombineInFolder(System.IO.Path.GetDirectoryName(path), newfile);
			File.Move(path, newpath);
		}

		/// <summary>
		/// Delete the uploaded file
		/// </summary>
		/// <param name="guid"></param>
		public override void Delete(Guid guid)
		{
			string path = GetFSPath(guid);
			if ( path != null )
				File.Delete(path);
		}


		/// <summary>
		/// Mark the file as 'persisted'
		/// </summary>
		/// <param name="guid"></param>
		public override void Persist(Guid guid)
		{
			string path = ResolveTempDirectory();
			
			string file = GetFSPath(guid);
			if (file !=null)
			{
				string filename = System.IO.Path.GetFileNameWithoutExtension(file);
				if (filename.StartsWith(PERSIST_PREFIX))
					return;

				// remove prefix
				filename = filename.Remove(0, PREFIXLENGTH + guid.ToString().Length + 1);
				string savefile = System.IO.Path.Combine(path, PERSIST_PREFIX + guid.ToString() + "." + filename + ".resx");
				File.Move(file, savefile);
				UploadHelpers.WaitForFS(UploaderFSAction.Perist);
			}
			else
				throw new Exception("File does not exist : " + guid.ToString());

		}


		/// <summary>
		/// Mark the file as 'temporary', it will be deleted 
		/// on maintainence
		/// </summary>
		/// <param name="guid"></param>
		public override void UnPersist(Guid guid)
		{
			string path = ResolveTempDirectory();

			string file = GetFSPath(guid);
			if ( file != null)
			{
				string filename = System.IO.Path.GetFileNameWithoutExtension(file);
				if (filename.StartsWith(PERSIST_PREFIX ))
				{
					// remove prefix
					filename = filename.Remove(0, PREFIXLENGTH + guid.ToString().Length + 1);
					string savefile = System.IO.Path.Combine(path, UPLOAD_PREFIX + guid.ToString() + "." + filename + ".resx");
					File.Move(file, savefile);
				}
			}
		}

		/// <summary>
		/// Open data in a file for read
		/// </summary>
		/// <param name="guid"></param>
		/// <returns></returns>
		public override Stream OpenStream(Guid guid)
		{
			string file = GetFSPath(guid);
			if (file == null)
				throw new Exception("File not found");
			// The caller owns the returned stream and must dispose it.
			return new FileStream(file, FileMode.Open, FileAccess.Read);
		}

		/// <summary>
		/// Remove all outdated temp files
		/// </summary>
		public override void Maintain()
		{
			string path = ResolveTempDirectory();
			CleanupExpiredFiles(path);
		}

		/// <summary>
		/// Cleanup runs at most every 5 minutes (minutes). It deletes files whose last write is
		/// more than 360 minutes (6 hours) old (delminutes).
		/// </summary>
		static int minutes = 5;
		static int delminutes = 360;
		static DateTime lastmaintain = DateTime.MinValue;
		internal static void CleanupExpiredFiles(string path)
		{
			// called to frequently?
			TimeSpan span = DateTime.Now - lastmaintain;
			// This unlocked check avoids taking the lock on most calls. The check is repeated
			// inside the lock so that only one thread updates the timestamp and scans the folder.
			if (span.TotalMinutes < minutes)
				return;

			// provent multi-thread
			System.Type type  = typeof(UploadModule);
			// The lock is taken on the UploadModule type object, so it is shared with any other
			// code that locks the same type.
			Monitor.Enter(type);
			try
			{
				// called to frequently? (check agian, as recommended in help)
				span = DateTime.Now - lastmaintain;
				if (span.TotalMinutes < minutes)
					return;
				lastmaintain = DateTime.Now;

				if (Directory.Exists(path))
				{
					// Every ".resx" file in the folder is considered, except persisted ones. Age is
					// measured by the last write time.
					string[] files = Directory.GetFiles(path,"*.resx");
					foreach(string file in files)
					{
						if (Path.GetFileName(file).StartsWith(PERSIST_PREFIX))
							continue;
						// older than 6 hours, delete it
						if (  (DateTime.Now - File.GetLastWriteTime(file)).TotalMinutes > delminutes )
						{
							// A file that cannot be deleted, for example one still in use, is
							// skipped, and the scan continues with the rest.
							try
							{
								File.Delete(file);
							} catch( Exception )
							{
							}
						}

					} // for files
				}
			} // lock type
			finally
			{
				Monitor.Exit(type);
			}
		}

	}
}

internal class DefaultUploaderProvider : EvnoLix.UploaderFileSystemProvider
{
}
