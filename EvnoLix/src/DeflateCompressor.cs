using System;

using Xceed.Compression.CompressionEngine.Managed;
using Xceed.Compression;

/// <summary>
/// Class used to compress uncompressed data into Deflate compressed data.
/// </summary>
internal class DeflateCompressor : Compressor
{
	/// <summary>
	/// The number of bytes by which the output buffer grows.
	/// </summary>
	const int ChunkSize = 65536;

	/// <summary>
	/// The state of the compression engine.
	/// </summary>
	ZStream stream;

	/// <summary>
	/// The buffer that receives the compressed data.
	/// </summary>
	byte[] compressedBuffer;

	/// <summary>
	/// A flag indicating whether the last call flushed without any input data.
	/// </summary>
	bool noDataWritten;

	/// <summary>
	/// Constructs an instance of the DeflateCompressor
	/// class by using the specified compression level.
	/// </summary>
	/// <param name="compressionLevel">
	/// An integer indicating the level of compression used when
	/// calling the Compress method.
	/// </param>
	public DeflateCompressor(int compressionLevel)
		: this(compressionLevel, false) { }

	/// <summary>
	/// Constructs an instance of the DeflateCompressor
	/// class by using the specified compression level.
	/// </summary>
	/// <param name="compressionLevel">
	/// An integer indicating the level of compression used when
	/// calling the Compress method.
	/// </param>
	/// <param name="useZlibHeaders">
	/// A value indicating whether to compress using a zlib wrapper for
	/// the Deflate compression algorithm.
	/// </param>
	public DeflateCompressor(int compressionLevel, bool useZlibHeaders)
	{
		try
		{
			// Start with the maximum value for the window bits ...
			int windowBits = this.MaxWindowBits;

			// ... but if we are not using zlib headers, ...
			if(!useZlibHeaders)
			{
				// ... then set it to a negative value so that no zlib headers
				// are generated.
				windowBits = -windowBits;
			}

			this.stream = new ZStream();

			// Method and MaxWindowBits are virtual, so subclass values apply here. Without zlib
			// headers Deflate64 gets -16, and a negative value means raw deflate data with no zlib
			// header or trailer.
			if (InflateEngine.InitializeDeflateFull(
						stream,
                        compressionLevel,
                        this.Method,
                        windowBits,
                        8,
                    CompressionStrategy.Z_DEFAULT_STRATEGY) != ReturnCode.Z_OK)
			{
				// A failed initialization is reported as DecompressionException, which the catch
				// below rethrows unwrapped.
				throw new DecompressionException(
					"Unable to initialize the managed deflate compression engine.");
			}
		}
		catch(DecompressionException)
		{
			throw;
		}
		catch(Exception exception)
		{
			if(ExceptionFilter.IsPublicException(exception))
				throw;

			throw new CompressionWrapperException(exception);
		}
	}

	/// <summary>
	/// Gets the value of this provider used as the compression method.
	/// </summary>
	/// <value>
	/// The value 8.
	/// </value>
	public virtual int Method
	{
		get{return 8;}
	}

	/// <summary>
	/// Gets the maximum value for the number of window bits to use while compressing.
	/// </summary>
	/// <value>
	/// The value 15.
	/// </value>
	public virtual int MaxWindowBits
	{
		get{return 15;}
	}

	/// <summary>
	/// Compresses the specified number of bytes from the given buffer.
	/// </summary>
	/// <param name="buffer">
	/// An array of bytes containing the buffer from which the
	/// uncompressed data is being read.
	/// </param>
	/// <param name="offset">
	/// The zero-based byte offset in the buffer at which to begin reading data.
	/// </param>
	/// <param name="count">
	/// The number of uncompressed bytes to be read from the buffer.
	/// </param>
	/// <param name="endOfData">
	/// Indicates whether the buffer contains the end of the data to be compressed.
	/// </param>
	/// <param name="compressed">
	/// An array of bytes containing the compressed form of the data passed in buffer.
	/// </param>
	/// <exception cref="ArgumentNullException">
	/// The <paramref name="buffer"/> is null.
	/// </exception>
	/// <exception cref="ArgumentOutOfRangeException">
	/// The <paramref name="offset"/> is less than zero.
	/// <para>-or-</para>
	/// <paramref name="count"/> is less than zero or greater than the length
	/// of buffer minus <paramref name="offset"/>.
	/// </exception>
	/// <exception cref="DecompressionException">
	/// Any error occurs during the call to Compress.
	/// </exception>
	/// <returns>
	/// The number of compressed bytes in <paramref name="compressed"/>.
	/// </returns>
	public override int Compress(byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed)
	{
		if(buffer == null)
			throw new ArgumentNullException("buffer", "The buffer parameter cannot be null.");
		
		if(offset < 0)
			ArgumentChecks.ThrowArgumentOutOfRangeException("offset", offset, "The offset parameter must be zero.");

		if(count < 0)
			ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter cannot be less than zero.");

		if(count > buffer.Length - offset)
			ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");

		try
		{
			int bytesWritten = 0;

			// If no data is available and no data is needed to terminate the
			// current block, return immediately.
			if(count == 0 && this.noDataWritten && !endOfData)
			{
				compressed = new byte[]{};
				return 0;
			}

			if (count > 0)
			{
				// This is the first output estimate. For example, count 9000 gives 9000 + 1000 +
				// 12 = 10012 bytes.
				bytesWritten = count + count / 9 + 12; // Add a little for block formatting

				// Setup the input/underlying buffer
				stream.InputBuffer                      = buffer;
				stream.InputNext      = (uint) offset;
				stream.AvailableIn          = (uint)count;
			}
			else
			{
				// With no input, 64 KB is offered for the pending output a flush may release.
				bytesWritten = ChunkSize;

				stream.InputBuffer                      = null;
				stream.InputNext      = 0;
				stream.AvailableIn          = 0;
			}

			// Allocate our internal buffer or expand it if it's too small
			if(compressedBuffer == null || compressedBuffer.Length < bytesWritten)
			{
				// The buffer only ever grows. When it is already large enough, its full length is
				// offered as output space.
				compressedBuffer = new byte[bytesWritten];
			}
			else
				bytesWritten = compressedBuffer.Length;
		
			// Setup our internal buffer as the output buffer
			stream.OutputBuffer                 = compressedBuffer;
			stream.OutputNext   = 0;
			stream.AvailableOut     = (uint) bytesWritten;

			// Store the total output before running deflate because we're going to
			// be reusing stream and we need to know at which position our
			// data starts.
			ulong initialTotalOut = stream.TotalOut;

			// Run deflate
			if (endOfData)
			{
				ReturnCode result = InflateEngine.Deflate(stream, FlushValue.Z_FINISH);
				// Under Z_FINISH, Z_OK means output space ran out. The buffer grows by 64 KB, e.g.
				// 10012 to 75548, and deflate resumes after the bytes already written.
				while (result == ReturnCode.Z_OK)
				{
					bytesWritten += ChunkSize;
					byte[] newBuffer = new byte[bytesWritten];
					compressedBuffer.CopyTo(newBuffer, 0);
					compressedBuffer = newBuffer;
					stream.OutputBuffer                         = compressedBuffer;
					stream.OutputNext       = (uint)(stream.TotalOut - initialTotalOut);
					stream.AvailableOut     = (uint)bytesWritten - (uint)(stream.TotalOut - initialTotalOut);

					result = InflateEngine.Deflate(stream, FlushValue.Z_FINISH);
				}

				// Any result other than Z_STREAM_END means the data could not be finished and is
				// reported as an error.
				if (result == ReturnCode.Z_STREAM_END)
				{
					bytesWritten = (int)(stream.TotalOut - initialTotalOut);
				}
				else
					throw new DecompressionException("Expected end of stream not found");
			}
			else
			{
				// Without input data, a sync flush completes the pending output.
				FlushValue flushValue = FlushValue.Z_NO_FLUSH;
				
				// Any call with input clears the flag, so the next empty call flushes again.
				noDataWritten = false;

				if(count == 0)
				{
					noDataWritten = true;
					// A sync flush emits all pending output so that a reader can decompress
					// everything written so far.
					flushValue = FlushValue.Z_SYNC_FLUSH;
				}

				ReturnCode result = InflateEngine.Deflate(stream, flushValue);
				// Growth continues only while output is full and input remains, resuming at the
				// offset already written.
				while (stream.AvailableOut == 0 && stream.AvailableIn != 0)
				{
					bytesWritten += ChunkSize;
					byte[] newBuffer = new byte[bytesWritten];
					compressedBuffer.CopyTo(newBuffer, 0);
					compressedBuffer = newBuffer;
					stream.OutputBuffer                         = compressedBuffer;
					stream.OutputNext   = (uint)(stream.TotalOut - initialTotalOut);
					stream.AvailableOut      = (uint)bytesWritten - (uint)(stream.TotalOut - initialTotalOut);

					result = InflateEngine.Deflate(stream, flushValue);
				}

				if (result == ReturnCode.Z_OK)
				{
					bytesWritten = (int)(stream.TotalOut - initialTotalOut);
				}
				else
					throw new DecompressionException("Expected end of stream not found");
			}

			// The returned array is the reused internal buffer, and only its first bytesWritten
			// bytes are valid. They must be consumed before the next call overwrites them.
			compressed = compressedBuffer;
			return bytesWritten;
		}
		catch(DecompressionException)
		{
			throw;
		}
		catch(Exception exception)
		{
			if(ExceptionFilter.IsPublicException(exception))
				throw;
			throw new CompressionWrapperException(exception);
		}
	}
}
