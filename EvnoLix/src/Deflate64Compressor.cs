/// <summary>
/// Class used to compress uncompressed data into Deflate64 compressed data.
/// </summary>
internal class Deflate64Compressor	: DeflateCompressor
{
	/// <summary>
	/// Initializes a new instance of the <see cref="Deflate64Compressor"/> class.
	/// </summary>
	public Deflate64Compressor(int compressionLevel) :
		base(compressionLevel) { }

	/// <summary>
	/// Initializes a new instance of the <see cref="Deflate64Compressor"/> class.
	/// </summary>
	public Deflate64Compressor(int compressionLevel, bool useZlibHeaders) :
		base(compressionLevel, useZlibHeaders) { }

	/// <summary>
	/// Gets the value of this provider used as the compression method.
	/// </summary>
	/// <value>
	/// The value 9.
	/// </value>
	public override int Method
	{
		// The base constructor reads this virtual property, so the override already applies while
		// the engine is being initialized.
		get{return 9;}
	}

	/// <summary>
	/// Gets the maximum value for the number of window bits to use while compressing.
	/// </summary>
	/// <value>
	/// The value 16.
	/// </value>
	public override int MaxWindowBits
	{
		// 16 window bits give a 65536-byte window, against 32768 for the 15 used by Deflate.
		get{return 16;}
	}	
}
