/*
 * Keeps one uploaded file per control across postbacks by storing its Guid in view state and
 * reading name, size and persisted status back from the uploader provider. When an upload
 * completes, the earlier stored file is deleted, the new Guid is recorded, and FileChanged fires
 * if the provider reports the file as persisted. The File property rebuilds a PersistedFile from
 * the stored Guid on demand and caches it while the Guid is unchanged. PersistedFile sends delete,
 * move, copy and stream operations to the owning control's provider by Guid.
 */
namespace EvnoLix
{
	using System;
	using System.Web.UI;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Web;
	using System.IO;
	using EvnoLix.Design;

	[Designer(typeof(UploadPersistedFileDesigner))]
	[ DefaultEvent("FileChanged")]
	[Themeable(true)]
	public class UploadPersistedFile : UploadFileBase
	{
		event PersistedFileEventHandler _FileChanged;
        
        protected override void OnFileUploaded(UploaderEventArgs args)
        {
            base.OnFileUploaded(args);

            string filename;
            int filesize;
            bool ispersisted;
            // A Guid the provider doesn't know ends handling here, before the current file or view
            // state is touched.
            bool exists=this.GetUploaderProvider().GetInfo(args.FileGuid,out filename, out filesize,out ispersisted);
            if(!exists)
            {
                return;
            }

            if(this.File!=null)
            {
                    // Replacing a file deletes the earlier one from the provider's storage first.
                    this.GetUploaderProvider().Delete(this.File.FileGuid);
            }

            // Recorded before the persisted check below, so if the new file isn't persisted yet,
            // the File getter repeats the lookup on later calls and returns null until it is.
            ViewState["FileGuid"]=args.FileGuid;

            PersistedFile file=new PersistedFile(this,args.FileGuid,out exists);
            // Files that are not persisted end here without raising FileChanged.
            if(!exists)
            {
                return;
            }
            this._File=file;

            PersistedFileEventArgs ev=new PersistedFileEventArgs(this.File);
            this.OnFileChanged(ev);
        }


		/// <summary>
		///    Occurs when the File is changed by a new uploaded file
		/// </summary>
		[
		Description("Occurs when a file is uploaded and the .File property is changed")
		]
		public event PersistedFileEventHandler FileChanged
		{
			add
			{
				_FileChanged+=value;
			}
			remove
			{
				_FileChanged-=value;
			}
		}


        /// <summary>
        /// Fires the FileChanged event
        /// </summary>
        /// <param name="args"></param>
		protected virtual void OnFileChanged(PersistedFileEventArgs args)
		{
            if(this._FileChanged!=null)
            {
                _FileChanged(this,args);
		    }
        }
		
		#region Methods

		public void ChangeFile(int filesize,string filename,Stream stream)
		{
			this.Upload(filesize,filename,stream);
		}

		/// <summary>
		/// Only clears the stored Guid so File returns null; the file stays in the provider's
		/// storage because Delete isn't called.
		/// </summary>
		public void ClearFile()
		{
			this.ViewState["FileGuid"]=null;
		}
		#endregion

		#region properties

		/// <summary>
		/// Cache of the last looked-up file; valid only while its FileGuid matches the Guid in view
		/// state.
		/// </summary>
		PersistedFile _File;

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PersistedFile File
		{
			get
			{
				object o=ViewState["FileGuid"];
				Guid guid=(o==null)?Guid.Empty:(Guid)o;
				
				if(guid==Guid.Empty)
				{
					return null;
				}
				
				// Example: view state holds G and the cache holds G, so no provider call is made;
				// if view state now holds H, the cache is dropped and H is looked up.
				if(this._File!=null)
				{
					if(this._File.FileGuid==guid)
					{
						return this._File;
					}
					else
					{
						this._File=null;
					}
				}

				bool exists;
				PersistedFile file=new PersistedFile(this,guid,out exists);

				// When the provider reports the file missing or not persisted, _File stays null
				// and null is returned.
				if(exists)
				{
					this._File=file;
				}
				return this._File;
			}
		}

		#endregion


		protected override int GetUploadedFileCount()
		{
			// One file per control, so the count is either 0 or 1.
			if(this.File!=null)
			{
				return 1;
			}
			return 0;
		}

		#region Rendering 
		
		protected override void RenderDesignMode(HtmlTextWriter writer)
		{
			// The built-in insert button and progress panel render only when no external control
			// ID is set.
			if(UploadHelpers.IsNullOrEmpty(this.InsertButtonID))
			{
				this.InsertButton.RenderControl(writer);
			}

			this.ItemLabelStyle.AddAttributesToRender(writer);
			writer.RenderBeginTag(HtmlTextWriterTag.Span);
			// Arguments fill the item template in order: name, DirtyText, formatted size, Guid;
			// fixed values are used so the designer shows the layout.
			string html=string.Format(this.ItemTextTemplate,"File123.rar",this.DirtyText,UploadHelpers.GetSizeString(123456),Guid.NewGuid().ToString());
			writer.Write(html);
			writer.RenderEndTag();

			if(UploadHelpers.IsNullOrEmpty(this.ProgressCtrlID))
			{
				this.ProgressPanel.RenderControl(writer);
			}


		}

        protected override void RenderInsertButton(HtmlTextWriter writer)
        {
            base.RenderInsertButton (writer);
            //show the uploaded file
			if(this.File!=null && this.GetUploaderProvider().Exists(this.File.FileGuid))
			{
                // Style attributes are added only if the label style field already exists.
                if(this._itemLabelStyle!=null)
                {
                    this._itemLabelStyle.AddAttributesToRender (writer);
                }
				writer.RenderBeginTag(HtmlTextWriterTag.Span);
				string html=string.Format(this.ItemTextTemplate,HttpUtility.HtmlEncode(this.File.FileName),this.DirtyText,UploadHelpers.GetSizeString(this.File.FileSize),this.File.FileGuid);
				writer.Write(html);
				writer.RenderEndTag();
			}
        }

        #endregion

    }

	public class PersistedFile
	{
		internal UploadPersistedFile owner;
		Guid _guid;
        string _filename;
        int _filesize;

		internal PersistedFile(UploadPersistedFile parent,Guid guid,out bool exists)
		{
			this.owner=parent;
			this._guid=guid;

            bool ispersisted;
            // Fills name and size directly from the provider; a file that is present but not
            // persisted is still reported as missing.
            exists=this.owner.GetUploaderProvider().GetInfo(guid,out this._filename, out this._filesize,out ispersisted);
            if(!ispersisted)
            {
                exists=false;
            }
		}

		public Guid FileGuid
		{
			get
			{
                return this._guid;
			}
		}

		public string FileName
		{
			get
			{
                return this._filename;
			}
		}

		public int FileSize
		{
			get
			{
                return this._filesize;
			}
		}
		
		[Obsolete("This property is not used any more. A file should be marked as persisted after validation.",false)]
		public void Persist()
		{
		}

        public bool ProviderSupportFS
        {
            get
            {
                return this.owner.GetUploaderProvider().SupportFS;
            }
        }

        /// <summary>
        /// Gets the file on local file system
        /// This method available only when ProviderSupportFS is true
        /// </summary>
        /// <returns></returns>
        public string GetTempFilePath()
        {
            UploaderProvider provider=this.owner.GetUploaderProvider();
            // Throws when the provider has no file-system storage, so check ProviderSupportFS
            // first.
            if(!provider.SupportFS)
            {
                throw new Exception("UploaderProvider do not support file system");
            }
            return provider.GetFSPath(this.FileGuid);
        }

        /// <summary>
        /// deletes the file from upload storage
        /// </summary>
		public void Delete()
		{
			this.owner.GetUploaderProvider().Delete(this.FileGuid);
		}

        /// <summary>
        /// Move the file to destination
        /// </summary>
        /// <param name="newpath">The full physical path of the destination</param>
		public void MoveTo(string newpath)
		{
			if(newpath==null)
			{
				throw new ArgumentNullException("newpath");
			}
			// Null is rejected before the path goes through UploadHelpers.GetFullPath and on to
			// the provider with this file's Guid.
			newpath=UploadHelpers.GetFullPath(newpath);
			this.owner.GetUploaderProvider().MoveTo(this.FileGuid,newpath);
		}

        /// <summary>
        /// Copy the file to destination
        /// </summary>
        /// <param name="newpath">The full physical path of the destination</param>
        public void CopyTo(string newpath)
        {
            if(newpath==null)
            {
                throw new ArgumentNullException("newpath");
            }
            newpath=UploadHelpers.GetFullPath(newpath);
            this.owner.GetUploaderProvider().CopyTo(this.FileGuid,newpath);
        }

        /// <summary>
        /// Opens a readable stream for the file
        /// </summary>
        /// <returns></returns>
		public Stream OpenStream()
		{
			return this.owner.GetUploaderProvider().OpenStream(this.FileGuid);
		}
	}

	public delegate void PersistedFileEventHandler(object sender,PersistedFileEventArgs args);
	
	public class PersistedFileEventArgs:UploaderEventArgs
	{
		PersistedFile _file;
		/// <summary>
		/// Copies owner, Guid, name and size into the base args; a null file throws
		/// NullReferenceException here.
		/// </summary>
		internal PersistedFileEventArgs(PersistedFile file):base(file.owner,file.FileGuid,file.FileName,file.FileSize)
		{
			this._file=file;
		}

		public PersistedFile File
		{
			get
			{
				return this._file;
			}
		}
    }

}
