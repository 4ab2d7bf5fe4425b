namespace Xceed.Compression
{
	/// <summary>
	/// The compression methods; the values are the method ids the deflate engine takes (8, 9).
	/// </summary>
	public enum CompressionMethod
	{
		Stored = 0,
		Deflated = 8,
		Deflated64 = 9,
	}
}
