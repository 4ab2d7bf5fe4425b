/*
 * Holds the validation settings for uploads, namely a maximum size in KB, allowed file extensions,
 * allowed MIME types and a switch for content checking, and tests files against them. The setters
 * normalise each list into one lowercase, comma-separated string, which MatchExtension and
 * MatchMimeType then split on commas alone. MIME types are guessed from the file extension through
 * a static table that is built once, on first use, under a lock. ValidateFileData looks up the
 * stored file name, guesses its type and has VerifyMimeType compare the file's bytes with expected
 * leading patterns through MatchBytes, then turns any mismatch code into an exception.
 */
using System;
using System.Collections;
using System.Text;
using System.Web;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;

namespace EvnoLix
{
	/// <summary>
	/// ExpandableObjectConverter lets a property grid show these settings as nested sub-properties;
	/// NotifyParentProperty marks edits to them as changes of the owning property.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class UploaderValidateOption
    {

        /// <summary>
        /// Returns an empty string instead of the type name, so the collapsed entry shows no text.
        /// </summary>
        public override string ToString()
        {
            return "";
        }
        /// <summary>
        /// -1 means no limit at this level; GetMaxSizeKBWithConfig then falls back to the
        /// configured defaults.
        /// </summary>
        private int _MaxSizeKB = -1;

        [DefaultValue(-1)]
        [Description("Gets or sets the maximum allowed size of the file, in KB. Default is -1, indicating no maximum. ")]
		[NotifyParentProperty(true)]
		public int MaxSizeKB
		{
			get
			{
                return _MaxSizeKB;
			}
			set
			{
				_MaxSizeKB = value;
                // The value is clamped into the range -1 to 2097151: for example 3000000 is stored
                // as 2097151, -10 as -1, and 0 is kept unchanged.
                if (_MaxSizeKB > 2097151)
                {
                    _MaxSizeKB = 2097151;
                }

                if (_MaxSizeKB < -1)
                {
                    _MaxSizeKB = -1;
                }
            }
        }

        /// <summary>
        /// Combines the local limit with configuration: if the local value is -1, the default from
        /// UploadHelpers is used; a global limit caps any positive value. For example, local 500
        /// with global 200 gives 200, and local 0 with global 200 gives 200. With no global limit,
        /// the value is returned as it is, which can still be -1 or 0.
        /// </summary>
        public int GetMaxSizeKBWithConfig()
        {
            int kb = _MaxSizeKB;
            if (kb == -1)
            {
                // The return value is ignored, so kb holds whatever the helper writes to its out
                // parameter.
                UploadHelpers.GetDefaultMaxSizeKB(out kb);
            }

            int globalKB;
            if (UploadHelpers.GetGlobalMaxSizeKB(out globalKB))
            {
                // A value of 0 or below counts as no local limit here, so only the global limit
                // applies.
                if(kb > 0)
                {
                    return Math.Min(kb, globalKB);
                }
                else
                {
                    return globalKB;
                }
            }
            else
            {
                return kb;
            }

        }

        /// <summary>
        /// ValidateFileData skips content checks only when this is false and no allowed MIME types
        /// are set; with a non-empty list, checks still run.
        /// </summary>
        private bool _EnableMimetypeChecking = true;
        public bool EnableMimetypeChecking
        {
            get
            {
                return _EnableMimetypeChecking;
            }
            set
            {
                _EnableMimetypeChecking = value;
            }
        }
        private string _AllowedFileMimeTypes = "";
        public string AllowedFileMimeTypes
        {
            get
            {
                return _AllowedFileMimeTypes;
            }
            set
            {
                if (UploadHelpers.IsNullOrEmpty(value))
                {
                    _AllowedFileMimeTypes = "";
                    return;
                }
                string[] arr = value.Split(new char[] { ',', ';', '|' });

                StringBuilder b = new StringBuilder();

                foreach (string csv in arr)
                {
                    if (csv.Length > 0)
                    {
                        if (b.Length > 0)
                        {
                            b.Append(",");
                        }
                        b.Append(csv.ToLower());
                    }
                }

                _AllowedFileMimeTypes = b.ToString();
            }
        }

		private string _AllowedFileExtensions = "";

        [DefaultValue("")]
        [Description("Gets or sets the allowed file extensions for uploading. For example: 'zip,rar,txt,doc,jpg,gif,mp3'. Default is empty string, indicating all file extensions. ")]
        [NotifyParentProperty(true)]
        public string AllowedFileExtensions
		{
			get
			{
				return _AllowedFileExtensions;
			}
			set
			{
                if (UploadHelpers.IsNullOrEmpty(value))
                {
                    _AllowedFileExtensions = "";
                    return;
                }
                // Spaces, tabs, asterisks and dots are stripped before splitting, so "*.JPG; .gif"
                // goes through "*.JPG;.gif", ".JPG;.gif" and "JPG;gif", and ends up as "jpg,gif".
                value = value.Replace(" ", "").Replace("\t", "").Replace("*", "").Replace(".", "");
                string[] arr = value.Split(new char[]{',', ';', '|'});

                StringBuilder b = new StringBuilder();

                foreach (string csv in arr)
                {
                    if (csv.Length > 0)
                    {
                        if (b.Length > 0)
                        {
                            b.Append(",");
                        }
                        b.Append(csv.ToLower());
                    }
                }

                _AllowedFileExtensions = b.ToString();
            }
        }

        /// <summary>
        /// An empty list allows every file; otherwise the file's last extension, without the dot
        /// and lowercased, must equal one entry exactly. For example "Photo.JPG" gives "jpg", which
        /// matches "jpg,gif", and "a.tar.gz" is tested only as "gz".
        /// </summary>
        public bool MatchExtension(string filename)
        {
            if (UploadHelpers.IsNullOrEmpty(_AllowedFileExtensions))
            {
                return true;
            }
            string ext=Path.GetExtension(filename);

            // When the list is non-empty, a name with no extension is always rejected.
            if (UploadHelpers.IsNullOrEmpty(ext))
            {
                return false;
            }
            ext = ext.Remove(0, 1); //remove dot
			ext = ext.ToLower();
			
            foreach (string csv in _AllowedFileExtensions.Split(new char[] { ',' }))
            {
                if (ext == csv)
                {
                    return true;
                }
            }
            
            return false;
        }


        public bool MatchMimeType(string filename, string filetype)
        {
            if (UploadHelpers.IsNullOrEmpty(_AllowedFileMimeTypes))
            {
                return true;
            }

            if (_AllowedFileMimeTypes == "*/*")
            {
                return true;
            }

            if (UploadHelpers.IsNullOrEmpty(filetype))
            {
                // If the client sent no type, it is guessed from the extension; an extension that
                // is not in the table lets the file through.
                filetype = GuessMimeType(filename);

                if (UploadHelpers.IsNullOrEmpty(filetype))
                {
                    return true;
                }
            }
            foreach (string csv in _AllowedFileMimeTypes.Split(new char[] { ',' }))
            {
                if (csv.EndsWith("/*"))
                {
                    //category,xxx/*
                    if (filetype.StartsWith(csv.TrimEnd(new char[] { '*' })))
                    {
                        return true;
                    }
                }
                else if(filetype == csv)
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Throws on failure and returns normally on success. A type that cannot be guessed, or
        /// that VerifyMimeType has no case for, passes without reading the file.
        /// </summary>
        public void ValidateFileData(UploaderProvider provider, Guid fileguid)
        {
            if (UploadHelpers.IsNullOrEmpty(_AllowedFileMimeTypes) && !_EnableMimetypeChecking)
            {
                return;
            }
            string filename;
            int filesize;
            bool persistence;
            // The file name is taken from the provider's record rather than from the caller, and a
            // missing record throws before any bytes are read.
            if (!provider.GetInfo(fileguid, out filename, out filesize, out persistence))
            {
                throw new Exception("file not exists");
            }
            string mimetype = GuessMimeType(filename);
            string mismatch = VerifyMimeType(provider, fileguid, mimetype);
            if (mismatch == null)
            {
                return;
            }
            
            // "len" means the file held fewer bytes than the pattern at that offset, and "byte"
            // means a byte differed. Any other code, such as "invalid", produces the message that
            // names the guessed type.
            if (mismatch == "len")
            {
                throw new Exception("The file is corrupt or has an incorrect extension! ");
            }
            else if (mismatch == "byte")
            {
                throw new Exception("The file is corrupt or has an incorrect extension. ");
            }
            else
            {
                throw new Exception("Invalid data for " + mimetype);
            }
            
        }

        /// <summary>
        /// Returns null when the content fits the type, or a mismatch code otherwise. Types with
        /// several accepted signatures try them in order and stop at the first match. When every
        /// alternative fails, some cases return "invalid" and others return the code from the last
        /// attempt. Each MatchBytes call opens the stream again, so a type with three alternatives
        /// can open the file three times. Types without a case, including message/rfc822, return
        /// null.
        /// </summary>
        private string VerifyMimeType(UploaderProvider provider, Guid guid, string mimetype)
        {
            string result;
            switch (mimetype)
            {
            case "application/java":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "application/msword":
                result = MatchBytes(provider, guid, 0, StringToBytes(""));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("PK"));
                return result;
            case "application/pdf":
                return MatchBytes(provider, guid, 0, ASCIIToBytes("%PDF-"));
            case "application/postscript":
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("%!"));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("\004%!"));
                if (result == null)
                {
                    return null;
                }
                return "invalid";
            case "application/vnd.mif":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "application/x-bzip2":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "application/x-chess-pgn":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "application/x-cpio":
                return MatchBytes(provider, guid, 0, StringToBytes("3037303730"));
            case "application/x-dosexec":
                return MatchBytes(provider, guid, 0, ASCIIToBytes("MZ"));
            case "application/x-dvi":
                result = MatchBytes(provider, guid, 0, StringToBytes("02f7"));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 14, StringToBytes(""));
                if (result == null)
                {
                    return null;
                }
                return "invalid";
            case "application/x-hdf":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "application/x-ogg":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "application/x-rar-compressed":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "application/x-rpm":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "application/x-shockwave-flash":
                // Either "FWS" or "CWS" at the start is accepted; if both fail, the code from the
                // "CWS" attempt is returned.
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("FWS"));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("CWS"));
                if (result == null)
                {
                    return null;
                }
                return result;
            case "application/x-stuffit":
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("SIT!"));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 14, ASCIIToBytes("StuffIt (c)1997-"));
                if (result == null)
                {
                    return null;
                }
                return "invalid";
            case "application/x-tar":
                // For tar the pattern is checked at offset 257, not at the start of the file.
                return MatchBytes(provider, guid, 257, ASCIIToBytes("ustar"));
            case "application/zip":
                return MatchBytes(provider, guid, 0, ASCIIToBytes("PK"));
            case "audio/basic":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "audio/midi":
                return MatchBytes(provider, guid, 0, ASCIIToBytes("MThd"));
            case "audio/mpeg":
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("ID3"));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 0, StringToBytes("FF"));
                if (result == null)
                {
                    return null;
                }
                return result;
            case "audio/x-aiff":
                return MatchBytes(provider, guid, 0, StringToBytes("464F524D????4149464620616E6420464F524D4154202869736F2D383835392d3129"));
            case "audio/x-mpegurl":
                return MatchBytes(provider, guid, 0, StringToBytes("232045585443325F500A"));
            case "audio/x-pn-realaudio":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "audio/x-realaudio":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "audio/x-wav":
                return MatchBytes(provider, guid, 0, ASCIIToBytes("RIFF"));
            case "image/bmp":
                return MatchBytes(provider, guid, 0, ASCIIToBytes("BM"));
            case "image/gif":
                return MatchBytes(provider, guid, 0, ASCIIToBytes("GIF8"));
            case "image/jpeg":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "image/photoshop":
                return MatchBytes(provider, guid, 0, ASCIIToBytes("8BPS"));
            case "image/png":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "image/tiff":
                result = MatchBytes(provider, guid, 0, StringToBytes(""));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 0, StringToBytes(""));
                if (result == null)
                {
                    return null;
                }
                return "invalid";
            case "image/xcf":
                return MatchBytes(provider, guid, 0, ASCIIToBytes("gimp xcf "));
            case "image/x-portable-bitmap":
                result = MatchBytes(provider, guid, 0, StringToBytes("50340a"));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("P1"));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("P4"));
                if (result == null)
                {
                    return null;
                }
                return "invalid";
            case "image/x-portable-graymap":
                result = MatchBytes(provider, guid, 0, StringToBytes("50350a"));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("P2"));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("P5"));
                if (result == null)
                {
                    return null;
                }
                return "invalid";
            case "image/x-portable-pixmap":
                // Either "P3" or "P6" at the start is accepted; if neither matches, the result is
                // "invalid".
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("P3"));
                if (result == null)
                {
                    return null;
                }
                result = MatchBytes(provider, guid, 0, ASCIIToBytes("P6"));
                if (result == null)
                {
                    return null;
                }
                return "invalid";
            case "image/x-rgb":
                return MatchBytes(provider, guid, 0, StringToBytes(""));
            case "image/x-xwindowdump":
                return MatchBytes(provider, guid, 0, StringToBytes("000000"));
            case "video/x-flv":
                return MatchBytes(provider, guid, 0, ASCIIToBytes("FLV"));
            case "message/rfc822":
            default:
                break;
            }
            return null;
        }

        /// <summary>
        /// Converts one hex digit using only range comparisons and no validation: 'f' gives 15, 'B'
        /// gives 11 and '7' gives 7.
        /// </summary>
        private int HexCharToInt(char c)
        {
            if (c >= 'a') return c - 'a' + 10;
            if (c >= 'A') return c - 'A' + 10;
            return c - '0';
        }

        private byte[] StringToBytes(string str)
        {
            // Each pair of characters makes one byte, high digit first, and an odd trailing
            // character is ignored. For example "4A7f" gives 4*16+10 = 74 and 7*16+15 = 127.
            int byte_array_length = str.Length / 2;
            byte[] result = new byte[byte_array_length];
            for (int i=0; i < byte_array_length; ++i) {
                char c1 = str[i*2];
                char c2 = str[i*2+1];
                result[i] = (byte)(HexCharToInt(c1)*16+HexCharToInt(c2));
            }
            return result;
        }

        private byte[] ASCIIToBytes(string str)
        {
            // The pattern is encoded as ASCII, so escape characters such as "\004" become single
            // bytes.
            return Encoding.ASCII.GetBytes(str);
        }

        // Check to see if the file, starting at offset "offset",
        // contains the byte array "expected_contents"; all other file
        // contents are ignored.
        //
        private string MatchBytes(UploaderProvider provider, Guid guid, int offset, byte[] expected_contents)
        {
            // The buffer is sized to the pattern, so only that many bytes are read with a single
            // Read call, and the stream is disposed before the comparison. An offset of 0 skips
            // the Seek.
            int bytes_read;
            byte[] file_contents = new byte[expected_contents.Length];
            using (Stream s = provider.OpenStream(guid))
            {
                if (offset > 0)
                {
                    s.Seek(offset, SeekOrigin.Begin);
                }
                bytes_read = s.Read(file_contents, 0, file_contents.Length);
            }
            if (bytes_read != file_contents.Length)
            {
                return "len";
            }
            for (int i=0; i < file_contents.Length; ++i)
            {
                if (file_contents[i] != expected_contents[i])
                {
                    return "byte";
                }
            }
            return null;
        }

        private static string GuessMimeType(string filename)
        {
            // Double-checked locking: the table is filled in _tmp and assigned to _ext2mimemap
            // only when complete, so a thread that reads it without the lock never sees a
            // half-built table.
            if (_ext2mimemap == null)
            {
                lock (mapLock)
                {
                    if (_ext2mimemap == null)
                    {
                        _tmp = new Hashtable();
                        InitExt2Map();
                        _ext2mimemap = _tmp;
                    }
                }
            }
            // Path.GetExtension returns null only for a null name, which gives a null type; an
            // unknown extension also gives null, because the Hashtable indexer returns null for a
            // missing key.
            string ext = Path.GetExtension(filename);
            if (ext == null)
            {
                return null;
            }
            // The dot is removed and the extension lowercased to match the table keys, so
            // "Report.PDF" looks up "pdf" and gets "application/pdf".
            ext = ext.TrimStart(new char[] { '.' }).ToLower();
            return (string)_ext2mimemap[ext];
        }

        /// <summary>
        /// Writes into the scratch table and is meant to run only inside InitExt2Map under mapLock;
        /// adding the same key again replaces the earlier type.
        /// </summary>
        private static void Add(string ext, string mime)
        {
            _tmp[ext] = mime;
        }

        /// <summary>
        /// Keys must be lowercase and have no dot, because GuessMimeType lowercases the extension
        /// and strips its dot before the lookup. Only types that also appear as cases in
        /// VerifyMimeType get a content check; every other type passes on its extension alone.
        /// </summary>
        private static void InitExt2Map()
        {
            Add("rar", "application/x-rar-compressed");
            Add("flv", "video/x-flv");
            // Sorted alphabetically by filename extension
            Add("ai", "application/postscript");
            Add("aif", "audio/x-aiff");
            Add("aifc", "audio/x-aiff");
            Add("aiff", "audio/x-aiff");
            Add("asc", "text/plain");
            Add("atom", "application/atom+xml");
            Add("au", "audio/basic");
            Add("avi", "video/x-msvideo");
            Add("bcpio", "application/x-bcpio");
            Add("bin", "application/octet-stream");
            Add("bmp", "image/bmp");
            Add("cdf", "application/x-netcdf");
            Add("cgm", "image/cgm");
            Add("class", "application/octet-stream");
            Add("cpio", "application/x-cpio");
            Add("cpt", "application/mac-compactpro");
            Add("csh", "application/x-csh");
            Add("css", "text/css");
            Add("dcr", "application/x-director");
            Add("dif", "video/x-dv");
            Add("dir", "application/x-director");
            Add("djv", "image/vnd.djvu");
            Add("djvu", "image/vnd.djvu");
            Add("dll", "application/octet-stream");
            Add("dmg", "application/octet-stream");
            Add("dms", "application/octet-stream");
            Add("doc", "application/msword");
            Add("dtd", "application/xml-dtd");
            Add("dv", "video/x-dv");
            Add("dvi", "application/x-dvi");
            Add("dxr", "application/x-director");
            Add("eps", "application/postscript");
            Add("etx", "text/x-setext");
            Add("exe", "application/octet-stream");
            Add("ez", "application/andrew-inset");
            Add("gif", "image/gif");
            Add("gram", "application/srgs");
            Add("grxml", "application/srgs+xml");
            Add("gtar", "application/x-gtar");
            Add("hdf", "application/x-hdf");
            Add("hqx", "application/mac-binhex40");
            Add("htm", "text/html");
            Add("html", "text/html");
            Add("ice", "x-conference/x-cooltalk");
            Add("ico", "image/x-icon");
            Add("ics", "text/calendar");
            Add("ief", "image/ief");
            Add("ifb", "text/calendar");
            Add("iges", "model/iges");
            Add("igs", "model/iges");
            Add("jnlp", "application/x-java-jnlp-file");
            Add("jp2", "image/jp2");
            Add("jpe", "image/jpeg");
            Add("jpeg", "image/jpeg");
            Add("jpg", "image/jpeg");
            Add("js", "application/x-javascript");
            Add("kar", "audio/midi");
            Add("latex", "application/x-latex");
            Add("lha", "application/octet-stream");
            Add("lzh", "application/octet-stream");
            Add("m3u", "audio/x-mpegurl");
            Add("m4a", "audio/mp4a-latm");
            Add("m4b", "audio/mp4a-latm");
            Add("m4p", "audio/mp4a-latm");
            Add("m4u", "video/vnd.mpegurl");
            Add("m4v", "video/x-m4v");
            Add("mac", "image/x-macpaint");
            Add("man", "application/x-troff-man");
            Add("mathml", "application/mathml+xml");
            Add("me", "application/x-troff-me");
            Add("mesh", "model/mesh");
            Add("mid", "audio/midi");
            Add("midi", "audio/midi");
            Add("mif", "application/vnd.mif");
            Add("mov", "video/quicktime");
            Add("movie", "video/x-sgi-movie");
            Add("mp2", "audio/mpeg");
            Add("mp3", "audio/mpeg");
            Add("mp4", "video/mp4");
            Add("mpe", "video/mpeg");
            Add("mpeg", "video/mpeg");
            Add("mpg", "video/mpeg");
            Add("mpga", "audio/mpeg");
            Add("ms", "application/x-troff-ms");
            Add("msh", "model/mesh");
            Add("mxu", "video/vnd.mpegurl");
            Add("nc", "application/x-netcdf");
            Add("oda", "application/oda");
            Add("ogg", "application/ogg");
            Add("pbm", "image/x-portable-bitmap");
            Add("pct", "image/pict");
            Add("pdb", "chemical/x-pdb");
            Add("pdf", "application/pdf");
            Add("pgm", "image/x-portable-graymap");
            Add("pgn", "application/x-chess-pgn");
            Add("pic", "image/pict");
            Add("pict", "image/pict");
            Add("png", "image/png");
            Add("pnm", "image/x-portable-anymap");
            Add("pnt", "image/x-macpaint");
            Add("pntg", "image/x-macpaint");
            Add("ppm", "image/x-portable-pixmap");
            Add("ppt", "application/vnd.ms-powerpoint");
            Add("ps", "application/postscript");
            Add("qt", "video/quicktime");
            Add("qti", "image/x-quicktime");
            Add("qtif", "image/x-quicktime");
            Add("ra", "audio/x-pn-realaudio");
            Add("ram", "audio/x-pn-realaudio");
            Add("ras", "image/x-cmu-raster");
            Add("rdf", "application/rdf+xml");
            Add("rgb", "image/x-rgb");
            Add("rm", "application/vnd.rn-realmedia");
            Add("roff", "application/x-troff");
            Add("rtf", "text/rtf");
            Add("rtx", "text/richtext");
            Add("sgm", "text/sgml");
            Add("sgml", "text/sgml");
            Add("sh", "application/x-sh");
            Add("shar", "application/x-shar");
            Add("silo", "model/mesh");
            Add("sit", "application/x-stuffit");
            Add("skd", "application/x-koan");
            Add("skm", "application/x-koan");
            Add("skp", "application/x-koan");
            Add("skt", "application/x-koan");
            Add("smi", "application/smil");
            Add("smil", "application/smil");
            Add("snd", "audio/basic");
            Add("so", "application/octet-stream");
            Add("spl", "application/x-futuresplash");
            Add("src", "application/x-wais-source");
            Add("sv4cpio", "application/x-sv4cpio");
            Add("sv4crc", "application/x-sv4crc");
            Add("svg", "image/svg+xml");
            Add("swf", "application/x-shockwave-flash");
            Add("t", "application/x-troff");
            Add("tar", "application/x-tar");
            Add("tcl", "application/x-tcl");
            Add("tex", "application/x-tex");
            Add("texi", "application/x-texinfo");
            Add("texinfo", "application/x-texinfo");
            Add("tif", "image/tiff");
            Add("tiff", "image/tiff");
            Add("tr", "application/x-troff");
            Add("tsv", "text/tab-separated-values");
            Add("txt", "text/plain");
            Add("ustar", "application/x-ustar");
            Add("vcd", "application/x-cdlink");
            Add("vrml", "model/vrml");
            Add("vxml", "application/voicexml+xml");
            Add("wav", "audio/x-wav");
            Add("wbmp", "image/vnd.wap.wbmp");
            Add("wbmxl", "application/vnd.wap.wbxml");
            Add("wml", "text/vnd.wap.wml");
            Add("wmlc", "application/vnd.wap.wmlc");
            Add("wmls", "text/vnd.wap.wmlscript");
            Add("wmlsc", "application/vnd.wap.wmlscriptc");
            Add("wrl", "model/vrml");
            Add("xbm", "image/x-xbitmap");
            Add("xht", "application/xhtml+xml");
            Add("xhtml", "application/xhtml+xml");
            Add("xls", "application/vnd.ms-excel");
            Add("xml", "application/xml");
            Add("xpm", "image/x-xpixmap");
            Add("xsl", "application/xml");
            Add("xslt", "application/xslt+xml");
            Add("xul", "application/vnd.mozilla.xul+xml");
            Add("xwd", "image/x-xwindowdump");
            Add("xyz", "chemical/x-xyz");
            Add("zip", "application/zip");
            Add("323", "text/h323");
            Add("act", "text/xml");
            Add("actproj", "text/plain");
            Add("addin", "text/xml");
            Add("application", "application/x-ms-application");
            Add("asax", "application/xml");
            Add("ascx", "application/xml");
            Add("asf", "video/x-ms-asf");
            Add("ashx", "application/xml");
            Add("asmx", "application/xml");
            Add("aspx", "application/xml");
            Add("asx", "video/x-ms-asf");
            Add("cat", "application/vnd.ms-pki.seccat");
            Add("cd", "text/plain");
            Add("cer", "application/x-x509-ca-cert");
            Add("config", "application/xml");
            Add("crl", "application/pkix-crl");
            Add("crt", "application/x-x509-ca-cert");
            Add("cs", "text/plain");
            Add("csdproj", "text/plain");
            Add("csproj", "text/plain");
            Add("datasource", "application/xml");
            Add("dbs", "text/plain");
            Add("der", "application/x-x509-ca-cert");
            Add("dib", "image/bmp");
            Add("eml", "message/rfc822");
            Add("eta", "application/earthviewer");
            Add("etp", "text/plain");
            Add("ext", "text/plain");
            Add("fif", "application/fractals");
            Add("fky", "text/plain");
            Add("gz", "application/x-gzip");
            Add("hta", "application/hta");
            Add("htc", "text/x-component");
            Add("htt", "text/webviewhtml");
            Add("hxa", "application/xml");
            Add("hxc", "application/xml");
            Add("hxd", "application/octet-stream");
            Add("hxe", "application/xml");
            Add("hxf", "application/xml");
            Add("hxh", "application/octet-stream");
            Add("hxi", "application/octet-stream");
            Add("hxk", "application/xml");
            Add("hxq", "application/octet-stream");
            Add("hxr", "application/octet-stream");
            Add("hxs", "application/octet-stream");
            Add("hxt", "application/xml");
            Add("hxv", "application/xml");
            Add("hxw", "application/octet-stream");
            Add("iii", "application/x-iphone");
            Add("ins", "application/x-internet-signup");
            Add("isp", "application/x-internet-signup");
            Add("jfif", "image/jpeg");
            Add("kci", "text/plain");
            Add("kml", "application/vnd.google-earth.kml+xml");
            Add("kmz", "application/vnd.google-earth.kmz");
            Add("lgn", "text/plain");
            Add("m1v", "video/mpeg");
            Add("master", "application/xml");
            Add("mfp", "application/x-shockwave-flash");
            Add("mht", "message/rfc822");
            Add("mhtml", "message/rfc822");
            Add("mp2v", "video/mpeg");
            Add("mpa", "video/mpeg");
            Add("mpv2", "video/mpeg");
            Add("nmw", "application/nmwb");
            Add("nws", "message/rfc822");
            Add("p10", "application/pkcs10");
            Add("p12", "application/x-pkcs12");
            Add("p7b", "application/x-pkcs7-certificates");
            Add("p7c", "application/pkcs7-mime");
            Add("p7m", "application/pkcs7-mime");
            Add("p7r", "application/x-pkcs7-certreqresp");
            Add("p7s", "application/pkcs7-signature");
            Add("pfx", "application/x-pkcs12");
            Add("pko", "application/vnd.ms-pki.pko");
            Add("prc", "text/plain");
            Add("prf", "application/pics-rules");
            Add("rat", "application/rat-file");
            Add("rc", "text/plain");
            Add("rc2", "text/plain");
            Add("rct", "text/plain");
            Add("rdlc", "application/xml");
            Add("resx", "application/xml");
            Add("rmi", "audio/mid");
            Add("rms", "application/vnd.rn-realmedia-secure");
            Add("rmvb", "application/vnd.rn-realmedia-vbr");
            Add("rp", "image/vnd.rn-realpix");
            Add("rpm", "audio/x-pn-realaudio-plugin");
            Add("rt", "text/vnd.rn-realtext");
            Add("rul", "text/plain");
            Add("rv", "video/vnd.rn-realvideo");
            Add("sct", "text/scriptlet");
            Add("settings", "application/xml");
            Add("sitemap", "application/xml");
            Add("skin", "application/xml");
            Add("sln", "text/plain");
            Add("snippet", "application/xml");
            Add("sol", "text/plain");
            Add("sor", "text/plain");
            Add("spc", "application/x-pkcs7-certificates");
            Add("sql", "text/plain");
            Add("sst", "application/vnd.ms-pki.certstore");
            Add("stl", "application/vnd.ms-pki.stl");
            Add("tab", "text/plain");
            Add("tdl", "text/xml");
            Add("tgz", "application/x-compressed");
            Add("torrent", "application/x-bittorrent"); // not standard
            Add("trg", "text/plain");
            Add("udf", "text/plain");
            Add("udt", "text/plain");
            Add("uls", "text/iuls");
            Add("user", "text/plain");
            Add("usr", "text/plain");
            Add("vb", "text/plain");
            Add("vbdproj", "text/plain");
            Add("vbproj", "text/plain");
            Add("vcf", "text/x-vcard");
            Add("vddproj", "text/plain");
            Add("vdp", "text/plain");
            Add("vdproj", "text/plain");
            Add("viw", "text/plain");
            Add("vscontent", "application/xml");
            Add("vsi", "application/ms-vsi");
            Add("vspolicy", "application/xml");
            Add("vspolicydef", "application/xml");
            Add("vspscc", "text/plain");
            Add("vsscc", "text/plain");
            Add("vssettings", "text/xml");
            Add("vssscc", "text/plain");
            Add("vstemplate", "text/xml");
            Add("wax", "audio/x-ms-wax");
            Add("wm", "video/x-ms-wm");
            Add("wma", "audio/x-ms-wma");
            Add("wmd", "application/x-ms-wmd");
            Add("wmv", "video/x-ms-wmv");
            Add("wmx", "video/x-ms-wmx");
            Add("wmz", "application/x-ms-wmz");
            Add("wpl", "application/vnd.ms-wpl");
            Add("wsc", "text/scriptlet");
            Add("wsdl", "application/xml");
            Add("wvx", "video/x-ms-wvx");
            Add("xdr", "application/xml");
            Add("xhash", "application/x-BaiduHashFile");
            Add("xmta", "application/xml");
            Add("xsc", "application/xml");
            Add("xsd", "application/xml");
            Add("xss", "application/xml");
            Add("z", "application/x-compress");
        }

        /// <summary>
        /// Scratch table used only while the map is being built under mapLock.
        /// </summary>
        private static Hashtable _tmp = null;
        /// <summary>
        /// Stays null until the first GuessMimeType call, then is read without locking.
        /// </summary>
        private static Hashtable _ext2mimemap = null;

        /// <summary>
        /// Guards the one-time build of the extension table.
        /// </summary>
        private static object mapLock = new Object();
    }
}
