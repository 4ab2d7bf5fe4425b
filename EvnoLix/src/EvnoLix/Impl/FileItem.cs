/*
 * Holds the name, virtual path, link, size in bytes and timestamps of one file that FileStorage
 * lists in a folder.
 */
using System;

namespace EvnoLix.Impl
{
	/// <summary>A file listed by FileStorage.</summary>
	[Serializable]
	public class FileItem
	{
		public string Name { get; set; }
		public string Path { get; set; }
		public string Url { get; set; }
		public long Length { get; set; }
		public DateTime CreationTime { get; set; }
		public DateTime LastWriteTime { get; set; }
	}
}
