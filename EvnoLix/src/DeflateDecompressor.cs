using System;

using Xceed.Compression.CompressionEngine;
using Xceed.Compression.CompressionEngine.Managed;

internal class DeflateDecompressor
  : DecompressorBase
{
  private ZStream m_stream;
  private byte[] m_outputBuffer;

  #region Constructors

  public DeflateDecompressor()
    : this( false )
  {
  }

  public DeflateDecompressor( bool useZlibHeaders )
  {
    try
    {
      m_stream = new ZStream();

      // A negative window size selects raw deflate without zlib header or checksum; a positive one
      // expects the zlib wrapper.
      int windowBits = useZlibHeaders
        ? this.MaxWindowBits
        : -this.MaxWindowBits;

      if( InflateEngine.InitializeInflateWindow( ref m_stream, this.Method, windowBits ) != ReturnCode.Z_OK )
        throw new DecompressionException( "Unable to initialize the managed deflate decompression engine." );
    }
    catch( DecompressionException )
    {
      throw;
    }
    catch( Exception ex )
    {
      if( ExceptionFilter.IsPublicException( ex ) )
        throw;
      else
        throw new CompressionWrapperException( ex );
    }
  }

  #endregion Constructors

  #region Public Properties

  #region Method Property

  public virtual int Method
  {
    get { return 8; }
  }

  #endregion Method Property

  #region MaxWindowBits Property

  public virtual int MaxWindowBits
  {
    get { return 15; }
  }

  #endregion MaxWindowBits Property

  #endregion Public Properties

  #region Public Methods

  public override int Decompress( byte[] buffer, int offset, int count, ref bool endOfData, out byte[] decompressed, out int remaining )
  {
    if( buffer == null )
      throw new ArgumentNullException( "buffer", "The buffer parameter cannot be null." );

    if( offset < 0 )
      ArgumentChecks.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter must be zero." );

    if( count < 0 )
      ArgumentChecks.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

    if( count > ( buffer.Length - offset ) )
      ArgumentChecks.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

    // Make it a do nothing if count == 0 unless there is data still to decompress.
    if( count == 0 && ( m_stream.TotalIn == 0 ) )
    {
      endOfData = true;
      decompressed = new byte[ 0 ];
      remaining = 0;
      return 0;
    }

    try
    {
      // Output is first sized at twice the input, e.g. 1000 compressed bytes give a 2000-byte
      // buffer; a buffer left from an earlier call is reused whenever it is already at least that
      // big.
      int outputBufferSize = count * 2;

      m_stream.InputBuffer = buffer;
      m_stream.InputNext = (uint)offset;
      m_stream.AvailableIn = (uint)count;

      if( count == 0 )
        outputBufferSize = 65536;

      if( ( m_outputBuffer == null )
        || ( m_outputBuffer.Length < outputBufferSize ) )
      {
        m_outputBuffer = new byte[ outputBufferSize ];
      }
      else
      {
        // outputBuffer is already initialized and is at least
        // outputBufferSize in lenght. So we don't need to re-init 
        // the local variable outputBufferSize.
        outputBufferSize = m_outputBuffer.Length;
      }

      m_stream.OutputBuffer = m_outputBuffer;
      m_stream.OutputNext = 0;
      m_stream.AvailableOut = (uint)outputBufferSize;

      ulong initialTotalOut = m_stream.TotalOut;

      if( endOfData )
      {
        // Append an extra byte with an arbitrary value at the end of the current buffer
        // so that the Inflate can correctly read the Z_FINISHING flag when receiving the last block
        // with the n first bytes backedup from the previous block.

        // This works when the uncompressed stream size cannot Zip any further.
        // For an unknown reason (Zlib), if you don't add the extra byte on
        // certain uncompressed data, the Z_FINISH (Z_STREAM_END) flag will never be returned.

        byte[] paddedBuffer = new byte[ count + 1 ];

        if( count > 0 )
          Array.Copy( buffer, offset, paddedBuffer, 0, count );

        // the extra byte has an arbitrary value, but needs to be equal to 0 
        // to support the uncompressed stream size that cannot be Zipped further

        m_stream.InputBuffer = paddedBuffer;
        m_stream.InputNext = 0;
        m_stream.AvailableIn = (uint)( count + 1 );

        ReturnCode result = InflateEngine.Inflate( ref m_stream, FlushValue.Z_FINISH );

        while( ( result == ReturnCode.Z_OK ) || ( result == ReturnCode.Z_BUF_ERROR ) )
        {
          // at that point, there is no more space in the buffer.
          // Needs to double the size of the current buffer
          outputBufferSize += ( outputBufferSize < 0x10000000 ) 
            ? outputBufferSize
            : 0x8000000;

          byte[] newOutputBuffer = new byte[ outputBufferSize ];
          m_outputBuffer.CopyTo( newOutputBuffer, 0 );
          m_outputBuffer = newOutputBuffer;

          m_stream.OutputBuffer = m_outputBuffer;
          // The engine's totalOut counts bytes written across all calls, so subtracting
          // initialTotalOut gives how much of this call's output is already in the buffer; writing
          // resumes there and availOut covers only the unused tail.
          m_stream.OutputNext = (uint)( m_stream.TotalOut - initialTotalOut );
          m_stream.AvailableOut = (uint)( outputBufferSize ) - (uint)( m_stream.TotalOut - initialTotalOut );

          // No progress means there is no more data in the input to be decompressed
          ulong savedTotalOut = m_stream.TotalOut;
          result = InflateEngine.Inflate( ref m_stream, FlushValue.Z_FINISH );
          // If a retry with fresh output space yields no new bytes, the loop would spin forever on
          // Z_BUF_ERROR, so the lack of progress is turned into a data error that ends the loop
          // and raises the exception below.
          if( savedTotalOut == m_stream.TotalOut )
            result = ReturnCode.Z_DATA_ERROR;
        }

        // The padding byte appended above was never part of the caller's input, so it is taken off
        // the count before it is reported back as remaining.
        m_stream.AvailableIn = m_stream.AvailableIn - 1;

        if( result == ReturnCode.Z_STREAM_END )
          outputBufferSize = (int)( m_stream.TotalOut - initialTotalOut );
        else // Since there is an extra byte in the byte stream and no more output space to write to, means the last block wasn't processed properly
          throw new DecompressionException( "Expected end of stream not found" );
      }
      else
      {
        FlushValue flush = FlushValue.Z_NO_FLUSH;

        // An empty chunk in mid-stream asks the engine to flush pending output rather than wait
        // for more input.
        if( count == 0 )
          flush = FlushValue.Z_SYNC_FLUSH;

        ReturnCode result = InflateEngine.Inflate( ref m_stream, flush );

        // The loop runs only while the engine filled the whole buffer and still holds unread
        // input; either condition alone means this chunk has been fully processed.
        while( ( m_stream.AvailableOut == 0 ) && ( m_stream.AvailableIn != 0 ) )
        {
          // at that point, there is no more space in the buffer.
          // Needs to double the size of the current buffer
          outputBufferSize += ( outputBufferSize < 0x10000000 )
            ? outputBufferSize
            : 0x8000000;

          byte[] newOutputBuffer = new byte[ outputBufferSize ];
          m_outputBuffer.CopyTo( newOutputBuffer, 0 );
          m_outputBuffer = newOutputBuffer;

          m_stream.OutputBuffer = m_outputBuffer;
          m_stream.OutputNext = (uint)( m_stream.TotalOut - initialTotalOut );
          m_stream.AvailableOut = (uint)( outputBufferSize ) - (uint)( m_stream.TotalOut - initialTotalOut );

          result = InflateEngine.Inflate( ref m_stream, flush );
        }

        if( result == ReturnCode.Z_OK )
          outputBufferSize = (int)( m_stream.TotalOut - initialTotalOut );
        else if( result == ReturnCode.Z_STREAM_END )
        {
          outputBufferSize = (int)( m_stream.TotalOut - initialTotalOut );
          endOfData = true;
        }
        else // Since there is no more output space to write to, means the last block wasn't processed properly
          throw new DecompressionException( "Expected end of stream not found" );
      }

      // The returned array can be longer than the data it holds; only the first returnValue bytes
      // are output, and the same array is reused by the next call.
      decompressed = m_outputBuffer;
      remaining = (int)( m_stream.AvailableIn );

      return outputBufferSize;
    }
    catch( DecompressionException )
    {
      throw;
    }
    catch( Exception ex )
    {
      // Exceptions meant for callers pass through unchanged; any other failure is wrapped in the
      // component's own exception type.
      if( ExceptionFilter.IsPublicException( ex ) )
        throw;
      else
        throw new CompressionWrapperException( ex );
    }
  }

  #endregion Public Methods
} // class DeflateDecompressor
