/// <summary>
/// A stream that holds back a number of trailing bytes (the footer) while reading
/// from its inner stream, so that they can be retrieved separately.
/// </summary>
internal class ReservedFooterStream : System.IO.Stream
{
	#region Private Fields

	/// <summary>
	/// Holds back the last ReservedFooter bytes read so that a decoder reading through this stream
	/// never sees the trailer. GetFooter returns those bytes at the end.
	/// </summary>
	private bool m_disposed;
	private System.IO.Stream m_innerStream;
	private int m_reservedFooter;
	private byte[] m_footerBuffer;
	private int m_footerLength;
	private bool m_transient;
	private bool m_endOfStream;

	#endregion

	#region Constructors

	/// <summary>
	/// Create a new ReservedFooterStream.
	/// </summary>
	public ReservedFooterStream(System.IO.Stream innerStream)
	{
		if (innerStream == null)
		{
			throw new System.ArgumentNullException("innerStream");
		}
		m_innerStream = innerStream;
	}

	/// <summary>
	/// Runs with disposing false, so the inner stream is never closed from the finalizer.
	/// </summary>
	~ReservedFooterStream()
	{
		Dispose(false);
	}

	#endregion

	#region Public Properties

	public override bool CanRead
	{
		get
		{
			ThrowIfDisposed();
			return m_innerStream.CanRead;
		}
	}

	public override bool CanSeek
	{
		get
		{
			ThrowIfDisposed();
			return m_innerStream.CanSeek;
		}
	}

	public override bool CanWrite
	{
		get
		{
			ThrowIfDisposed();
			return m_innerStream.CanWrite;
		}
	}

	public override long Length
	{
		get
		{
			ThrowIfDisposed();
			return m_innerStream.Length;
		}
	}

	public override long Position
	{
		get
		{
			ThrowIfDisposed();
			return m_innerStream.Position;
		}
		set
		{
			ThrowIfDisposed();
			m_innerStream.Position = value;
		}
	}

	/// <summary>
	/// Gets the wrapped stream.
	/// </summary>
	public System.IO.Stream InnerStream
	{
		get
		{
			ThrowIfDisposed();
			return m_innerStream;
		}
	}

	/// <summary>
	/// Gets or sets the number of trailing bytes held back while reading.
	/// </summary>
	public int ReservedFooter
	{
		get
		{
			ThrowIfDisposed();
			return m_reservedFooter;
		}
		set
		{
			ThrowIfDisposed();
			if (value < 0)
			{
				ArgumentChecks.ThrowArgumentOutOfRangeException("ReservedFooter", value, "The reserved footer size must be greater than zero.");
			}
			// The reservation can change only before the first reserved read fills the footer
			// buffer.
			if (m_footerLength != 0)
			{
				throw new CompressionWrapperException("An attempt was made to set the reserved footer twice.");
			}
			m_reservedFooter = value;
			m_footerBuffer = new byte[value];
		}
	}

	/// <summary>
	/// Gets or sets whether the inner stream is left open when this stream is closed.
	/// </summary>
	public bool Transient
	{
		get
		{
			ThrowIfDisposed();
			return m_transient;
		}
		set
		{
			ThrowIfDisposed();
			m_transient = value;
		}
	}

	#endregion

	#region Public Methods

	public override void Flush()
	{
		ThrowIfDisposed();
		m_innerStream.Flush();
	}

	public override long Seek(long offset, System.IO.SeekOrigin origin)
	{
		ThrowIfDisposed();
		return m_innerStream.Seek(offset, origin);
	}

	public override void SetLength(long value)
	{
		ThrowIfDisposed();
		m_innerStream.SetLength(value);
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		ThrowIfDisposed();

		if (m_endOfStream)
		{
			return 0;
		}

		int read = 0;

		// With no reservation, reads pass straight through.
		if (m_reservedFooter == 0)
		{
			read = m_innerStream.Read(buffer, offset, count);
		}
		else
		{
			// A request no larger than the footer is served through a temporary
			// buffer able to hold the request plus the held-back bytes.
			bool useTemporary = count <= m_reservedFooter;
			// Example: footer 8 and count 4 use a 12-byte temporary. With count 100, data lands
			// directly in the caller's buffer and at most 92 bytes are returned.
			byte[] target = useTemporary ? new byte[m_reservedFooter + count] : buffer;
			int position = useTemporary ? 0 : offset;
			int remaining = useTemporary ? m_reservedFooter + count : count;

			// Start with the bytes held back by the previous read.
			if (m_footerLength > 0)
			{
				System.Array.Copy(m_footerBuffer, 0, target, position, m_footerLength);
				position += m_footerLength;
				remaining -= m_footerLength;
			}

			read = m_footerLength;

			while (remaining > 0)
			{
				int chunk = m_innerStream.Read(target, position, remaining);

				if (chunk == 0)
				{
					break;
				}

				read += chunk;
				position += chunk;
				remaining -= chunk;
			}

			// Fewer bytes than the reservation, counting held-back ones, means the source is
			// shorter than its own footer.
			if (read < m_reservedFooter)
			{
				throw new System.IO.IOException("There is not enough data in the stream.");
			}

			// Keep the last bytes aside; they may be the footer.
			System.Array.Copy(target, position - m_reservedFooter, m_footerBuffer, 0, m_reservedFooter);
			// After the first reserved read the footer buffer is always full. At the true end a
			// read returns 0 with the footer still held.
			m_footerLength = m_reservedFooter;
			read -= m_reservedFooter;

			if (useTemporary)
			{
				System.Array.Copy(target, 0, buffer, offset, read);
			}
		}

		// End of stream is sticky: every later call returns 0 without touching the inner stream.
		// A zero count returns 0 without marking the end.
		if (read == 0 && count > 0)
		{
			m_endOfStream = true;
		}

		return read;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		ThrowIfDisposed();
		m_innerStream.Write(buffer, offset, count);
	}

	/// <summary>
	/// Copies the held-back footer into the buffer.
	/// </summary>
	/// <returns>The number of footer bytes copied.</returns>
	public int GetFooter(byte[] buffer, int index)
	{
		ThrowIfDisposed();

		if (buffer == null)
		{
			throw new System.ArgumentNullException("buffer");
		}
		if (index < 0)
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("index", index, "The index cannot be less than zero.");
		}
		// The buffer must have room for the whole reservation, even before any read has filled it.
		if (buffer.Length - index < ReservedFooter)
		{
			throw new System.ArgumentException("The buffer cannot hold all the buffered footer.", "buffer");
		}
		if (ReservedFooter > 0)
		{
			System.Array.Copy(m_footerBuffer, 0, buffer, index, ReservedFooter);
		}

		return ReservedFooter;
	}

	public override void Close()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}

	#endregion

	#region Protected Methods

	protected new virtual void Dispose(bool disposing)
	{
		if (!m_disposed)
		{
			// A transient stream leaves its inner stream open on close.
			if (disposing && !m_transient)
			{
				m_innerStream.Close();
			}
			// Dropping the reference makes every later member call throw.
			m_innerStream = null;
			m_disposed = true;
		}
	}

	#endregion

	#region Private Methods

	private void ThrowIfDisposed()
	{
		if (m_disposed)
		{
			throw new System.ObjectDisposedException("TransientStream", "Cannot access a stream once it has been closed.");
		}
		if (m_innerStream == null)
		{
			throw new System.InvalidOperationException("An attempt was made to dispose of a non-initialized FormattedChecksumStream.");
		}
	}

	#endregion
}
