namespace Xceed.Compression.Formats
{
	/// <summary>
	/// The running checksums a ChecksumStream can compute.
	/// </summary>
	public enum ChecksumType
	{
		Adler32,
		CRC32,
	}
}
