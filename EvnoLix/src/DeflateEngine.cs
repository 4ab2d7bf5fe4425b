using ICSharpCode.SharpZipLib.Zip.Compression;

using Xceed.Compression.CompressionEngine.Managed;

/// <summary>
/// The managed deflate engine behind InflateEngine's deflate entry points. Its state sits in
/// ZStream.InternalState and hands the work to SharpZipLib's Deflater; a negative windowBits gives
/// raw deflate data, a positive one the zlib header and Adler-32 trailer.
/// </summary>
internal class DeflateEngine : StreamStateBase
{
	private Deflater m_deflater;

	private DeflateEngine(Deflater deflater)
	{
		m_deflater = deflater;
	}

	/// <summary>
	/// deflateInit2: only method 8 and window bits 8 to 15 (either sign) are taken.
	/// </summary>
	internal static ReturnCode Initialize(ZStream stream, int level, int method, int windowBits, int memLevel, CompressionStrategy strategy)
	{
		if (stream == null)
			return ReturnCode.Z_STREAM_ERROR;
		bool noHeader = windowBits < 0;
		if (noHeader)
			windowBits = -windowBits;
		if (level == -1)
			level = 6;
		if (method != 8 || windowBits < 8 || windowBits > 15 || memLevel < 1 || memLevel > 9 || level < 0 || level > 9)
			return ReturnCode.Z_STREAM_ERROR;
		Deflater deflater = new Deflater(level, noHeader);
		deflater.SetStrategy((DeflateStrategy)strategy);
		stream.Message = null;
		stream.TotalIn = 0;
		stream.TotalOut = 0;
		stream.InternalState = new DeflateEngine(deflater);
		return ReturnCode.Z_OK;
	}

	/// <summary>
	/// deflateReset.
	/// </summary>
	internal static ReturnCode Reset(ZStream stream)
	{
		DeflateEngine state = GetState(stream);
		if (state == null)
			return ReturnCode.Z_STREAM_ERROR;
		state.m_deflater.Reset();
		stream.TotalIn = 0;
		stream.TotalOut = 0;
		return ReturnCode.Z_OK;
	}

	/// <summary>
	/// deflate: takes input from InputBuffer while output space lasts. Z_SYNC_FLUSH ends the data
	/// so far on a byte boundary; Z_FINISH returns Z_STREAM_END once all output is out, Z_OK while
	/// output space ran short.
	/// </summary>
	internal static ReturnCode Deflate(ZStream stream, FlushValue flush)
	{
		DeflateEngine state = GetState(stream);
		if (state == null || stream.OutputBuffer == null || (stream.InputBuffer == null && stream.AvailableIn != 0))
			return ReturnCode.Z_STREAM_ERROR;
		Deflater deflater = state.m_deflater;
		if (stream.AvailableIn > 0 && deflater.IsNeedingInput)
			deflater.SetInput(stream.InputBuffer, (int)stream.InputNext, (int)stream.AvailableIn);
		if (flush == FlushValue.Z_SYNC_FLUSH)
			deflater.Flush();
		else if (flush == FlushValue.Z_FINISH)
			deflater.Finish();

		long totalIn = deflater.TotalIn;
		int written = deflater.Deflate(stream.OutputBuffer, (int)stream.OutputNext, (int)stream.AvailableOut);
		uint used = (uint)(deflater.TotalIn - totalIn);

		stream.InputNext += used;
		stream.AvailableIn -= used;
		stream.TotalIn += used;
		stream.OutputNext += (uint)written;
		stream.AvailableOut -= (uint)written;
		stream.TotalOut += (ulong)written;

		if (flush == FlushValue.Z_FINISH && deflater.IsFinished)
			return ReturnCode.Z_STREAM_END;
		return ReturnCode.Z_OK;
	}

	/// <summary>
	/// deflateEnd.
	/// </summary>
	internal static ReturnCode End(ZStream stream)
	{
		if (GetState(stream) == null)
			return ReturnCode.Z_STREAM_ERROR;
		stream.InternalState = null;
		return ReturnCode.Z_OK;
	}

	/// <summary>
	/// deflateParams: the new level and strategy apply to the data given from now on.
	/// </summary>
	internal static ReturnCode SetParams(ZStream stream, int level, CompressionStrategy strategy)
	{
		DeflateEngine state = GetState(stream);
		if (level == -1)
			level = 6;
		if (state == null || level < 0 || level > 9)
			return ReturnCode.Z_STREAM_ERROR;
		state.m_deflater.SetLevel(level);
		state.m_deflater.SetStrategy((DeflateStrategy)strategy);
		return ReturnCode.Z_OK;
	}

	private static DeflateEngine GetState(ZStream stream)
	{
		return stream == null ? null : stream.InternalState as DeflateEngine;
	}
}
