/// <summary>
/// Base class for objects that decompress data.
/// </summary>
internal abstract class DecompressorBase
{
	/// <summary>
	/// Decompresses the specified number of bytes from the given buffer.
	/// </summary>
	public abstract int Decompress(byte[] buffer, int offset, int count, ref bool endOfData, out byte[] decompressed, out int remaining);

	/// <summary>
	/// Only subclasses can be created. Decompress may set endOfData and reports unused trailing
	/// input in remaining.
	/// </summary>
	protected DecompressorBase() { }
}
