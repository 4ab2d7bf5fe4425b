/*
 * Keeps server-side state for each rendered editor in an ApplicationRecords list, stored in the
 * application cache under WebPSConsts.AppFlags and keyed by the GUID the editor generates. Records
 * expire after WebPSConsts.ExpriceMinute minutes without a Refresh and are pruned lazily during
 * lookups, which also deletes their temporary files. ListFiles uses the same lookup to answer a
 * client request with a JavaScript listing of image files in a folder under the record's graphics
 * path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.IO;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace EvnoLix.ImageEditor
{
    public class ApplicationRecord
    {
        public string GUID
        {
            get
            {
                return _guid;
            }
            set
            {
                _guid = value;
            }
        }

        public string GraphicPath
        {
            get { return _graphicpath; }
            set { _graphicpath = value; }
        }
        public string TempFilePath
        {
            get { return _tempfilepath; }
            set { _tempfilepath = value; }
        }

        /// <summary>
        /// True when the last activity is more than 20 minutes old: the cutoff is now minus
        /// ExpriceMinute, so a record last refreshed 25 minutes ago compares earlier than the
        /// cutoff and has expired, while one refreshed 5 minutes ago has not.
        /// </summary>
        public bool IsExpire
        {
            get
            {
                DateTime time = System.DateTime.Now;
                time = time.AddMinutes(-WebPSConsts.ExpriceMinute);
                int result = _lastactivetime.CompareTo(time);
                
                if (result < 0)
                    return true;

                return false;
            }
        }

        public void ClearFiles()
        {
            // Deletes only this record's temporary files, those whose names start with the GUID
            // and end in .tmp.
            foreach (string filename in Directory.GetFiles(TempFilePath, string.Format("{0}*.tmp", GUID)))
            {
                File.Delete(filename);
            }
        }

        public void Refresh()
        {
            _lastactivetime = System.DateTime.Now;
        }

        public object WebClipBoard
        {
            get { return _webclipboard; }
            set { _webclipboard = value; }
        }

        private string _guid = "";
        private string _graphicpath = "";
        private string _tempfilepath = "";
        /// <summary>
        /// Set at construction, so a new record stays live for 20 minutes even if Refresh is never
        /// called.
        /// </summary>
        private  DateTime _lastactivetime = System.DateTime.Now;
        private object _webclipboard = null;
    }


    /// <summary>
    /// all application record
    /// </summary>
    public class ApplicationRecords
    {
        private ArrayList _items = null;
        /// <summary>
        /// Deletes every .tmp file in the temp folder, not just those of one editor, before
        /// starting with an empty list.
        /// </summary>
        public ApplicationRecords(string temppath)
        {
            foreach (string f in Directory.GetFiles(temppath, "*.tmp"))
            {
                File.Delete(f);
            }
            _items = new ArrayList();
        }

        public void Add(ApplicationRecord record)
        {
            lock (_items)
                _items.Add(record);
        }

        public int Count
        {
            get
            {
                return _items.Count;
            }
        }

        /// <summary>
        /// Scans from the newest record back and returns the first whose GUID matches, or null;
        /// expired records passed on the way are removed along with their files. Walking backwards
        /// keeps the remaining indices valid after a removal, and the nested lock in Remove is
        /// allowed because Monitor locks are re-entrant. A matching record is returned even if it
        /// has expired, since the match is tested first.
        /// </summary>
        public ApplicationRecord SearchRecord(string guid)
        {
            lock (_items)
            {
                for (int i = Count - 1; i >= 0; i--)
                {
                    if (((ApplicationRecord)_items[i]).GUID.Equals(guid))
                    {
                        return (ApplicationRecord)_items[i];
                    }

                    if (((ApplicationRecord)_items[i]).IsExpire)
                    {
                        this.Remove(((ApplicationRecord)_items[i]));
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Files are cleared before the lock is taken, so a record not in the list still has its
        /// files deleted.
        /// </summary>
        public void Remove(ApplicationRecord record)
        {
            record.ClearFiles();
            lock (_items)
                _items.Remove(record);
        }
    }


    public class ListFiles : WebControl
    {
        /// <summary>
        /// Handles the whole request in its constructor: an unknown GUID gets a 404. Otherwise the
        /// response body is script that clears the client list named by idname and adds each .jpg,
        /// .gif and .bmp file in the requested folder, and the response is then ended.
        /// </summary>
        public ListFiles(string path, string idname, string gid)
        {
            StringBuilder response = new StringBuilder();

            ApplicationRecords records = (ApplicationRecords)this.Context.Cache[WebPSConsts.AppFlags];
            ApplicationRecord record = records == null ? null : records.SearchRecord(gid);
            if (record == null)
            {
                this.Context.Response.StatusCode = 404;
                this.Context.Response.End();
                return;
            }

            string gfolder = record.GraphicPath;
            // The requested path is joined to the record's graphics path and checked with
            // IsWithinFolder, so input such as '..\..' that resolves outside it raises
            // UnauthorizedAccessException.
            path =gfolder + "\\" + path;

            if (!IsWithinFolder(gfolder, path))
                throw new UnauthorizedAccessException("The requested folder is outside the graphics folder.");

            idname = HttpUtility.JavaScriptStringEncode(idname);
            response.Append(string.Format("ClearFiles('{0}');", idname));
            string[] jpgfiles = Directory.GetFiles(path, "*.jpg");
            for (int i = 0; i < jpgfiles.Length; i++)
            {
                // Names are made relative by removing the folder path, e.g. C:\g\sub\a.jpg becomes
                // \a.jpg.
                response.Append(string.Format("AddFilesFiles('{0}', '{1}');", idname, HttpUtility.JavaScriptStringEncode(jpgfiles[i].Replace(path, ""))));
            }
            string[] giffiles = Directory.GetFiles(path, "*.gif");
            for (int i = 0; i < giffiles.Length; i++)
            {
                response.Append(string.Format("AddFilesFiles('{0}', '{1}');", idname, HttpUtility.JavaScriptStringEncode(giffiles[i].Replace(path, ""))));
            }
            string[] bmpfiles = Directory.GetFiles(path, "*.bmp");
            for (int i = 0; i < bmpfiles.Length; i++)
            {
                response.Append(string.Format("AddFilesFiles('{0}', '{1}');", idname, HttpUtility.JavaScriptStringEncode(bmpfiles[i].Replace(path, ""))));
            }

            this.Context.Response.Write(response.ToString());
            this.Context.Response.End();
        }

        /// <summary>
        /// Compares normalized full paths case-insensitively after trimming trailing separators; a
        /// path counts as inside when it equals the folder or starts with the folder plus a
        /// separator, so C:\site2 is not treated as inside C:\site.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The Constant for Session
    /// </summary>
    public class WebPSConsts
    {
        /// <summary>
        /// Sent to the client script by ImageEditor as its separator variable.
        /// </summary>
        public static char Separator
        {
            get
            {
                return '|';
            }
        }

        public static char Separator2
        {
            get
            {
                return ';';
            }
        }

        /// <summary>
        /// Empty color display by client
        /// </summary>
        public static string EmptyColor
        {
            get
            {
                return "Not Fill";
            }
        }

        /// <summary>
        /// measure unit for client
        /// </summary>
        public static string WidthUnit
        {
            get
            {
                return "Px";
            }
        }

        public static string BaseFolder
        {
            get
            {
                return "basefolder";
            }
        }

        public static string ImageContainer
        {
            get
            {
                return "imagecontainer";
            }
        }

        /// <summary>
        /// Cache key for the ApplicationRecords list shared by ImageEditor and ListFiles.
        /// </summary>
        public static string AppFlags
        {
            get
            {
                return "imageeditorrecords";
            }
        }

        /// <summary>
        /// Minutes of inactivity after which ApplicationRecord.IsExpire reports true.
        /// </summary>
        public static int ExpriceMinute
        {
            get
            {
                return 20;
            }
        }
    }
}
