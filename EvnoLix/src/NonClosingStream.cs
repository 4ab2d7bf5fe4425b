using System;
using System.IO;

/// <summary>
/// Closing or disposing this wrapper leaves the inner stream open. Until then every member passes
/// straight through; afterwards every member throws ObjectDisposedException.
/// </summary>
internal class NonClosingStream : Stream
{
	bool disposed = false;
	Stream innerStream;
	
	public NonClosingStream(Stream innerStream)
	{
		if(innerStream == null)
			throw new ArgumentNullException("innerStream");
		this.innerStream = innerStream;
	}
	
	public override bool CanRead
	{
		get
		{
			ThrowIfDisposed();
			return innerStream.CanRead;
		}
	}
	
	public override bool CanSeek
	{
		get
		{
			ThrowIfDisposed();
			return innerStream.CanSeek;
		}
	}
	
	public override bool CanWrite
	{
		get
		{
			ThrowIfDisposed();
			return innerStream.CanWrite;
		}
	}

	public override long Length
	{
		get
		{
			ThrowIfDisposed();
			return innerStream.Length;
		}
	}

	public override long Position
	{
		get
		{
			ThrowIfDisposed();
			return innerStream.Position;
		}
		set
		{
			ThrowIfDisposed();
			innerStream.Position = value;
		}
	}

	public override void Flush()
	{
		ThrowIfDisposed();
		innerStream.Flush();
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		ThrowIfDisposed();
		return innerStream.Seek(offset, origin);
	}

	public override void SetLength(long value)
	{
		ThrowIfDisposed();
		innerStream.SetLength(value);
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		ThrowIfDisposed();
		return innerStream.Read(buffer, offset, count);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		ThrowIfDisposed();
		innerStream.Write(buffer, offset, count);
	}

	public override int ReadByte()
	{
		ThrowIfDisposed();
		return innerStream.ReadByte();
	}
	
	public override void WriteByte(byte value)
	{
		ThrowIfDisposed();
		innerStream.WriteByte(value);
	}

	/// <summary>
	/// Detaches the inner stream without closing it.
	/// </summary>
	public override void Close()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	
	/// <summary>
	/// Releases the reference to the inner stream without closing it.
	/// </summary>
	/// <param name="disposing">True when called from Close; false when called from the finalizer.</param>
	protected virtual void Dispose(bool disposing)
	{
		if(!disposed)
		{
			// Only the reference is dropped. The inner stream is neither flushed nor closed, so it
			// remains the caller's to close.
			innerStream = null;
			disposed = true;
		}
	}

	/// <summary>
	/// Throws an exception if the object is disposed.
	/// </summary>
	void ThrowIfDisposed()
	{
		if(disposed)
			throw new ObjectDisposedException("TransientStream",
				"Cannot access a stream once it has been closed.");
	}

	/// <summary>
	/// Keeps instances from being created without an inner stream.
	/// </summary>
	private NonClosingStream()
	{
	}

	/// <summary>
	/// Releases unmanaged resources held by an instance of this class.
	/// </summary>
	~NonClosingStream()
	{
		// The finalizer only marks the wrapper disposed and never touches the inner stream.
		Dispose(false);
	}
}
