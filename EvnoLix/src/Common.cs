/*
 * Shared helpers for an ASP.NET upload handler. They read appSettings, turn multipart header
 * values into short file names, map virtual paths to disk and test whether folders are writable.
 * They also serve the embedded client script and escape text for JavaScript. ImpersonationScope
 * can log on a configured Windows account and impersonate it on the current thread until disposed.
 * UploadState turns a temp directory path into a URL-friendly token, signed with HMAC-SHA256 under
 * a random key created once per AppDomain, so only that AppDomain can verify its tokens. Size
 * limits, the script text and writable folders are cached in static fields shared by all requests.
 */
using System;
using System.Collections;
using System.Web;
using System.IO;
using System.Text;
using System.Configuration;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Collections.Specialized;

#region UploadHelpers
/// <summary>
/// All members are static, and the caches below are shared by every request in the AppDomain.
/// </summary>
internal class UploadHelpers
{
	#region WaitForFS
	/// <summary>
	/// Platform invalid-path characters, combined in GetFileName with extra characters that are not
	/// legal in Windows file names.
	/// </summary>
	static char[] invalidPathChars = Path.InvalidPathChars;
	public static void WaitForFS(EvnoLix.UploaderFSAction action)
	{
		// A short pause before the optional configured wait; the setting name is
		// "EvnoLix.AjaxUploader.WaitFor" plus the action name, and a missing, non-numeric or
		// non-positive value skips the extra wait.
		System.Threading.Thread.Sleep(10); //保证刚写入的文件不会被后面的线程读取到

		string timeout=AppSettings["EvnoLix.AjaxUploader.WaitFor"+action.ToString()];
		if (IsNullOrEmpty(timeout))
			return;
		int time=0;
		try
		{
			time=int.Parse(timeout);
		}
		catch(Exception)
		{
			return;
		}
		if (time<1)
			return;
		System.Threading.Thread.Sleep(time);
	}

	/// <summary>
	/// "~/up" is app-relative and therefore virtual. Other paths rely on Path.IsPathRooted, so
	/// "C:\x" and "\\server\share" count as physical while "uploads/x" is treated as virtual and
	/// goes to MapPath in GetFullPath. Null or empty input throws.
	/// </summary>
	public static bool IsPhysicalPath(string path)
	{
		if (path==null)
			throw new ArgumentNullException("path");
		if (path.Length==0)
			throw new Exception("invalid empty path");
		char firstChar=path[0];
		// On Windows a leading '/' marks a virtual path; where '/' is the directory separator it
		// starts a rooted physical path.
		if (firstChar=='/') return Path.DirectorySeparatorChar=='/';
		if (firstChar=='~') return false;
		return Path.IsPathRooted(path);
	}
	/// <summary>
	/// Polls until the file appears, checking up to 88 times with a 100 ms sleep each, so it
	/// returns after about 8.8 seconds at most whether or not the file exists. The caller gets no
	/// signal either way.
	/// </summary>
	public static void FixIOBug(string filepath)
	{
		if (File.Exists(filepath)) return;
		for(int i=0;i<88;i++)
		{
			if (File.Exists(filepath))
				return;
			System.Threading.Thread.Sleep(100);
		}
	}
	#endregion

	#region Process FileName
	/// <summary>
	/// Keeps only the part after the last '/' or '\', so "C:\tmp\a.txt" gives "a.txt". Each invalid
	/// character is then replaced by "_x", its uppercase hex code and "_", so "a?b" becomes
	/// "a_x3F_b". A path ending in a slash yields an empty name.
	/// </summary>
	public static string GetFileName(string filepath)
	{
		//去除路径
		int lastindex = filepath.LastIndexOfAny(new char[] { '/', '\\' });
		if (lastindex != -1)
		{
			filepath = filepath.Substring(lastindex + 1);
		}

		//去除不合法字符
		char[] invalid=new char[]{'<' ,'>' ,'|' ,':' ,'\"' ,'*' ,'?' };
		char[] totalinvalid=new char[invalidPathChars.Length+invalid.Length];
		Array.Copy(invalidPathChars,totalinvalid,invalidPathChars.Length);
		Array.Copy(invalid,0,totalinvalid,invalidPathChars.Length,invalid.Length);
		// Fast path: the string is returned unchanged when nothing needs escaping.
		if (filepath.IndexOfAny(totalinvalid)==-1)
			return filepath;
		else
		{
			char[] chars=filepath.ToCharArray();
			StringBuilder sb=new StringBuilder();
			foreach(char c in chars)
			{
				if (Array.IndexOf(totalinvalid,c)!=-1)
					sb.Append("_x").Append(((int)c).ToString("X")).Append("_");
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
	}

	public static string GetFullPath(string newpath)
	{
		if (newpath == null)
			throw new ArgumentNullException("newpath");
		// Rooted physical paths are returned as given; virtual paths need a current HttpContext
		// to map, otherwise this throws.
		if (IsPhysicalPath (newpath))
			return newpath;
		HttpContext current = HttpContext.Current;
		if (current != null)
		{
			return current.Server.MapPath(newpath);
		}
		throw new Exception("HttpContext.Current not available,Please use rooted path.");
	}
	#endregion
	#region Check Write Permission
	/// <summary>
	/// Folders that passed the write test, keyed by lower-cased path. Entries are never removed, so
	/// a folder that passed once keeps reporting true for the life of the AppDomain.
	/// </summary>
	static Hashtable checkedfolders=new Hashtable();
	public static bool CheckWritePermission(string folderpath)
	{
		if (folderpath==null)
			throw new ArgumentNullException("folderpath");
		// The cache key is lower-cased so differently-cased spellings of one folder share one
		// cache entry; the test file itself goes into the folder as named.
		string key=folderpath.ToLower();
		// The lock serializes the probe and the Hashtable write across concurrent requests.
		lock(checkedfolders)
		{
			if (checkedfolders.ContainsKey(key))
				return true;

			// A GUID in the name keeps concurrent probes from colliding with each other or with
			// existing files.
			string testFile=Path.Combine(folderpath,"writetest_"+System.Guid.NewGuid().ToString()+".txt");
			bool ret=false;
			try
			{
				using(StreamWriter writer=File.CreateText(testFile))
				{
					writer.Write("This is a test");
				}
				ret=true;
				checkedfolders[key]=folderpath; //将验证通过的路径加入哈稀表。
			}
			catch
			{
			}
			finally
			{
				// The delete runs only after a successful write. A failure returns false and is
				// not cached, so the folder is probed again on the next call.
				if (ret==true)
					File.Delete(testFile);
			}
			return ret;
		}
	}
	#endregion

	#region Util Function
	public static System.Collections.Specialized.NameValueCollection AppSettings
	{
		get
		{
			return ConfigurationManager.AppSettings;
		}
	}

	/// <summary>
	/// A NameValueCollection stored in context.Items under this key takes precedence over the real
	/// query string. A value containing '&lt;' or '&gt;' is replaced, not rejected: name "folder"
	/// with value "&lt;x&gt;" returns "Invalid-folder".
	/// </summary>
	public static string GetUploadParam(HttpContext context,string name)
	{
		NameValueCollection nvc=(NameValueCollection)context.Items["EvnoLix.AjaxUploader.QueryString"];
		string val=nvc!=null?nvc[name]:context.Request.QueryString[name];
		if (val==null)
			return null;
		if (val.IndexOfAny(InvalidPathParamChars)!=-1)
			return "Invalid-" + name;
		return val;
	}

	/// <summary>
	/// For Content-Type "multipart/form-data; boundary=abc" this returns "--abc", the delimiter
	/// form used in the body. 9 is the length of "boundary=". The value ends at the next ';' and
	/// surrounding quotes are stripped. Returns null when no boundary parameter is present.
	/// </summary>
	public static string FindBoundary(HttpContext context)
	{
		string boundary = null;
		string ctype = context.Request.ContentType;
		//extract boundary
		int last=-1;
		int bpos = ctype.IndexOf("boundary=");
		if (bpos != -1)
		{
			last=ctype.IndexOf(";",bpos);
			if (last==-1)
			{
				boundary = ctype.Substring(bpos + 9);
			}
			else
			{
				boundary = ctype.Substring(bpos + 9, last - bpos - 9);
			}
			boundary = boundary.Trim().Trim(new char[]{'"','\''});
		}
		if (boundary == null) 
			return null;
		boundary = "--" + boundary;
		return boundary;
	}

	private static readonly char[] InvalidPathParamChars="<>".ToCharArray();
	/// <summary>
	/// Searches for "filename=" case-insensitively and requires at least one character after it. A
	/// quoted value runs to the matching quote, an unquoted one to the next ';'. For `form-data;
	/// name="f"; filename="C:\a\b.txt"` the result is "b.txt" after GetFileName. Returns true even
	/// when the value is empty.
	/// </summary>
	public static bool ParseFileName(string line, ref string filename)
	{
		int index = line.ToLower().IndexOf("filename=");
		if (index == -1 || index + 10 > line.Length)
		{
			return false;
		}
		index += 9;
		int filenameAreaEnd;
		string filenameArea = line.Substring(index).Trim();
		if (filenameArea[0] == '\'' || filenameArea[0] == '"')
		{
			filenameAreaEnd = filenameArea.IndexOf(filenameArea[0], 1);
			if (filenameAreaEnd == -1)
			{
				filenameAreaEnd = filenameArea.Length;
			}
			filename = filenameArea.Substring(1, filenameAreaEnd - 1).Trim();
		}
		else
		{
			filenameAreaEnd = line.IndexOf(";", index);
			if (filenameAreaEnd == -1)
			{
				filenameAreaEnd = line.Length;
			}
			filename = line.Substring(index, filenameAreaEnd - index).Trim().Replace("'", "").Replace("\"", "");
		}
		filename = GetFileName(filename);
		return true;
	}
	/// <summary>
	/// ".php" and ".asp" are matched anywhere in the lower-cased name, so "x.php.jpg" and "a.aspx"
	/// are both refused. Any slash or platform-invalid path character also throws.
	/// </summary>
	public static void ValidateShortName(string filename)
	{
		if (IsNullOrEmpty(filename))
			throw new ArgumentNullException("filename");
		string check=filename.ToLower();
		if (check.IndexOf(".php")!=-1)
			throw new Exception("Uploading *.php* is denied");
		if (check.IndexOf(".asp")!=-1)
			throw new Exception("Uploading *.asp* is denied");
		char[] invalidChars = Path.GetInvalidPathChars();
		if (filename.IndexOfAny(new char[]{'\\','/'})!=-1 || filename.IndexOfAny(invalidChars)!=-1)
			throw new Exception("INVALID FILENAME:"+filename);
		// The other types ASP.NET runs on request, and the config files it reads, are refused by
		// the last extension (the one the server maps), so "a.ashx" is refused and "a.rem.txt" is not.
		string ext=Path.GetExtension(check.TrimEnd('.',' '));
		if (Array.IndexOf(new string[]{".ashx",".asmx",".svc",".soap",".rem",".xoml",".xamlx",".cshtml",".vbhtml",".config"},ext)!=-1)
			throw new Exception("Uploading *"+ext+" is denied");
	}

	/// <summary>
	/// A cached 0 means not read yet. A missing or unparsable setting caches -1, so later calls
	/// skip the config lookup. Returns true only for a positive value; a configured "0" caches 0
	/// and is reread on every call.
	/// </summary>
	public static bool GetGlobalMaxSizeKB(out int size)
	{
		size=-1;
		if (globalMaxSizeKB==0)
		{
			string temp=AppSettings["EvnoLix.AjaxUploader.GlobalMaxSizeKB"];
			if (!IsNullOrEmpty(temp))
			{
				try
				{
					size=int.Parse(temp);
				}
				catch(Exception)
				{
				}
			}
			globalMaxSizeKB=size;
		}
		else
		{
			size=globalMaxSizeKB;
		}
		return size>0;
	}
	/// <summary>
	/// Same caching scheme as GetGlobalMaxSizeKB, applied to the default-size setting.
	/// </summary>
	public static bool GetDefaultMaxSizeKB(out int size)
	{
		size=-1;
		if (defaultMaxSizeKB==0)
		{
			string temp=AppSettings["EvnoLix.AjaxUploader.DefaultMaxSizeKB"];
			if (!IsNullOrEmpty(temp))
				try
				{
					size=int.Parse(temp);
				}
				catch(Exception)
				{
				}
			defaultMaxSizeKB=size;
		}
		else
		{
			size=defaultMaxSizeKB;
		}
		return size>0;
	}
	/// <summary>
	/// Returns the raw cached value, which is -1 when the setting is missing or unparsable.
	/// </summary>
	public static int GetDefaultMaxSizeKB()
	{
		int size;
		GetDefaultMaxSizeKB(out size);
		return size;
	}

	static int defaultMaxSizeKB=0;
	static int globalMaxSizeKB=0;
	static int maxAllowedContentLengthKB=0;

	/// <summary>
	/// Reads httpRuntime MaxRequestLength, which ASP.NET expresses in KB, through reflection. A
	/// SecurityException leaves -1, which is cached like any other result.
	/// </summary>
	public static bool GetRuntimeMaxSizeKB(out int size)
	{
		size=-1;
		if (maxAllowedContentLengthKB==0)
		{
			try
			{
				Get(ref size,"system.web/httpRuntime","MaxRequestLength");
			}
			catch(System.Security.SecurityException)
			{
			}
			maxAllowedContentLengthKB=size;
		}
		else
		{
			size=maxAllowedContentLengthKB;
		}
		return size>0;
	}
	//CAS friendly method
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static bool Get(ref int value,string sectionName,params string[] propertyNames)
	{
		// Walks the property chain from the section object: ("system.web/httpRuntime",
		// "MaxRequestLength") reads section.MaxRequestLength and converts it to int. Returns false
		// and leaves value unchanged when the section or any value in the chain is null.
		object section = System.Configuration.ConfigurationSettings.GetConfig(sectionName);
		if (section == null)
		{
			return false;
		}
		foreach (string propertyName in propertyNames)
		{
			section = section.GetType().GetProperty(propertyName,System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).GetValue(section,null);
			if (section==null) return false;
		}
		value = System.Convert.ToInt32(section);
		return true;
	}
	internal static void EnsureLicensed(System.Web.HttpContext context)
	{
		ResourceHelper.CheckGeneralLicense();
	}

	public static bool IsNullOrEmpty(string value)
	{
		if (value==null)
			return true;
		return value.Length==0;
	}

	static object syncroot=new object();
	/// <summary>
	/// DateTime.MaxValue is the "not loaded" marker: the getter reloads whenever the cached time is
	/// later than now.
	/// </summary>
	static DateTime assemblyFileTime=DateTime.MaxValue;
	public static DateTime AssemblyFileTime
	{
		get
		{
			if (assemblyFileTime>DateTime.Now)
			{
				try
				{
					//初始化
					assemblyFileTime=System.IO.File.GetLastWriteTime(typeof(UploadHelpers).Assembly.Location);
				}
				catch
				{
					assemblyFileTime=DateTime.Now;
					// Fallback subtracts the time of day, so 14:30:05.250 becomes midnight of the
					// same day. Because that is not later than now, it stays cached.
					assemblyFileTime=assemblyFileTime-new TimeSpan(0,assemblyFileTime.Hour,assemblyFileTime.Minute,assemblyFileTime.Second,assemblyFileTime.Millisecond);
				}
			}
			return assemblyFileTime;
		}
	}

	static string scriptCode;
	static string encodeScriptCode;
	/// <summary>
	/// Double-checked lock: the embedded "EvnoLix.Resources.uploader.js" resource is read as UTF-8
	/// once, then served from the field.
	/// </summary>
	public static string GetScriptCode()
	{
		if (scriptCode!=null) return scriptCode;
		lock(syncroot)
		{
			if (scriptCode!=null) return scriptCode;
			using(Stream stream= typeof(EvnoLix.UploaderBase).Assembly.GetManifestResourceStream("EvnoLix.Resources.uploader.js"))
			using(StreamReader reader=new StreamReader(stream,Encoding.UTF8))
			{
				scriptCode=reader.ReadToEnd();
			}
		}
		return scriptCode;
	}
	public static string GetEncodeScriptCode()
	{
		if (encodeScriptCode!=null) return encodeScriptCode;
		// HTML-encodes the script so it can sit inside markup, and turns each CRLF pair into the
		// single entity &#13;.
		encodeScriptCode=HttpUtility.HtmlEncode(GetScriptCode()).Replace("\r\n","&#13;");
		return encodeScriptCode;
	}
	#endregion
	#region JSEncode
	/// <summary>
	/// Each backslash, double quote, CR, LF, single quote, '&lt;', '&gt;' or '&amp;' becomes a \xHH
	/// escape, so '&lt;' becomes "\x3C". The result can sit in a JS string literal inside HTML.
	/// Null returns "".
	/// </summary>
	public static string JSEncode(string str)
	{
		if (str==null) return "";
		System.Text.RegularExpressions.Regex r=new System.Text.RegularExpressions.Regex(@"\\|\""|\r|\n|\'|\<|\>|\&",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.Compiled|System.Text.RegularExpressions.RegexOptions.Singleline);	
		return r.Replace(str,new System.Text.RegularExpressions.MatchEvaluator (matchHandler));
	}
	private static string matchHandler(System.Text.RegularExpressions.Match m)
	{
		// Only the low byte is used, which is enough because every matched character is ASCII: '"'
		// (0x22) gives high 2, low 2, producing "\x22".
		char c=m.Value[0];
		string h="0123456789ABCDEF";
		int low=c & 0xf;
		int high=(c & 0xF0)/16;
		return @"\x"+h[high]+h[low];
	}
	#endregion

	#region Additions

	/// <summary>
	/// Returns the file size in KB,B or MB
	/// </summary>
	/// <param name="size"></param>
	/// <returns></returns>
	public static string GetSizeString(double size)
	{
		// Examples: 500 gives "500Bytes"; 153600 is 150 KB and gives "150KB"; 5242880 is 5 MB and
		// gives "5.0MB". Number formatting follows the current culture.
		if (size < 1024)
		{
			return size.ToString() + "Bytes";
		}
		else
		{
			// Values keep their fraction for the "##0.0" format, so 1536 bytes shows as "1.5KB".
			size = ((size) / 1024);
			if(size < 100)
			{
				return size.ToString("##0.0")+"KB";
			}
			else if (size < 1024)
			{
				return size.ToString("#,##0")+"KB";
			}
			else
			{
				size = ((size)/1024);
				if(size < 100)
				{
					return size.ToString("##0.0")+"MB";
				}
				else
				{
					return size.ToString("#,##0")+"MB";
				}
			}
		}
	}
	#endregion
}
#endregion

#region ImpersonationScope
/// <summary>
/// At most one scope is tracked per thread in _current. Impersonate returns null when credentials
/// are missing or the thread is already impersonating, and a using block accepts that null.
/// </summary>
internal class ImpersonationScope:IDisposable //功能强大的模拟工具
{
	#region Create
	/// <summary>
	/// The base class does nothing; Create always returns a WindowsImpersonator.
	/// </summary>
	class Impersonator:IDisposable
	{
		public virtual void Impersonate()
		{
		}	
		public virtual void Dispose()
		{
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static Impersonator Create(string username,string password,string wdomain)
		{
			return new WindowsImpersonator(username,password,wdomain);
		}
	}

	class WindowsImpersonator:Impersonator
	{
		const int LOGON32_PROVIDER_DEFAULT = 0;
		const int LOGON32_LOGON_INTERACTIVE = 2;
		const int SecurityImpersonation=2;
		string username;
		string password;
		string wdomain;
		WindowsImpersonationContext impersonationContext;

		[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto, SetLastError=true)]
		public static extern bool DuplicateToken(IntPtr ExistingTokenHandle, int SECURITY_IMPERSONATION_LEVEL,ref IntPtr DuplicateTokenHandle);

		[System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		public static extern bool CloseHandle(IntPtr handle);

		IntPtr tokenhandle = IntPtr.Zero;
		IntPtr dupTokenHandle=IntPtr.Zero;

		public WindowsImpersonator(string username,string password,string wdomain)
		{
			this.username=username;
			this.password=password;
			this.wdomain=wdomain;
		}

		/// <summary>
		/// LogonUser yields a primary token. DuplicateToken makes an impersonation-level copy,
		/// which WindowsIdentity.Impersonate applies to the current thread. A logon failure reports
		/// the Win32 error code.
		/// </summary>
		public override void Impersonate()
		{			
			if (!LogonUser(username,wdomain,password,LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT,ref tokenhandle))
			{
				int ret=System.Runtime.InteropServices.Marshal.GetLastWin32Error ();
				throw new Exception("LogonUser failed ! error code : "+ret.ToString());
			}
			if (!DuplicateToken(tokenhandle,SecurityImpersonation,ref dupTokenHandle) )
			{
				CloseHandle(tokenhandle);
				throw new Exception("DuplicateToken failed.");
			}
			impersonationContext = System.Security.Principal.WindowsIdentity.Impersonate(dupTokenHandle);
		}
		/// <summary>
		/// Reverts the thread identity first, then closes both handles. This relies on Impersonate
		/// having succeeded.
		/// </summary>
		public override void Dispose()
		{
			impersonationContext.Undo() ;
			CloseHandle(dupTokenHandle);
			CloseHandle(tokenhandle);
		}
	}
	#endregion
	Impersonator implementer;
	/// <summary>
	/// The thread slot is cleared before undoing, so it is freed even if Undo throws.
	/// </summary>
	public void Dispose()
	{
		ImpersonationScope._current=null;
		implementer.Dispose();
	}	//实现IDisposable接口

	/// <summary>
	/// Each thread has its own slot, which starts null on every thread.
	/// </summary>
	[ThreadStatic]
	static ImpersonationScope _current;//当前模拟状态下的ImpersonationScope

	//清除当前模拟状态下的context
	public static void ClearCurrentState()
	{
		// Disposes any scope still registered on this thread. The finally block nulls the slot
		// even if Dispose throws.
		if (_current!=null)
		{
			try
			{
				_current.Dispose();
			}
			finally
			{
				_current=null;
			}	
		}
	}

	/// <summary>
	/// True only when both username and password settings are non-empty; the domain setting is
	/// optional.
	/// </summary>
	public static bool RequireImpersonation
	{
		get
		{
			if (UploadHelpers.IsNullOrEmpty(UploadHelpers.AppSettings["EvnoLix.AjaxUploader.WindowsUsername"]))
				return false;
			if (UploadHelpers.IsNullOrEmpty(UploadHelpers.AppSettings["EvnoLix.AjaxUploader.WindowsPassword"]))
				return false;
			return true;
		}
	}

	public static IDisposable Impersonate()
	{
		string username=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.WindowsUsername"];
		if (UploadHelpers.IsNullOrEmpty(username))
			return null;
		string password=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.WindowsPassword"];
		if (UploadHelpers.IsNullOrEmpty(password))
			return null;
		// A nested call on the same thread returns null and leaves the outer scope in charge.
		if (_current!=null)
			return null;
		string wdomain=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.WindowsDomain"];
		ImpersonationScope ret=new ImpersonationScope();
		ret.implementer=Impersonator.Create(username,password,wdomain);
		ret.implementer.Impersonate();
		// The slot is set only after impersonation succeeds, so a failed logon leaves nothing
		// registered.
		_current=ret;
		return ret;
	}
}
#endregion		

#region UploadState
//此类用于存储临时文件的路径,采用序列化的方式,然后进行签名.
internal class UploadState
{
	/// <summary>
	/// The only field carried in the token.
	/// </summary>
	public string TempDirectory;

	/// <summary>
	/// Maps Base64 '+', '=' and '/' to "!1", "!2" and "!3", so "ab+/==" becomes "ab!1!3!2!2".
	/// Base64 never contains '!', so DecodeUrlSafe reverses this unambiguously.
	/// </summary>
	internal static string EncodeUrlSafe(string encodedData)
	{
		System.Text.StringBuilder sb=new System.Text.StringBuilder(encodedData);
		return sb.Replace("+","!1").Replace("=","!2").Replace("/","!3").ToString();
		//不能存在的字符 : ' " , < > / n r = + $ &
	}
	internal static string DecodeUrlSafe(string encodedData)
	{
		System.Text.StringBuilder sb=new System.Text.StringBuilder(encodedData);
		return sb.Replace("!1","+").Replace("!2","=").Replace("!3","/").ToString();
	}

	/// <summary>
	/// After decoding, the token is "&lt;Base64 data&gt;.&lt;Base64 HMAC&gt;". Base64 has no '.',
	/// so the first dot is the separator. The signature is recomputed and compared as a string; a
	/// missing dot or a mismatch throws ArgumentException.
	/// </summary>
	internal static UploadState FromSerialized(string encodedKey)
	{	
		encodedKey=DecodeUrlSafe(encodedKey);
		int separator=encodedKey.IndexOf('.');
		if (separator==-1)
			throw new ArgumentException("invalid key");
		string data=encodedKey.Substring(0,separator);
		if (encodedKey.Substring(separator+1)!=Sign(data))
			throw new ArgumentException("invalid key");
		UploadState ret=new UploadState();
		ret.TempDirectory=Encoding.UTF8.GetString(Convert.FromBase64String(data));
		return ret;
	}

	internal string ToSerialized()
	{
		// A null TempDirectory is serialized as empty and comes back as "", not null.
		string data=Convert.ToBase64String(Encoding.UTF8.GetBytes(this.TempDirectory==null?"":this.TempDirectory));
		string key=data+"."+Sign(data);
		key=EncodeUrlSafe(key);
		return key;
	}

	/// <summary>
	/// HMAC-SHA256 keyed by the UTF-8 bytes of the Base64 secret string, computed over the UTF-8
	/// bytes of the data and returned as Base64.
	/// </summary>
	static string Sign(string data)
	{
		using(HMACSHA256 hmac=new HMACSHA256(Encoding.UTF8.GetBytes(GetHashKey())))
		{
			return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
		}
	}

	//Gets a key for signing
	static readonly string secret=CreateHashKey();
	/// <summary>
	/// The secret is created once when the type initializes, so restarting the AppDomain
	/// invalidates every token issued before.
	/// </summary>
	internal static string GetHashKey()
	{
		return secret;
	}

	/// <summary>
	/// 32 bytes from the cryptographic RNG, returned as a 44-character Base64 string.
	/// </summary>
	private static string CreateHashKey()
	{
		byte[] bytes=new byte[32];
		using(RNGCryptoServiceProvider rng=new RNGCryptoServiceProvider())
		{
			rng.GetBytes(bytes);
		}
		return Convert.ToBase64String(bytes);
	}
}
#endregion
