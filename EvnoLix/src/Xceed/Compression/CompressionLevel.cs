namespace Xceed.Compression
{
	/// <summary>
	/// The compression levels; (int)level is passed to the deflate engine as the zlib level.
	/// </summary>
	public enum CompressionLevel
	{
		None = 0,
		Highest = 9,
	}
}
