/*
 * Wraps the ASP.NET worker request so the body is read either through a RequestUploadReader
 * (stream mode) or straight from the wrapped request. Reads from the wrapped request are counted
 * into an UploadStatus and slowed to an optional configured rate. EntityBodyHelper creates the
 * wrapper and casts back to it, so every HttpWorkerRequest passed to its other methods must be one
 * it created. The switch to stream mode must happen before the first ReadEntityBody call; after
 * that it is skipped.
 */
using System;
using System.Web;
using System.Threading;



namespace EvnoLix
{
	#region EntityBodyHelper

	/// <summary>
	/// Returns an HttpRequestWrapper that provides the incoming request data 
	/// in stream mode.
	/// </summary>
	internal class EntityBodyHelper
	{
		public static HttpWorkerRequest New(HttpWorkerRequest wr, UploadStatus status)
		{
			return new ThrottledWorkerRequest(wr, status);
		}
		public static void ChangeToStreamModeIfNeeded(HttpWorkerRequest wr, HttpContext context)
		{
			((ThrottledWorkerRequest) wr).ChangeToStreamModeIfNeeded(context);
		}

		public static bool IsStreamMode(HttpWorkerRequest wr)
		{
			return ((ThrottledWorkerRequest)wr).IsStreamMode;
		}

		public static bool IsReadEntityBodyCalled(HttpWorkerRequest wr)
		{
			return ((ThrottledWorkerRequest)wr).IsReadEntityBodyCalled;
		}

	}

	internal class ThrottledWorkerRequest:WorkerRequestForwarder
	{
		DateTime _startTime;
        UploadStatus _status;
        /// <summary>
        /// Read once for the type from the app setting; a missing or non-numeric value leaves
        /// throttling off, because bandwidthint then stays 0.
        /// </summary>
        static string _bandwidth=UploadHelpers.AppSettings["EvnoLix.AjaxUploader.UploadSpeedKB"];
        int bandwidthint=0;

		RequestUploadReader _processor;
		bool _readEntityBodyCalled;


		public ThrottledWorkerRequest(HttpWorkerRequest wr, UploadStatus status):base(wr)
		{
            this._startTime=DateTime.Now;
            this._status=status;

            // Bytes the server already holds count as uploaded from the start, so the rate check
            // below includes them.
            byte[] buffer=wr.GetPreloadedEntityBody();
            if(buffer!=null)
            {
                status.UploadedLength=buffer.Length;
            }

            if(!UploadHelpers.IsNullOrEmpty(_bandwidth))
            {
                try
                {
                    this.bandwidthint=int.Parse(_bandwidth);
                }
                catch{}
            }
		}

		public void ChangeToStreamModeIfNeeded(HttpContext context)
		{
			// Once part of the body has been read through the wrapped request, a reader could no
			// longer see all of it, so the request stays in normal mode.
			if (IsReadEntityBodyCalled)
			{
				return;
			}

			RequestUploadReader processor = new RequestUploadReader(context);
			// A false result means the reader declined the request; _processor stays null and
			// IsStreamMode stays false.
			if (!processor.LoadRequest(this))
			{
				return;
			}

			//Ensure that we only call LoadRequest once per request
			context.Items[typeof(RequestUploadReader)]=processor;
			this._processor=processor;
		}

		public bool IsStreamMode
		{
			get
			{
				return this._processor!=null;
			}
		}

		public override byte[] GetPreloadedEntityBody()
		{
			if (this._processor!=null)
			{
				return this._processor.GetPreloadedEntityBody();
			}
			else
			{
				return this._wr.GetPreloadedEntityBody();
			}
		}

		public override string ToString()
		{
			return "Wrapped,IsStreamMode:"+this.IsStreamMode.ToString();
		}

		public bool IsReadEntityBodyCalled
		{
			get
			{
				return this._readEntityBodyCalled;
			}
		}

		public override int ReadEntityBody(byte[] buffer, int size)
		{
			this._readEntityBodyCalled=true;

			// In stream mode reads go to the reader, and neither the throttle nor the _status
			// count below applies.
			if(this._processor!=null)
			{
				return this._processor.ReadEntityBody(buffer,size);
			}
			else
			{
                int read= this._wr.ReadEntityBody(buffer,size);
                this._status.UploadedLength+=read;
                if(bandwidthint>0)
                {
                    while(true)
                    {
                        TimeSpan span=DateTime.Now-this._startTime;
                        if(span.TotalSeconds>0)
                        {
                            // This is the average rate since construction in bytes per second, and
                            // the limit is the setting times 1000. With a setting of 50 and 150000
                            // bytes after 2 s, 75000 exceeds 50000, so the loop sleeps 10 ms at a
                            // time until about 3 s have passed.
                            double currentspeed=this._status.UploadedLength/span.TotalSeconds;

                            double maxspeed=bandwidthint*1000;

                            if(currentspeed>maxspeed)
                            {
                                Thread.Sleep(10);
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            // When no time has passed yet the rate can't be computed, so more than
                            // the setting times 1024 bytes waits a whole second.
                            if(this._status.UploadedLength>bandwidthint*1024)
                            {
                                    Thread.Sleep(1000);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                return read;
			}
		}
	}
	#endregion
}
