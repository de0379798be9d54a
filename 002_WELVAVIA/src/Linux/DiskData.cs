using System;
using WELVAVIA.Linux;
using System.IO;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Static-only helper. The directory total lives in a static field, so every size walk shares
	/// and resets the same running total.
	/// </summary>
	public class DiskData
	{
		//Accumulate the size of our structure, building a running total.
		private static long totalDirectorySize;

		private DiskData()
		{
		}

        /// <summary>
        /// Get the free disk space of a drive
        /// </summary>
        /// <param name="driveName">Name of the drive for which the 
        /// available space is to be calculated</param>
        /// <returns>Total free space in bytes</returns>
        public static long GetFreeDiskSpace(string driveName)
        {
            // Check the drive name
            if (!Directory.Exists(driveName))
                throw new ArgumentException("Invalid Drive: " + driveName);

            // AvailableFreeSpace counts only the space available to the current user, which can be
            // less than the total free space.
            DriveInfo d = new DriveInfo(driveName);
            return d.AvailableFreeSpace;
        }

		/// <summary>
		/// Get the free disk space of the drive specified. The value is 
		/// formatted to MB
		/// </summary>
		/// <param name="driveName">Name of the drive</param>
		/// <returns>Free disk space in MB</returns>
		public static String GetFreeDiskSpaceAsMB(string driveName)
		{
			// Only ArgumentException, raised for a path that does not exist, is turned into an
			// empty string; other errors reach the caller.
			try
			{
				double result = GetFreeDiskSpace(driveName);

					result = result / 1024 / 1024;
				// Example: 1073741824 bytes give "1,024.00 MB", with separators taken from the
				// current culture.
				return result.ToString("###,##0.00 MB");
			}
			catch (ArgumentException)
			{
				return string.Empty;
			}
        }

        /// <summary>
        /// Get the free disk space of the drive specified. The value is 
        /// formatted to GB
        /// </summary>
        /// <param name="driveName">Name of the drive</param>
        /// <returns>Free disk space in GB</returns>
        public static String GetFreeDiskSpaceAsGB(string driveName)
        {
            try
            {
                double result = GetFreeDiskSpace(driveName);

                result = result / 1024 / 1024 / 1024;
                // Dividing a double keeps the fraction: 1610612736 bytes give "1.50 GB".
                return result.ToString("###,##0.00 GB");
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        /// <summary>
		/// Get the free disk space of the drive specified. The value is 
		/// formatted to TB
		/// </summary>
		/// <param name="driveName">Name of the drive</param>
		/// <returns>Free disk space in TB</returns>
		public static String GetFreeDiskSpaceAsTB(string driveName)
		{
			try
			{
				double result = GetFreeDiskSpace(driveName);

					result = result / 1024 / 1024 / 1024 / 1024;
				// Drives with less than about 5 GB free show as "0.00 TB".
				return result.ToString("###,##0.00 TB");
			}
			catch (ArgumentException)
			{
				return string.Empty;
			}
        }

        /// <summary>
        /// This function will walk all the files and subdirectories 
        /// of the folder specified, accumulating the size of all the
        /// files as we go.
        /// </summary>
        /// <param name="directoryPath">String name of pathname of folder to be read</param>
        /// <returns>Size of the directory (with subdirectories) in bytes</returns>
        public static long GetCurrentDirectorySize(string directoryPath)
        {
            // Reset first because the static total still holds the previous walk's value.
            totalDirectorySize = 0;

            // A missing directory yields 0 rather than an error.
            if (Directory.Exists(directoryPath))
            {
                try
                {
                    // Now go walk the structure
                    ProcessDirectory(directoryPath);
                }
                catch (UnauthorizedAccessException)
                {
                    // we dont care if we try and read from file that is not
                    // ours, just continue on
                }
            }
            // If an unreadable entry stops the walk, the bytes summed before the exception are
            // still returned.
            return totalDirectorySize;
        }

        /// <summary>
        /// This function is called for every file encountered 
        /// in our structure. You could do extra processing here.
        /// </summary>
        /// <param name="path">File to read</param>
        private static void ProcessFile(string path)
        {
            FileInfo file = new FileInfo(path);

            // Add file size to running total
            totalDirectorySize += file.Length;
        }

        /// <summary>
        /// This function will call ProcessFile for every file and then 
        /// recursively call itself to walk the sub folders, calling ProcessFile
        /// for every file it encounters.
        /// </summary>
        /// <param name="targetDirectory">folder to be read</param>
        private static void ProcessDirectory(string targetDirectory)
        {
            // This function is called with the filename of every file in the target directory.
            string[] fileEntries = Directory.GetFiles(targetDirectory, "*.*");
            // Files are summed before recursing. An UnauthorizedAccessException here skips the
            // rest of this directory and is caught by the caller's handler.
            foreach (string fileName in fileEntries)
                ProcessFile(fileName);

            // Recurse into any subfolders and process the files in those.
            string[] subdirectoryEntries = Directory.GetDirectories(targetDirectory);
            foreach (string subdirectory in subdirectoryEntries)
            {
                // Each subdirectory has its own handler, so one unreadable folder does not stop
                // its siblings.
                try
                {
                    ProcessDirectory(subdirectory);
                }
                catch (UnauthorizedAccessException)
                {
                    // we dont care if we try and read from file that is not
                    // ours, just continue on
                }
            }
        }
	}
}
