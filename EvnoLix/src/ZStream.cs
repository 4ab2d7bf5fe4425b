/*
 * Holds the buffers, cursors and counters shared across calls: InputNext and AvailableIn track
 * unread input, TotalIn counts consumed bytes, and InternalState carries the engine state.
 */
using Xceed.Compression.CompressionEngine.Managed;

internal class ZStream
{
	internal byte[] InputBuffer;
	internal uint InputNext;
	internal uint AvailableIn;
	internal ulong TotalIn;
	internal byte[] OutputBuffer;
	internal uint OutputNext;
	internal uint AvailableOut;
	internal ulong TotalOut;
	internal string Message;
	internal StreamStateBase InternalState;
	internal DataTypeValue DataType;
	internal uint DictionaryId;

	public ZStream()
	{
	}
}
