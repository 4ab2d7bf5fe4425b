using System;

namespace EvnoLix.Impl
{
	/// <summary>A folder listed by FileStorage.</summary>
	[Serializable]
	public class DirectoryItem
	{
		public string Name { get; set; }
		public string Path { get; set; }
		/// <summary>Number of folders and files in the folder.</summary>
		public int ChildCount { get; set; }
	}
}
