using System;
using System.IO;

namespace WELVAVIA.Mac
{
	/// <summary>
	/// Static helpers for free space and folder size; the private constructor blocks instantiation.
	/// </summary>
	public class DiskData
	{
		#region Private Properties
		private static long totalDirectorySize;

		#endregion Private Properties

		#region Constructors
		/// <summary>
		/// Making the default DiskData() not publicly accessible so it cannot be
		/// instantiated
		/// </summary>
		private DiskData()
		{
		}

		#endregion // Constructor

		#region Helper Methods

		/// <summary>
		/// Returns the available space on the drive
		/// </summary>
		/// <param name="driveName">the path of the drive to measure</param>
		/// <returns>free space in bytes</returns>
		public static long GetFreeDiskSpace(string driveName)
		{
			if (!Directory.Exists(driveName))
			{
				// Callers below turn this into an empty string.
				throw new ArgumentException("Invalid Drive: " + driveName);
			}
			var drive = new DriveInfo(driveName);
			return drive.AvailableFreeSpace;
		}

		public static string GetFreeDiskSpaceAsMB(string driveName)
		{
			try
			{
				var freeBytes = GetFreeDiskSpace(driveName);
				// Example: 5,368,709,120 bytes divided by 1024 twice gives "5,120.00 MB".
				double freeSize = freeBytes / 1024d;
				freeSize = freeSize / 1024d;
				return freeSize.ToString("###,##0.00 MB");
			}
			catch (ArgumentException aex)
			{
				return "";
			}
		}
		public static string GetFreeDiskSpaceAsGB(string driveName)
		{
			try
			{
				var freeBytes = GetFreeDiskSpace(driveName);
				double freeSize = freeBytes / 1024d;
				freeSize = freeSize / 1024d;
				freeSize = freeSize / 1024d;
				return freeSize.ToString("###,##0.00 GB");
			}
			catch (ArgumentException aex)
			{
				return "";
			}
		}
		public static string GetFreeDiskSpaceAsTB(string driveName)
		{
			try
			{
				var freeBytes = GetFreeDiskSpace(driveName);
				double freeSize = freeBytes / 1024d;
				freeSize = freeSize / 1024d;
				freeSize = freeSize / 1024d;
				freeSize = freeSize / 1024d;
				return freeSize.ToString("###,##0.00 TB");
			}
			catch (ArgumentException aex)
			{
				return "";
			}
		}

		/// <summary>
		/// Sums file sizes recursively. A missing path gives 0. Not thread safe, since the running
		/// total is a shared static that is reset on each call.
		/// </summary>
		public static long GetCurrentDirectorySize(string directoryPath)
		{
			totalDirectorySize = 0;
			if (Directory.Exists(directoryPath))
			{
				try
				{
					ProcessDirectory(directoryPath);
				}
				catch (UnauthorizedAccessException ex)
				{
				}
			}

			return totalDirectorySize;
		}

		#endregion // Helper Methods

		#region Private Methods
		private static void ProcessFile(string path)
		{
			FileInfo fi = new FileInfo(path);
			totalDirectorySize += fi.Length;
		}

		// Process all files in the directory passed in, recurse on any directories 
		// that are found
		private static void ProcessDirectory(string targetDirectory)
		{
			// Process each file
			foreach (string fileName in Directory.GetFiles(targetDirectory, "*.*"))
			{
				ProcessFile(fileName);
			}

			// Process directories, process them further
			foreach (string subdirectory in Directory.GetDirectories(targetDirectory))
			{
				// Denied subfolders are skipped so their siblings are still counted.
				try
				{
					ProcessDirectory(subdirectory);
				}
				catch (UnauthorizedAccessException ex)
				{
				}
			}
		}
		#endregion //Private Methods
	}
}
