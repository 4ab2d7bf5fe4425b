/// <summary>
/// The XceedCompressedStream class represents a stream that compresses/decompresses data using the CompressionMethod Deflated, Deflate64 and Stored algorithms. 
/// </summary>
internal class XceedCompressedStream : CompressionStreamBase
{

	#region Constructors

	/// <summary>
	/// Create a new XceedCompressedStream.
	/// </summary>
	public XceedCompressedStream(System.IO.Stream inner, Xceed.Compression.CompressionMethod method, Xceed.Compression.CompressionLevel level) : base(inner)
	{
		// Stream layout: one token byte, the compressed data, then a 4-byte little-endian Adler-32
		// trailer.
		if (null == inner)
		{
			throw new System.ArgumentNullException("inner");
		}
		if (!System.Enum.IsDefined(typeof(Xceed.Compression.CompressionMethod), method))
		{
			throw new System.ArgumentException("An attempt was made to use an unknown compression method.", "method");
		}
		if (!System.Enum.IsDefined(typeof(Xceed.Compression.CompressionLevel), level))
		{
			throw new System.ArgumentException("An attempt was made to use an unknown compression level.", "level");
		}
		m_method = method;
		m_level = level;
	}
	/// <summary>
	/// Create a new XceedCompressedStream.
	/// </summary>
	public XceedCompressedStream(System.IO.Stream inner) : this(inner, Xceed.Compression.CompressionMethod.Deflated, Xceed.Compression.CompressionLevel.Highest)
	{
	}
	/// <summary>
	/// Create a new XceedCompressedStream.
	/// </summary>
	public XceedCompressedStream(System.IO.Stream inner, Xceed.Compression.CompressionMethod method, Xceed.Compression.CompressionLevel level, bool readHeader) : base(inner)
	{
		if (null == inner)
		{
			throw new System.ArgumentNullException("inner");
		}
		if (!System.Enum.IsDefined(typeof(Xceed.Compression.CompressionMethod), method))
		{
			throw new System.ArgumentException("An attempt was made to use an unknown compression method.", "method");
		}
		if (!System.Enum.IsDefined(typeof(Xceed.Compression.CompressionLevel), level))
		{
			throw new System.ArgumentException("An attempt was made to use an unknown compression level.", "level");
		}
		if (readHeader && !inner.CanRead)
		{
			throw new System.ArgumentException("An attempt was made to read the header while the inner stream was not readable.", "inner");
		}
		m_method = method;
		m_level = level;
		if (readHeader)
		{
			// Since we are about to read the header, we can ask the 
			// base class to buffer the header (if any) for us.
			ReadDataBeforeHeader();
		}
	}
	/// <summary>
	/// Create a new XceedCompressedStream whose Adler32 checksum starts at the given value.
	/// </summary>
	internal XceedCompressedStream(System.IO.Stream inner, Xceed.Compression.CompressionMethod method, Xceed.Compression.CompressionLevel level, bool readHeader, int initialAdler32) : this(inner, method, level, readHeader)
	{
		// Seeds the Adler-32 on both reading and writing, so writer and reader must use the same
		// seed.
		m_initialAdler32 = initialAdler32;
	}

	#endregion

	#region Public Methods

	/// <summary>
	/// Compresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to compress.</param>
	/// <returns>The bytes after being compressed.</returns>
	public static byte[] Compress(byte[] buffer)
	{
		if (null == buffer)
		{
			throw new System.ArgumentNullException("buffer");
		}

		// Use default values
		return Compress(buffer, 0, buffer.Length, Xceed.Compression.CompressionMethod.Deflated, Xceed.Compression.CompressionLevel.Highest);
	}
	/// <summary>
	/// Compresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to compress.</param>
	/// <returns>The bytes after being compressed.</returns>
	public static byte[] Compress(byte[] buffer, Xceed.Compression.CompressionMethod method, Xceed.Compression.CompressionLevel level)
	{
		if (null == buffer)
		{
			throw new System.ArgumentNullException("buffer");
		}

		return Compress(buffer, 0, buffer.Length, method, level);
	}
	/// <summary>
	/// Compresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to compress.</param>
	/// <param name="offset">The index position in buffer to begin copying bytes from.</param>
	/// <param name="count">The maximum number of bytes to read from buffer.</param>
	/// <returns>The bytes after being compressed.</returns>
	public static byte[] Compress(byte[] buffer, int offset, int count, Xceed.Compression.CompressionMethod method, Xceed.Compression.CompressionLevel level)
	{
		if (null == buffer)
		{
			throw new System.ArgumentNullException("buffer");
		}
		if (offset < 0)
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("offset", offset, "The offset parameter cannot be less than zero.");
		}
		if (count < 0)
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter cannot be less than zero.");
		}
		if (count > (buffer.Length - offset))
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");
		}
		if (!System.Enum.IsDefined(typeof(Xceed.Compression.CompressionMethod), method))
		{
			// The method is checked here so a bad value fails before any stream is created. The
			// level is checked by the constructor.
			ArgumentChecks.ThrowArgumentOutOfRangeException("method", method, "An attempt was made to use an unknown compression method.");
		}

		System.IO.MemoryStream ms = new System.IO.MemoryStream();
		// MemoryStream.ToArray below works even if disposing x closed ms.
		using (XceedCompressedStream x = new XceedCompressedStream(ms, method, level))
		{
			x.Write(buffer, offset, count);
		}

		return ms.ToArray();
	}
	/// <summary>
	/// Decompresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to decompress.</param>
	/// <returns>The bytes after being decompressed.</returns>
	public static byte[] Decompress(byte[] buffer)
	{
		if (null == buffer)
		{
			throw new System.ArgumentNullException("buffer");
		}

		return Decompress(buffer, 0, buffer.Length);
	}
	/// <summary>
	/// Decompresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to decompress.</param>
	/// <param name="offset">The index position in buffer to begin copying bytes from.</param>
	/// <param name="count">The maximum number of bytes to read from buffer.</param>
	/// <returns>The bytes after being decompressed.</returns>
	public static byte[] Decompress(byte[] buffer, int offset, int count)
	{
		if (null == buffer)
		{
			throw new System.ArgumentNullException("buffer");
		}
		if (offset < 0)
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("offset", offset, "The offset parameter cannot be less than zero.");
		}
		if (count < 0)
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter cannot be less than zero.");
		}
		if (count > (buffer.Length - offset))
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");
		}

		byte[] output = new byte[0];
		using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer, offset, count))
		{
			using (System.IO.MemoryStream output_ms = new System.IO.MemoryStream())
			{
				using (XceedCompressedStream x = new XceedCompressedStream(ms))
				{
					// The size only affects chunking of the output.
					byte[] output_buffer = new byte[32786];
					int output_read = 0;
					while ((output_read = x.Read(output_buffer, 0, output_buffer.Length)) > 0)
					{
						output_ms.Write(output_buffer, 0, output_read);
					}
				}
				output = output_ms.ToArray();
			}
		}

		return output;
	}

	#endregion

	#region Protected Methods

	/// <summary>
	/// Read in a header record
	/// </summary>
	protected override System.IO.Stream ReadHeader(System.IO.Stream stream)
	{
		int token = -1;

		try
		{
			// A failed read is treated like end of data, so an empty or unreadable source yields
			// an empty stream.
			token = stream.ReadByte();
		}
		catch
		{
		}

		if (-1 == token)
		{
			return new NonClosingStream(stream);
		}

		// The 4-byte trailer is reserved only once a token byte is known to exist.
		ReserveFooter(4);

		// Is this token encrypted? Unsupported.
		if ((token & 1) != 0)
		{
			throw new System.NotSupportedException("An attempt was made to decompress an encrypted stream.");
		}
		// These bits are reserved and should not have data written to them in other 
		// streams. This is to make it easier to add new compression method identifiers
		// to the stream.
		if ((token & 14) != 0)
		{
			throw new System.NotSupportedException("The XceedCompressedStream does not support having data written in its reserved bits.");
		}
		// Try to match to a known compression method.
		CompressionStream compressionStream = null;
		// The high nibble selects the method. Example: token 0x00 is Deflated, 0x10 Stored, 0x30
		// Deflate64; 0x20 is rejected.
		switch ((token >> 4))
		{
			case 0x00: // Deflated
				compressionStream = new CompressionStream(stream, Xceed.Compression.CompressionMethod.Deflated, m_level);
				break;
			case 0x01: // Stored
				compressionStream = new CompressionStream(stream, Xceed.Compression.CompressionMethod.Stored, m_level);
				break;
			case 0x02: // BurrowsWheeler
				throw new System.NotSupportedException("An attempt was made to use an unsupported compression method. XceedCompressedStream does not support the BurrowsWheeler compression method.");
			case 0x03:  // Deflate64 
				compressionStream = new CompressionStream(stream, Xceed.Compression.CompressionMethod.Deflated64, m_level);
				break;
			default:
				// Unknown or unsupported compression method.
				throw new System.NotSupportedException("An attempt was made to use an unknown compression method.");
		}
		// Keeps the inner stream open when the compression stream closes, so the trailer can still
		// be handled.
		compressionStream.Transient = true;

		// The seed must match the writer's, or the trailer check fails.
		return new ChecksumStream(compressionStream, Xceed.Compression.Formats.ChecksumType.Adler32, 0, m_initialAdler32);
	}
	/// <summary>
	/// Write out a header record
	/// </summary>
	protected override System.IO.Stream WriteHeader(System.IO.Stream stream)
	{
		int token = 0;
		int method = 0;
		switch (m_method)
		{
			case Xceed.Compression.CompressionMethod.Deflated:
				method = 0;
				break;
			case Xceed.Compression.CompressionMethod.Stored:
				method = 1;
				break;
			case Xceed.Compression.CompressionMethod.Deflated64:
				method = 3;
				break;
			default:
				// Unknown or unsupported compression method.
				throw new System.NotSupportedException("An attempt was made to use an unsupported compression method. The XceedCompressedStream only supports the Deflate, Deflate64 and Stored compression methods.");
		}

		// The token byte goes straight to the inner stream, ahead of anything emitted through the
		// compression stream.
		CompressionStream compressionStream = new CompressionStream(stream, m_method, m_level);

		// Only the method nibble is set, leaving the encryption and reserved bits zero. Example:
		// Deflated64 writes 0x30.
		token |= method << 4;
		// Do not support encryption so skip that bit.
		// Skip the reserved bits as well.

		stream.WriteByte((byte)(token & 0x00ff));

		compressionStream.Transient = true;

		return new ChecksumStream(compressionStream, Xceed.Compression.Formats.ChecksumType.Adler32, 0, m_initialAdler32);
	}

	/// <summary>
	/// Read in a footer record.
	/// </summary>
	protected override void ReadFooter(System.IO.Stream stream)
	{
		// An empty payload skips the trailer check, as in the gzip format.
		if (m_decompressedBytes > 0)
		{
			byte[] footerBuffer = new byte[4];

			ReadDataAfterFooter(footerBuffer, 0);

			uint adler32 = System.BitConverter.ToUInt32(footerBuffer, 0);
			ChecksumStream checksum = m_compressionStream as ChecksumStream;

			// The stored uint is cast to int to compare bit patterns with the signed Checksum.
			if ((int)adler32 != checksum.Checksum)
			{
				throw new System.IO.IOException("The calculated checksum differs from the stored checksum.");
			}
		}
	}

	/// <summary>
	/// Write out a footer record.
	/// </summary>
	protected override void WriteFooter(System.IO.Stream stream)
	{
		ChecksumStream checksum = m_compressionStream as ChecksumStream;

		// The trailer is the little-endian Adler-32 of the uncompressed data.
		stream.Write(System.BitConverter.GetBytes((uint)checksum.Checksum), 0, 4);
	}

	#endregion

	#region Private Fields

	private int m_initialAdler32;
	private Xceed.Compression.CompressionMethod m_method = Xceed.Compression.CompressionMethod.Deflated;
	private Xceed.Compression.CompressionLevel m_level = Xceed.Compression.CompressionLevel.Highest;

	#endregion
}

/// <summary>
/// The HeaderlessCompressedStream class represents a stream that compresses/decompresses data like XceedCompressedStream and starts its Adler32 checksum computation at 1. 
/// </summary>
internal class HeaderlessCompressedStream : XceedCompressedStream
{
	#region Constructors

	/// <summary>
	/// Create a new HeaderlessCompressedStream.
	/// </summary>
	public HeaderlessCompressedStream(System.IO.Stream inner, Xceed.Compression.CompressionMethod method, Xceed.Compression.CompressionLevel level) : base(inner, method, level, false, 1)
	{
	}
	/// <summary>
	/// Create a new HeaderlessCompressedStream.
	/// </summary>
	public HeaderlessCompressedStream(System.IO.Stream inner) : base(inner, Xceed.Compression.CompressionMethod.Deflated, Xceed.Compression.CompressionLevel.Highest, false, 1)
	{
	}
	/// <summary>
	/// Create a new HeaderlessCompressedStream.
	/// </summary>
	public HeaderlessCompressedStream(System.IO.Stream inner, Xceed.Compression.CompressionMethod method, Xceed.Compression.CompressionLevel level, bool readHeader) : base(inner, method, level, readHeader, 1)
	{
	}

	#endregion
	
	#region Public Methods

	/// <summary>
	/// Compresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to compress.</param>
	/// <returns>The bytes after being compressed.</returns>
	public static new byte[] Compress(byte[] buffer)
	{
		if (null == buffer)
		{
			throw new System.ArgumentNullException("buffer");
		}

		// Use default values
		return Compress(buffer, 0, buffer.Length, Xceed.Compression.CompressionMethod.Deflated, Xceed.Compression.CompressionLevel.Highest);
	}
	/// <summary>
	/// Compresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to compress.</param>
	/// <returns>The bytes after being compressed.</returns>
	public static new byte[] Compress(byte[] buffer, Xceed.Compression.CompressionMethod method, Xceed.Compression.CompressionLevel level)
	{
		if (null == buffer)
		{
			throw new System.ArgumentNullException("buffer");
		}

		return Compress(buffer, 0, buffer.Length, method, level);
	}
	/// <summary>
	/// Compresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to compress.</param>
	/// <param name="offset">The index position in buffer to begin copying bytes from.</param>
	/// <param name="count">The maximum number of bytes to read from buffer.</param>
	/// <returns>The bytes after being compressed.</returns>
	public static new byte[] Compress(byte[] buffer, int offset, int count, Xceed.Compression.CompressionMethod method, Xceed.Compression.CompressionLevel level)
	{
		if (null == buffer)
		{
			throw new System.ArgumentNullException("buffer");
		}
		if (offset < 0)
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("offset", offset, "The offset parameter cannot be less than zero.");
		}
		if (count < 0)
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter cannot be less than zero.");
		}
		if (count > (buffer.Length - offset))
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");
		}
		if (!System.Enum.IsDefined(typeof(Xceed.Compression.CompressionMethod), method))
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("method", method, "An attempt was made to use an unknown compression method.");
		}

		System.IO.MemoryStream ms = new System.IO.MemoryStream();
		// Seed 1 here must match the seed used by Decompress below.
		using (HeaderlessCompressedStream x = new HeaderlessCompressedStream(ms, method, level))
		{
			x.Write(buffer, offset, count);
		}

		return ms.ToArray();
	}
	/// <summary>
	/// Decompresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to decompress.</param>
	/// <returns>The bytes after being decompressed.</returns>
	public static new byte[] Decompress(byte[] buffer)
	{
		if (null == buffer)
		{
			throw new System.ArgumentNullException("buffer");
		}

		return Decompress(buffer, 0, buffer.Length);
	}
	/// <summary>
	/// Decompresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to decompress.</param>
	/// <param name="offset">The index position in buffer to begin copying bytes from.</param>
	/// <param name="count">The maximum number of bytes to read from buffer.</param>
	/// <returns>The bytes after being decompressed.</returns>
	public static new byte[] Decompress(byte[] buffer, int offset, int count)
	{
		if (null == buffer)
		{
			throw new System.ArgumentNullException("buffer");
		}
		if (offset < 0)
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("offset", offset, "The offset parameter cannot be less than zero.");
		}
		if (count < 0)
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter cannot be less than zero.");
		}
		if (count > (buffer.Length - offset))
		{
			ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");
		}

		byte[] output = new byte[0];
		using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer, offset, count))
		{
			using (System.IO.MemoryStream output_ms = new System.IO.MemoryStream())
			{
				using (HeaderlessCompressedStream x = new HeaderlessCompressedStream(ms))
				{
					byte[] output_buffer = new byte[32786];
					int output_read = 0;
					while ((output_read = x.Read(output_buffer, 0, output_buffer.Length)) > 0)
					{
						output_ms.Write(output_buffer, 0, output_read);
					}
				}

				output = output_ms.ToArray();
			}
		}

		return output;
	}

	#endregion
}
