using System;
using System.IO;

using Xceed.Compression.Formats;

/// <summary>
/// Passes reads and writes through to the inner stream and keeps a running CRC-32 or Adler-32 of
/// the bytes that went through. Closing it closes the inner stream.
/// </summary>
internal class ChecksumStream : Stream
{
	private static uint[] crcTable;

	private Stream innerStream;
	private ChecksumType checksumType;
	private int expectedChecksum;
	private int checksum;
	private bool disposed;

	/// <summary>
	/// Starts the checksum at its usual value: 0 for CRC-32, 1 for Adler-32.
	/// </summary>
	public ChecksumStream(Stream inner, ChecksumType checksumType)
		: this(inner, checksumType, 0, checksumType == ChecksumType.Adler32 ? 1 : 0) { }

	/// <summary>
	/// Starts the checksum at initialChecksum. A non-zero expectedChecksum is compared with the
	/// checksum when a read reaches the end of the inner stream.
	/// </summary>
	public ChecksumStream(Stream inner, ChecksumType checksumType, int expectedChecksum, int initialChecksum)
	{
		if (inner == null)
			throw new ArgumentNullException("inner");
		this.innerStream = inner;
		this.checksumType = checksumType;
		this.expectedChecksum = expectedChecksum;
		this.checksum = initialChecksum;
	}

	/// <summary>
	/// Gets the checksum of the bytes read or written so far.
	/// </summary>
	public int Checksum
	{
		get { return checksum; }
	}

	public override bool CanRead { get { ThrowIfDisposed(); return innerStream.CanRead; } }

	public override bool CanSeek { get { return false; } }

	public override bool CanWrite { get { ThrowIfDisposed(); return innerStream.CanWrite; } }

	public override long Length { get { throw new NotSupportedException("A ChecksumStream object is not seekable."); } }

	public override long Position
	{
		get { throw new NotSupportedException("A ChecksumStream object is not seekable."); }
		set { throw new NotSupportedException("A ChecksumStream object is not seekable."); }
	}

	public override void Flush()
	{
		ThrowIfDisposed();
		innerStream.Flush();
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException("A ChecksumStream object is not seekable.");
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException("A ChecksumStream object is not seekable.");
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		ThrowIfDisposed();
		int read = innerStream.Read(buffer, offset, count);
		Update(buffer, offset, read);
		if (read == 0 && count > 0 && expectedChecksum != 0 && expectedChecksum != checksum)
			throw new IOException("The calculated checksum differs from the stored checksum.");
		return read;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		ThrowIfDisposed();
		innerStream.Write(buffer, offset, count);
		Update(buffer, offset, count);
	}

	/// <summary>
	/// Continues the CRC-32 (the one of gzip and zip) previousCrc over count bytes; start with 0.
	/// </summary>
	public static int CalculateCrc32(byte[] buffer, int offset, int count, int previousCrc)
	{
		if (crcTable == null)
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				table[n] = c;
			}
			crcTable = table;
		}

		uint crc = ~(uint)previousCrc;
		for (int i = offset; i < offset + count; i++)
			crc = crcTable[(crc ^ buffer[i]) & 0xff] ^ (crc >> 8);
		return (int)~crc;
	}

	private void Update(byte[] buffer, int offset, int count)
	{
		if (count <= 0)
			return;
		if (checksumType == ChecksumType.CRC32)
			checksum = CalculateCrc32(buffer, offset, count, checksum);
		else
			checksum = (int)InflateEngine.UpdateAdler32((uint)checksum, buffer, (uint)offset, (uint)count);
	}

	protected override void Dispose(bool disposing)
	{
		if (!disposed)
		{
			disposed = true;
			if (disposing)
				innerStream.Close();
			innerStream = null;
		}
		base.Dispose(disposing);
	}

	private void ThrowIfDisposed()
	{
		if (disposed)
			throw new ObjectDisposedException("ChecksumStream", "Cannot access a stream once it has been closed.");
	}
}
