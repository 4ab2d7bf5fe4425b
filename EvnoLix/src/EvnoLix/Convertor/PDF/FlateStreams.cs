/*
 * Wraps the library's deflate codec as Streams for PDF stream data. DeflateStream only writes:
 * each Write passes its bytes to one compressor that lives as long as the stream, and whatever
 * output comes back goes straight to the base stream. Finish must follow the last Write, or the
 * end of the data is never written; the base stream is never closed here. InflateStream reads the
 * base stream in 4096-byte blocks into the decompressor until it has output, then hands that
 * output out piece by piece across Read calls.
 */
using System;
using System.IO;

namespace EvnoLix.Convertor.PDF
{
	/// <summary>
	/// Compresses what is written to it into the base stream in zlib format (the PDF FlateDecode
	/// filter), with the library's DeflateCompressor; Finish writes the end of the data.
	/// </summary>
	public class DeflateStream : Stream
	{
		private Stream _base;
		private DeflateCompressor _compressor = new DeflateCompressor(6, true);

		public DeflateStream(Stream baseOutputStream)
		{
			_base = baseOutputStream;
		}

		public void Finish()
		{
			// An empty block with endOfData set makes the compressor give back everything it still
			// holds.
			Compress(new byte[0], 0, 0, true);
		}

		private void Compress(byte[] buffer, int offset, int count, bool endOfData)
		{
			byte[] compressed;
			int n = _compressor.Compress(buffer, offset, count, endOfData, out compressed);
			// Only the first n bytes of the returned buffer are output.
			_base.Write(compressed, 0, n);
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void Flush()
		{
			// Only the base stream is flushed; the compressor is not called, so its pending output
			// appears only on later Writes or Finish.
			_base.Flush();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			Compress(buffer, offset, count, false);
		}
	}

	/// <summary>
	/// Reads the zlib (FlateDecode) data of the base stream uncompressed, with the library's
	/// DeflateDecompressor. Writing and positioning go to the base stream; setting Position starts
	/// reading again from there.
	/// </summary>
	public class InflateStream : Stream
	{
		private Stream _base;
		private DeflateDecompressor _decompressor;
		/// <summary>
		/// _pending is the last decompressor output and _pendingOffset how much of it Read has
		/// handed out; _end is set once the decompressor reports the end of the data.
		/// </summary>
		private byte[] _pending;
		private int _pendingLength;
		private int _pendingOffset;
		private bool _end;

		public InflateStream(Stream baseInputStream)
		{
			_base = baseInputStream;
			Reset();
		}

		private void Reset()
		{
			// A new decompressor is built each time, so reading after Seek or setting Position
			// starts a fresh compressed stream at the base stream's new position.
			_decompressor = new DeflateDecompressor(true);
			_pending = new byte[0];
			_pendingLength = 0;
			_pendingOffset = 0;
			_end = false;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return _base.CanSeek; } }
		public override bool CanWrite { get { return _base.CanWrite; } }
		public override long Length { get { return _base.Length; } }

		public override long Position
		{
			get { return _base.Position; }
			set
			{
				_base.Position = value;
				Reset();
			}
		}

		public override void Flush()
		{
			_base.Flush();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			long p = _base.Seek(offset, origin);
			Reset();
			return p;
		}

		public override void SetLength(long value)
		{
			_base.SetLength(value);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			byte[] input = new byte[4096];
			// Reads more input until unread output exists or the end is reached, because a block
			// of input does not always give output.
			while (_pendingOffset == _pendingLength && !_end)
			{
				int n = _base.Read(input, 0, input.Length);
				// A zero-byte read marks the end of the input; endOfData is passed by ref, so the
				// decompressor's value decides _end.
				bool endOfData = n == 0;
				int remaining;
				_pendingLength = _decompressor.Decompress(input, 0, n, ref endOfData, out _pending, out remaining);
				_pendingOffset = 0;
				_end = endOfData;
			}
			// Once _end is set and the pending output is used up, copy is 0, which callers take as
			// the end of the stream.
			int copy = Math.Min(count, _pendingLength - _pendingOffset);
			Array.Copy(_pending, _pendingOffset, buffer, offset, copy);
			_pendingOffset += copy;
			return copy;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// Writes go to the base stream uncompressed.
			_base.Write(buffer, offset, count);
		}
	}
}
