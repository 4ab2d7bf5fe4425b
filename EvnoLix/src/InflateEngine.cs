/*
 * A thin static facade over the compression engines. Its deflate calls forward to DeflateEngine,
 * and its inflate calls forward to InflateEngine2, filling in defaults of method 8, 15 window bits
 * and memory level 8. It also computes the Adler-32 checksum used by zlib streams.
 */
using Xceed.Compression.CompressionEngine.Managed;

internal class InflateEngine
{
	/// <summary>
	/// Adler-32 works modulo 65521, the largest prime below 65536.
	/// </summary>
	private const uint AdlerBase = 65521u;
	/// <summary>
	/// 5552 is the largest number of bytes that can be summed before the 32-bit sums could
	/// overflow, so the modulo is applied once per block.
	/// </summary>
	private const uint AdlerMaxBlock = 5552u;

	internal static ReturnCode InitializeDeflate(ZStream stream, int level)
	{
		return InitializeDeflateFull(stream, level, 8, 15, 8, CompressionStrategy.Z_DEFAULT_STRATEGY);
	}

	internal static ReturnCode Deflate(ZStream stream, FlushValue flush)
	{
		return DeflateEngine.Deflate(stream, flush);
	}

	internal static ReturnCode DeflateEnd(ZStream stream)
	{
		return DeflateEngine.End(stream);
	}

	internal static ReturnCode InitializeInflate(ref ZStream stream)
	{
		return InitializeInflateWindow(ref stream, 8, 15);
	}

	internal static ReturnCode Inflate(ref ZStream stream, FlushValue flush)
	{
		return InflateEngine2.Inflate(ref stream, flush);
	}

	internal static ReturnCode EndInflate(ref ZStream stream)
	{
		return InflateEngine2.EndInflate(ref stream);
	}

	internal static ReturnCode InitializeDeflateFull(ZStream stream, int level, int method, int windowBits, int memLevel, CompressionStrategy strategy)
	{
		return DeflateEngine.Initialize(stream, level, method, windowBits, memLevel, strategy);
	}

	internal static ReturnCode ResetDeflate(ZStream stream)
	{
		return DeflateEngine.Reset(stream);
	}

	internal static ReturnCode SetDeflateParams(ZStream stream, int level, CompressionStrategy strategy)
	{
		return DeflateEngine.SetParams(stream, level, strategy);
	}

	internal static ReturnCode InitializeInflateWindow(ref ZStream stream, int method, int windowBits)
	{
		return InflateEngine2.InitializeInflateStream(ref stream, method, windowBits);
	}

	internal static ReturnCode ResetInflateState(ref ZStream stream)
	{
		return InflateEngine2.ResetInflate(ref stream);
	}

	internal static uint UpdateAdler32(uint adler, byte[] buffer, uint index, uint length)
	{
		// The low 16 bits hold the running byte sum and the high 16 bits hold the sum of those
		// sums. For example, adler 1 with the single byte 97 gives sum1 98 and sum2 98, which is
		// 0x00620062.
		uint sum1 = adler & 65535u;
		uint sum2 = adler >> 16 & 65535u;
		if (buffer == null)
		{
			// A null buffer returns 1, the Adler-32 starting value.
			return 1u;
		}
		while (length > 0u)
		{
			uint blockLength = length < AdlerMaxBlock ? length : AdlerMaxBlock;
			length -= blockLength;
			while (blockLength > 0u)
			{
				sum1 += buffer[(int)index++];
				sum2 += sum1;
				blockLength--;
			}
			sum1 %= AdlerBase;
			sum2 %= AdlerBase;
		}
		return sum2 << 16 | sum1;
	}

	public InflateEngine()
	{
	}

	internal enum InflateConstants : int
	{
		Z_DEFLATED = 8,
		Z_DEFLATED64 = 9,
		MAX_WBITS = 15,
		MAX_WBITS64 = 16,
		DEF_WBITS = 15,
		PRESET_DICT = 32,
		MAX_MEM_LEVEL = 9,
		DEF_MEM_LEVEL = 8,
	}
}
