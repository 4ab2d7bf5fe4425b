/*
 * Describes one uploaded file, identified by its Guid, and hands every file operation to the
 * provider returned by the uploader's GetUploaderProvider. The file name and size either come from
 * the caller or are read from the provider, and an unknown size (-1) is fetched from the provider
 * the first time it is read. The internal PersistFile and EnsurePersisted let library code mark a
 * file persisted and then confirm that state. Path, move, copy, delete and stream calls go
 * straight to the provider, keyed by the same Guid.
 */
using System;
using System.Drawing.Design;
using System.IO;
using System.Collections.Generic;

namespace EvnoLix
{
    public class UploaderEventArgs
    {
        private UploaderBase _uploader;
        private string _FileName;

        private Guid _fileguid;
        private int _FileSize = -1;
        private String _clientdata;

        /// <summary>
        /// The name and size come from the provider's GetInfo; the persisted flag and GetInfo's own
        /// success result are both ignored here.
        /// </summary>
        public UploaderEventArgs(UploaderBase uploader, Guid guid)
        {
            if (uploader == null)
            {
                throw new ArgumentNullException("uploader");
            }
            _uploader = uploader;

            _fileguid = guid;
            bool persisted;
            uploader.GetUploaderProvider().GetInfo(guid, out _FileName, out _FileSize, out persisted);

        }
        /// <summary>
        /// The size stays at -1, so the first read of FileSize asks the provider for it.
        /// </summary>
        public UploaderEventArgs(UploaderBase uploader, Guid guid, string filename)
        {
            if (uploader == null)
            {
                throw new ArgumentNullException("uploader");
            }
            if (filename == null)
            {
                throw new ArgumentNullException("filename");
            }
            _uploader = uploader;
            _FileName = filename;
            _fileguid = guid;
        }

        public UploaderEventArgs(UploaderBase uploader, Guid guid, string filename, int filesize)
        {
            if (uploader == null)
            {
                throw new ArgumentNullException("uploader");
            }
            if (filename == null)
            {
                throw new ArgumentNullException("filename");
            }
            _uploader = uploader;
            _FileName = filename;
            _FileSize = filesize;
            _fileguid = guid;
        }

        public String ClientData
        {
            get
            {
                // Never returns null: an unset or null value reads back as an empty string.
                if (_clientdata != null)
                    return _clientdata;
                return "";
            }
            set
            {
                _clientdata = value;
            }
        }

        public string FileName
        {
            get
            {
                return _FileName;
            }
        }

        public Guid FileGuid
        {
            get
            {
                return _fileguid;
            }
        }

       
        public int FileSize
        {
            get
            {
                // -1 marks the size as unknown; if the provider itself reports -1, the provider is
                // asked again on every read.
                if (_FileSize == -1)
                {
                    _FileSize = _uploader.GetUploaderProvider().GetSize(FileGuid);
                }
                return _FileSize;
            }
        }

        [Obsolete("This property is not used any more. A file should be marked as persisted after validation.", false)]
        public void Persist()
        {
        }

        /// <summary>
        /// Marks the file persisted in the provider; EnsurePersisted can then check that the mark
        /// took effect.
        /// </summary>
        internal void PersistFile()
        {
            _uploader.GetUploaderProvider().Persist(FileGuid);
        }


        internal void EnsurePersisted()
        {
            string filename;
            int filesize;
            bool persistence;
            // Throws when the provider has no record of the Guid, then again when the record
            // exists but is not marked persisted.
            if (!_uploader.GetUploaderProvider().GetInfo(FileGuid, out filename, out filesize, out persistence))
            {
                throw new Exception("File not exists");
            }

            if (!persistence)
            {
                throw new Exception("Invalid persist status!");
            }
        }

        public bool ProviderSupportFS
        {
            get
            {
                return _uploader.GetUploaderProvider().SupportFS;
            }
        }

        public string GetTempFilePath()
        {
            UploaderProvider uploaderprovider = _uploader.GetUploaderProvider();
            // Callers should test ProviderSupportFS first, because a provider without file system
            // support makes this throw.
            if (!uploaderprovider.SupportFS)
            {
                throw new Exception("UploaderProvider does not support file system.");
            }
            return uploaderprovider.GetFSPath(FileGuid);
            
        }
        public void Delete()
        {
            _uploader.GetUploaderProvider().Delete(this.FileGuid);

        }
        public void MoveTo(string newpath)
        {
            if (newpath == null)
            {
                throw new ArgumentNullException("newpath");
            }
            // The path is passed through UploadHelpers.GetFullPath before the provider sees it;
            // CopyTo below does the same.
            newpath = UploadHelpers.GetFullPath(newpath);

            _uploader.GetUploaderProvider().MoveTo(this.FileGuid, newpath);
        }

        public void CopyTo(string newpath)
        {
            if (newpath == null)
            {
                throw new ArgumentNullException("newpath");
            }
            newpath = UploadHelpers.GetFullPath(newpath);

            _uploader.GetUploaderProvider().CopyTo(this.FileGuid, newpath);

        }
        public Stream OpenStream()
        {
            return _uploader.GetUploaderProvider().OpenStream(this.FileGuid);
        }

    }
}
