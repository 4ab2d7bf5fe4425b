/*
 * Decodes the zlib wrapper around a deflate stream as a resumable state machine kept in
 * ZStream.InternalState. InitializeInflateStream checks the parameters, creates InflateState and
 * its blocks decoder, and resets. Inflate then reads the header, any dictionary id, the compressed
 * blocks (through InflateBlocks) and the trailing Adler-32. When input runs out it returns, and
 * the next call picks up in the same state. EndInflate frees the blocks and clears the state.
 */
using Xceed.Compression.CompressionEngine.Managed;

internal class InflateEngine2
{
	internal static ReturnCode InitializeInflateStream(ref ZStream stream, int method, int windowBits)
	{
		if (method != 8)
		{
			return ReturnCode.Z_STREAM_ERROR;
		}
		stream.Message = null;
		InflateState state = new InflateState();
		stream.InternalState = state;
		state.Blocks = null;
		state.NoHeader = 0;
		// A negative windowBits means a raw deflate stream with no zlib header or trailer.
		if (windowBits < 0)
		{
			windowBits = -windowBits;
			state.NoHeader = 1;
		}
		if (windowBits < 8 || windowBits > 15)
		{
			EndInflate(ref stream);
			return ReturnCode.Z_STREAM_ERROR;
		}
		state.WindowBits = (uint)windowBits;
		// A null blocks state is reported as Z_MEM_ERROR.
		if ((state.Blocks = InflateBlocks.Create(ref stream, state.NoHeader == 0, 1u << windowBits)) == null)
		{
			// Failure paths call EndInflate so that InternalState is cleared and is never left
			// half built.
			EndInflate(ref stream);
			return ReturnCode.Z_MEM_ERROR;
		}
		ResetInflate(ref stream);
		return ReturnCode.Z_OK;
	}

	internal static ReturnCode ResetInflate(ref ZStream stream)
	{
		if (stream == null || stream.InternalState == null)
		{
			return ReturnCode.Z_STREAM_ERROR;
		}
		InflateState state = (InflateState)stream.InternalState;
		stream.TotalOut = 0;
		stream.TotalIn = 0;
		stream.Message = null;
		// A raw stream skips header parsing and goes straight to block decoding.
		state.State = state.NoHeader != 0 ? InflateMode.BLOCKS : InflateMode.METHOD;
		uint check = 0u;
		InflateBlocks.Reset(state.Blocks, ref stream, ref check);
		return ReturnCode.Z_OK;
	}

	internal static ReturnCode EndInflate(ref ZStream stream)
	{
		if (stream == null || stream.InternalState == null)
		{
			return ReturnCode.Z_STREAM_ERROR;
		}
		InflateState state = (InflateState)stream.InternalState;
		if (state.Blocks != null)
		{
			InflateBlocks.Free(ref state.Blocks, ref stream);
		}
		// With InternalState null, any further Inflate or Reset on this stream returns
		// Z_STREAM_ERROR.
		stream.InternalState = null;
		return ReturnCode.Z_OK;
	}

	internal static ReturnCode Inflate(ref ZStream stream, FlushValue flush)
	{
		if (stream == null || stream.InternalState == null || stream.InputBuffer == null)
		{
			return ReturnCode.Z_STREAM_ERROR;
		}
		InflateState state = (InflateState)stream.InternalState;
		// result starts as Z_BUF_ERROR, so a call that consumes no input reports it. Once a byte
		// is consumed, result becomes flushResult, which is Z_BUF_ERROR under Z_FINISH and Z_OK
		// otherwise.
		ReturnCode flushResult = flush == FlushValue.Z_FINISH ? ReturnCode.Z_BUF_ERROR : ReturnCode.Z_OK;
		ReturnCode result = ReturnCode.Z_BUF_ERROR;
		byte value;
		while (true)
		{
			switch (state.State)
			{
				case InflateMode.METHOD:
					if (stream.AvailableIn == 0u)
						return result;
					result = flushResult;
					state.HeaderValue = ReadInputByte(stream);
					// The low nibble is the method and must be 8. The high nibble plus 8 is the
					// window bits, which must not exceed the configured value. For example, 0x78
					// gives method 8 and 7 + 8 = 15.
					value = (byte)(state.HeaderValue & 15u);
					if (value != 8)
					{
						state.State = InflateMode.BAD;
						stream.Message = "unknown compression method";
						state.ErrorFlag = 5u;
						break;
					}
					if ((state.HeaderValue >> 4) + 8u > state.WindowBits)
					{
						state.State = InflateMode.BAD;
						stream.Message = "invalid window size";
						state.ErrorFlag = 5u;
						break;
					}
					state.State = InflateMode.FLAG;
					break;

				case InflateMode.FLAG:
					if (stream.AvailableIn == 0u)
						return result;
					result = flushResult;
					value = ReadInputByte(stream);
					// The two header bytes read as a big-endian number must be divisible by 31.
					// For example, 0x78 0x9C gives 30876 = 31 × 996.
					if (((state.HeaderValue << 8) + value) % 31u != 0u)
					{
						state.State = InflateMode.BAD;
						stream.Message = "incorrect header check";
						state.ErrorFlag = 5u;
						break;
					}
					// Bit 32 of the flag byte announces a 4-byte dictionary id, read most
					// significant byte first.
					state.State = (value & 32) == 0 ? InflateMode.BLOCKS : InflateMode.DICT4;
					break;

				case InflateMode.DICT4:
					if (stream.AvailableIn == 0u)
						return result;
					result = flushResult;
					state.ExpectedCheck = (uint)ReadInputByte(stream) << 24;
					state.State = InflateMode.DICT3;
					break;

				case InflateMode.DICT3:
					if (stream.AvailableIn == 0u)
						return result;
					result = flushResult;
					state.ExpectedCheck += (uint)ReadInputByte(stream) << 16;
					state.State = InflateMode.DICT2;
					break;

				case InflateMode.DICT2:
					if (stream.AvailableIn == 0u)
						return result;
					result = flushResult;
					state.ExpectedCheck += (uint)ReadInputByte(stream) << 8;
					state.State = InflateMode.DICT1;
					break;

				case InflateMode.DICT1:
					if (stream.AvailableIn == 0u)
						return result;
					state.ExpectedCheck += ReadInputByte(stream);
					stream.DictionaryId = state.ExpectedCheck;
					state.State = InflateMode.DICT0;
					// The id is exposed in DictionaryId and the caller gets Z_NEED_DICT. If
					// Inflate is called again in DICT0, the stream is marked BAD.
					return ReturnCode.Z_NEED_DICT;

				case InflateMode.DICT0:
					state.State = InflateMode.BAD;
					stream.Message = "need dictionary";
					state.ErrorFlag = 0u;
					return ReturnCode.Z_STREAM_ERROR;

				case InflateMode.BLOCKS:
					result = InflateBlocks.Inflate(ref state.Blocks, ref stream, result);
					if (result == ReturnCode.Z_DATA_ERROR)
					{
						state.State = InflateMode.BAD;
						state.ErrorFlag = 0u;
						break;
					}
					// Z_OK from the blocks is mapped to flushResult. Any result other than stream
					// end is returned, so the caller can supply more input or output space.
					if (result == ReturnCode.Z_OK)
						result = flushResult;
					if (result != ReturnCode.Z_STREAM_END)
						return result;
					result = flushResult;
					// The reset writes the checksum of the decompressed data into ComputedCheck,
					// which the trailer is compared against.
					InflateBlocks.Reset(state.Blocks, ref stream, ref state.ComputedCheck);
					state.State = state.NoHeader != 0 ? InflateMode.DONE : InflateMode.CHECK4;
					break;

				case InflateMode.CHECK4:
					if (stream.AvailableIn == 0u)
						return result;
					result = flushResult;
					state.ExpectedCheck = (uint)ReadInputByte(stream) << 24;
					state.State = InflateMode.CHECK3;
					break;

				case InflateMode.CHECK3:
					if (stream.AvailableIn == 0u)
						return result;
					result = flushResult;
					state.ExpectedCheck += (uint)ReadInputByte(stream) << 16;
					state.State = InflateMode.CHECK2;
					break;

				case InflateMode.CHECK2:
					if (stream.AvailableIn == 0u)
						return result;
					result = flushResult;
					state.ExpectedCheck += (uint)ReadInputByte(stream) << 8;
					state.State = InflateMode.CHECK1;
					break;

				case InflateMode.CHECK1:
					if (stream.AvailableIn == 0u)
						return result;
					result = flushResult;
					state.ExpectedCheck += ReadInputByte(stream);
					// The trailer's four bytes form the expected Adler-32, most significant byte
					// first.
					if (state.ComputedCheck != state.ExpectedCheck)
					{
						state.State = InflateMode.BAD;
						stream.Message = "incorrect data check";
						state.ErrorFlag = 5u;
					}
					else
					{
						state.State = InflateMode.DONE;
					}
					break;

				// DONE and BAD are terminal: every later call returns the same code without
				// reading input.
				case InflateMode.DONE:
					return ReturnCode.Z_STREAM_END;

				case InflateMode.BAD:
					return ReturnCode.Z_DATA_ERROR;

				default:
					return ReturnCode.Z_STREAM_ERROR;
			}
		}
	}

	/// <summary>
	/// Callers check AvailableIn first; this method consumes one byte and advances the cursor,
	/// remaining count and total together.
	/// </summary>
	private static byte ReadInputByte(ZStream stream)
	{
		stream.AvailableIn--;
		stream.TotalIn++;
		return stream.InputBuffer[(int)stream.InputNext++];
	}

	public InflateEngine2()
	{
	}

	internal class InflateState : StreamStateBase
	{
		internal InflateMode State;
		/// <summary>
		/// Holds the first header byte, kept from METHOD for the FLAG check.
		/// </summary>
		internal uint HeaderValue;
		internal uint ComputedCheck;
		internal uint ExpectedCheck;
		internal uint ErrorFlag;
		/// <summary>
		/// A nonzero value means a raw stream, with no header and no trailer check.
		/// </summary>
		internal int NoHeader;
		internal uint WindowBits;
		internal InflateBlocks.InflateBlocksState Blocks;

		public InflateState()
		{
		}
	}

	internal enum InflateMode : int
	{
		METHOD = 0,
		FLAG = 1,
		DICT4 = 2,
		DICT3 = 3,
		DICT2 = 4,
		DICT1 = 5,
		DICT0 = 6,
		BLOCKS = 7,
		CHECK4 = 8,
		CHECK3 = 9,
		CHECK2 = 10,
		CHECK1 = 11,
		DONE = 12,
		BAD = 13,
	}
}
