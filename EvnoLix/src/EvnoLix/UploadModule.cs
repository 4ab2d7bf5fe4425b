/*
 * Intercepts upload posts before the page runs. It serves embedded resources, answers progress
 * polls, and for large posts swaps the request's worker request for a wrapping one so the body can
 * be counted or streamed. Per-request state (status, worker requests, providers) lives in instance
 * fields, which HandleRequestOrInterceptIt resets at begin-request. That method also stores the
 * module in context.Items, where RegisterProvider and IsUploadModuleRequest look for it. Upload
 * handling then runs at begin-request, or at AcquireRequestState when sessions are allowed, and
 * branches on the _Addon and UseUploadModule parameters. Replies are scripts that call
 * window.parent.CurrentUpload or plain "OK"/"Error:" text, and EndRequest disposes the registered
 * providers and the request reader.
 */
using System;
using System.Web;
using System.IO;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Web.Caching;
using System.Collections.Specialized;
using System.Security.Cryptography;


namespace EvnoLix {
	public class UploadModule:IHttpModule{
		#region for-test

		/// <summary>
		/// These settings are read once, when the type is first used, so a later change takes
		/// effect only when the application domain restarts.
		/// </summary>
		static string rewritePath=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.RewritePath"];
		static string beginRequest=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.BeginRequest"];
		static string allowSession=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.AllowSession"];
		static string useAspNetStream=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.UseAspNetStream"];
		static string hideDirectory=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.HideDirectory"];
		static string showStackTrace=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.ShowStackTrace"];
		public static bool LimitSpeedForTest{get{return false;}}

		#endregion

		# region Util

		/// <summary>
		/// Accepts only ids free of angle brackets, quotes, backslash and line breaks, because the
		/// id is placed inside script text. A rejected id writes an alert script and returns a
		/// fixed placeholder, so callers still complete their own script.
		/// </summary>
		internal static string GetValidUploadId(HttpContext context){
			string uploadID=UploadHelpers.GetUploadParam(context,"_UploadID");
			if(uploadID!=null && uploadID.IndexOfAny(new char[]{'<','>','\'','"','\\','\r','\n'})==-1){
				return uploadID;
			}
			context.Response.Write("<script type='text/javascript'>"); 
			context.Response.Write("alert('Wrong _UploadID')");
			context.Response.Write("</script>"); 
			return "wronguploaderid";
		}

		/// <summary>
		/// Only the disk-based DefaultUploaderProvider can name a temp directory, and the
		/// HideDirectory setting "True" keeps that path out of the message.
		/// </summary>
		internal static void ReportMissingFile(HttpContext context,UploaderProvider provider){
			DefaultUploaderProvider diskUploader=provider as DefaultUploaderProvider;
			if(diskUploader==null) {
				WriteUploadErrorScript(context,"Unable to find the uploaded file from custom provider.", null);
				return;
			}
			if(hideDirectory=="True"){
				WriteUploadErrorScript(context,"Unable to find the uploaded file in temp directory.", null);
			}else{
				WriteUploadErrorScript(context,"Unable to find the uploaded file in directory : " + diskUploader.ResolveTempDirectory() , null);
			}
		}

		/// <summary>
		/// By default only the message is sent. A non-empty _UploaderDebugMode sends the full
		/// exception text instead. ShowStackTrace "True" is applied last, so it overrides debug
		/// mode with the message plus the stack trace.
		/// </summary>
		internal static void ReportException(HttpContext context,Exception exc,string parameters){
			string error=exc.Message;
			if(!UploadHelpers.IsNullOrEmpty(UploadHelpers.GetUploadParam(context,"_UploaderDebugMode"))){
				error=exc.ToString();
			}
			if(showStackTrace=="True"){
				error=exc.Message+"\r\nStackTrace:\r\n"+exc.StackTrace;
			}
			WriteUploadErrorScript(context,error,parameters);
		}

		/// <summary>
		/// All three script writers set text/html and call CurrentUpload on the parent window only
		/// if it exists, since the reply is shown in a frame whose parent page drives the upload.
		/// </summary>
		internal static void WriteUploadErrorScript(HttpContext context,string error,string parameters){
			string uploaderID=UploadModule.GetValidUploadId(context);
			context.Response.ContentType="text/html";
			context.Response.Write("<script type='text/javascript'>"); 
			context.Response.Write("if(window.parent.CurrentUpload)window.parent.CurrentUpload.UploadError('" + UploadHelpers.JSEncode(uploaderID) + "','" + UploadHelpers.JSEncode(error) + "','" + UploadHelpers.JSEncode(parameters) + "')");
			context.Response.Write("</script>"); 
		}

		internal static void WriteUploadSuccessScript(HttpContext context, Guid guid,string parameters){
			string uploaderID=UploadModule.GetValidUploadId(context);
			context.Response.ContentType="text/html";
			context.Response.Write("<script type='text/javascript'>"); 
			// The guid is written without encoding because its string form holds only hex digits
			// and hyphens.
			context.Response.Write("if(window.parent.CurrentUpload)window.parent.CurrentUpload.UploadOK('" + UploadHelpers.JSEncode(uploaderID) + "','" + guid + "','" +  UploadHelpers.JSEncode(parameters) + "')");
			context.Response.Write("</script>"); 
		}

		internal static void WriteNoFileScript(HttpContext context){
			string uploaderID=UploadModule.GetValidUploadId(context);
			context.Response.ContentType="text/html";
			context.Response.Write("<script type='text/javascript'>"); 
			context.Response.Write("if(window.parent.CurrentUpload)window.parent.CurrentUpload.UploadNoFile('" + UploadHelpers.JSEncode(uploaderID) + "')");
			context.Response.Write("</script>"); 
		}

		/// <summary>
		/// True once HandleRequestOrInterceptIt has stored this module in context.Items for the
		/// current request.
		/// </summary>
		internal static bool IsUploadModuleRequest(HttpContext context){
			return (context.Items[typeof(UploadModule)]!=null);
		}

		# endregion

		# region Save To Disk


		/// <summary>
		/// -1 means the setting has not been read yet; after the first read, the value is cached
		/// for the life of the process.
		/// </summary>
		static int _uploadModuleSkipKB=-1;
		public static int UploadModuleSkipKB{
			get{
				if(_uploadModuleSkipKB!=-1) return _uploadModuleSkipKB;
				string sk=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.SkipKB"];
				int iSkip=100;
				if(!UploadHelpers.IsNullOrEmpty(sk)){
					// If parsing fails or the value is negative, the default stays. For example,
					// "abc" and "-5" both give 100, while "0" gives 0, so no post is skipped.
					try{iSkip=int.Parse(sk);}catch{}
					if(iSkip<0) iSkip=100;
				}
				_uploadModuleSkipKB=iSkip;
				return _uploadModuleSkipKB;
			}
		}

		#endregion

		/// <summary>
		/// Only POSTs that carry UseUploadModule and have _Namespace equal to "EvnoLix" are
		/// handled; anything else returns untouched and continues through the normal pipeline.
		/// </summary>
		internal void ProcessUploadRequest(HttpContext context){
			if(context.Request.HttpMethod!="POST")return;
			string uploaderType=UploadHelpers.GetUploadParam(context,"UseUploadModule");
			if(uploaderType==null)return;
			if(UploadHelpers.GetUploadParam(context,"_Namespace")!="EvnoLix")return;

			// An empty POST that carries an NTLM Authorization header gets an "Error:" reply and
			// the request ends here, instead of being treated as an upload.
			if(context.Request.ContentLength==0){
				string authorization=context.Request.Headers["Authorization"];
				if(authorization!=null && authorization.StartsWith("NTLM ")){
					context.Response.Write("Error:" + UploadHelpers.JSEncode("Unable upload data via Flash+NTLM"));
					CompleteRequest(context);
					return;
				}
			}



			// Buffering lets Context_Error clear output already written and replace it with an
			// error script.
			context.Response.Buffer  = true;
			context.Response.Cache.SetAllowResponseInBrowserHistory(false);
			// _Addon requests are answered here and never reach the frame path below. "upload"
			// either returns a cached error text (GetUploaderError=1) or stores the posted file,
			// "xhttp" takes base64 chunks, and "verify" only rewrites the path.
			string uploadType=UploadHelpers.GetUploadParam(context,"_Addon");
			if(!UploadHelpers.IsNullOrEmpty(uploadType)){
				if(uploadType=="upload"){
					// The Guid constructor throws on a missing or malformed _AddonGuid, and that
					// exception leaves this handler.
					Guid guidUploadID=new Guid(UploadHelpers.GetUploadParam(context,"_AddonGuid"));
					// The addon handlers' catch blocks store error text under "UploaderError:"
					// plus the guid, so a second request with GetUploaderError=1 can fetch the
					// details.
					string uploaderError=(string)context.Cache["UploaderError:" + guidUploadID.ToString()];
					if(UploadHelpers.GetUploadParam(context,"GetUploaderError")=="1"){
						if(uploaderError==null){
							context.Response.StatusCode=404;
							context.Response.Write("Error Not Found");
							CompleteRequest(context);
						}else{
							context.Response.ContentType="text/plain";
							context.Response.Write(uploaderError);
							CompleteRequest(context);
						}
					}else{
						HandleStreamUpload(context);
					}
				}
				if(uploadType=="xhttp"){
					HandleAddonUpload(context);
					CompleteRequest(context);
				}
				if(uploadType=="verify"){
					HandleWithRewritePath(context);
				}
				return;
			}else{
				// Progress polls are answered from the status table without reading the body.
				if(UploadHelpers.GetUploadParam(context,"CheckUploadStatus")=="True"){
					WriteUploadStatusJson(context);
					return;
				}
			}
			// Marks the request so that Context_Error answers a failure with an error script
			// written for the parent frame.
			context.Items["IsIFrameUploadRequest"]=true;
			// Only "Dynamic" uploads go through StartStreamUpload; every type of upload then gets
			// the path rewrite.
			if(uploaderType=="Dynamic"){
				StartStreamUpload(context);
			}
			HandleWithRewritePath(context);
			return;
		}

		/// <summary>
		/// Shared by all requests and module instances. It holds the status of uploads being read
		/// at this moment, keyed by GetCacheID, so a poll on another thread sees live progress; the
		/// synchronized wrapper covers those concurrent reads and writes.
		/// </summary>
		static Hashtable activeUploadStatus=Hashtable.Synchronized(new Hashtable());

		/// <summary>
		/// Rewrites to the bare page with the upload parameters removed, unless RewritePath is
		/// "False" or "IIS7" (case-insensitive). The original query string is first copied into
		/// context.Items so it can still be read after the rewrite.
		/// </summary>
		private static void HandleWithRewritePath(HttpContext context) {
			if(rewritePath!=null){
				if(String.Compare(rewritePath,"False",true)==0)return;
				if(String.Compare(rewritePath,"IIS7",true)==0)return;
			}
			context.Items["EvnoLix.AjaxUploader.QueryString"]=new NameValueCollection(context.Request.QueryString);

			string url;
			// A missing setting compares unequal to both names and so also uses RawUrl.
			if(String.Compare(rewritePath,"RawUrl",true)==0){
				url=context.Request.RawUrl;
			}else if(String.Compare(rewritePath,"PathAndQuery",true)==0){
				url=context.Request.Url.PathAndQuery;
			}else{
				url=context.Request.RawUrl;
			}
			int idx=url.IndexOf("?");
			if (idx==-1)return;
			string page=url.Substring(0,idx);
			string queryStr=url.Substring(idx+1);
			// Everything from "UseUploadModule=" onward is dropped, so the module's parameters
			// must follow the page's own. For example, "/p.aspx?id=5&UseUploadModule=..." becomes
			// page "/p.aspx" with query "id=5".
			idx=queryStr.IndexOf("UseUploadModule=");
			if(idx==-1)return;
			queryStr=queryStr.Substring(0,idx);
			queryStr=queryStr.TrimEnd('?','&');

			// Example: "/app/(S(abc))/p.aspx" has "/(S(" at index 4, and cutting up to the "))"
			// leaves "/app/p.aspx".
			if(page.IndexOf('(')!=-1 && page.IndexOf(')')!=-1){
				// Beware the IIS6 cookieless session has strange url, we must remove the Session-ID from the 'page'
				int idxStart=page.IndexOf("/(S(");
				int idxEnd=page.IndexOf("))/");
				if(idxStart!=-1 && idxEnd!=-1){
					page=page.Substring(0,idxStart)+ page.Substring(idxEnd+2);
				}
			}

			if(page.Split('?')[0].EndsWith("/"))return;
			context.RewritePath(page,null,queryStr);

		}

		/// <summary>
		/// Returns false, letting the request continue, unless it is a GET with a type parameter.
		/// True means a reply was written and the caller ends the request.
		/// </summary>
		public static bool HandleResource(HttpContext context){
			if(context.Request.HttpMethod!="GET") return false;
			string type=UploadHelpers.GetUploadParam(context,"type");
			if(UploadHelpers.IsNullOrEmpty(type))return false;

			context.Response.ClearHeaders();
			// Anything after a semicolon is dropped before the date is parsed.
			string strIfModifiedSince=context.Request.Headers["If-Modified-Since"];
			int n;
			if(!UploadHelpers.IsNullOrEmpty(strIfModifiedSince)){
				n=strIfModifiedSince.IndexOf(";");
				if(n!=-1){
					strIfModifiedSince=strIfModifiedSince.Substring(0,n).Trim();
				}
			}
			if(!UploadHelpers.IsNullOrEmpty(strIfModifiedSince)){
				bool success=false;
				DateTime dtIfModifiedSince=DateTime.MinValue;
				try{
					dtIfModifiedSince=DateTime.Parse(strIfModifiedSince,null);
					success=true;
				}catch{}
				if(success){
					// A 304 is sent only when the client's date is within one second of the
					// assembly file time, allowing for HTTP's one-second date precision. Any other
					// date, older or newer, gets the full resource.
					TimeSpan ts=UploadHelpers.AssemblyFileTime-dtIfModifiedSince;
					if(ts.TotalSeconds<1 && ts.TotalSeconds > -1){
						context.Response.Status="304 (Not Modified)";
						return true;
					}
				}
			}
			if(type=="emptyhtml"){
				context.Response.ContentType="text/html";

				context.Response.Cache.SetETag(Guid.NewGuid().ToString());
				context.Response.Cache.SetCacheability(HttpCacheability.Public);
				context.Response.Cache.SetLastModified(UploadHelpers.AssemblyFileTime);
				context.Response.AddHeader("Expires",DateTime.Now.AddMonths(5).ToString("R"));

				context.Response.Write("<html><head><title>EMPTY</title></head><body></body></html>");
			}
			else if(type=="script"){
				context.Response.ContentType="text/javascript";

				context.Response.Cache.SetETag(Guid.NewGuid().ToString());
				context.Response.Cache.SetCacheability(HttpCacheability.Public);
				context.Response.Cache.SetLastModified(UploadHelpers.AssemblyFileTime);
				// A far-future Expires header is added only when the URL carries _ver, so
				// versioned URLs stay cached long and unversioned ones rely on Last-Modified.
				if(!UploadHelpers.IsNullOrEmpty(context.Request.QueryString["_ver"])){
					context.Response.AddHeader("Expires",DateTime.Now.AddMonths(5).ToString("R"));
				}

				context.Response.Write(UploadHelpers.GetScriptCode());
			}
			else if(type=="file"){
				//EvnoLix.Resources.LoopUser.gif
				string fileName=UploadHelpers.GetUploadParam(context,"file");
				if(fileName==null){
					context.Response.Status="404 (Not Found)";
					return true;
				}
				// The lower-cased name is looked up as "EvnoLix.Resources." plus the name.
				// Manifest resource lookup is case-sensitive, so only resources embedded under
				// lower-case names can be served.
				fileName=fileName.ToLower();
				if(fileName.ToLower().EndsWith(".gif")){
					context.Response.ContentType="image/gif";
				}else if(fileName.ToLower().EndsWith(".png")){
					context.Response.ContentType="image/png";
				}else if(fileName.ToLower().EndsWith(".swf")){
					context.Response.ContentType="application/x-shockwave-flash";
				}else{
					context.Response.ContentType="application/octet-stream";
				}
				using(Stream stream=typeof(UploaderBase).Assembly.GetManifestResourceStream("EvnoLix.Resources."+fileName)){
					if(stream==null){
						context.Response.Status="404 (Not Found)";
						return true;
					}
					byte[] buffer=new byte[stream.Length];
					stream.Read(buffer,0,buffer.Length);
					context.Response.AddHeader("Content-Length",buffer.Length.ToString());

					context.Response.AddHeader("UploaderResource","4");
					if(!UploadHelpers.IsNullOrEmpty(context.Request.QueryString["_ver"])){
						context.Response.AddHeader("Expires",DateTime.Now.AddMonths(5).ToString("R"));
					}
			
					context.Response.Cache.SetETag(Guid.NewGuid().ToString());
					context.Response.Cache.SetLastModified(DateTime.Now);
					context.Response.Cache.SetCacheability(HttpCacheability.Public);

					context.Response.BinaryWrite(buffer);
				}	
			}
			return true;
		}

		private const string Const_UploadModule="UploadModule:";

		/// <summary>
		/// The key joins the request path, client address, host name and _UploadID. An upload post
		/// and its later status polls from the same client, to the same path and with the same id,
		/// therefore share one entry.
		/// </summary>
		private static string GetCacheID(HttpContext context){
			string path=context.Request.FilePath;
			string hostIP=context.Request.UserHostAddress;
			string hostName=context.Request.UserHostName;
			string uploaderID=UploadHelpers.GetUploadParam(context,"_UploadID");
			return Const_UploadModule+path+":"+hostIP+":"+hostName+":"+uploaderID;
		}

		/// <summary>
		/// An oversize post caches an error status and ends the request. A post below the skip
		/// threshold is not tracked. If no wrapper was installed, the status is cached as it is.
		/// Otherwise the whole body is read through the wrapper while the status is published as
		/// live, and then the status is moved to the cache.
		/// </summary>
		internal void StartStreamUpload(HttpContext context){
			int contentLength=context.Request.ContentLength;
			string cacheID=GetCacheID(context);

			string maxSizeKB=UploadHelpers.GetUploadParam(context,"_MaxSizeKB");
			// Example: _MaxSizeKB "500" rejects bodies over 512000 bytes; int.Parse throws on a
			// non-numeric value.
			if(!UploadHelpers.IsNullOrEmpty(maxSizeKB) && contentLength>int.Parse(maxSizeKB)*1024 ){
				string error="Error:TOOLARGE:" + contentLength.ToString();
				uploadStatus.Error=error;
				HttpRuntime.Cache.Insert(cacheID,uploadStatus,null,DateTime.MaxValue,TimeSpan.FromSeconds(30),CacheItemPriority.NotRemovable,null);
				WriteUploadErrorScript(context,error,null);
				CompleteRequest(context);
				return;
			}

			// With the default of 100 KB, a 50000-byte post returns here with no status entry, so
			// its polls get "JSON:null".
			if(contentLength <UploadModuleSkipKB*1024 ){
				return;
			}
			// Null when HandlerWillExecute returned false or when wrapping threw in
			// HandleRequestOrInterceptIt.
			if(wrappedWorkerRequest==null){
				HttpRuntime.Cache.Insert(cacheID,uploadStatus,null,DateTime.MaxValue,TimeSpan.FromSeconds(30),CacheItemPriority.NotRemovable,null);
				return;
			}

			uploadStatus.Intercept=true;
			activeUploadStatus[cacheID]=uploadStatus;
			try{
				// Counting starts from the part of the body the server has already preloaded.
				uploadStatus.UploadedLength=httpWorkerRequest.GetPreloadedEntityBodyLength();
				EntityBodyHelper.ChangeToStreamModeIfNeeded(wrappedWorkerRequest,context);
				// Touching InputStream makes ASP.NET read the whole body through the wrapped
				// worker request, which advances UploadedLength. The seeks and ToString only force
				// that read, and their results are not used.
				if(!EntityBodyHelper.IsStreamMode(wrappedWorkerRequest)){
					Stream stream=context.Request.InputStream;
					stream.Seek(0,SeekOrigin.End);
					stream.Seek(0,SeekOrigin.Begin);
					stream.ToString();
				}
				uploadStatus.Finish=true;
			}catch(Exception exc){
				uploadStatus.Error=exc.Message;
				if(showStackTrace=="True"){
					uploadStatus.Error=exc.ToString();
				}
				ReportException(context,exc,null);
				CompleteRequest(context);
				return;
			}finally{
				// Runs on every path out of the try. The status goes into the cache (30-second
				// sliding expiry) before it leaves the live table, so a poll in between still
				// finds it. When the body was not streamed, the original worker request is put
				// back into HttpRequest.
				HttpRuntime.Cache.Insert(cacheID,uploadStatus,null,DateTime.MaxValue,TimeSpan.FromSeconds(30),CacheItemPriority.NotRemovable,null);
				activeUploadStatus.Remove(cacheID);
				if(!EntityBodyHelper.IsStreamMode(wrappedWorkerRequest)) {
					PreInitializeHttpRequest(context.Request,httpWorkerRequest);
				}
			}
		}

		/// <summary>
		/// Looks in the live table first and then in the cache. It writes the prefix "JSON:" and an
		/// object literal with unquoted keys, ending in "$:0" so every real member can be followed
		/// by a comma, e.g.
		/// "JSON:{ContentLength:1000,UploadedLength:400,Finish:false,...,Error:null,$:0}".
		/// </summary>
		internal static void WriteUploadStatusJson(HttpContext context){
			string cacheID=GetCacheID(context);
			UploadStatus uploadStatus=(UploadStatus) activeUploadStatus[cacheID];
			if(uploadStatus==null)uploadStatus=(UploadStatus)HttpRuntime.Cache[cacheID];
			if(uploadStatus==null){
				context.Response.Write("JSON:null");
			}else{
				context.Response.Write("JSON:{");
				context.Response.Write("ContentLength:");
				context.Response.Write(uploadStatus.ContentLength);
				context.Response.Write(",");
				context.Response.Write("UploadedLength:");
				context.Response.Write(uploadStatus.UploadedLength);
				context.Response.Write(",");
				context.Response.Write("Finish:");
				context.Response.Write(uploadStatus.Finish?"true":"false");
				context.Response.Write(",");
				context.Response.Write("Disconnect:");
				context.Response.Write(uploadStatus.Disconnect?"true":"false");
				context.Response.Write(",");
				context.Response.Write("Intercept:");
				context.Response.Write(uploadStatus.Intercept?"true":"false");
				context.Response.Write(",");
				context.Response.Write("Error:");
				context.Response.Write(uploadStatus.Error==null?"null":"'" + UploadHelpers.JSEncode(uploadStatus.Error) +"'");
				context.Response.Write(",");
				context.Response.Write("$:0}");
			}
			CompleteRequest(context);
		}

		/// <summary>
		/// Returns false when _Addon is absent or unknown, and true once a reply has been written.
		/// </summary>
		public static bool HandleAddonUpload(HttpContext context){
			string addon=UploadHelpers.GetUploadParam(context,"_Addon");
			if(UploadHelpers.IsNullOrEmpty(addon)){
				return false;
			}
			Guid guidUploadID=new Guid(UploadHelpers.GetUploadParam(context,"_AddonGuid"));
			if(UploadHelpers.GetUploadParam(context,"GetUploaderError")=="1"){
				string uploaderError=(string)context.Cache["UploaderError:" + guidUploadID.ToString()];
				if(uploaderError==null){
					context.Response.StatusCode=404;
					context.Response.Write("Error Not Found");
					CompleteRequest(context);
				}else{
					context.Response.ContentType="text/plain";
					context.Response.Write(uploaderError);
					CompleteRequest(context);
				}
				return true;
			}

			if(addon=="upload"){
				return HandleOldSilverlightUpload(context,guidUploadID);
			}else if(addon=="xhttp"){
				return HandleNewSilverlightUpload(context,guidUploadID);
			}
			return false;
		}

		/// <summary>
		/// The body is one chunk as base64 text, and _PartialStart is its byte offset. Offset 0
		/// creates the file and fails if the guid already exists. A later offset needs an existing,
		/// non-persisted file of at least that length; the file is trimmed to the offset before
		/// appending, so a resent chunk replaces its earlier copy. Example: 3000 bytes are stored
		/// and a chunk arrives at 2048, so the file is cut to 2048 and the chunk appended.
		/// </summary>
		private static bool HandleNewSilverlightUpload(HttpContext context, Guid guidUploadID) {
			try{
				Stream newStream=context.Request.InputStream;
				newStream.Seek(0,SeekOrigin.Begin);
				string str;
				byte[] data;
				using(StreamReader reader = new StreamReader(newStream,System.Text.Encoding.ASCII)) {
					str=reader.ReadToEnd();
				}
				data=Convert.FromBase64String(str);

				// A missing or non-numeric offset makes int.Parse throw, and the catch below turns
				// that into an "Error:" reply.
				int start=int.Parse(context.Request.QueryString["_PartialStart"]);
				string fileName = context.Request.QueryString["_PartialFileName"];
				using(UploaderProvider provider=UploaderProvider.CreateProvider(context,null,true)) {
					string fileName2;
					int length;
					bool persisted;
					bool exists=provider.GetInfo(guidUploadID,out fileName2,out length,out persisted);
					if(start<0) {
						throw new Exception("Invalid partial start");
					}
					if(start==0) {
						if(exists){
							throw new Exception("Guid already exists!");
						}
						provider.Save(guidUploadID,UploadHelpers.GetFileName(fileName),new MemoryStream(data));
					}else {
						if(!exists) {
							throw new Exception("File not exists!");
						}
						if(persisted){
							throw new Exception("File is persisted?");
						}
						if(start>length) {
							throw new Exception("Invalid partial start");
						}
						// search the partial length, correct if nessesary.
						provider.TrimToLength(guidUploadID,start);
						provider.AppendData(guidUploadID,UploadHelpers.GetFileName(fileName),new MemoryStream(data));
					}
				}
			}catch(Exception exc){
				// Unlike the other addon handlers, this one does not cache the error; the text
				// goes only into the reply.
				context.Response.ContentType="text/plain";
				if(showStackTrace=="True"){
					context.Response.Write("Error:" + exc.ToString());
				}else{
					context.Response.Write("Error:" + exc.Message);
				}
				CompleteRequest(context);
				return true;
			}
			context.Response.ContentType="text/plain";
			context.Response.Write("OK");
			CompleteRequest(context);

			return true;
		}

		/// <summary>
		/// _GetAddonInfo=size replies with the number of bytes stored for the guid, or 0 when
		/// nothing is stored.
		/// </summary>
		private static bool HandleOldSilverlightUpload(HttpContext context, Guid guidUploadID) {
			if(UploadHelpers.GetUploadParam(context,"_GetAddonInfo")=="size"){
				using(UploaderProvider provider=UploaderProvider.CreateProvider(context,null,true)) {
					string fileName;
					int size;
					bool persisted;
					if(!provider.GetInfo(guidUploadID,out fileName,out size,out persisted)) {
						size=0;
					}
					context.Response.Write(size.ToString());
				}
				return true;
			}
			try{
				if(context.Request.Files.Count==0){
					throw new Exception("No Request Files! Content-Length:" + context.Request.ContentLength.ToString());
				}
				// With no Partial header, the whole file comes in one post. "Start" creates the
				// file and "Part" or "Last" appends to an existing, non-persisted file. When the
				// PartialSize header is present, it must equal the posted file's length.
				string partial=context.Request.Headers["GartaTra.AjaxUploader.Partial"];
				HttpPostedFile file=context.Request.Files[0];
				if(!UploadHelpers.IsNullOrEmpty(partial)){
					string partialSize=context.Request.Headers["GartaTra.AjaxUploader.PartialSize"];
					if(!UploadHelpers.IsNullOrEmpty(partialSize)){
						int pSize=int.Parse(partialSize);
						if(file.ContentLength!=pSize){
							throw new Exception("Invalid partial size");
						}
					}
				}
				using(Stream stream=file.InputStream){

					using(UploaderProvider provider=UploaderProvider.CreateProvider(context,null,true)) {
						string fileName2;
						int length;
						bool persisted;
						bool exists=provider.GetInfo(guidUploadID,out fileName2,out length,out persisted);
						if(UploadHelpers.IsNullOrEmpty(partial)){
							if(exists){
								throw new Exception("X1 Guid Error!");
							}
							provider.Save(guidUploadID,UploadHelpers.GetFileName(file.FileName),stream);
						}else if(partial=="Start"){
							if(exists){
								throw new Exception("Guid already exists!");
							}
							provider.Save(guidUploadID,UploadHelpers.GetFileName(file.FileName),stream);
						}else if(partial=="Part" || partial=="Last"){
							if(!exists) {
								throw new Exception("File not exists!");
							}
							if(persisted){
								throw new Exception("File is persisted?");
							}
							provider.AppendData(guidUploadID,UploadHelpers.GetFileName(file.FileName),stream);
						}else{
							throw new Exception("Invalid _AddonPartial:" + partial);
						}
					}
				}
			}catch(Exception exc){
				// Cached so that a GetUploaderError=1 request can fetch it. The Silverlight header
				// "1" gets raw text, and other clients get JS-encoded text.
				context.Cache["UploaderError:" + guidUploadID.ToString()]=exc.ToString();
				if(context.Request.Headers["GartaTra.AjaxUploader.Silverlight"]=="1"){
					context.Response.Write("Error:" + exc.ToString());
				}else{
					context.Response.Write("Error:" + UploadHelpers.JSEncode(exc.ToString()));
				}
				return true;
			}
			context.Response.Write("OK");
			return true;
		}


		/// <summary>
		/// Posts that HandlerWillExecute turns down (small bodies, chunks, size queries) go to
		/// HandleAddonUpload. For larger ones, the body is parsed by RequestUploadReader into a
		/// file saved from its temp path when nothing has read the body yet; otherwise
		/// Request.Files is used. A guid that already exists is refused.
		/// </summary>
		private void HandleStreamUpload(HttpContext context) {
			if(! HandlerWillExecute(context)){
				HandleAddonUpload(context);
				CompleteRequest(context);
				return;
			}

			Guid guidUploadID=new Guid(UploadHelpers.GetUploadParam(context,"_AddonGuid"));
			bool handled=false;
			try{
				using(UploaderProvider provider=UploaderProvider.CreateProvider(context,null,true)) {
					string fileName;
					int length;
					bool persisted;
					bool exists=provider.GetInfo(guidUploadID,out fileName,out length,out persisted);
					if(exists){
						throw new Exception("X2 Guid Error!");
					}

					// Once the body has been read through the wrapper, the reader cannot parse it
					// again, so the Request.Files fallback below takes over.
					if(wrappedWorkerRequest!=null && !EntityBodyHelper.IsReadEntityBodyCalled(wrappedWorkerRequest)){
						using(RequestUploadReader read=new RequestUploadReader(context)){
							if(read.LoadRequest(wrappedWorkerRequest)){
								provider.Save(guidUploadID,read.FileName,read.TempFilePath);
								handled=true;
							}
						}
					}
					if(!handled){
						if(context.Request.Files.Count>0){
							HttpPostedFile file = context.Request.Files[0];
							using(Stream stream=file.InputStream){
								provider.Save(guidUploadID,UploadHelpers.GetFileName(file.FileName),stream);
							}
						}else{
							throw new Exception("Error when read request data.");
						}
						handled=true;
					}
				}
			}catch(Exception exc){
				context.Cache["UploaderError:" + guidUploadID.ToString()]=exc.ToString();
				try{
					context.Response.ContentType="text/plain";
				}catch{}
				if(context.Request.Headers["GartaTra.AjaxUploader.Silverlight"]=="1"){
					context.Response.Write("Error:" + exc.ToString());
				}else{
					context.Response.Write("Error:" + UploadHelpers.JSEncode(exc.ToString()));
				}
				CompleteRequest(context);
				return;
			}
			context.Response.ContentType="text/plain";
			context.Response.Write("OK");
			CompleteRequest(context);
		}


		# region HttpApplciation
		/// <summary>
		/// CompleteRequest skips ahead to EndRequest; if it throws, Response.End ends the request
		/// instead.
		/// </summary>
		private static void CompleteRequest(HttpContext context){
			try{
				context.ApplicationInstance.CompleteRequest();
			}catch(Exception){
				context.Response.End();
			}
		}

		/// <summary>
		/// Unwraps nested HttpExceptions down to the innermost cause. Frame uploads get their
		/// buffered output replaced by an error script. Silverlight posts get the error cached and
		/// returned as plain "Error:" text. Any other request is left to normal error handling.
		/// </summary>
		static void Context_Error(HttpContext context){
			Exception exc=context.Error;
			while(exc is HttpException){
				if(exc.InnerException==null)break;
				exc=exc.InnerException;
			}
			if(context.Items["IsIFrameUploadRequest"]!=null && context.Items["IsIFrameUploadRequest"].Equals(true)){
				try{
					context.Response.Clear();
				}catch{}
				ReportException(context,exc,null);
				try{
					context.Response.Flush();
				}catch{}

				context.ApplicationInstance.CompleteRequest();
				context.Response.End();
				return;

			}
			if(context.Request.Headers["GartaTra.AjaxUploader.Silverlight"]=="1"){
				Guid guidUploadID=new Guid(UploadHelpers.GetUploadParam(context,"_AddonGuid"));
				context.Cache["UploaderError:" + guidUploadID.ToString()]=exc.ToString();
				try{
					context.Response.Clear();
					// The status is reset to 200 so the error arrives as an ordinary reply
					// carrying the "Error:" text.
					context.Response.StatusCode=200;
					context.Response.ContentType="text/plain";
				}catch(Exception exc2){
					exc2.ToString();
				}
				context.Response.Write("Error:" + exc.ToString());
				try{
					context.Response.Flush();
				}catch{}
				context.ApplicationInstance.CompleteRequest();
				context.Response.End();
				return;
			}
		}


		/// <summary>
		/// Also disposes any RequestUploadReader stored for the request, so a failure part-way
		/// through reading still releases it.
		/// </summary>
		void HttpApplication_Error(object sender, EventArgs e){
			Context_Error(((HttpApplication)sender).Context);

			RequestUploadReader currentHandler=(RequestUploadReader)((HttpApplication)sender).Context.Items[typeof(RequestUploadReader)];
			if(currentHandler!=null){
				currentHandler.Dispose();
			}
		}


		# endregion
		# region IHttpModule Members

		/// <summary>
		/// AllowSession is lower-cased once, and a missing value becomes "false". The begin handler
		/// is registered both as async and as sync; the BeginRequest setting "Delay" decides which
		/// one does the work.
		/// </summary>
		void IHttpModule.Init(HttpApplication context){
			if(allowSession==null){
				allowSession="false";
			}else{
				allowSession=allowSession.ToLower();
			}
			context.AddOnBeginRequestAsync(new BeginEventHandler(BeginRequestAsync),new EndEventHandler(EndRequestAsync));
			context.BeginRequest+=new EventHandler(HttpApplication_BeginRequest);
			context.AcquireRequestState +=new EventHandler(HttpApplication_AcquireRequestState);
			context.EndRequest+=new EventHandler(HttpApplication_EndRequest);

			context.Error+=new EventHandler(HttpApplication_Error);
		}


		void IHttpModule.Dispose(){
		}

		#region store
		/// <summary>
		/// Per-request state. An HttpApplication instance serves one request at a time, so these
		/// are reset in HandleRequestOrInterceptIt and shared by the handlers of that request.
		/// httpWorkerRequest is the server's original, and wrappedWorkerRequest wraps it to update
		/// uploadStatus.
		/// </summary>
		UploadStatus uploadStatus;
		HttpWorkerRequest httpWorkerRequest;
		HttpWorkerRequest wrappedWorkerRequest;
		Exception workerRequestException;
		#endregion

		/// <summary>
		/// Providers registered during the request, disposed at EndRequest.
		/// </summary>
		private ArrayList providers;

		/// <summary>
		/// Does nothing when the module has not stored itself in context.Items for this request.
		/// </summary>
		internal static void RegisterProvider(HttpContext context,UploaderProvider provider){
			UploadModule me=((UploadModule)context.Items[typeof(UploadModule)]);
			if(me!=null){
				if(me.providers==null){
					me.providers=new ArrayList();
				}
				me.providers.Add(provider);
			}
		}

		/// <summary>
		/// The finally clears impersonation state even when a dispose throws.
		/// </summary>
		private void HttpApplication_EndRequest(object sender, EventArgs e){
			try{
				HttpContext context=((HttpApplication)sender).Context;
				if(providers!=null){
					foreach(UploaderProvider provider in providers){
						if(!provider.IsDisposed) provider.Dispose();
					}
				}
				RequestUploadReader currentHandler=(RequestUploadReader)context.Items[typeof(RequestUploadReader)];
				if(currentHandler!=null){
					currentHandler.Dispose();
				}

			}finally{
				ImpersonationScope.ClearCurrentState();
			}

		}

		/// <summary>
		/// Decides whether the module takes over the body. It returns false below 200 KB (204800
		/// bytes), when UseAspNetStream is "True", when tracing is on, and for chunk posts, size
		/// queries, "verify" and "xhttp". The threshold differs from SkipKB: a 150 KB Dynamic post
		/// passes the default 100 KB skip, but with no wrapper it gets a status without progress.
		/// </summary>
		bool HandlerWillExecute(HttpContext context){
			if(context.Request.ContentLength < 200*1024 ){
				return false;
			}
			if(useAspNetStream=="True") {
				return false;
			}
			if(context.Trace.IsEnabled){
				return false;
			}
			if(!UploadHelpers.IsNullOrEmpty(context.Request.Headers["GartaTra.AjaxUploader.Partial"])){
				return false;
			}
			if(UploadHelpers.GetUploadParam(context,"_GetAddonInfo")=="size"){
				return false;
			}
			string addon=UploadHelpers.GetUploadParam(context,"_Addon");
			if(addon=="verify" || addon=="xhttp"){
				return false;
			}
			return true;
		}

		/// <summary>
		/// Unless BeginRequest is "Delay", the work runs here synchronously, and completion is
		/// reported at once through CompletedAsyncResult and the callback.
		/// </summary>
		private IAsyncResult BeginRequestAsync(object sender, EventArgs e, AsyncCallback cb, object extraData){
			if(beginRequest!="Delay"){
				HttpContext context=((HttpApplication)sender).Context;
				HandleRequestOrInterceptIt(context);
			}
			IAsyncResult result=new CompletedAsyncResult(extraData);
			if(cb!=null){
				cb(result);
			}
			return result;
		}
		
		void EndRequestAsync(IAsyncResult result){
		}
		/// <summary>
		/// With "Delay", the same work moves to the ordinary BeginRequest event.
		/// </summary>
		private void HttpApplication_BeginRequest(object sender, EventArgs e){
			if(beginRequest=="Delay"){
				HttpContext context=((HttpApplication)sender).Context;
				HandleRequestOrInterceptIt(context);
			}
		}
		/// <summary>
		/// The module instance is reused across requests, so all per-request fields are cleared
		/// before anything else. Resource requests end here and skip upload handling.
		/// </summary>
		void HandleRequestOrInterceptIt(HttpContext context){
			ImpersonationScope.ClearCurrentState();
			httpWorkerRequest=null;
			wrappedWorkerRequest=null;
			workerRequestException=null;
			providers=null;

			uploadStatus=new UploadStatus();
			context.Items[typeof(UploadModule)]=this;

			bool isResource=false;
			if(context.Request.FilePath.ToLower().EndsWith("EvnoLix_Uploader_Resource.axd".ToLower()) && HandleResource(context)){
				CompleteRequest(context);
				isResource=true;
			}
			if(!isResource){
				string uploadModuleParam=UploadHelpers.GetUploadParam(context,"UseUploadModule");
				string checkStatus=UploadHelpers.GetUploadParam(context,"CheckUploadStatus");
				// Status polls are never wrapped, and wrapping also needs HandlerWillExecute to
				// agree.
				if(uploadModuleParam!=null && checkStatus!="True" && HandlerWillExecute(context)){
					try{
						uploadStatus.ContentLength=context.Request.ContentLength;
						uploadStatus.UploadedLength=0;
	
						// The worker request comes from HttpContext's service provider and is
						// wrapped with the status object. Headers and ServerVariables are touched
						// so they are filled before the swap.
						IServiceProvider serviceProvider=(IServiceProvider)context;
						httpWorkerRequest=(HttpWorkerRequest)serviceProvider.GetService(typeof(HttpWorkerRequest));
						wrappedWorkerRequest=EntityBodyHelper.New(httpWorkerRequest,uploadStatus);
						context.Request.Headers.ToString();
						context.Request.ServerVariables.ToString();
						PreInitializeHttpRequest(context.Request,wrappedWorkerRequest);
					} catch(Exception exc){
						wrappedWorkerRequest=null;
						workerRequestException=exc;
					}
				}
				// Upload handling runs here when sessions are not allowed or the request is a
				// status poll; otherwise AcquireRequestState runs it once session state exists.
				if(allowSession!="true" || checkStatus=="True"){
					// Now the asp.net session setting can be ReadOnly
					// But some page will change the session , then the request will be in lock mode , users are queued 
					// In order to avoid that , we must call "Upload" event in "BeginRequest" or "AcquireRequestState" .
					ProcessUploadRequest(context);
				}
			}
		}

		void HttpApplication_AcquireRequestState(object sender, EventArgs e){
			// Now the asp.net session setting can be ReadOnly
			// But some page will change the session , then the request will be in lock mode , users are queued 
			// In order to avoid that , we must call "Upload" event in "BeginRequest" or "AcquireRequestState" .
			if(allowSession=="true"){
				HttpContext context=((HttpApplication)sender).Context;
				// Status polls were already answered at begin-request.
				if(UploadHelpers.GetUploadParam(context,"CheckUploadStatus")!="True"){
					ProcessUploadRequest(context);
				}
			}
		}

		# region PreInitializeHttpRequest
		/// <summary>
		/// Uses reflection to set every non-public instance field of HttpRequest of type
		/// HttpWorkerRequest to hwr, so later body reads by ASP.NET go through it. This depends on
		/// HttpRequest's private field layout.
		/// </summary>
		static void PreInitializeHttpRequest(HttpRequest request,HttpWorkerRequest hwr){
			foreach(FieldInfo field in typeof(HttpRequest).GetFields(BindingFlags.Instance|BindingFlags.NonPublic)){
				if(field.FieldType==typeof(HttpWorkerRequest)){
					field.SetValue(request,hwr);
				}
			}
		}
		# endregion
		# endregion
	}
}
