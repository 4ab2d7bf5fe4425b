namespace Xceed.Compression.CompressionEngine.Managed
{
	/// <summary>
	/// zlib return codes.
	/// </summary>
	internal enum ReturnCode
	{
		Z_OK = 0,
		Z_STREAM_END = 1,
		Z_NEED_DICT = 2,
		Z_STREAM_ERROR = -2,
		Z_DATA_ERROR = -3,
		Z_MEM_ERROR = -4,
		Z_BUF_ERROR = -5,
	}

	/// <summary>
	/// zlib flush values.
	/// </summary>
	internal enum FlushValue
	{
		Z_NO_FLUSH = 0,
		Z_SYNC_FLUSH = 2,
		Z_FINISH = 4,
	}

	/// <summary>
	/// zlib compression strategies.
	/// </summary>
	internal enum CompressionStrategy
	{
		Z_DEFAULT_STRATEGY = 0,
	}

	/// <summary>
	/// zlib data type of ZStream.DataType; no value is read by this engine.
	/// </summary>
	internal enum DataTypeValue
	{
	}
}
