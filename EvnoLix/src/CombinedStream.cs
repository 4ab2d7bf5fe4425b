using System;
using System.IO;

/// <summary>
/// Represents a combination of an existing byte buffer and a Stream object.
/// </summary>
/// <remarks>
/// Data is read first from the initial buffer, then from the inner 
/// Stream object.
/// </remarks>
/* This class does not support writing, because it's not necessary. */
internal class CombinedStream : Stream
{
	/// <summary>
	/// Constructs an instance of the CombinedStream class from an
	/// existing stream's remaining data.
	/// </summary>
	/// <param name="buffer">
	/// The buffer that contains data to be read before the inner stream.
	/// </param>
	/// <param name="inner">The base Stream object.</param>
	public CombinedStream(byte[] buffer, Stream inner)
	{
		if(buffer == null)
			throw new ArgumentNullException("buffer");
		
		if(inner == null)
			throw new ArgumentNullException("inner");
		this.inner = inner;
		
		try
		{
			// Reading Position can throw on a non-seekable inner stream. That failure is ignored
			// and initialPosition stays 0, which Length and seeking then treat as the start of the
			// inner data.
			this.initialPosition = inner.Position;
		}
		catch{}
		// The array is kept as given rather than copied, so later changes the caller makes to it
		// show up in reads.
		this.buffer = buffer;
	}

  /// <summary>
  /// Gets a value indicating whether the CombinedStream object supports reading.
  /// </summary>
  /// <value>
  /// True if the inner stream supports reading; false otherwise.
  /// </value>
  /// <remarks>
  /// If the CombinedStream object does not support reading, methods such as Read
  /// can throw the NotSupportedException.
  /// </remarks>
  public override bool CanRead { get{ThrowIfDisposed(); return inner.CanRead;} }

  /// <summary>
  /// Gets a value indicating whether the CombinedStream object supports seeking.
  /// </summary>
  /// <value>
  /// True if the inner stream supports seeking; false otherwise.
  /// </value> 
  /// <remarks>
  /// If the CombinedStream object does not support seeking, methods such as Seek can throw the
  /// NotSupportedException.
  /// </remarks>
  public override bool CanSeek { get{ThrowIfDisposed(); return inner.CanSeek;} }

  /// <summary>
  /// A CombinedStream does not support writing.
  /// </summary>
  public override bool CanWrite { get{return false;} }

  /// <summary>
  /// Gets the Stream's total length.
  /// </summary>
  /// <value>
  /// The total length (including the initial buffer) of the inner stream in bytes.
  /// </value>
  /// <exception cref="T:System.NotSupportedException">
  /// The inner stream's initial position is greater than its length.
  /// </exception>
  public override long Length
  {
	  get
	  {
		  ThrowIfDisposed();

		  if(inner.Length < initialPosition)
			  throw new NotSupportedException("The length of the inner stream must be greater than its initial position.");

		  // For example, a 10-byte buffer, an inner length of 100 and an initial position of 40
		  // give 10 + 100 - 40 = 70.
		  return buffer.Length + inner.Length - initialPosition;
	  }
  }

  /// <summary>
  /// Gets or sets the current position within the CombinedStream.
  /// </summary>
  /// <exception cref="T:System.NotSupportedException">
  /// The inner stream is not seekable.
  /// </exception>
  public override long Position
  {
	  get
	  {
		  ThrowIfDisposed();
		  
		  if(this.CanSeek == false)
			  throw new NotSupportedException("The inner stream is not seekable");
			
			long innerPosition = inner.Position;

		  if(innerPosition < initialPosition)
			  throw new NotSupportedException("The inner stream's current position must be greater than its initial position.");
		  // position equals buffer.Length once the buffer is used up. From then on the inner
		  // stream's advance is added, e.g. buffer 10, initial 40, inner now 55 gives 25.
		  if(position != buffer.Length)
			  return position;
			else
			  return position + innerPosition - initialPosition;
	  }

	  set
	  {
		  ThrowIfDisposed();
			
		  if(this.CanSeek == false)
			  throw new NotSupportedException("The inner stream is not seekable");
			  
		  if(value < 0)
			  throw new NotSupportedException("Cannot seek before the beginning of the stream.");

		  // Inside the buffer only the index moves and the inner stream keeps its current
		  // position. The cast cannot overflow because value is below buffer.Length.
		  if(value < buffer.Length)
		  {
			  position = (int)value;
		  }
		  else
		  {
			  position = buffer.Length;
			  // For example, seeking to 25 with a 10-byte buffer and initial position 40 puts the
			  // inner stream at 55.
			  inner.Position = value - buffer.Length + initialPosition;
		  }   
	  }
  }

  /// <summary>
  /// Flushes all data from buffers to their associated underlying streams.
  /// </summary>
  public override void Flush()
  {
	  ThrowIfDisposed();
	  inner.Flush();
  }

  /// <summary>
  /// Sets the position within the CombinedStream.
  /// </summary>
  /// <param name="offset">
  /// A byte offset relative to the origin parameter.
  /// </param>
  /// <param name="origin">
  /// A value of type SeekOrigin indicating the reference point used to 
  /// obtain the new position.
  /// </param> 
  /// <returns>
  /// A long containing the new position within the CombinedStream object.
  /// </returns>
  /// <exception cref="T:System.NotSupportedException">
  /// The inner stream is not seekable.
  /// </exception>
  public override long Seek(long offset, SeekOrigin origin)
  {
	  ThrowIfDisposed();

	  if(this.CanSeek == false)
		  throw new NotSupportedException("The inner stream is not seekable");

	  switch(origin)
	  {
	  case SeekOrigin.Begin:
		  this.Position = offset;
		  break;
	  case SeekOrigin.End:
		  // Length throws NotSupportedException if the inner stream has shrunk below its initial
		  // position.
		  this.Position = this.Length + offset;
		  break;
	  case SeekOrigin.Current:
		  // Position is read before the offset is added, so a negative offset seeks backwards.
		  this.Position = this.Position + offset;
		  break;
	  }
	  return this.Position;
  }

  /// <summary>
  /// Sets the length of the CombinedStream.
  /// </summary>
  /// <param name="value">The length to set in bytes.</param>
  /// <exception cref="T:System.ArgumentOutOfRangeException">
  /// The specified length is negative.
  /// </exception>
  public override void SetLength(long value)
  {
	  ThrowIfDisposed();

	  if(value < 0)
		  ArgumentChecks.ThrowArgumentOutOfRangeException("value", value, "The length of the stream must be greater than zero.");
	
	  if(value < buffer.Length)
	  {
		  // Truncate the stream so that it contains no more data in its underlying stream.
		  inner.SetLength(initialPosition);
		  byte[] newBuffer = new byte[value];

		  if(value > 0)
			  Array.Copy(buffer, 0, newBuffer, 0, (int)value);
		
		  buffer = newBuffer;

		  // The position is clamped so it never points past the shortened buffer.
		  if(position > value)
			  position = (int) value;
	  }
	  else
		  inner.SetLength(value - buffer.Length + initialPosition);
  }

  /// <summary>
  /// Reads a sequence of bytes from the CombinedStream object and advances
  /// the position according to the number of bytes read.
  /// </summary>
  /// <param name="buffer">
  /// An array of bytes. When this method returns, the buffer contains
  /// the specified byte array with the values between offset and
  /// (offset + count - 1) replaced by the bytes read from the current
  /// source.
  /// </param>
  /// <param name="offset">
  /// The zero-based byte offset in buffer at which to begin storing the
  /// data read from the current stream.
  /// </param>
  /// <param name="count">
  /// The maximum number of bytes to be read from the current stream.
  /// </param>
  /// <returns>
  /// The total number of bytes read from the buffer or inner stream. This
  /// can be less than the number of bytes requested if that many bytes are
  /// not available, or it can be zero (0) if the end of the stream has been
  /// reached.
  /// </returns>
  /// <exception cref="T:System.NotSupportedException">
  /// The CombinedStream does not support reading.
  /// </exception>
  /// <exception cref="T:System.ArgumentNullException">
  /// The buffer is null.
  /// </exception>
  /// <exception cref="T:System.ArgumentOutOfRangeException">
  /// The offset or count parameters, or their combination do not represent a
  /// valid section of the buffer.
  /// </exception>
  public override int Read(byte[] buffer, int offset, int count)
  {
	  ThrowIfDisposed();

	  if(this.CanRead == false)
		  throw new NotSupportedException("The inner stream does not support reading.");
	
	  if(buffer == null)
		  throw new ArgumentNullException("buffer");
		
	  if(offset < 0)
		  ArgumentChecks.ThrowArgumentOutOfRangeException("offset", offset, "The offset must be greater than zero.");

	  if(count < 0)
		  ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "Count must be greater than zero.");

	  if(count > buffer.Length - offset)
		  ArgumentChecks.ThrowArgumentOutOfRangeException("count", count, "Count must be less than the buffer's remaining length after the specified offset.");
      			
	  // A single read never spans both sources. With 4 buffer bytes left and count 10 it returns
	  // 4; the next call reads the inner stream.
	  if(position < this.buffer.Length)
	  {
		  if(this.buffer.Length - position < count)
			  count = this.buffer.Length - position;

		  Array.Copy(this.buffer, position, buffer, offset, count);

		  position += count;
		  return count;
	  }
	  else
		  return inner.Read(buffer, offset, count);
  }

  /// <summary>
  /// Writing is not supported.
  /// </summary>
  /// <param name="buffer">
  /// An array of bytes.
  /// </param>
  /// <param name="offset">
  /// The zero-based byte offset in buffer.
  /// </param>
  /// <param name="count">
  /// The number of bytes to write.
  /// </param>
  public override void Write(byte[] buffer, int offset, int count)
  {
	  throw new NotSupportedException("A CombinedStream object does not support writing.");
  }

  /// <summary>
  /// Closes the CombinedStream object and its inner stream.
  /// </summary>
  public override void Close()
  {
	  Dispose(true);
	  GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Releases the unmanaged resources allocated by the object and
  /// optionally releases the managed resources.
  /// </summary>
  /// <param name="disposing">True to release both managed and unmanaged resources; false to
  /// release only unmanaged resources.</param>
  protected virtual void Dispose(bool disposing)
  {
	  if(!disposed)
	  {
		  try
		  {
			  // Flush failures are ignored so that closing always proceeds.
			  Flush();
		  }
		  catch{}
    
		  // Unlike NonClosingStream, Close also closes the inner stream. The finalizer leaves it
		  // alone, per the dispose pattern.
		  if(disposing)
			  inner.Close();
		  inner = null;
		  buffer = null;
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
      throw new ObjectDisposedException("CombinedStream", "Cannot access a stream once it has been closed.");
  }
  
  
  /// <summary>
  /// Prevents an instance of the CombinedStream class from being created
  /// using its default constructor.
  /// </summary>
  private CombinedStream(){}

  /// <summary>
  /// Releases unmanaged resources held by an instance of this class.
  /// </summary>
  ~CombinedStream()
  {
    Dispose(false);
  }
  

  /// <summary>
  /// A flag indicating whether the instance of the object has been disposed.
  /// </summary>
  bool disposed = false;

  /// <summary>
  /// Stores the inner stream provided to the constructor.
  /// </summary>
  Stream inner;
  
  /// <summary>
  /// Stores the buffer provided to the constructor, whose data is read
  /// before the inner stream.
  /// </summary>
  byte[] buffer;

  /// <summary>
  /// Stores the position of the inner stream when it is provided so it can
  /// be properly seeked if the user seeks the CombinedStream object.
  /// </summary>
  long initialPosition;

  /// <summary>
  /// Stores the current position within the buffer.
  /// </summary>
  int position;

}
