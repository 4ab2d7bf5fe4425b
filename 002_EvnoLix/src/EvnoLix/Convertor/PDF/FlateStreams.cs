using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace EvnoLix.Convertor.PDF
{
	/// <summary>
	/// Compresses what is written to it into the base stream in zlib format (the PDF FlateDecode
	/// filter); Finish writes the end of the data.
	/// </summary>
	public class DeflateStream : Stream
	{
		private DeflaterOutputStream _deflater;

		public DeflateStream(Stream baseOutputStream)
		{
			_deflater = new DeflaterOutputStream(baseOutputStream);
			_deflater.IsStreamOwner = false;
		}

		public void Finish()
		{
			_deflater.Finish();
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return _deflater.Length; } }

		public override long Position
		{
			get { return _deflater.Position; }
			set { throw new NotSupportedException(); }
		}

		public override void Flush()
		{
			_deflater.Flush();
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
			_deflater.Write(buffer, offset, count);
		}

		public override void Close()
		{
			_deflater.Close();
			base.Close();
		}
	}

	/// <summary>
	/// Reads the zlib (FlateDecode) data of the base stream uncompressed. Writing and positioning go
	/// to the base stream; setting Position starts reading again from there.
	/// </summary>
	public class InflateStream : Stream
	{
		private Stream _base;
		private InflaterInputStream _inflater;

		public InflateStream(Stream baseInputStream)
		{
			_base = baseInputStream;
			Open();
		}

		private void Open()
		{
			_inflater = new InflaterInputStream(_base);
			_inflater.IsStreamOwner = false;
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
				Open();
			}
		}

		public override void Flush()
		{
			_base.Flush();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			long p = _base.Seek(offset, origin);
			Open();
			return p;
		}

		public override void SetLength(long value)
		{
			_base.SetLength(value);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return _inflater.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_base.Write(buffer, offset, count);
		}
	}
}
