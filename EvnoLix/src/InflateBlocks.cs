using System;

using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip.Compression;

using Xceed.Compression.CompressionEngine.Managed;

/// <summary>
/// The managed inflate blocks engine behind InflateEngine2: it decodes the deflate blocks between
/// the zlib header and trailer, which InflateEngine2 reads itself, and hands the decoding to
/// SharpZipLib's raw Inflater. Input goes to the Inflater in small pieces and each piece is decoded
/// completely into the pending buffer, so the end of the data is seen as soon as its last byte is
/// given, and the bytes behind it (the trailer) are handed back to the ZStream at once.
/// </summary>
internal class InflateBlocks
{
	/// <summary>
	/// The most input given to the Inflater at once.
	/// </summary>
	private const int InputPiece = 2048;

	/// <summary>
	/// inflate_blocks_new: check tells whether the Adler-32 of the output is kept. The Inflater's
	/// window is always 32 KB, the largest windowSize InflateEngine2 asks for.
	/// </summary>
	internal static InflateBlocksState Create(ref ZStream stream, bool check, uint windowSize)
	{
		return new InflateBlocksState(check);
	}

	/// <summary>
	/// inflate_blocks_reset: hands out the Adler-32 of the output so far in check, then starts
	/// over for a new stream.
	/// </summary>
	internal static void Reset(InflateBlocksState blocks, ref ZStream stream, ref uint check)
	{
		check = blocks.Check;
		blocks.Inflater.Reset();
		blocks.Check = InflateEngine.UpdateAdler32(0u, null, 0u, 0u);
		blocks.PendingStart = 0;
		blocks.PendingCount = 0;
		blocks.Ended = false;
		blocks.FedBuffer = null;
	}

	/// <summary>
	/// inflate_blocks_free.
	/// </summary>
	internal static void Free(ref InflateBlocksState blocks, ref ZStream stream)
	{
		blocks = null;
	}

	/// <summary>
	/// inflate_blocks: decodes input into OutputBuffer until the output is full or the input runs
	/// out. Returns Z_STREAM_END once the last block is decoded and all its output given,
	/// Z_DATA_ERROR for bad data, otherwise r, or Z_OK when some progress was made.
	/// </summary>
	internal static ReturnCode Inflate(ref InflateBlocksState blocks, ref ZStream stream, ReturnCode r)
	{
		while (true)
		{
			if (blocks.PendingCount > 0 && stream.AvailableOut > 0)
			{
				int count = (int)Math.Min((uint)blocks.PendingCount, stream.AvailableOut);
				Array.Copy(blocks.Pending, blocks.PendingStart, stream.OutputBuffer, (int)stream.OutputNext, count);
				if (blocks.CheckOutput)
					blocks.Check = InflateEngine.UpdateAdler32(blocks.Check, stream.OutputBuffer, stream.OutputNext, (uint)count);
				blocks.PendingStart += count;
				blocks.PendingCount -= count;
				stream.OutputNext += (uint)count;
				stream.AvailableOut -= (uint)count;
				stream.TotalOut += (ulong)count;
				r = ReturnCode.Z_OK;
			}
			if (blocks.PendingCount > 0)
				return r;
			if (blocks.Ended)
				return ReturnCode.Z_STREAM_END;
			if (stream.AvailableIn == 0 || stream.AvailableOut == 0)
				return r;

			// Give the next piece of input; the pieces given from one buffer are counted so the
			// unused bytes behind the end can be handed back.
			int piece = (int)Math.Min(stream.AvailableIn, (uint)InputPiece);
			if (stream.InputBuffer != blocks.FedBuffer || stream.InputNext != blocks.FedEnd)
			{
				blocks.FedBuffer = stream.InputBuffer;
				blocks.FedStart = stream.InputNext;
			}
			Array.Copy(stream.InputBuffer, (int)stream.InputNext, blocks.Input, 0, piece);
			stream.InputNext += (uint)piece;
			stream.AvailableIn -= (uint)piece;
			stream.TotalIn += (ulong)piece;
			blocks.FedEnd = stream.InputNext;
			r = ReturnCode.Z_OK;

			try
			{
				blocks.Inflater.SetInput(blocks.Input, 0, piece);
				blocks.PendingStart = 0;
				int read;
				while ((read = blocks.Inflater.Inflate(blocks.Pending, blocks.PendingCount, blocks.Pending.Length - blocks.PendingCount)) > 0)
				{
					blocks.PendingCount += read;
					if (blocks.PendingCount == blocks.Pending.Length)
						Array.Resize(ref blocks.Pending, blocks.Pending.Length * 2);
				}
			}
			catch (SharpZipBaseException exception)
			{
				stream.Message = exception.Message;
				return ReturnCode.Z_DATA_ERROR;
			}

			if (blocks.Inflater.IsFinished)
			{
				blocks.Ended = true;
				uint unused = Math.Min((uint)blocks.Inflater.RemainingInput, blocks.FedEnd - blocks.FedStart);
				stream.InputNext -= unused;
				stream.AvailableIn += unused;
				stream.TotalIn -= unused;
			}
		}
	}

	public InflateBlocks()
	{
	}

	/// <summary>
	/// The state of the blocks: the raw Inflater, the decoded output not yet given, the running
	/// Adler-32 and where the last input came from.
	/// </summary>
	internal class InflateBlocksState
	{
		internal Inflater Inflater = new Inflater(true);
		internal bool CheckOutput;
		internal uint Check = 1u;
		internal byte[] Input = new byte[InputPiece];
		internal byte[] Pending = new byte[32768];
		internal int PendingStart;
		internal int PendingCount;
		internal bool Ended;
		internal byte[] FedBuffer;
		internal uint FedStart;
		internal uint FedEnd;

		internal InflateBlocksState(bool check)
		{
			CheckOutput = check;
		}
	}
}
