/// <summary>
/// Class used to decompress Deflate64 compressed data.
/// </summary>
internal class Deflate64Decompressor : DeflateDecompressor
{
	/// <summary>
	/// Initializes a new instance of the <see cref="Deflate64Decompressor"/> class.
	/// </summary>
	public Deflate64Decompressor()
	{
		// Only Method and MaxWindowBits differ from DeflateDecompressor; this overload relies on
		// the base parameterless constructor.
		;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="Deflate64Decompressor"/> class.
	/// </summary>
	public Deflate64Decompressor(bool useZlibHeaders) :
		base(useZlibHeaders) { }

	/// <summary>
	/// Gets the value of this provider used as the compression method.
	/// </summary>
	/// <value>
	/// The value 9.
	/// </value>
	public override int Method { get{return 9;} }

	/// <summary>
	/// Gets the maximum value for the number of window bits to use while decompressing.
	/// </summary>
	/// <value>
	/// The value 16.
	/// </value>
	public override int MaxWindowBits { get{return 16;} }
}
