/*
 * Wraps an HttpWorkerRequest and relays every overridden member to it unchanged, returning its
 * results as is. Because _wr is protected and the class isn't sealed, a derived class can override
 * one member, such as an entity body read, and still reach the inner request for the rest. No
 * member adds checks, buffering or state of its own.
 */
using System;
using System.Web;

namespace EvnoLix
{
	/// <summary>
	/// Passes every call on to the wrapped worker request.
	/// </summary>
	internal class WorkerRequestForwarder:HttpWorkerRequest
	{
		/// <summary>
		/// Set once in the constructor; nothing here checks it for null, so a null request makes
		/// every member throw NullReferenceException.
		/// </summary>
		protected HttpWorkerRequest _wr;

		public WorkerRequestForwarder(HttpWorkerRequest wr)
		{
			this._wr=wr;
		}

		/// <summary>
		/// The byte count comes straight from the inner request; no total is kept here, so
		/// GetBytesRead also reports the inner request's figure.
		/// </summary>
		public override int ReadEntityBody(byte[] buffer, int size)
		{
			return this._wr.ReadEntityBody(buffer,size);
		}

		public override string GetAppPath()
		{
			return this._wr.GetAppPath();
		}

		public override void CloseConnection()
		{
			this._wr.CloseConnection();
		}

		public override string GetAppPathTranslated()
		{
			return this._wr.GetAppPathTranslated();
		}

		public override string GetAppPoolID()
		{
			return this._wr.GetAppPoolID();
		}

		public override long GetBytesRead()
		{
			return this._wr.GetBytesRead();
		}

		public override byte[] GetClientCertificate()
		{
			return this._wr.GetClientCertificate();
		}

		public override byte[] GetClientCertificateBinaryIssuer()
		{
			return this._wr.GetClientCertificateBinaryIssuer();
		}

		public override int GetClientCertificateEncoding()
		{
			return this._wr.GetClientCertificateEncoding();
		}

		public override byte[] GetClientCertificatePublicKey()
		{
			return this._wr.GetClientCertificatePublicKey();
		}

		public override DateTime GetClientCertificateValidFrom()
		{
			return this._wr.GetClientCertificateValidFrom();
		}

		public override DateTime GetClientCertificateValidUntil()
		{
			return this._wr.GetClientCertificateValidUntil();
		}

		public override long GetConnectionID()
		{
			return this._wr.GetConnectionID();
		}

		public override string GetFilePath()
		{
			return this._wr.GetFilePath();
		}

		public override string GetFilePathTranslated()
		{
			return this._wr.GetFilePathTranslated();
		}

		/// <summary>
		/// The index is passed on without range checking.
		/// </summary>
		public override string GetKnownRequestHeader(int index)
		{
			return this._wr.GetKnownRequestHeader(index);
		}

		public override string GetPathInfo()
		{
			return this._wr.GetPathInfo();
		}

		/// <summary>
		/// Returns the inner request's preloaded bytes; the buffer-filling overload and the length
		/// further down are relayed the same way.
		/// </summary>
		public override byte[] GetPreloadedEntityBody()
		{
			return this._wr.GetPreloadedEntityBody();
		}

		public override string GetProtocol()
		{
			return this._wr.GetProtocol();
		}

		public override byte[] GetQueryStringRawBytes()
		{
			return this._wr.GetQueryStringRawBytes();
		}

		public override string GetRemoteName()
		{
			return this._wr.GetRemoteName();
		}

		public override int GetRequestReason()
		{
			return this._wr.GetRequestReason();
		}

		public override string GetServerName()
		{
			return this._wr.GetServerName();
		}

		/// <summary>
		/// The name goes through unchanged, with no null check here.
		/// </summary>
		public override string GetServerVariable(string name)
		{
			return this._wr.GetServerVariable(name);
		}

		public override string GetUnknownRequestHeader(string name)
		{
			return this._wr.GetUnknownRequestHeader(name);
		}

		public override string[][] GetUnknownRequestHeaders()
		{
			return this._wr.GetUnknownRequestHeaders();
		}

		public override long GetUrlContextID()
		{
			return this._wr.GetUrlContextID();
		}

		public override IntPtr GetUserToken()
		{
			return this._wr.GetUserToken();
		}

		public override IntPtr GetVirtualPathToken()
		{
			return this._wr.GetVirtualPathToken();
		}

		/// <summary>
		/// Response state queries like this report the inner request's state, since sends are also
		/// relayed.
		/// </summary>
		public override bool HeadersSent()
		{
			return this._wr.HeadersSent();
		}

		public override bool IsClientConnected()
		{
			return this._wr.IsClientConnected();
		}

		public override bool IsEntireEntityBodyIsPreloaded()
		{
			return this._wr.IsEntireEntityBodyIsPreloaded();
		}

		public override bool IsSecure()
		{
			return this._wr.IsSecure();
		}

		/// <summary>
		/// Configuration paths are read from the inner request on each access, not cached.
		/// </summary>
		public override string MachineConfigPath
		{
			get
			{
				return this._wr.MachineConfigPath;
			}
		}

		public override string MachineInstallDirectory
		{
			get
			{
				return this._wr.MachineInstallDirectory;
			}
		}

		/// <summary>
		/// Path mapping is left entirely to the inner request.
		/// </summary>
		public override string MapPath(string virtualPath)
		{
			return this._wr.MapPath(virtualPath);
		}

		/// <summary>
		/// The int overload; the long overload near the end of the class relays the same way.
		/// </summary>
		public override void SendCalculatedContentLength(int contentLength)
		{
			this._wr.SendCalculatedContentLength(contentLength);
		}

		public override void SendResponseFromMemory(IntPtr data, int length)
		{
			this._wr.SendResponseFromMemory(data,length);
		}

		/// <summary>
		/// The callback and its extra data are registered on the inner request as given.
		/// </summary>
		public override void SetEndOfSendNotification(HttpWorkerRequest.EndOfSendNotification callback, object extraData)
		{
			this._wr.SetEndOfSendNotification(callback,extraData);
		}

		public override string GetUriPath()
		{
			return this._wr.GetUriPath();
		}

		public override string GetQueryString()
		{
			return this._wr.GetQueryString();
		}

		public override string GetRawUrl()
		{
			return this._wr.GetRawUrl();
		}

		public override string GetHttpVerbName()
		{
			return this._wr.GetHttpVerbName();
		}

		public override string GetHttpVersion()
		{
			return this._wr.GetHttpVersion();
		}

		public override string GetRemoteAddress()
		{
			return this._wr.GetRemoteAddress();
		}

		public override int GetRemotePort()
		{
			return this._wr.GetRemotePort();
		}

		public override string GetLocalAddress()
		{
			return this._wr.GetLocalAddress();
		}

		public override int GetLocalPort()
		{
			return this._wr.GetLocalPort();
		}

		public override void SendStatus(int statusCode, string statusDescription)
		{
			this._wr.SendStatus(statusCode,statusDescription);
		}

		public override void SendKnownResponseHeader(int index, string value)
		{
			this._wr.SendKnownResponseHeader(index,value);
		}

		public override void SendUnknownResponseHeader(string name, string value)
		{
			this._wr.SendUnknownResponseHeader(name,value);
		}

		/// <summary>
		/// Both memory overloads, byte array and pointer, pass data and length unchanged.
		/// </summary>
		public override void SendResponseFromMemory(byte[] data, int length)
		{
			this._wr.SendResponseFromMemory(data,length);
		}

		/// <summary>
		/// File sends relay the name or handle with offset and length untouched.
		/// </summary>
		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			this._wr.SendResponseFromFile(filename,offset,length);
		}

		public override void SendResponseFromFile(IntPtr handle, long offset, long length)
		{
			this._wr.SendResponseFromFile(handle,offset,length);
		}

		/// <summary>
		/// finalFlush is relayed as is, so the inner request decides what a final flush does.
		/// </summary>
		public override void FlushResponse(bool finalFlush)
		{
			this._wr.FlushResponse(finalFlush);
		}

		/// <summary>
		/// Ending the request is relayed; the wrapper keeps nothing to release.
		/// </summary>
		public override void EndOfRequest()
		{
			this._wr.EndOfRequest();
		}

		/// <summary>
		/// The offset overload of the body read, relayed with all three arguments.
		/// </summary>
		public override int ReadEntityBody(byte[] buffer, int offset, int size)
		{
			return this._wr.ReadEntityBody(buffer,offset,size);
		}

		public override int GetPreloadedEntityBody(byte[] buffer, int offset)
		{
			return this._wr.GetPreloadedEntityBody(buffer,offset);
		}

		public override int GetPreloadedEntityBodyLength()
		{
			return this._wr.GetPreloadedEntityBodyLength();
		}

		/// <summary>
		/// The total length comes from the inner request, not from bytes read through this wrapper.
		/// </summary>
		public override int GetTotalEntityBodyLength()
		{
			return this._wr.GetTotalEntityBodyLength();
		}

		/// <summary>
		/// Returns the inner request's trace identifier.
		/// </summary>
		public override Guid RequestTraceIdentifier
		{
			get
			{
				return this._wr.RequestTraceIdentifier;
			}
		}

		public override string RootWebConfigPath
		{
			get
			{
				return this._wr.RootWebConfigPath;
			}
		}

		/// <summary>
		/// The long overload of the content length send, relayed like the int one.
		/// </summary>
		public override void SendCalculatedContentLength(long contentLength)
		{
			this._wr.SendCalculatedContentLength(contentLength);
		}
	}
}
