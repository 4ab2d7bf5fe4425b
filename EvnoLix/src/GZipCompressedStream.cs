/// <summary>
/// The GZipCompressedStream class represents a stream that compresses/decompresses data using the GZip file format 4.3 (rfc1952). 
/// 
/// Note: While this stream supports reading or writing an unlimited amount of data, it cannot accept concatenated GZip streams.
/// </summary>
internal class GZipCompressedStream : CompressionStreamBase
{		
	#region Private Fields

	/// <summary>
	/// FLG bit values of the gzip header, as ReadHeader tests them and WriteHeader sets them.
	/// </summary>
	private const byte FlagText = 1;
	private const byte FlagHeaderChecksum = 2;
	private const byte FlagExtra = 4;
	private const byte FlagName = 8;
	private const byte FlagComment = 16;

	/// <summary>
	/// Counts uncompressed bytes passed through Read or Write. Only its low 32 bits are written to
	/// the footer or checked against it.
	/// </summary>
	private long m_uncompressedBytes;
	/// <summary>
	/// Replaced by the caller's header only in the header-writing constructor. It is frozen once a
	/// header has been read or written.
	/// </summary>
	private GZipHeader m_header = new GZipHeader();
	private Xceed.Compression.CompressionLevel m_level = Xceed.Compression.CompressionLevel.Highest;

	#endregion

	#region Constructors

	/// <summary>
	/// Create a new GZipCompressedStream.
	/// </summary>
	public GZipCompressedStream( System.IO.Stream inner ) : base( inner )
	{
		if( inner == null )
			throw new System.ArgumentNullException( "inner" );
	}
	/// <summary>
	/// Create a new GZipCompressedStream.
	/// </summary>
	public GZipCompressedStream( System.IO.Stream inner, Xceed.Compression.CompressionLevel level ) : base( inner )
	{
		if( inner == null )
			throw new System.ArgumentNullException( "inner" );
		// IsDefined rejects values outside the enum. The level is later offset by 128 and cast
		// back, so an undefined value must not get that far.
		if( !System.Enum.IsDefined( typeof( Xceed.Compression.CompressionLevel ), level ) )
			throw new System.ArgumentException( "An attempt was made to use an unknown compression level.", "level" );

		m_level = level;
	}
	/// <summary>
	/// Create a new GZipCompressedStream and write the header data specified.
	/// </summary>
	public GZipCompressedStream( System.IO.Stream inner, GZipHeader header, Xceed.Compression.CompressionLevel level ) : base ( inner )
	{
		if( inner == null )
			throw new System.ArgumentNullException( "inner" );
		if( !inner.CanWrite )
			throw new System.ArgumentException( "The inner stream must be writable when using this constructor.", "inner" );
		if( header == null )
			throw new System.ArgumentNullException( "header" );
		if( !System.Enum.IsDefined( typeof( Xceed.Compression.CompressionLevel ), level ) )
			throw new System.ArgumentException( "An attempt was made to use an unknown compression level.", "level" );

		m_header = header;
		m_level  = level;

		// The header goes out before any data, which also freezes the caller's header object from
		// this point on.
		WriteHeaderImmediately();
	}
	/// <summary>
	/// Create a new GZipCompressedStream.
	/// </summary>
	public GZipCompressedStream( System.IO.Stream inner, Xceed.Compression.CompressionLevel level, bool readHeader ) : base( inner )
	{
		if( inner == null )
			throw new System.ArgumentNullException( "inner" );
		if( !System.Enum.IsDefined( typeof( Xceed.Compression.CompressionLevel ), level ) )
			throw new System.ArgumentException( "An attempt was made to use an unknown compression level.", "level" );
		if( readHeader && !inner.CanRead )
			throw new System.ArgumentException( "An attempt was made to read the header while the inner stream was not readable.", "inner" );

		m_level = level;

		if( readHeader )
		{
			// Since we are about to read the header, we can ask the
			// base class to buffer the header (if any) for us.
			ReadDataBeforeHeader();
		}
	}

	#endregion

	#region Public Properties

	/// <summary>
	/// Gets the header.
	/// </summary>
	/// <value>
	/// Read-only value containing the header information.
	/// </value>
	public GZipHeader Header
	{
		get
		{
			return m_header;
		}
	}

	#endregion

	#region Public Methods

	/// <summary>
	/// Compresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to compress.</param>
	/// <returns>The bytes after being compressed.</returns>
	public static byte[] Compress( byte[] buffer )
	{
		if( buffer == null )
			throw new System.ArgumentNullException( "buffer" );

		return Compress( buffer, 0, buffer.Length, Xceed.Compression.CompressionLevel.Highest );
	}
	/// <summary>
	/// Compresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to compress.</param>
	/// <returns>The bytes after being compressed.</returns>
	public static byte[] Compress( byte[] buffer, Xceed.Compression.CompressionLevel level )
	{
		if( buffer == null )
			throw new System.ArgumentNullException( "buffer" );

		return Compress( buffer, 0, buffer.Length, level );
	}
	/// <summary>
	/// Compresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to compress.</param>
	/// <param name="offset">The index position in buffer to begin copying bytes from.</param>
	/// <param name="count">The maximum number of bytes to read from buffer.</param>
	/// <param name="level">Indicates what compression level should be used.</param>
	/// <returns>The bytes after being compressed.</returns>
	public static byte[] Compress( byte[] buffer, int offset, int count, Xceed.Compression.CompressionLevel level )
	{
		if( buffer == null )
			throw new System.ArgumentNullException( "buffer" );
		if( offset < 0 )
			ArgumentChecks.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );
		if( count < 0 )
			ArgumentChecks.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );
		if( count > ( buffer.Length - offset ) )
			ArgumentChecks.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

		System.IO.MemoryStream ms = new System.IO.MemoryStream();

		using( GZipCompressedStream gz = new GZipCompressedStream( ms, level ) )
		{
			gz.Write( buffer, offset, count );
			// Set before the using block disposes gz, so disposal treats the inner stream as
			// transient. MemoryStream.ToArray still works on a closed stream in any case.
			gz.Transient = true;
		}

		return ms.ToArray();
	}
	/// <summary>
	/// Decompresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to decompress.</param>
	/// <returns>The bytes after being decompressed.</returns>
	public static byte[] Decompress( byte[] buffer )
	{
		if( buffer == null )
			throw new System.ArgumentNullException( "buffer" );

		return Decompress( buffer, 0, buffer.Length );
	}
	/// <summary>
	/// Decompresses an array of bytes.
	/// </summary>
	/// <param name="buffer">The array of bytes to decompress.</param>
	/// <param name="offset">The index position in buffer to begin copying bytes from.</param>
	/// <param name="count">The maximum number of bytes to read from buffer.</param>
	/// <returns>The bytes after being decompressed.</returns>
	public static byte[] Decompress( byte[] buffer, int offset, int count )
	{
		if( buffer == null )
			throw new System.ArgumentNullException( "buffer" );
		if( offset < 0 )
			ArgumentChecks.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );
		if( count < 0 )
			ArgumentChecks.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );
		if( count > ( buffer.Length - offset ) )
			ArgumentChecks.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

		// Stays an empty array when the input holds no compressed data.
		byte[] output = new byte[ 0 ];

		using( System.IO.MemoryStream ms = new System.IO.MemoryStream( buffer, offset, count ) )
		{
			using( System.IO.MemoryStream output_ms = new System.IO.MemoryStream() )
			{
				using( GZipCompressedStream gz = new GZipCompressedStream( ms ) )
				{
					byte[] output_buffer = new byte[ 32768 ];
					int output_read = 0;

					// Reads until the stream reports no more data. The buffer size only affects
					// how the output is chunked.
					while( ( output_read = gz.Read( output_buffer, 0, output_buffer.Length ) ) > 0 )
						output_ms.Write( output_buffer, 0, output_read );
				}

				output = output_ms.ToArray();
			}
		}

		return output;
	}
	/// <summary>
	/// Reads decompressed data and keeps count of the bytes read.
	/// </summary>
	public override int Read( byte[] buffer, int offset, int count )
	{
		// Only bytes actually returned are counted, so a short read never inflates the size
		// checked against the footer.
		int read = base.Read( buffer, offset, count );
		m_uncompressedBytes += read;
		return read;
	}
	/// <summary>
	/// Writes data to compress and keeps count of the bytes written.
	/// </summary>
	public override void Write( byte[] buffer, int offset, int count )
	{
		base.Write( buffer, offset, count );
		m_uncompressedBytes += count;
	}

	#endregion

	#region Protected Methods

	/// <summary>
	/// Read in a GZip header record
	/// </summary>
	/// <param name="stream">Stream containing GZip header</param>
	protected override System.IO.Stream ReadHeader( System.IO.Stream stream )
	{
		byte[] data = null;
		bool has_extra = false;
		bool has_name = false;
		bool has_comment = false;
		int checksum = 0;
		
		System.IO.BinaryReader headerReader = new System.IO.BinaryReader( new NonClosingStream( stream ) );

		try
		{
			// Read the standard 10 byte header first.
			data = headerReader.ReadBytes( 10 );

			// A zero-length source is not an error. It decompresses to nothing, and no footer is
			// reserved for it.
			if ((data == null) || (data.Length == 0))
			{
				// There is no data at all. Return an empty stream.
				return new NonClosingStream(stream);
			}
			// Between 1 and 9 bytes means the fixed header was cut short.
			if (data.Length != 10)
			{
				// Something is wrong since there is not enough 
				// data to do a proper header.
				throw new System.IO.IOException("There is not enough data in the stream.");
			}

			// Holds back the 8 trailing bytes (CRC-32, then the uncompressed size) so the deflate
			// reader never consumes them. This is done only after a header is known to exist.
			ReserveFooter( 8 );

			// gzip signature bytes 0x1F 0x8B.
			if (data[0] != 31 || data[1] != 139) 
			{
				throw new System.IO.IOException("The compressed data contains an invalid header signature.");
			}
			// CM value 8 is deflate, the only method accepted here.
			if (data[2] != 8) 
			{
				throw new System.NotSupportedException("An attempt was made to use an unsupported compression method. Only Deflate is supported by the GZipCompressedStream.");
			}
			
			m_header.IsTextFile = ((data[3] & FlagText) != 0);
			m_header.HasHeaderChecksum = ((data[3] & FlagHeaderChecksum) != 0);

			has_extra = ((data[3] & FlagExtra) != 0);
			has_name = ((data[3] & FlagName) != 0);
			has_comment = ((data[3] & FlagComment) != 0);
				
			// MTIME is seconds since 1970-01-01 UTC. Multiplying by 10,000,000 gives 100-ns ticks,
			// and adding the 1601-to-1970 tick offset gives a FILETIME. Example: MTIME 0 gives
			// 116444736000000000, which is 1970-01-01 UTC.
			long fileTime = System.BitConverter.ToUInt32( data, 4 ) * 10000000L + 116444736000000000L;

			m_header.LastWriteDateTime = System.DateTime.FromFileTime( fileTime ).ToLocalTime();

			if (m_header.HasHeaderChecksum)
			{
				// The header CRC accumulates over the 10 fixed bytes, then over each optional
				// field in the order it appears in the stream.
				checksum = ChecksumStream.CalculateCrc32(data, 0, data.Length, checksum);
			}

			m_header.ExtraHeader = null;

			if (has_extra)
			{
				ushort extraHeaderLength;

				// XLEN is little-endian. BitConverter.GetBytes below yields the same two bytes on
				// a little-endian machine.
				extraHeaderLength = headerReader.ReadUInt16();

				// With XLEN 0 ExtraHeader stays an empty array, because the setter turns null into
				// one.
				if (extraHeaderLength > 0)
					m_header.ExtraHeader = headerReader.ReadBytes(extraHeaderLength);

				if (m_header.HasHeaderChecksum)
				{
					byte[] bytes = System.BitConverter.GetBytes(extraHeaderLength);
					checksum = ChecksumStream.CalculateCrc32(bytes, 0, bytes.Length, checksum);
					if (extraHeaderLength > 0)
					{
						checksum = ChecksumStream.CalculateCrc32(m_header.ExtraHeader, 0, extraHeaderLength, checksum);
					}
				}
			}

			m_header.FileName = string.Empty;

			if (has_name)
			{
				using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
				{
					byte fieldByte = 0;
					
					// Reads byte by byte up to the zero terminator. BinaryReader.ReadByte throws
					// EndOfStreamException if the terminator never comes.
					while ((fieldByte = headerReader.ReadByte()) != 0) 
					{
						ms.WriteByte(fieldByte);
					}

					byte[] bytes = ms.ToArray();
					// The extra zero byte makes the checksum cover the terminator as stored in the
					// stream.
					byte[] fieldBytes = new byte[bytes.Length + 1];

					bytes.CopyTo(fieldBytes, 0);

					if (m_header.HasHeaderChecksum)
					{
						checksum = ChecksumStream.CalculateCrc32(fieldBytes, 0, fieldBytes.Length, checksum);
					}

					// Encoding.Default is the machine's ANSI code page, matching WriteHeader.
					// Names written on a machine with another code page may decode differently.
					m_header.FileName = System.Text.Encoding.Default.GetString(bytes, 0, bytes.Length);
				}
			}

			m_header.Comment = string.Empty;

			if (has_comment)
			{
				using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
				{
					byte fieldByte = 0;
					
					while ((fieldByte = headerReader.ReadByte()) != 0) 
					{
						ms.WriteByte(fieldByte);
					}

					byte[] bytes = ms.ToArray();
					byte[] fieldBytes = new byte[bytes.Length + 1];

					bytes.CopyTo(fieldBytes, 0);

					if (m_header.HasHeaderChecksum)
					{
						checksum = ChecksumStream.CalculateCrc32(fieldBytes, 0, fieldBytes.Length, checksum);
					}

					m_header.Comment = System.Text.Encoding.Default.GetString(bytes, 0, bytes.Length);
				}
			}
			
			if (m_header.HasHeaderChecksum)
			{
				// CRC16 is the two low bytes of the 32-bit CRC (rfc1952), as WriteHeader writes it.
				// Example: 0x12345678 gives 0x5678.
				ushort calculatedValue = (ushort)(checksum & 0xffff);

				if (headerReader.ReadUInt16() != calculatedValue)
				{
					throw new System.IO.IOException("The compressed data contains an invalid header checksum.");
				}
			}
		}
		finally
		{
			// Closes only the NonClosingStream wrapper, so the source stream stays open for the
			// compressed data.
			headerReader.Close();
		}

		// From here on, any setter on Header throws InvalidOperationException.
		m_header.Freeze();

		// The CRC-32 kept by this ChecksumStream covers the uncompressed bytes. ReadFooter
		// compares it with the stored value.
		return new ChecksumStream( new CompressionStream( stream, Xceed.Compression.CompressionMethod.Deflated, (Xceed.Compression.CompressionLevel)( m_level + 128 ) ) { Transient = true }, Xceed.Compression.Formats.ChecksumType.CRC32 );
	}
	/// <summary>
	/// Write out a GZip header record
	/// </summary>
	/// <param name="stream">Stream to write GZip header to</param>
	protected override System.IO.Stream WriteHeader( System.IO.Stream stream )
	{
		byte[] headerBuffer = new byte[ 10 ];

		bool has_extra = false;
		bool has_name = false;
		bool has_comment = false;
		int checksum = 0;

		System.IO.BinaryWriter headerWriter = new System.IO.BinaryWriter( new NonClosingStream( stream ) );

		try
		{
			// Write a standard 10 byte header first.
			headerBuffer[ 0 ] = 31;
			headerBuffer[ 1 ] = 139;
			headerBuffer[ 2 ] = 8; // Compression Method: CM = 8 denotes the "deflate" compression method, which is the one customarily used by gzip 
			headerBuffer[ 3 ] = 0; // Flags   

			if( m_header.IsTextFile )
				headerBuffer[ 3 ] |= FlagText;
			if( m_header.HasHeaderChecksum )
				headerBuffer[ 3 ] |= FlagHeaderChecksum;
			// The properties never return null, so these Length checks cannot throw. An empty
			// field sets no flag and writes nothing.
			if( 0 < m_header.ExtraHeader.Length )
			{ 
				has_extra = true;
				headerBuffer[ 3 ] |= FlagExtra;
			}

			if( 0 < m_header.FileName.Length )
			{ 
				has_name = true;
				headerBuffer[ 3 ] |= FlagName;
			}

			if( 0 < m_header.Comment.Length )
			{ 
				has_comment = true;
				headerBuffer[ 3 ] |= FlagComment;
			}

			System.DateTime universalTime = m_header.LastWriteDateTime.ToUniversalTime();

			// The inverse of the conversion in ReadHeader. The uint cast wraps times before 1970
			// or after 2106. Example: 1970-01-01 UTC gives 0.
			System.BitConverter.GetBytes( (uint)( ( universalTime.ToFileTime() - 116444736000000000L ) / 10000000L ) ).CopyTo( headerBuffer, 4 );

			// OS byte; 0xFF is gzip's "unknown".
			headerBuffer[ 9 ] = 0xff;  // 0xFF = Unknown OS
			
			headerWriter.Write( headerBuffer );

			if( m_header.HasHeaderChecksum )
			{
				checksum = ChecksumStream.CalculateCrc32( headerBuffer, 0, headerBuffer.Length, checksum );
			}

			if (has_extra)
			{
				ushort extraHeaderLength = (ushort) m_header.ExtraHeader.Length;

				if (m_header.HasHeaderChecksum)
				{
					byte[] bytes = System.BitConverter.GetBytes(extraHeaderLength);
					checksum = ChecksumStream.CalculateCrc32(bytes, 0, bytes.Length, checksum);
					checksum = ChecksumStream.CalculateCrc32(m_header.ExtraHeader, 0, extraHeaderLength, checksum);
				}

				// Written in the same order the checksum was fed and ReadHeader parses: XLEN, then
				// the data.
				headerWriter.Write(extraHeaderLength);
				headerWriter.Write(m_header.ExtraHeader);
			}
			if (has_name)
			{
				byte[] bytes = System.Text.Encoding.Default.GetBytes(m_header.FileName);
				byte[] fieldBytes = new byte[bytes.Length + 1];

				bytes.CopyTo(fieldBytes, 0);

				if (m_header.HasHeaderChecksum)
				{
					checksum = ChecksumStream.CalculateCrc32(fieldBytes, 0, fieldBytes.Length, checksum);
				}

				headerWriter.Write( fieldBytes );
			}
			if (has_comment)
			{
				byte[] bytes = System.Text.Encoding.Default.GetBytes(m_header.Comment);
				byte[] fieldBytes = new byte[bytes.Length + 1];

				bytes.CopyTo(fieldBytes, 0);

				if (m_header.HasHeaderChecksum)
				{
					checksum = ChecksumStream.CalculateCrc32(fieldBytes, 0, fieldBytes.Length, checksum);
				}

				headerWriter.Write(fieldBytes);
			}
			if (m_header.HasHeaderChecksum)
			{
				ushort crc16 = (ushort)(checksum & 0xffff);

				headerWriter.Write(crc16);
			}
		}
		finally
		{
			headerWriter.Close();
		}

		// Freezing here is what makes header changes after the first write throw.
		m_header.Freeze();

		return new ChecksumStream( new CompressionStream( stream, Xceed.Compression.CompressionMethod.Deflated, (Xceed.Compression.CompressionLevel)( m_level + 128 ) ) { Transient = true }, Xceed.Compression.Formats.ChecksumType.CRC32 );
	}

	/// <summary>
	/// Read in a GZip footer record.
	/// </summary>
	protected override void ReadFooter( System.IO.Stream stream )
	{
		// The footer is checked only when some data was decompressed. An empty payload skips the
		// check.
		if( m_decompressedBytes > 0 )
		{
			byte[] footerBuffer = new byte[ 8 ];

			ReadDataAfterFooter( footerBuffer, 0 );

			uint crc32 = System.BitConverter.ToUInt32( footerBuffer, 0 );
			ChecksumStream checksum = m_compressionStream as ChecksumStream;

			// The stored uint is cast to int because Checksum is signed; the bit pattern is what
			// gets compared.
			if( (int)crc32 != checksum.Checksum )
				throw new System.IO.IOException( "The calculated checksum differs from the stored checksum." );

			uint decompressedBytes = System.BitConverter.ToUInt32( footerBuffer, 4 );

			// ISIZE is the size modulo 2^32. Example: 4294967297 bytes stores 1.
			if( (uint)( m_uncompressedBytes & 0xffffffff ) != decompressedBytes )
				throw new System.IO.IOException( "The calculated uncompressed size differs from the stored uncompressed size." );
		}
	}

	/// <summary>
	/// Write out a GZip footer record
	/// </summary>
	/// <param name="stream">Stream to write GZip footer to</param>
	protected override void WriteFooter( System.IO.Stream stream )
	{
		ChecksumStream checksum = m_compressionStream as ChecksumStream;

		// CRC-32, then size, both little-endian. These are the 8 bytes ReadHeader reserves on the
		// reading side.
		stream.Write( System.BitConverter.GetBytes( (uint)checksum.Checksum ), 0, 4 ); // CRC32

		stream.Write( System.BitConverter.GetBytes( (uint)( m_uncompressedBytes & 0xffffffff ) ), 0, 4 ); // Actual uncompressed size
	}

	#endregion
}
