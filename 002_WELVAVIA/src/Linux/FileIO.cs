/*
 * Static file helpers for the Linux build. They test whether a file can be opened, poll until it
 * can, open streams that leave the file shared with other processes, and copy, delete, timestamp
 * and scan files and folders. A machine key built from the hostname and MAC address encrypts and
 * decrypts the installation date that WriteDateToFile stores and ReadDateFromFile parses. Most
 * helpers turn I/O errors into false, -1, empty or DateTime.MinValue, while the stream, copy and
 * delete helpers let exceptions reach the caller.
 */
using System;
using System.IO;
using WELVAVIA.X;

namespace WELVAVIA.Linux {
	public class FileIO {

		#region CONSTRUCTOR

		public FileIO() {
		}

		#endregion
		#region METHODS

		/// <summary>
		/// Hashes the machine name joined with the MAC address, so the result stays the same on one
		/// host and changes when either part changes; the date file helpers below use it as their
		/// key.
		/// </summary>
		public static string GetDriveVolumeSerial (string driveLetter) {
			String hostname = Environment.MachineName;
			String macAddress = Utilities.GetMacAddress();
			String Value1 = hostname + macAddress;
			return Utilities.CalculateMD5Hash(Value1);
		}

		/// <summary>
		/// Opens the file and closes it at once; any exception gives false, including a missing
		/// file, unlike WaitForUnlockRead.
		/// </summary>
		public static bool CheckForUnlockRead(string strPath) {
			FileStream __stream = null;
			try {
				__stream = System.IO.File.Open(strPath, FileMode.Open, FileAccess.Read, FileShare.Read);
				__stream.Close();
				return true;
			} catch {
				return false;
			} finally {
				if (__stream != null) {
					__stream.Close();
				}
			}

		}

		public static bool CheckForUnlockWrite(string strPath) {
			FileStream __stream = null;
			try {
				__stream = System.IO.File.Open(strPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
				__stream.Close();
				return true;
			} catch {
				return false;
			} finally {
				if (__stream != null) {
					__stream.Close();
				}
			}
		}

		/// <summary>
		/// FileShare.ReadWrite lets other processes keep writing while this reads; open and decode
		/// errors reach the caller.
		/// </summary>
		public static string ReadTextFileWithoutLock(string strPath) {
			StreamReader __reader = new StreamReader(System.IO.File.Open(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), System.Text.Encoding.UTF8);
			string __read = __reader.ReadToEnd();
			__reader.Close();
			return __read;
		}

		/// <summary>
		/// The caller owns the returned stream and must dispose it.
		/// </summary>
		public static System.IO.Stream OpenStreamReadWithoutLock(string strPath) {
			return System.IO.File.Open(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		/// <summary>
		/// Delete file in first attempted
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static bool DeleteFileComplete(string filename) {
			System.IO.File.Delete(filename);
			return true;
		}

		/// <summary>
		/// A missing file counts as unlocked. The clamp keeps iWaitInSeconds * 2 from overflowing.
		/// Each failed try sleeps 500 ms, so 5 seconds allows up to 10 tries, about 5 s in all.
		/// Zero or a negative wait skips the loop and returns false for an existing file.
		/// </summary>
		public static bool WaitForUnlockRead(string strPath, int iWaitInSeconds) {

			if (!System.IO.File.Exists(strPath))
				return true;

			FileStream __stream = null;
			bool unlocked = false;
			int attempts = 0;
			if (iWaitInSeconds > Int32.MaxValue / 2)
				iWaitInSeconds = Int32.MaxValue / 2;
			while (!unlocked && attempts < iWaitInSeconds * 2) {
				try {

					__stream = System.IO.File.Open(strPath, FileMode.Open, FileAccess.Read, FileShare.Read);
					__stream.Close();
					unlocked = true;
				} catch {
					unlocked = false;
					attempts++;
					System.Threading.Thread.Sleep(500);
				} finally {
					if (__stream != null) {
						__stream.Close();
					}
				}
			}
			return unlocked;
		}

		/// <summary>
		/// Same polling as WaitForUnlockRead, but the probe asks for write access.
		/// </summary>
		public static bool WaitForUnlockWrite(string strPath, int iWaitInSeconds) {

			if (!System.IO.File.Exists(strPath))
				return true;

			FileStream __stream = null;
			bool unlocked = false;
			int attempts = 0;
			if (iWaitInSeconds > Int32.MaxValue / 2)
				iWaitInSeconds = Int32.MaxValue / 2;
			while (!unlocked && attempts < iWaitInSeconds * 2) {
				try {

					__stream = System.IO.File.Open(strPath, FileMode.Open, FileAccess.Write, FileShare.Write);
					__stream.Close();
					unlocked = true;
				} catch {
					unlocked = false;
					attempts++;
					System.Threading.Thread.Sleep(500);
				} finally {
					if (__stream != null) {
						__stream.Close();
					}
				}
			}
			return unlocked;
		}

		/// <summary>
		/// Also creates missing parent folders, and returns true for a folder that already exists.
		/// </summary>
		public static bool CreateDirectory(string strPath) {
			try {
				System.IO.Directory.CreateDirectory(strPath);
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// FileMode.Append creates the file if it is missing, and FileShare.None keeps other opens
		/// out until the caller disposes the stream.
		/// </summary>
		public static System.IO.Stream OpenFileStreamAppend(string strPath) {
			return System.IO.File.Open(strPath, FileMode.Append, FileAccess.Write, FileShare.None);
		}

		public static void CopyFile(string strSource, string strTarget) {
			System.IO.File.Copy(strSource, strTarget, true);
		}

		/// <summary>
		/// Filter: yyyyMMddHHmmss
		/// </summary>
		/// <param name="strPath"></param>
		/// <returns></returns>
		public static string GetFileLastModified(string strPath) {

			if (System.IO.File.Exists(strPath)) {
				return new System.IO.FileInfo(strPath).LastWriteTimeUtc.ToString("yyyyMMddHHmmss");
			} else {
				return System.String.Empty;
			}
		}

		/// <summary>
		/// Check if path is a network share
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool IsNetworkShare(string path) {
			return !System.String.IsNullOrEmpty(path) && path.StartsWith(@"\\");
		}

		/// <summary>
		/// Check if path is a network drive
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		/// <remarks>
		/// http://stackoverflow.com/questions/3146888/determining-if-a-path-is-a-network-drive-or-if-a-drive-letter-is-mapped-to-a-n
		/// </remarks>
		public static bool IsDriveRemote(string path) {
			return false;
		}

		/// <summary>
		/// Compares driveName exactly with DriveInfo.Name and returns -1 when no drive that is
		/// ready matches.
		/// </summary>
		public long GetFreeDiskSpace(string driveName) {
			foreach (DriveInfo drive in DriveInfo.GetDrives()) {
				if (drive.IsReady && drive.Name == driveName) {
					return drive.TotalFreeSpace;
				}
			}

			return -1;
		}

		/// <summary>
		/// Maps the bool result to 0 for success and -1 for failure.
		/// </summary>
		public static int MoveFileToRecycleBin(string path) {
			return X.Utilities.MoveToRecycleBin(path) ? 0 : -1;
		}

		/// <summary>
		/// Return true is somewhere in path is a file, otherwise return false
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool ExistsFileInDirectory(string path) {
			// Searches depth first and stops at the first file found. An exception at one level
			// makes that call return false, so its parent goes on with the remaining subfolders.
			try {
				if(System.IO.Directory.Exists(path)) {
					string[] files = System.IO.Directory.GetFiles(path);
					if(files.Length > 0) {
						return true;
					}
					string[] directories = System.IO.Directory.GetDirectories(path);
					if(directories.Length > 0) {
						foreach(string directory in directories) {
							if(ExistsFileInDirectory(directory)) {
								return true;
							}
						}
					}
				}
			} catch {
			}

			return false;
		}

		/// <summary>
		/// Read installation date from file
		/// </summary>
		/// <param name="path"></param>
		/// <returns>
		/// Read value
		/// </returns>
		public static DateTime ReadDateFromFile(string path) {
			DateTime read = DateTime.MinValue;
			string content = string.Empty;
			StreamReader reader = null;
			bool success = true;
			try {
				reader = new StreamReader(path);
				// Uses the same machine key that WriteDateToFile encrypts with, so a file copied
				// from another host fails to decrypt and the method returns MinValue.
				content = EncryptionIO.DecryptString(reader.ReadToEnd(), GetDriveVolumeSerial(null));
			} catch(Exception) {
				read = DateTime.MinValue;
				success = false;
			} finally {
				if(reader != null) {
					reader.Close();
				}
			}

			if(!success) {
				return read;
			}

			try {
				// The first format is 14 digits: a four-digit year, then two digits each for
				// month, day, hour, minute and second. Text that is too short or not numeric
				// throws and falls through to the older format.
				read = new DateTime(
								Convert.ToInt32(content.Substring(0, 4)),
								Convert.ToInt32(content.Substring(4, 2)),
								Convert.ToInt32(content.Substring(6, 2)),
								Convert.ToInt32(content.Substring(8, 2)),
								Convert.ToInt32(content.Substring(10, 2)),
								Convert.ToInt32(content.Substring(12, 2))
							);
			} catch {
				// use the old format
				try {
					// The older format is year;month;day. If that parse also fails, the result is
					// MinValue.
					string[] values = content.Split(';');
					read = new DateTime(
									Convert.ToInt32(values[0]),
									Convert.ToInt32(values[1]),
									Convert.ToInt32(values[2])
								);
				} catch {
					read = DateTime.MinValue;
				}
			}

			return read;
		}

		/// <summary>
		/// Writes installation date to file
		/// </summary>
		/// <param name="path"></param>
		/// <param name="instDate"></param>
		public static void WriteDateToFile(string path, string instDate) {
			// instDate is stored as given, so it must use one of the formats ReadDateFromFile
			// parses. Write errors are ignored.
			try {
				StreamWriter sw = new StreamWriter(path);
				sw.Write(EncryptionIO.EncryptString(instDate, GetDriveVolumeSerial(null)));
				sw.Close();
			} catch(Exception) {
			}
		}


		#endregion

	}
}
