/*
 * Manages folders and files beneath a virtual root of the web site, turning each virtual path into
 * a disk path through the request's MapPath. Public methods first pass paths through Normalize and
 * then Inside or Dir, which reject anything outside the root. New names go through CheckName
 * before the file system is touched. Until VirtualRoot is set, the root is the site root "/".
 * Listings return DirectoryItem and FileItem arrays sorted by name, ignoring case.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;

namespace EvnoLix.Impl
{
	/// <summary>
	/// Folders and files of the dialogs, under VirtualRoot (a folder of the site set by the page).
	/// Paths are absolute virtual paths; folder paths end with "/", and "" stands for the root.
	/// Every path is kept inside the root: any other path throws.
	/// </summary>
	public class FileStorage
	{
		/// <summary>
		/// Request whose Server.MapPath turns virtual paths into disk paths. It is set only by
		/// CreateInstance, and Phy needs it.
		/// </summary>
		HttpContext context;
		/// <summary>
		/// Always normalized so it starts and ends with "/", which keeps the prefix test in Inside
		/// and the root comparisons working on one form.
		/// </summary>
		string virtualRoot = "/";

		public static FileStorage CreateInstance(HttpContext context)
		{
			FileStorage storage = new FileStorage();
			storage.context = context;
			return storage;
		}

		public string VirtualRoot
		{
			get { return virtualRoot; }
			// Example: "files\docs" and "/files/docs" both become "/files/docs/", and "/" stays
			// "/".
			set { virtualRoot = Normalize(value).TrimEnd('/') + "/"; }
		}

		// Resolves "." and ".." and doubled slashes; ".." above the site root is dropped.
		static string Normalize(string path)
		{
			// Segments are kept in order. Empty and "." segments are skipped, and ".." removes the
			// last kept segment. Example: "/a/./b/../c/" keeps a and c and returns "/a/c/".
			ArrayList parts = new ArrayList();
			foreach (string part in path.Replace('\\', '/').Split('/'))
			{
				if (part == "" || part == ".")
					continue;
				if (part == "..")
				{
					if (parts.Count > 0)
						parts.RemoveAt(parts.Count - 1);
					continue;
				}
				parts.Add(part);
			}
			string result = "/" + String.Join("/", (string[])parts.ToArray(typeof(string)));
			// The trailing slash marks a folder path, so it survives normalization; "/" alone
			// never gets a second one.
			if (path.EndsWith("/") && result != "/")
				result += "/";
			return result;
		}

		// The path itself, or throws when it is not inside the root.
		string Inside(string path)
		{
			path = Normalize(path);
			// A slash is added before comparing so the root folder itself passes and a sibling
			// with the same prefix does not. With root "/files/", "/files" passes but "/filesX/a"
			// throws. Case is ignored.
			if (!(path.TrimEnd('/') + "/").StartsWith(virtualRoot, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("The path is outside " + virtualRoot + ": " + path);
			return path;
		}

		/// <summary>
		/// Gives the normalized folder path ending in "/" after the root check; null or empty means
		/// the root.
		/// </summary>
		string Dir(string dir)
		{
			if (dir == null || dir.Length == 0)
				return virtualRoot;
			return Inside(dir).TrimEnd('/') + "/";
		}

		/// <summary>
		/// Rejects null or blank names, names containing a slash, backslash or colon, and names
		/// made only of dots such as "." or "..". A name appended to a folder path can therefore
		/// add just one segment below it.
		/// </summary>
		static string CheckName(string name)
		{
			if (name == null || name.Trim().Length == 0 || name.IndexOfAny(new char[] { '/', '\\', ':' }) != -1 || name.Trim('.').Length == 0)
				throw new ArgumentException("Invalid name: " + name);
			return name;
		}

		/// <summary>
		/// Maps a virtual path to disk without any check, so callers pass only paths already run
		/// through Inside or Dir.
		/// </summary>
		string Phy(string path)
		{
			return context.Server.MapPath(path);
		}

		/// <summary>
		/// Sums the lengths of all files in the folder and in all its subfolders; a missing folder
		/// gives 0.
		/// </summary>
		public double GetDirectorySize(string dir)
		{
			DirectoryInfo info = new DirectoryInfo(Phy(Dir(dir)));
			if (!info.Exists)
				return 0;
			double size = 0;
			foreach (FileInfo file in info.GetFiles("*", SearchOption.AllDirectories))
				size += file.Length;
			return size;
		}

		public string GetDirectoryText(string dir)
		{
			return Dir(dir);
		}

		/// <summary>
		/// A missing folder gives an empty array. With countChildren, each item's ChildCount holds
		/// the number of files and folders directly inside that subfolder, which means reading
		/// every subfolder.
		/// </summary>
		public DirectoryItem[] GetDirectoryItems(string dir, bool countChildren)
		{
			dir = Dir(dir);
			DirectoryInfo info = new DirectoryInfo(Phy(dir));
			if (!info.Exists)
				return new DirectoryItem[0];
			DirectoryInfo[] subdirs = info.GetDirectories();
			Array.Sort(subdirs, delegate(DirectoryInfo a, DirectoryInfo b) { return String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
			DirectoryItem[] items = new DirectoryItem[subdirs.Length];
			for (int i = 0; i < subdirs.Length; i++)
			{
				items[i] = new DirectoryItem();
				items[i].Name = subdirs[i].Name;
				items[i].Path = dir + subdirs[i].Name + "/";
				if (countChildren)
					items[i].ChildCount = subdirs[i].GetFileSystemInfos().Length;
			}
			return items;
		}

		/// <summary>The files of a folder, sorted by name.</summary>
		public FileItem[] GetFileItems(string dir)
		{
			dir = Dir(dir);
			DirectoryInfo info = new DirectoryInfo(Phy(dir));
			if (!info.Exists)
				return new FileItem[0];
			FileInfo[] files = info.GetFiles();
			Array.Sort(files, delegate(FileInfo a, FileInfo b) { return String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
			FileItem[] items = new FileItem[files.Length];
			for (int i = 0; i < files.Length; i++)
			{
				items[i] = new FileItem();
				items[i].Name = files[i].Name;
				// Path is the folder path plus the name, and Url is that same path checked again
				// by GetFileUrl.
				items[i].Path = dir + files[i].Name;
				items[i].Url = GetFileUrl(items[i].Path);
				items[i].Length = files[i].Length;
				items[i].CreationTime = files[i].CreationTime;
				items[i].LastWriteTime = files[i].LastWriteTime;
			}
			return items;
		}

		/// <summary>
		/// Example: "/files/a/b/" gives "/files/a/", and the root gives itself, so the result never
		/// leaves the root.
		/// </summary>
		public string GetParentDirectory(string dir)
		{
			dir = Dir(dir);
			if (String.Compare(dir, virtualRoot, true) == 0)
				return virtualRoot;
			string path = dir.TrimEnd('/');
			return path.Substring(0, path.LastIndexOf('/') + 1);
		}

		/// <summary>
		/// Returns the last segment, ignoring trailing slashes: "/a/b/" gives "b" and "/a/c.txt"
		/// gives "c.txt"; null gives "".
		/// </summary>
		public string GetFileName(string path)
		{
			if (path == null)
				return "";
			path = path.TrimEnd('/');
			return path.Substring(path.LastIndexOf('/') + 1);
		}

		/// <summary>
		/// Example: 1023 gives "1023 bytes", 1536 gives "1.5 KB" and 3145728 gives "3 MB", with at
		/// most two decimals.
		/// </summary>
		public static string FormatSize(long size)
		{
			if (size < 1024)
				return size + " bytes";
			if (size < 1024 * 1024)
				return (size / 1024.0).ToString("0.##") + " KB";
			return (size / (1024.0 * 1024.0)).ToString("0.##") + " MB";
		}

		public void CreateDirectory(string dir, string name)
		{
			Directory.CreateDirectory(Phy(Dir(dir) + CheckName(name)));
		}

		/// <summary>The folder a move or copy goes to: a path under the root ("/..." or the
		/// full virtual path) or a path relative to the current folder.</summary>
		public string TranslateTargetDirectory(string currentDir, string target)
		{
			if (currentDir == null || currentDir.Length == 0)
				currentDir = virtualRoot;
			if (target == null)
				target = "";
			target = target.Trim().Replace('\\', '/');
			// Example with root "/files/": "/docs" becomes "/files/docs/", "/files/docs" stays as
			// it is, "sub" from "/files/a/" becomes "/files/a/sub/", and an empty target gives the
			// current folder.
			if (target.StartsWith("/"))
			{
				if (!(target.TrimEnd('/') + "/").StartsWith(virtualRoot, StringComparison.OrdinalIgnoreCase))
					target = virtualRoot + target.TrimStart('/');
			}
			else
				target = currentDir.TrimEnd('/') + "/" + target;
			// The result is not checked against the root here; move and copy pass it through Dir,
			// which throws for a target that ".." lifted out of the root.
			return Normalize(target).TrimEnd('/') + "/";
		}

		public void MoveDirectory(string path, string targetDir)
		{
			string source = Dir(path);
			string target = Dir(targetDir) + GetFileName(source);
			// Source ends with "/" and target does not, so adding "/" lets one prefix test catch a
			// target inside the folder and the folder's own place. Moving "/files/a/" into
			// "/files/a/b/" gives "/files/a/b/a/", and moving it into "/files/" gives "/files/a/";
			// both throw. The root can never be moved.
			if (String.Compare(source, virtualRoot, true) == 0 || (target + "/").StartsWith(source, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Cannot move a folder into itself.");
			Directory.Move(Phy(source), Phy(target));
		}

		public void MoveFile(string path, string targetDir)
		{
			path = Inside(path);
			File.Move(Phy(path), Phy(Dir(targetDir) + GetFileName(path)));
		}

		public void CopyDirectory(string path, string targetDir)
		{
			string source = Dir(path);
			string target = Dir(targetDir) + GetFileName(source);
			// This is the same prefix test as in MoveDirectory. Copying the root always fails
			// here, because every target under the root starts with it.
			if ((target + "/").StartsWith(source, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Cannot copy a folder into itself.");
			CopyAll(new DirectoryInfo(Phy(source)), Phy(target));
		}

		/// <summary>
		/// Rebuilds the tree under target, depth first. It refuses an existing target folder, so
		/// every file is copied into a folder it has just created.
		/// </summary>
		static void CopyAll(DirectoryInfo source, string target)
		{
			if (Directory.Exists(target))
				throw new IOException("The folder exists: " + target);
			Directory.CreateDirectory(target);
			foreach (FileInfo file in source.GetFiles())
				file.CopyTo(Path.Combine(target, file.Name));
			foreach (DirectoryInfo dir in source.GetDirectories())
				CopyAll(dir, Path.Combine(target, dir.Name));
		}

		public void CopyFile(string path, string targetDir)
		{
			path = Inside(path);
			// Passing false makes File.Copy throw when the target folder already holds a file of
			// that name.
			File.Copy(Phy(path), Phy(Dir(targetDir) + GetFileName(path)), false);
		}

		public string RenameDirectory(string path, string newName)
		{
			string source = Dir(path);
			if (String.Compare(source, virtualRoot, true) == 0)
				throw new ArgumentException("Cannot rename the root folder.");
			// The renamed folder stays in the same parent; the returned path ends with "/".
			string target = GetParentDirectory(source) + CheckName(newName) + "/";
			Directory.Move(Phy(source), Phy(target));
			return target;
		}

		public string RenameFile(string path, string newName)
		{
			path = Inside(path);
			// Keeps the folder part of the path and replaces only the last segment.
			string target = path.Substring(0, path.LastIndexOf('/') + 1) + CheckName(newName);
			File.Move(Phy(path), Phy(target));
			return target;
		}

		public bool FileExists(string dir, string name)
		{
			return File.Exists(Phy(Dir(dir) + CheckName(name)));
		}

		public void DeleteDirectory(string path)
		{
			path = Dir(path);
			if (String.Compare(path, virtualRoot, true) == 0)
				throw new ArgumentException("Cannot delete the root folder.");
			// Removes the folder with all its content; the root was refused above.
			Directory.Delete(Phy(path), true);
		}

		public void DeleteFile(string path)
		{
			File.Delete(Phy(Inside(path)));
		}

		public string CreateFile(string dir, string name, byte[] data)
		{
			string path = Dir(dir) + CheckName(name);
			// WriteAllBytes replaces an existing file of the same name.
			File.WriteAllBytes(Phy(path), data);
			return path;
		}

		public string GetFileUrl(string path)
		{
			// The link is the checked virtual path itself, so a file is addressed where it is
			// stored.
			return Inside(path);
		}
	}
}
