using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;

using System.Collections.Generic;


namespace Garvivo.Processing;

/// <summary>
/// Static utility class used to access files in a thread-safe manner. Helps to avoid corruption.
/// </summary>
public static class AtomicFileAccess
{
	/// <summary>
	/// One lock object per exact path string, and entries are never removed. Two spellings of the
	/// same file get separate locks.
	/// </summary>
	private static readonly Dictionary<string, object> FileLocks = [];
	private static readonly object SyncRoot = new object();

	/// <summary>
	/// Loads a file from disk in a thread-safe manner.
	/// </summary>
	public static byte[] Load(string path)
	{
		// First, get the destination folder and file name.
		var fileName = Path.GetFileName(path);
		if (fileName == null) throw new ArgumentException("Provided file path must include a file name.", nameof(path));
		
		var dirName = Path.GetDirectoryName(path);
		if (dirName == null) throw new ArgumentException("Provided file path must contain the directory of the file.", nameof(path));

		// Lock the path.
		object fileLock;
		lock (SyncRoot) {
			if (!FileLocks.TryGetValue(path, out fileLock))
			{
				fileLock = new object();
				FileLocks.Add(path, fileLock);
			}
		}
		// Taken outside SyncRoot, so a slow file operation on one path never holds up lock lookup
		// for other paths.
		Monitor.Enter(fileLock);

		try {
			// If the main file exists, great; just clear out any incomplete/old versions just in case and then load it.
			if (File.Exists(path)) {
				return DoCleanAndRead(dirName, fileName);
			}

			// Rename
			foreach(var other in Directory.GetFiles(dirName)) {
				var otherName = Path.GetFileName(other);
				if (otherName == null) throw new InvalidOperationException("Somehow got path with null filename from Directory.GetFiles. Shouldn't happen.");

				// We have an oldie! Remove oldie, and rename newie to main.
				if (otherName.StartsWith(fileName + ".") && otherName.EndsWith(".bak")) {
					// Pulls the write suffix out of the backup name. For fileName "a" and
					// otherName "a.123456.bak": Substring(2, 12 - 6) gives "123456".
					var suffix = otherName.Substring(fileName.Length + 1, otherName.Length - (fileName.Length + 5));
					var newName = path + "." + suffix + ".new";
					if (File.Exists(newName)) {
						// A .bak with a matching .new means a Replace stopped after moving the old
						// file aside. The .new was flushed to disk before that move, so it is
						// taken as the current content.
						MoveIntoPlace(path, other, newName);
						return DoCleanAndRead(dirName, fileName);
					}
				}
			}
		} finally {
			Monitor.Exit(fileLock);
		}

		// Otherwise... nothing. No file. No matches. Standard behavior:

		throw new FileNotFoundException("File not found", path);
	}

	/// <summary>
	/// Runs only once the main file exists. Leftover .new and .bak files are deleted on a
	/// best-effort basis, and a failed delete does not block the read.
	/// </summary>
	private static byte[] DoCleanAndRead(string containingDir, string fileName) {
		// Scrub up. Just in case.
		foreach(var newFile in Directory.GetFiles(containingDir, fileName + ".*.new")) {
			try {
				File.Delete(newFile);
			} catch {}
		}

		// Scrub up. Just in case.
		foreach(var bakFile in Directory.GetFiles(containingDir, fileName + ".*.bak")) {
			try {
				File.Delete(bakFile);
			} catch {}
		}
		
		return File.ReadAllBytes(Path.Combine(containingDir, fileName));
	}

	/// <summary>
	/// Replaces a file on disk in a thread-safe manner.
	/// 
	/// Creates the directory if it does not exist.
	/// </summary>
	public static void Replace(string path, byte[] data) {
		// First, get the destination folder and file name, and then create that folder if it doesn't exist.
		var dirName = Path.GetDirectoryName(path);
		if (dirName == null) throw new ArgumentException("Provided file path must contain the directory of the file.", nameof(path));
		
		Directory.CreateDirectory(dirName); // No-op if already exists.

		// Lock the path.
		object fileLock;
		lock (SyncRoot) {
			if (!FileLocks.TryGetValue(path, out fileLock))
			{
				fileLock = new object();
				FileLocks.Add(path, fileLock);
			}
		}
		Monitor.Enter(fileLock);

		try {
			// Write file:
			var suffix = (new Random()).Next(999999).ToString("D6");
			var backupPath = path + "." + suffix + ".bak";
			var newPath = path + "." + suffix + ".new";
			var fStream = File.Create(newPath, 2048);
			fStream.Write(data, 0 , data.Length);
			// Flushing through to disk before any rename is what lets Load trust a surviving .new
			// file.
			fStream.Flush(true);
			fStream.Close();
			
			if (File.Exists(path))
			{
				File.Move(path, path + "." + suffix + ".bak");
			}
	
			MoveIntoPlace(path, backupPath, newPath);
		} finally {
			Monitor.Exit(fileLock);
		}
	}

	/// <summary>
	/// Deletes a given file in a thread-safe manner.
	/// </summary>
	/// <exception cref="ArgumentException">Thrown when filename missing (passed folder instead of file), or when the file has no containing directory.</exception>
	public static void Delete(string path) {
		var fileName = Path.GetFileName(path);
		if (fileName == null) throw new ArgumentException("Provided file path must include a file name.", nameof(path));
		
		var dirName = Path.GetDirectoryName(path);
		if (dirName == null) throw new ArgumentException("Provided file path must contain the directory of the file.", nameof(path));
		
		// Lock the path.
		object fileLock;
		lock (SyncRoot) {
			if (!FileLocks.TryGetValue(path, out fileLock))
			{
				fileLock = new object();
				FileLocks.Add(path, fileLock);
			}
		}
		Monitor.Enter(fileLock);

		try {
			// Unlike DoCleanAndRead, a failed delete here propagates to the caller.
			foreach(var newFile in Directory.GetFiles(dirName, fileName + ".*.new")) {
				File.Delete(newFile);
			}
			foreach(var bakFile in Directory.GetFiles(dirName, fileName + ".*.bak")) {
				File.Delete(bakFile);
			}
			File.Delete(path);
		} finally {
			Monitor.Exit(fileLock);
		}
	}

	private static void MoveIntoPlace(string path, string oldPath, string newPath)
	{
		File.Move(newPath, path);
		try
		{
			File.Delete(oldPath);
		} catch
		{}

		if (!File.Exists(path)) throw new FileNotFoundException("File we just wrote doesn't exist: " + path);
	}
}
