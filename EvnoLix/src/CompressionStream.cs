using System;
using System.IO;

using Xceed.Compression;

#region CompressionStream

/// <summary>
/// Represents a Stream object that compresses data written to it and
/// decompresses data read from it.
/// </summary>
/// <remarks>
/// When data is written to a CompressionStream, it is compressed and written to
/// the provided inner stream.
/// </remarks>
internal class CompressionStream : Stream
{
	#region Constructors

	/// <summary>
	/// Constructs an instance of the CompressionStream class by using the
	/// specified stream, the Deflated method and the highest compression level.
	/// </summary>
	/// <param name="inner">
	/// The Stream object that compressed data is read from or written to.
	/// </param>
	public CompressionStream(Stream inner)
		: this(inner, CompressionMethod.Deflated, CompressionLevel.Highest) { }

	/// <summary>
	/// Constructs an instance of the CompressionStream class by
	/// using the specified stream, compression method, and compression level.
	/// </summary>
	/// <param name="inner">
	/// The Stream object that compressed data is read from or written to.
	/// </param>
	/// <param name="method">
	/// The CompressionMethod to be used while compressing data.
	/// </param>
	/// <param name="level">The CompressionLevel to be used while compressing data.
	/// </param>
	public CompressionStream(Stream inner,
		CompressionMethod method, CompressionLevel level)
		: this(inner, (Compressor) null /* use default */, (DecompressorBase) null)
	{
		// Check whether the method and/or level has an extended value
		// (MSB is set) and extract the raw value
		if ((int) method > 0x7F)
		{
			// A method above 0x7F carries the 0x80 flag. The flag turns on zlib headers and is
			// removed, leaving the raw method for validation.
			useZlibHeaders = true;
			method = (CompressionMethod) ((int) method - 0x80);
		}
		// If either value carried the flag, noCompression is never set. Store or None then still
		// go through the engine.
		bool handled = useZlibHeaders;

		if ((int) level > 0x7F)
		{
			handled = true;
			// Unlike the method, the level is not checked against CompressionLevel. It is cast to
			// int when the compressor is built.
			level = (CompressionLevel) ((int) level - 0x80);
		}

		// Validate the raw values and store them
		if (!Enum.IsDefined(typeof(CompressionMethod), method))
			ArgumentChecks.ThrowArgumentOutOfRangeException("method", method,
				"The compression method is not a valid CompressionMethod member.");

		this.compressionMethod = method;
		this.compressionLevel = level;
		// With the default engine, CanRead and CanWrite report true while compressor and
		// decompressor are still null. They are created on first Read or Write.
		this.defaultEngine = true;

		// Without an extended value, storing or the lowest level means
		// that data passes through uncompressed
		if (!handled)
		{
			// In pass-through mode, reads, writes, seeking and length all go directly to the inner
			// stream.
			if ((compressionMethod == CompressionMethod.Stored) ||
				(level == CompressionLevel.None))
				noCompression = true;
		}
	}

	/// <summary>
	/// Constructs an instance of the CompressionStream class by
	/// using the specified stream and compressor.
	/// </summary>
	/// <param name="inner">
	/// The Stream object that the compressed data is written to.
	/// </param>
	/// <param name="compressor">
	/// The Compressor object used to compress data.
	/// </param>
	public CompressionStream(Stream inner, Compressor compressor)
		: this(inner, compressor, (DecompressorBase) null) { }

	/// <summary>
	/// Constructs an instance of the CompressionStream class by
	/// using the specified stream and decompressor.
	/// </summary>
	/// <param name="inner">
	/// The Stream object that the compressed data is read from.
	/// </param>
	/// <param name="decompressor">
	/// The DecompressorBase object used to decompress data.
	/// </param>
	public CompressionStream(Stream inner, DecompressorBase decompressor)
		: this(inner, (Compressor) null, decompressor) { }

	/// <summary>
	/// Constructs an instance of the CompressionStream class by
	/// using the specified stream, compressor and decompressor.
	/// </summary>
	/// <param name="inner">
	/// The Stream object that compressed data is read from or written to.
	/// </param>
	/// <param name="compressor">
	/// The Compressor object used to compress data, or null.
	/// </param>
	/// <param name="decompressor">
	/// The DecompressorBase object used to decompress data, or null.
	/// </param>
	public CompressionStream(Stream inner, Compressor compressor, DecompressorBase decompressor)
	{
		if (inner == null)
			throw new ArgumentNullException("inner", "The inner stream parameter cannot be null.");

		try
		{
			this.innerStream = inner;
			this.compressor = compressor;
			this.decompressor = decompressor;
		}
		catch (Exception exception)
		{
			if (ExceptionFilter.IsPublicException(exception))
				throw;
			throw new CompressionWrapperException("An unexpected internal failure prevented the CompressedStream object from being initialized properly.", exception);
		}
	}
	#endregion Constructors			
	
	#region Variables
	/// <summary>
	/// An internal buffer of data that has been decompressed but still has
	/// not been returned to the user by using the Read method.
	/// </summary>
	MemoryStream pendingDecompression = new MemoryStream();

	/// <summary>
	/// An internal buffer that stores any data read from the inner stream
	/// that follows the end of the compressed data.
	/// </summary>
	byte[] incompleteData = new byte[0];

	/// <summary>
	/// A flag indicating whether the compressors use zlib headers.
	/// </summary>
	bool useZlibHeaders;

	/// <summary>
	/// A flag indicating whether data passes through without compression.
	/// </summary>
	bool noCompression;

	/// <summary>
	/// A flag indicating whether the Transient property has been set.
	/// </summary>
	bool transient;

	/// <summary>
	/// The size of the buffer used when reading from the inner stream.
	/// </summary>
	const int InternalBufferSize = 32768;
	
	/// <summary>
	/// A flag indicating whether the instance of the CompressionStream object
	/// has been disposed.
	/// </summary>
	bool disposed;

	/// <summary>
	/// A flag indicating whether the end of the data has been reached.
	/// </summary>
	bool finished;

	/// <summary>
	/// A flag indicating whether any data has been written.
	/// </summary>
	bool dataWritten;

 /// <summary>
 /// A flag indicating whether the CompressionStream object uses the default
 /// compression engine.
 /// </summary>
 bool defaultEngine;
	
  /// <summary>
  /// The Stream object defined with the constructor.
  /// </summary>
  Stream innerStream;

  /// <summary>
  /// The compressor defined with the constructor or an instance
  /// of a <see cref="DeflateCompressor"/> object if no
  /// compressor was provided.
  /// </summary>
  Compressor compressor;

  /// <summary>
  /// The decompressor defined with the constructor or an instance of
  /// a <see cref="DeflateDecompressor"/> object if no
  /// decompressor was provided.
  /// </summary>
  DecompressorBase decompressor; 

  /// <summary>
  /// The value defined by the constructor to be used as the compression method
  /// if no compressor is provided.
  /// </summary>
  CompressionMethod compressionMethod;
  /// <summary>
  /// Used only when the default compressor is created on the first non-empty Write.
  /// </summary>
  CompressionLevel compressionLevel;

  #endregion // Variables

  #region Properties

  /// <summary>
  /// Gets a value indicating whether the CompressionStream object supports reading.
  /// </summary>
  /// <value>
  /// True if the CompressionStream object supports reading or decompressing; false otherwise.
  /// </value>
  /// <remarks>
  /// If the CompressionStream object does not support reading, methods such as Read
  /// can throw the NotSupportedException.
  /// </remarks>
  public override bool CanRead
  {
	  get
	  {
		  ThrowIfDisposed();

		  // If there's no compression, then use the inner stream
		  if(noCompression)
			  return innerStream.CanRead;
		
		  if(innerStream.CanRead == false)
			  return false;

		  if(defaultEngine)				
			  return true;
	    
		  // Without the default engine, reading needs a decompressor supplied to the constructor.
		  return (decompressor != null);
	  }
  }

  /// <summary>
  /// Gets a value indicating whether the CompressionStream object supports seeking.
  /// </summary>
  /// <value>
  /// True if the CompressionStream object supports seeking; false otherwise.
  /// </value> 
  /// <remarks>
  /// If the CompressionStream object does not support seeking, methods such as Seek can throw the
  /// NotSupportedException.
  /// </remarks>
  public override bool CanSeek
  {
	  get
	  {
		  ThrowIfDisposed();
		  
		  // Only pass-through streams seek, since uncompressed offsets do not map to positions in
		  // compressed data.
		  return(noCompression && innerStream.CanSeek);
	  }
  }

  /// <summary>
  /// Gets a value indicating whether the CompressionStream object supports writing.
  /// </summary>
  /// <value>
  /// True if the CompressionStream object supports writing or compressing; false otherwise.
  /// </value>
  /// <remarks>
  /// If the CompressionStream object does not support writing, methods such as Write can throw the
  /// NotSupportedException.
  /// </remarks>
  public override bool CanWrite
  {
	  get
	  {
		  ThrowIfDisposed();
		  
		  // If there's no compression, then use the inner stream
		  if(noCompression)
			  return innerStream.CanWrite;
		
		  if(innerStream.CanWrite == false)
			  return false;

		  if(defaultEngine)				
			  return true;
	    
		  return (compressor != null);
	  }
  }

  /// <summary>
  /// Gets the Stream's total length.
  /// </summary>
  /// <value>
  /// The total length in bytes of the inner stream.
  /// </value>
  public override long Length
  {
	  get
	  {
		  ThrowIfDisposed();
		  
		  // Length and Position describe the inner, compressed stream, not the uncompressed data.
		  return(innerStream.Length);
	  }
  }

  /// <summary>
  /// Gets or sets the current position within the inner stream.
  /// </summary>
  /// <exception cref="T:System.NotSupportedException">
  /// The stream is not seekable.
  /// </exception>
  public override long Position
  {
	  get
	  {
		  ThrowIfDisposed();
		  
		  return(innerStream.Position);
	  }

	  set
	  {
		  ThrowIfDisposed();
		  
		  if(noCompression)
			  innerStream.Position = value;
		  else
			  throw new NotSupportedException("A CompressedStream object is not seekable.");
	  }
  }


  /// <summary>
  /// Gets or sets a value indicating whether to leave the inner stream open when
  /// Close is called
  /// </summary>
  /// <value>
  /// True to leave the inner stream open after the call to Close; false otherwise.
  /// </value>
  public bool Transient
  {
	  get
	  {
		  ThrowIfDisposed();
		  return transient;
	  }

	  set
	  {
		  ThrowIfDisposed();
		  transient = value;
	  }
  }

  #endregion Properties

  #region Methods

  /// <summary>
  /// Flushes all of the buffered data to its associated underlying streams.
  /// </summary>
  public override void Flush()
  {
	  ThrowIfDisposed();

	  // A zero-byte write makes the compressor emit its pending output. Once Dispose has set
	  // finished, it also ends the compressed data. Nothing happens before the first non-empty
	  // write.
	  if(!noCompression && dataWritten && CanWrite)
	    Write(new byte[]{}, 0, 0);

	  innerStream.Flush();
  }

  /// <summary>
  /// Sets the position within the inner Stream object.
  /// </summary>
  /// <param name="offset">
  /// A byte offset relative to the origin parameter.
  /// </param>
  /// <param name="origin">
  /// A value of type SeekOrigin indicating the reference point used to 
  /// obtain the new position.
  /// </param> 
  /// <returns>
  /// A long containing the new position within the Stream object.
  /// </returns>
  /// <exception cref="T:System.NotSupportedException">
  /// The stream is not seekable.
  /// </exception>
  public override long Seek(long offset, SeekOrigin origin)
  {
	  ThrowIfDisposed();
		
	  if(noCompression)
		  return innerStream.Seek(offset, origin);
	  else
		  throw new NotSupportedException("A CompressedStream object is not seekable.");
  }

  /// <summary>
  /// Sets the length of the inner Stream.
  /// </summary>
  /// <param name="value">The length to set in bytes.</param>
  /// <exception cref="T:System.NotSupportedException">
  /// The stream compresses its data.
  /// </exception>
  public override void SetLength(long value)
  {
	  ThrowIfDisposed();

	  if(noCompression)
		  innerStream.SetLength(value);
	  else
		  throw new NotSupportedException("A CompressedStream object is not seekable.");
  }

  /// <summary>
  /// Reads a number of decompressed bytes and advances the position 
  /// within the decompressed stream by the number of bytes read.
  /// </summary>
  /// <param name="buffer">
  /// An array of bytes. During this method's execution, the buffer
  /// contains the specified byte array with the values between offset
  /// and (offset + count - 1) replaced by the bytes read from 
  /// the current source.
  /// </param>
  /// <param name="offset">
  /// The zero-based byte offset in buffer at which to begin storing the
  /// decompressed data.
  /// </param>
  /// <param name="count">
  /// The maximum number of bytes to be read.
  /// </param>
  /// <remarks>
  /// The Read method can return fewer bytes than requested if the end
  /// of the stream is encountered.
  /// </remarks>
  /// <exception cref="T:System.NotSupportedException">
  /// This CompressionStream object does not support reading or decompressing.
  /// </exception>
  /// <exception cref="T:System.ArgumentNullException">
  /// The buffer is null.
  /// </exception>
  /// <exception cref="T:System.ArgumentOutOfRangeException">
  /// The offset or count parameters, or their combination do not represent a
  /// valid section of the buffer within which to write the decompressed data.
  /// </exception>
  /// <exception cref="T:System.IO.IOException">
  /// An IO error has occurred.
  /// </exception>
  /// <returns>The number of decompressed bytes read. This can be 0 (zero)
  /// if the end of the decompressed stream has been reached.</returns>
  public override int Read(byte[] buffer, int offset, int count)
  {
	  ThrowIfDisposed();

	  if(noCompression)
		  return innerStream.Read(buffer, offset, count);

	  if(CanRead == false)
		  throw new NotSupportedException("This CompressedStream object does not support reading or decompressing.");

	  if(buffer == null)
		  throw new ArgumentNullException("buffer", "The buffer parameter cannot be null.");
		
	  if(offset < 0)
		  ArgumentChecks.ThrowArgumentOutOfRangeException("offset", offset, "The offset parameter cannot be less than zero.");

	  if(count < 0)
		  ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter cannot be less than zero.");

	  if(count > buffer.Length - offset)
		  ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");

	  try
	  {
		  // The decompressor is chosen lazily by compressionMethod. Any other method throws, e.g.
		  // Store when a 0x80 flag disabled pass-through.
		  if(decompressor == null)
		  {
			  // Used the default compression/decompression engine
			  switch(compressionMethod)
			  {
			  case CompressionMethod.Deflated:
				  decompressor = new DeflateDecompressor(useZlibHeaders);
				  break;

			  case CompressionMethod.Deflated64:
				  decompressor = new Deflate64Decompressor(useZlibHeaders);
				  break;

			  default:
				  throw new CompressionWrapperException("Unknown CompressionMethod value");
			  }
		  }

		  // Return any data that was decompressed earlier but not read yet
		  int bytesRead;
		  try
		  {
			  // Data left over from an earlier call is returned first. The inner stream is read
			  // only when none is left.
			  bytesRead = pendingDecompression.Read(buffer, offset, count);
		  }
		  catch(IOException io)
		  {
			  throw new CompressionWrapperException(io);
		  }

		  // Decompress more data until some is available or the end is reached
		  while (bytesRead == 0 && count > 0 && !finished)
		  {
			  // The pending buffer is empty here, so it is cleared before new output replaces it.
			  pendingDecompression.SetLength(0);

			  byte[] incoming = new byte[InternalBufferSize];
			  int incomingCount = innerStream.Read(incoming, 0, incoming.Length);
			  // An empty inner read marks the end. The decompressor can also set finished through
			  // the ref argument when the compressed data ends.
			  finished = (incomingCount == 0);

			  byte[] decompressed = null;
			  int remaining = 0;

			  // The count may be 0 while more input is needed, in which case the loop reads again.
			  int decompressedCount = decompressor.Decompress(incoming, 0, incomingCount,
				  ref finished, out decompressed, out remaining);

			  // Keep the data that follows the end of the compressed data
			  if (remaining > 0)
			  {
				  incompleteData = new byte[remaining];
				  Array.Copy(incoming, incomingCount - remaining, incompleteData, 0, remaining);
			  }

			  try
			  {
				  long position = pendingDecompression.Position;

				  if (position == 0)
				  {
					  // This wraps the first decompressedCount bytes of the returned array as a
					  // fixed-size stream without copying them.
					  pendingDecompression = new MemoryStream(decompressed, 0, decompressedCount);
				  }
				  else
				  {
					  pendingDecompression.Write(decompressed, 0, decompressedCount);
					  pendingDecompression.Position = position;
				  }
			  }
			  catch(IOException io)
			  {
				  throw new CompressionWrapperException(io);
			  }

			  try
			  {
				  bytesRead = pendingDecompression.Read(buffer, offset, count);
			  }
			  catch(IOException io)
			  {
				  throw new CompressionWrapperException(io);
			  }
		  }

		  return bytesRead;
	  }
	  
	  catch(IOException)
	  {
		  throw;
	  }
	  catch(Exception origError)
	  {
		  if(ExceptionFilter.IsPublicException(origError))
			  throw;
		  throw new CompressionWrapperException(origError);
	  }

  }

  /// <summary>
  /// Compresses and writes a number of bytes to the inner Stream.
  /// </summary>
  /// <param name="buffer">
  /// An array of bytes. This method copies count bytes from 
  /// buffer into the compressed stream.
  /// </param>
  /// <param name="offset">
  /// The zero-based byte offset in buffer at which to begin copying bytes
  /// to the inner stream.
  /// </param>
  /// <param name="count">
  /// The number of uncompressed bytes to be written.
  /// </param>
  /// <exception cref="T:System.NotSupportedException">
  /// This CompressionStream object does not support writing or compressing.
  /// </exception>
  /// <exception cref="T:System.ArgumentNullException">
  /// The buffer is null.
  /// </exception>
  /// <exception cref="T:System.ArgumentOutOfRangeException">
  /// The offset or count parameters, or their combination, do not represent a
  /// valid section of the buffer within which to write the compressed data.
  /// </exception>
  /// <exception cref="T:System.IO.IOException">
  /// An IO error has occurred.
  /// </exception>
  public override void Write(byte[] buffer, int offset, int count)
  {
	  ThrowIfDisposed();

	  if(noCompression)
	  {
		  innerStream.Write(buffer, offset, count);
		  return;
	  }

	  if(CanWrite == false)
		  throw new NotSupportedException("This CompressedStream object does not support writing or compressing."); 

	  if(buffer == null)
		  throw new ArgumentNullException("buffer", "The buffer parameter cannot be null.");
		
	  if(offset < 0)
		  ArgumentChecks.ThrowArgumentOutOfRangeException("offset", offset, "The offset parameter cannot be less than zero.");

	  if(count < 0)
		  ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter cannot be less than zero.");

	  if(count > buffer.Length - offset)
		  ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "The count parameter exceeds the buffer's remaining length after offset.");

	  try
	  {
		  // dataWritten turns true with the first non-empty write and stays true. Zero-byte writes
		  // before that do nothing.
		  if(!dataWritten)
			  dataWritten = (count > 0);
		  if(dataWritten)
		  {
			  if(compressor == null)
			  {
				  // Used the default compression/decompression engine
				  switch(compressionMethod)
				  {
				  case CompressionMethod.Deflated:
					  compressor = new DeflateCompressor((int)compressionLevel, useZlibHeaders);
					  break;

				  case CompressionMethod.Deflated64:
					  compressor = new Deflate64Compressor((int)compressionLevel, useZlibHeaders);
					  break;

				  default:
					  throw new CompressionWrapperException("Unknown CompressionMethod value");
				  }
			  }
			
			  byte[] compressedBuffer = null;
			  int numberOfCompressedBytes;

			  // call the compression method
			  numberOfCompressedBytes = compressor.Compress(buffer, offset, count, finished, out compressedBuffer);

			  // write only if some bytes were returned from compression method
			  if (numberOfCompressedBytes > 0)
				  innerStream.Write(compressedBuffer, 0, numberOfCompressedBytes);
		  }
	  }
    
	  catch(IOException)
	  {
		  throw;
	  }
	  catch(NotSupportedException nse)
	  {
		  // A NotSupportedException from the engine is rethrown with this stream's message,
		  // keeping the original as the inner exception.
		  throw new NotSupportedException("This CompressedStream object does not support writing or compressing.", nse);
	  }
	  catch(Exception origError)
	  {
		  if(ExceptionFilter.IsPublicException(origError))
			  throw;
		  throw new CompressionWrapperException(origError);
	  }
  }

  /// <summary>
  /// The data read from the inner stream after the end of the
  /// compressed data, followed by the rest of the inner stream.
  /// </summary>
  /// <returns>A stream containing the remaining contents.</returns>
  /// <exception cref="InvalidOperationException">
  /// The stream is not transient, or the end of the compressed data
  /// has not been reached.
  /// </exception>
  /// <exception cref="NotSupportedException">
  /// This method has already been called.
  /// </exception>
  public Stream GetRemainingStream()
  {
	  ThrowIfDisposed();
		
	  // The stream must be transient so that closing this object does not also close the stream
	  // returned here.
	  if(Transient == false)
		  throw new InvalidOperationException("An attempt was made to access the remaining data while the CompressedStream is not transient.");

	  if(finished == false)
		  throw new InvalidOperationException("An attempt was made to access the remaining stream before the end of the CompressedStream was reached.");

	  // incompleteData starts as an empty array. Without trailing bytes, the result just continues
	  // with the inner stream.
	  if(incompleteData == null)
		  throw new NotSupportedException("GetRemainingStream can only be called once.");

	  // The returned stream shares innerStream, so reading it advances the inner stream, and
	  // closing it closes the inner stream.
	  Stream ret = new CombinedStream(incompleteData, innerStream);

	  // Set to null so that future calls to this method will throw.
	  incompleteData = null;

	  return ret;
  }

  private CompressionStream()
  {
  }

  /// <summary>
  /// Finishes the compressed data and closes the stream.
  /// </summary>
  public override void Close()
  {
	  Dispose(true);
	  GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Releases unmanaged resources held by an instance of this class.
  /// </summary>
  ~CompressionStream()
  {
	  Dispose(false);
  }

  /// <summary>
  /// Finishes the compressed data and releases the resources used by the stream.
  /// </summary>
  /// <param name="disposing">True to release both managed and unmanaged resources; false to
  /// release only unmanaged resources.</param>
  protected virtual void Dispose(bool disposing)
  {
	  if(!disposed)
	  {
		  try
		  {
			  // Setting finished before Flush turns the zero-byte write into the final compress
			  // call. It only runs if data was written and CanWrite holds.
			  if(dataWritten)
			  {
				  finished = true;
				  Flush();
			  }
		  }
		  catch(NotSupportedException)
		  {
		  }
		  catch(Exception exception)
		  {
			  // From the finalizer, flush errors are ignored. From Close they propagate before
			  // disposed is set, so the inner stream stays open.
			  if(disposing)
			  {
				  if(ExceptionFilter.IsPublicException(exception))
					  throw;
				  throw new CompressionWrapperException(exception);
			  }
		  }

		  if(disposing)
		  {
			  // A transient stream leaves the inner stream open for GetRemainingStream or the
			  // caller.
			  if(!transient)
				  innerStream.Close();

			  IDisposable disposable = compressor as IDisposable;
			  if(disposable != null)
				  disposable.Dispose();

			  disposable = decompressor as IDisposable;
			  if(disposable != null)
				  disposable.Dispose();

			  compressor = null;
			  decompressor = null;

			  if(pendingDecompression != null)
			  {
				  pendingDecompression.Close();
				  pendingDecompression = null;
			  }
		  }

		  // The inner reference is dropped on both paths, including the finalizer, which never
		  // closes it.
		  innerStream = null;
		  disposed = true;
	  }
  }

  /// <summary>
  /// Throws an <see cref="T:System.ObjectDisposedException"/>
  /// if this object is disposed.
  /// </summary>
  void ThrowIfDisposed()
  {
	  if(disposed)
		  throw new ObjectDisposedException("CompressedStream", "Cannot access a stream once it has been closed.");
  }
  #endregion Methods
}

#endregion CompressionStream
