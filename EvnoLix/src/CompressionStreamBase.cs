using System;
using System.IO;

/// <summary>
/// Base of the formatted compressed streams: a header, the compressed body and a footer. The
/// first Write writes the header and the first Read reads it; the stream the subclass returns
/// from WriteHeader or ReadHeader carries the body. Reading through a ReservedFooterStream keeps
/// the footer, once reserved, away from the body; Close ends the body and writes the footer.
/// </summary>
internal abstract class CompressionStreamBase : Stream
{
	/// <summary>
	/// The body stream returned by ReadHeader or WriteHeader, null before the header.
	/// </summary>
	protected Stream m_compressionStream;

	/// <summary>
	/// The number of bytes read from the body.
	/// </summary>
	protected long m_decompressedBytes;

	private Stream m_innerStream;
	private ReservedFooterStream m_footerStream;
	private bool m_writing;
	private bool m_footerRead;
	private bool m_transient;
	private bool m_disposed;

	protected CompressionStreamBase(Stream inner)
	{
		if (inner == null)
			throw new ArgumentNullException("inner");
		m_innerStream = inner;
		m_footerStream = new ReservedFooterStream(inner);
		m_footerStream.Transient = true;
	}

	/// <summary>
	/// Gets or sets whether Close leaves the inner stream open.
	/// </summary>
	public bool Transient
	{
		get { ThrowIfDisposed(); return m_transient; }
		set { ThrowIfDisposed(); m_transient = value; }
	}

	public override bool CanRead
	{
		get { ThrowIfDisposed(); return !m_writing && m_innerStream.CanRead; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { ThrowIfDisposed(); return (m_writing || m_compressionStream == null) && m_innerStream.CanWrite; }
	}

	public override long Length
	{
		get { throw new NotSupportedException("A compressed stream is not seekable."); }
	}

	public override long Position
	{
		get { throw new NotSupportedException("A compressed stream is not seekable."); }
		set { throw new NotSupportedException("A compressed stream is not seekable."); }
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException("A compressed stream is not seekable.");
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException("A compressed stream is not seekable.");
	}

	public override void Flush()
	{
		ThrowIfDisposed();
		if (m_writing)
			m_compressionStream.Flush();
		m_innerStream.Flush();
	}

	/// <summary>
	/// Reads decompressed data; the footer is read once the body is at its end.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count)
	{
		ThrowIfDisposed();
		if (m_writing)
			throw new NotSupportedException("The stream is being written to and cannot be read.");
		ReadDataBeforeHeader();

		int read = m_compressionStream.Read(buffer, offset, count);
		m_decompressedBytes += read;

		if (read == 0 && count > 0 && !m_footerRead)
		{
			m_footerRead = true;
			ReadFooter(m_footerStream);
		}
		return read;
	}

	/// <summary>
	/// Writes data to compress, after the header on the first call.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count)
	{
		ThrowIfDisposed();
		if (m_compressionStream == null)
			WriteHeaderImmediately();
		else if (!m_writing)
			throw new NotSupportedException("The stream is being read from and cannot be written to.");
		m_compressionStream.Write(buffer, offset, count);
	}

	/// <summary>
	/// Reads the header from the inner stream, prepared to carry the body.
	/// </summary>
	protected abstract Stream ReadHeader(Stream stream);

	/// <summary>
	/// Writes the header to the inner stream and returns the stream the body is written to.
	/// </summary>
	protected abstract Stream WriteHeader(Stream stream);

	/// <summary>
	/// Reads and checks the footer once the body has been read.
	/// </summary>
	protected abstract void ReadFooter(Stream stream);

	/// <summary>
	/// Writes the footer once the body is complete.
	/// </summary>
	protected abstract void WriteFooter(Stream stream);

	/// <summary>
	/// Reads the header now, if it has not been read yet.
	/// </summary>
	protected void ReadDataBeforeHeader()
	{
		if (m_compressionStream == null)
			m_compressionStream = ReadHeader(m_footerStream);
	}

	/// <summary>
	/// Holds the last size bytes of the inner stream back from the body.
	/// </summary>
	protected void ReserveFooter(int size)
	{
		m_footerStream.ReservedFooter = size;
	}

	/// <summary>
	/// Copies the reserved footer into the buffer.
	/// </summary>
	protected void ReadDataAfterFooter(byte[] buffer, int offset)
	{
		m_footerStream.GetFooter(buffer, offset);
	}

	/// <summary>
	/// Writes the header now, before any data.
	/// </summary>
	protected void WriteHeaderImmediately()
	{
		m_compressionStream = WriteHeader(m_footerStream);
		m_writing = true;
	}

	protected override void Dispose(bool disposing)
	{
		if (!m_disposed && disposing)
		{
			m_disposed = true;
			try
			{
				if (m_compressionStream != null)
				{
					m_compressionStream.Close();
					if (m_writing)
					{
						WriteFooter(m_footerStream);
						m_innerStream.Flush();
					}
				}
			}
			finally
			{
				m_footerStream.Close();
				if (!m_transient)
					m_innerStream.Close();
			}
		}
		base.Dispose(disposing);
	}

	private void ThrowIfDisposed()
	{
		if (m_disposed)
			throw new ObjectDisposedException("CompressionStreamBase", "Cannot access a stream once it has been closed.");
	}
}
