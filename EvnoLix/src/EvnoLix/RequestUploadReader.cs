/*
 * Streams a large multipart upload straight from the worker request, so the file content goes to a
 * temporary file instead of memory. LoadRequest decides whether the request qualifies, creates the
 * temp file and calls ParseFile. ParseFile keeps in a memory stream only the form data before the
 * file part and everything from the closing delimiter on. That stream then stands in for the
 * request body through ReadEntityBody, ContentLength and a null preloaded body. Callers read the
 * file through OpenFileStream and must call Dispose, which deletes the temp file; the finalizer
 * deletes it too if they do not.
 */
using System;
using System.Web;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text;

namespace EvnoLix
{
	#region RequestUploadReader

	/// <summary>
	/// The http processor to deal with Uploader's submitting 
	/// with Content-Type: multipart/form-data request
	/// </summary>
	internal class RequestUploadReader:IDisposable
	{
		HttpContext _context;
		/// <summary>
		/// Rewritten request body without the file content; after a successful LoadRequest it is
		/// positioned at its start.
		/// </summary>
		MemoryStream _reqstream;
		/// <summary>
		/// Temp file on disk that holds the file content; Dispose deletes it.
		/// </summary>
		public string TempFilePath;
		/// <summary>
		/// HasFile, FileName, FileType and FileLength are set only by a successful LoadRequest.
		/// </summary>
		public bool HasFile;
		public string FileName;
		public string FileType;
		public int FileLength;

		#region private interfaces
		public RequestUploadReader(HttpContext context)
		{
			this._context=context;
		}

		private bool IsSuitable(HttpWorkerRequest wr)
		{
			// The streaming route is used only when the body is still unread, tracing is off, the
			// request is at least 204800 bytes and a multipart boundary exists. Otherwise
			// LoadRequest returns false and the request is left untouched.
			if (wr.IsEntireEntityBodyIsPreloaded())
			{
				return false;
			}

			if (this._context.Trace.IsEnabled)
			{
				// We currently don't support this case.  It would be difficult
				// to support, since the request must be fully buffered.
				return false;
			}

			if (this._context.Request.ContentLength < 204800)
			{
				// For small requests, we currently don't take the stream route.
				return false;
			}

			if(UploadHelpers.FindBoundary(this._context)==null)
			{
				// We currently don't support this case.  It would be difficult
				// to support, since the request must be buffered so we can
				// find the boundary.
				return false;

			}

			return true;
		}
		#endregion

		/// <summary>
		/// Returns false without reading the body when the request does not qualify or the temp
		/// file cannot be set up. Once parsing starts, part of the body may already be consumed, so
		/// failures delete the temp file and rethrow instead.
		/// </summary>
		public bool LoadRequest(HttpWorkerRequest wr)
		{
			if (!IsSuitable(wr))
			{
				return false;
			}

			FileStream fs =null;

            
			try
			{
                string tempdirectory=null;
                bool CreateIfNotExists=false;

                // The temp folder comes first from the serialized upload state, then from the
                // configured setting, then from "~/UploaderTemp". Only a folder from the setting
                // is created when missing. Any other missing folder makes creating the file fail,
                // which returns false.
                string setting=UploadHelpers.GetUploadParam(this._context,"ContextValue");
                if(!UploadHelpers.IsNullOrEmpty(setting))
                {
                    UploadState info=UploadState.FromSerialized(setting);

                    if(!UploadHelpers.IsNullOrEmpty(info.TempDirectory))
                    {
                        tempdirectory=info.TempDirectory;
                    }
                }

                if(UploadHelpers.IsNullOrEmpty(tempdirectory))
                {
                    tempdirectory=ResourceHelper.GetTempDirectoryFromSetting();
                    if(UploadHelpers.IsNullOrEmpty(tempdirectory))
                    {
                        tempdirectory="~/UploaderTemp";
                    }
                    else
                    {
                        CreateIfNotExists=true;
                    }
                }

                // Virtual paths such as "~/UploaderTemp" are mapped to disk; physical paths are
                // used as they are.
                if(!UploadHelpers.IsPhysicalPath(tempdirectory))
                {
                    tempdirectory=this._context.Server.MapPath(tempdirectory);
                }


                if(CreateIfNotExists && !Directory.Exists(tempdirectory))
                {
                    Directory.CreateDirectory(tempdirectory);
                }

                // A new GUID gives each request its own name.
                this.TempFilePath=Path.Combine(tempdirectory,"_aspnet1xtemp_"+System.Guid.NewGuid().ToString().Replace('-','_')+".resx");

                // CreateNew makes opening fail rather than overwrite an existing file, and
                // ReadWrite sharing lets other handles open the file meanwhile.
                fs = new FileStream(this.TempFilePath, FileMode.CreateNew, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite);
			}
			catch (Exception)
			{
				return false;
			}

			this._reqstream = new MemoryStream();

			try
			{
				RequestUploadReader.ParseFile(this._context, wr, this._reqstream, fs, out this.FileName,  out this.FileType);
			} 
			catch 
			{
                // The handle is closed first so Dispose can delete the partial temp file before
                // the error propagates.
                fs.Close();
				this.Dispose();
				throw;
			}

			// ParseFile has cut the file down to the content alone, so its length is the size of
			// the uploaded file.
			this.FileLength = (int)fs.Length;
			fs.Close();
			
			// Rewinds the rewritten body so ReadEntityBody serves it from the first byte.
			this._reqstream.Seek(0, SeekOrigin.Begin);


			this.HasFile = true;

			return true;
		}

		public byte[] GetPreloadedEntityBody()
		{
            // Always null, so the whole replacement body is read through ReadEntityBody.
            return null;
		}

		public int ReadEntityBody(byte[] buffer, int size) 
		{
			return this._reqstream.Read(buffer, 0, size);
		}


		public int ContentLength 
		{
			get 
			{
				// Length of the rewritten body, which leaves out the file content.
				return (int)this._reqstream.Length;
			}
		}

		/// <summary>
		/// Gets the Stream which view the uploaded file content.
		/// The stream must be disposed by the user.
		/// </summary>
		public Stream OpenFileStream()
		{
			// Read sharing allows several readers at once; the file must be read before Dispose
			// deletes it.
			return new FileStream(this.TempFilePath,FileMode.Open,FileAccess.Read,FileShare.Read);
		}




		public void Dispose()
		{
			// Can be called more than once, because a missing file is skipped.
			if (this.TempFilePath != null && File.Exists(this.TempFilePath))
			{
				File.Delete(this.TempFilePath);
			}
		}

		~RequestUploadReader()
		{
			try
			{
				// Exceptions are swallowed because one escaping a finalizer would end the process.
				this.Dispose();
			}
			catch{};
		}


        /// <summary>
        /// Parse file content from stream,
        /// Writes the file to filestream,
        /// The form data to reqstream.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="wr"></param>
        /// <param name="reqstream"></param>
        /// <param name="filestream"></param>
        /// <param name="filename"></param>
        /// <param name="filetype"></param>
        public static void ParseFile(HttpContext context, HttpWorkerRequest wr, MemoryStream reqstream, FileStream filestream, out string filename, out string filetype)
		{
			filename=null;
			filetype=null;

            string boundaryStr = UploadHelpers.FindBoundary(context);
			if (boundaryStr == null)
			{
				throw new Exception("no boundary");
			}


			// The boundary as bytes, for matching against the tail of the temp file.
			byte[] boundary=Encoding.ASCII.GetBytes(boundaryStr.ToCharArray());

			int currentLength=0;
			int length;



			Encoding reqenc=context.Request.ContentEncoding;
			// When present, the app setting EvnoLix.AjaxUploader.RequestEncoding overrides the
			// request's encoding for decoding part header lines such as the file name.
			string charencoding = UploadHelpers.AppSettings["EvnoLix.AjaxUploader.RequestEncoding"]; 
			if(!(charencoding==null||charencoding==""))
			{
				reqenc=Encoding.GetEncoding(charencoding);
			}


			byte[] buffer=new byte[65536];
            byte[] headerbuffer=new byte[4096];
            int currentIndex=0;

            //Preload
            byte[] preload=wr.GetPreloadedEntityBody();
            // Any preloaded bytes start the buffer, which is at least 65536 bytes so the reads
            // below still have room to fill it.
            if(preload!=null && preload.Length>0)
            {
                //Copy All Preloaded data to new buffer
                buffer=new byte[Math.Max(preload.Length,65536)];
                Buffer.BlockCopy(preload,0,buffer,0,preload.Length);

                currentIndex=preload.Length;
                currentLength=preload.Length;
            }
            else
            {
                buffer=new byte[65536];
            }

            DateTime lastTime=DateTime.Now;
            TimeSpan timeout=TimeSpan.FromSeconds(12);

            // Fills the buffer until it is full or the whole body has arrived, in reads of at most
            // 4096 bytes that never overrun it. A zero-byte read waits 100 ms and retries, and
            // after 12 seconds without data it throws. currentIndex is the fill level of the
            // buffer and currentLength the count of body bytes received.
            while(buffer.Length>currentIndex && context.Request.ContentLength>currentLength)
            {
                length=wr.ReadEntityBody(headerbuffer,Math.Min(headerbuffer.Length,buffer.Length-currentIndex));
                if(length==0)
                {
                    if((DateTime.Now-lastTime)<timeout)
                    {
                        Thread.Sleep(100);
                    }
                    else
                    {
                        throw new Exception("Error:Failed on ReadEntityBody, unexpected data ending (1) "+(buffer.Length-currentIndex).ToString()+"/"+currentLength.ToString()+"/"+context.Request.ContentLength.ToString());
                    }
                }
                else
                {
                    lastTime=DateTime.Now;
                    Buffer.BlockCopy(headerbuffer,0,buffer,currentIndex,length);
                    currentIndex+=length;
                    currentLength+=length;
                }
            }

			
			// loop thru the buffer to find the boundary

            int manyheader_curindex=0;
            bool manyheader_isContentDispos=false;
            int recordFormLen=0;

            string curstr;
            
            int cur;
            while(true)
            {
                // Scans header lines ending in '\n', each decoded and trimmed. A line containing
                // the boundary starts a part. The line right after it names the file part when it
                // is a Content-Disposition with filename=. Content-Type is then captured, and the
                // first blank line ends the headers, leaving manyheader_curindex at the first
                // content byte.
                cur=Array.IndexOf(buffer,(byte)'\n',manyheader_curindex,currentIndex-manyheader_curindex);
                if(cur==-1)
                {
                    // The file part's headers do not end within the buffer.
                    filename=null;
                    break;
                }
 
                curstr=reqenc.GetString(buffer,manyheader_curindex,cur-manyheader_curindex+1).Trim();
                int old_curindex=manyheader_curindex;
                manyheader_curindex=cur+1;

                if(curstr.IndexOf(boundaryStr)>-1)
                {
                    manyheader_isContentDispos=true;
                    // Offset where this part's boundary line begins. Once the file part is found,
                    // everything before this offset is the form data of earlier parts.
                    recordFormLen=old_curindex;
                }
                else if(manyheader_isContentDispos)
                {
                    manyheader_isContentDispos=false;
                    if(curstr.StartsWith("Content-Disposition:")
                        && curstr.ToLower().IndexOf("filename=")!=-1)
                    {
                        //抓取文件名
                        if(UploadHelpers.ParseFileName(curstr,ref filename))
                        {
                            continue;
                        }
                    }
                }
                if(filename!=null)
                {
                    if(curstr.StartsWith("Content-Type:"))
                    {
                        // 13 is the length of "Content-Type:".
                        filetype=curstr.Substring(13).Trim();
                    }
                    if(curstr=="")
                    {
                        break;
                    }
                }
            }

            if(filename==null)
            {
                throw new Exception("file not found!");
            }

            filename=UploadHelpers.GetFileName(filename);



            //Write previous data
            if(reqstream!=null)
            {
                // Form fields before the file part go into the rewritten body; the file part's own
                // header lines are dropped.
                reqstream.Write(buffer,0,recordFormLen);
            }
            if(manyheader_curindex<currentIndex)
            {
                // Content bytes already in the buffer after the headers start the temp file.
                filestream.Write(buffer,manyheader_curindex,currentIndex-manyheader_curindex);
            }
            
            lastTime=DateTime.Now;
            // The whole buffer is reused for the remaining reads, which go straight to the temp
            // file under the same 12-second stall limit. The file thus ends with the closing
            // delimiter and any later parts, which are cut off below.
            headerbuffer=buffer;
            while(context.Request.ContentLength>currentLength)
            {
                length=wr.ReadEntityBody(headerbuffer,headerbuffer.Length);
                if(length==0)
                {
                    if((DateTime.Now-lastTime)<timeout)
                    {
                        Thread.Sleep(100);
                    }
                    else
                    {
                        throw new Exception("Error:Failed on ReadEntityBody, unexpected data ending (2) "+currentLength.ToString()+"/"+context.Request.ContentLength.ToString());
                    }
                }
                else
                {
                    lastTime=DateTime.Now;
                    currentLength+=length;
                    
                    filestream.Write(headerbuffer,0,length);
                }
            }

            filestream.Flush();

            //find last boundary
            int searchsize=32768;
            // The tail searched is 32768 bytes, widened by a positive _FCCSIZE query value up to
            // the file length. It never starts before the file's first byte.
            string fccsize=context.Request.QueryString["_FCCSIZE"];
            int fcc;
            if(!UploadHelpers.IsNullOrEmpty(fccsize) && int.TryParse(fccsize,out fcc) && fcc>0)
            {
                // No more than the received data is searched.
                searchsize+=(int)Math.Min(fcc,filestream.Length);
            }
            long searchpos=Math.Max(0,filestream.Length-searchsize);
            filestream.Seek(searchpos,SeekOrigin.Begin);

            if(searchsize>headerbuffer.Length)
            {
                headerbuffer=new byte[searchsize];
            }

            length=filestream.Read(headerbuffer,0,searchsize);
            int boundaryindex=0;
            // Matches the boundary only from the start of a line or from the window's first byte,
            // and stops at the first match; boundaryindex -1 means the current line has already
            // failed.
            for(int i=0;i<length;i++)
            {
                byte b=headerbuffer[i];
                if(b==(byte)'\n')
                {
                    boundaryindex=0;
                    continue;
                }
                if(boundaryindex==-1)
                {
                    continue;
                }
                if(boundary[boundaryindex]!=b)
                {
                    boundaryindex=-1;
                    continue;
                }
                boundaryindex++;

                if(boundaryindex==boundary.Length)
                {
                    // Steps back to the two bytes before the matched line, which hold the line
                    // break that comes before every multipart delimiter. Example: a 10-byte
                    // boundary matched at window offsets 100 to 109 gives i = 109 and
                    // boundarystartindex = searchpos + 98.
                    long boundarystartindex=searchpos+i-boundaryindex-1;
                    if(reqstream!=null)
                    {
                        //Write Last Boundary
                        filestream.Seek(boundarystartindex,SeekOrigin.Begin);
                        while(true)
                        {
                            length=filestream.Read(headerbuffer,0,headerbuffer.Length);
                            if(length>0)
                            {
                                reqstream.Write(headerbuffer,0,length);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    filestream.Seek(0,SeekOrigin.Begin);
                    // Cutting the file at the delimiter leaves only the uploaded content.
                    filestream.SetLength(boundarystartindex);
                    return;
                }
            }
            throw new Exception("Invalid form data,last boundary not found!");
		}
	}
	#endregion
}
