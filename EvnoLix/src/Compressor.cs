/// <summary>
/// Base class for objects that compress data.
/// </summary>
internal abstract class Compressor
{
	/// <summary>
	/// Compresses the specified number of bytes from the given buffer.
	/// </summary>
	public abstract int Compress(byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed);

	/// <summary>
	/// Only subclasses can be created. Compress returns how many bytes of compressed are valid.
	/// </summary>
	protected Compressor() { }
}
