/*
 * Wraps file and directory operations for macOS: lock probing, unlocked reads, appends, copies,
 * deletes, recycling and free-space lookup. Most methods pass straight to System.IO and report
 * failure as false, -1, an empty string or DateTime.MinValue rather than throwing. A few read
 * IOKit and AppKit through native calls. GetDriveVolumeSerial reads the machine's platform serial
 * number, which WriteDateToFile and ReadDateFromFile use as the shared encryption key. A file
 * written by one can therefore be read back by the other on the same machine.
 */
using Foundation;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace WELVAVIA.Mac
{
    public class FileIO
    {
        private const string IOKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";

        [DllImport(IOKitLibrary)]
        private static extern uint IOServiceGetMatchingService(uint masterPort, IntPtr matching);
        [DllImport(IOKitLibrary)]
        private static extern IntPtr IOServiceMatching(string s);
        [DllImport(IOKitLibrary)]
        private static extern IntPtr IORegistryEntryCreateCFProperty(
            uint entry, IntPtr key, IntPtr allocator, uint options);
        [DllImport(IOKitLibrary)]
        private static extern int IOObjectRelease(uint o);

        /// <summary>
        /// Looks up the IOPlatformExpertDevice registry entry and reads its IOPlatformSerialNumber
        /// property as a string. Returns an empty string when the service or the property is not
        /// found. The service handle is released after the read.
        /// </summary>
        public static string GetDriveVolumeSerial(string driveLetter)
        {
            var serial = string.Empty;

            var service = IOServiceGetMatchingService(0, IOServiceMatching("IOPlatformExpertDevice"));

            if (service != 0)
            {
                var key = new NSString("IOPlatformSerialNumber");
                var uuidCf = IORegistryEntryCreateCFProperty(service, key.Handle, IntPtr.Zero, 0);
                if (uuidCf != IntPtr.Zero)
                    serial = (string)ObjCRuntime.Runtime.GetNSObject<NSString>(uuidCf);
                IOObjectRelease(service);
            }

            return serial;
        }
        /// <summary>
        /// Opens the file for reading with FileShare.Read, which fails while another handle holds
        /// write access. Any exception, including a missing file, gives false.
        /// </summary>
        public static bool CheckForUnlockRead(string strPath)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                fs.Close();

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }
        /// <summary>
        /// Needs read-write access while allowing others to share read-write, so it fails only when
        /// the file is missing or held exclusively against writing.
        /// </summary>
        public static bool CheckForUnlockWrite(string strPath)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(strPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                fs.Close();

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// FileShare.ReadWrite lets other processes keep writing while the whole file is read as
        /// UTF-8. Closing the reader also closes the underlying stream.
        /// </summary>
        public static string ReadTextFileWithoutLock(string strPath)
        {
            FileStream fs = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            StreamReader sr = new StreamReader(fs, Encoding.UTF8);
            string temp = sr.ReadToEnd();

            sr.Close();

            return temp;
        }
        /// <summary>
        /// Returns an open stream that the caller must dispose. Other processes may still read and
        /// write the file meanwhile.
        /// </summary>
        public static Stream OpenStreamReadWithoutLock(string strPath)
        {
            FileStream fs = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            return fs;
        }
        public static bool DeleteFileComplete(string filename)
        {
            System.IO.File.Delete(filename);
            return true;
        }
        /// <summary>
        /// Retries every 500 ms and returns true as soon as a read open succeeds. The limit is
        /// twice the number of seconds, so 5 seconds allows 10 failed attempts before false. A zero
        /// or negative wait returns false without trying an existing file, while a missing file
        /// returns true at once.
        /// </summary>
        public static bool WaitForUnlockRead(string strPath, int iWaitInSeconds)
        {
            if (!File.Exists(strPath))
                return true;

            FileStream fs = null;
            bool bUnlocked = false;
            int iCount = 0;

            // Clamping keeps iWaitInSeconds * 2 at most 2147483646, so the loop bound cannot
            // overflow int.
            if (iWaitInSeconds > 1073741823)
                iWaitInSeconds = 1073741823;

            while (!bUnlocked && iCount < iWaitInSeconds * 2)
            {
                try
                {
                    fs = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    fs.Close();
                    bUnlocked = true;
                }
                catch
                {
                    bUnlocked = false;
                    iCount++;
                    Thread.Sleep(500);
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }

            return bUnlocked;
        }
        /// <summary>
        /// Same polling as WaitForUnlockRead, but each attempt opens for write with
        /// FileShare.Write.
        /// </summary>
        public static bool WaitForUnlockWrite(string strPath, int iWaitInSeconds)
        {
            if (!File.Exists(strPath))
                return true;

            FileStream fs = null;
            bool bUnlocked = false;
            int iCount = 0;

            if (iWaitInSeconds > 1073741823)
                iWaitInSeconds = 1073741823;

            while (!bUnlocked && iCount < iWaitInSeconds * 2)
            {
                try
                {
                    fs = new FileStream(strPath, FileMode.Open, FileAccess.Write, FileShare.Write);
                    fs.Close();
                    bUnlocked = true;
                }
                catch
                {
                    bUnlocked = false;
                    iCount++;
                    Thread.Sleep(500);
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }

            return bUnlocked;
        }
        /// <summary>
        /// Also creates any missing parent directories. Returns true when the directory already
        /// exists, and false on any error.
        /// </summary>
        public static bool CreateDirectory(string strPath)
        {
            try
            {
                System.IO.Directory.CreateDirectory(strPath);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Creates the file if it is missing and positions writes at its end. FileShare.None holds
        /// it exclusively until the caller disposes the stream.
        /// </summary>
        public static Stream OpenFileStreamAppend(string strPath)
        {
            return new FileStream(strPath, FileMode.Append, FileAccess.Write, FileShare.None);
        }
        public static void CopyFile(string strSource, string strTarget)
        {
            // The final true overwrites an existing target.
            System.IO.File.Copy(strSource, strTarget, true);
        }
        /// <summary>
        /// Formats the UTC write time as 14 digits, year down to seconds, so the strings sort in
        /// time order. Returns an empty string when the file does not exist.
        /// </summary>
        public static string GetFileLastModified(string strPath)
        {
            if (File.Exists(strPath))
            {
                FileInfo fi = new FileInfo(strPath);

                return fi.LastWriteTimeUtc.ToString("yyyyMMddHHmmss");
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Detects only UNC paths that begin with two backslashes.
        /// </summary>
        public static bool IsNetworkShare(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            return path.StartsWith(@"\\");
        }
        public static bool IsDriveRemote(string path)
        {
            return false;
        }

        /// <summary>
        /// The drive name must equal DriveInfo.Name exactly. Returns -1 when no ready drive
        /// matches.
        /// </summary>
        public long GetFreeDiskSpace(string driveName)
        {
            foreach (System.IO.DriveInfo f in System.IO.DriveInfo.GetDrives())
            {
                if (f.IsReady == true)
                {
                    if (f.Name == driveName)
                    {
                        return f.TotalFreeSpace;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Asks NSWorkspace to move the single path to the Trash, returning 0 on success and -1
        /// otherwise.
        /// </summary>
        public static int MoveFileToRecycleBin(string path)
        {
            var success = AppKit.NSWorkspace.SharedWorkspace.PerformFileOperation(AppKit.NSWorkspace.OperationRecycle, "", "", new[] { path }, out var tag);
            return success ? 0 : -1;
        }
        /// <summary>
        /// Depth-first search that returns true once any file is found at any depth, so folders
        /// holding only empty subfolders give false. An exception inside a recursive call yields
        /// false for that branch only, and the search goes on with the remaining siblings.
        /// </summary>
        public static bool ExistsFileInDirectory(string path)
        {
            try
            {
                if (System.IO.Directory.Exists(path))
                {
                    string[] files = System.IO.Directory.GetFiles(path);

                    if (files.Length > 0)
                        return true;

                    string[] dirs = System.IO.Directory.GetDirectories(path);

                    if (dirs.Length > 0)
                    {
                        foreach (string dir in dirs)
                        {
                            if (ExistsFileInDirectory(dir))
                                return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reads and decrypts the file with the platform serial as key, the reverse of
        /// WriteDateToFile. A failed read or decrypt returns DateTime.MinValue.
        /// </summary>
        public static DateTime ReadDateFromFile(string path)
        {
            DateTime res = DateTime.MinValue;
            var s0 = "";

            StreamReader sr = null;
            bool bOk = true;

            try
            {
                sr = new StreamReader(path);

                s0 = sr.ReadToEnd();
                s0 = EncryptionIO.DecryptString(s0, FileIO.GetDriveVolumeSerial(null));
            }
            catch (Exception)
            {
                res = DateTime.MinValue;
                bOk = false;
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }

            if (!bOk)
            {
                return res;
            }

            try
            {
                // First tries the first 14 characters as yyyyMMddHHmmss, the layout
                // GetFileLastModified produces.
                res = new DateTime(Convert.ToInt32(s0.Substring(0, 4)), Convert.ToInt32(s0.Substring(4, 2)), Convert.ToInt32(s0.Substring(6, 2)), Convert.ToInt32(s0.Substring(8, 2)), Convert.ToInt32(s0.Substring(10, 2)), Convert.ToInt32(s0.Substring(12, 2)));
            }
            catch (Exception)
            {
                try
                {
                    // Fallback layout is year;month;day separated by semicolons, giving midnight
                    // of that day. If this also fails, the result is DateTime.MinValue.
                    string[] sa = s0.Split(';');

                    res = new DateTime(Convert.ToInt32(sa[0]), Convert.ToInt32(sa[1]), Convert.ToInt32(sa[2]));
                }
                catch (Exception)
                {
                    res = DateTime.MinValue;
                }
            }

            return res;
        }

        /// <summary>
        /// Overwrites the file with instDate encrypted under the platform serial. Any exception is
        /// swallowed, so callers get no sign that the write failed.
        /// </summary>
        public static void WriteDateToFile(string path, string instDate)
        {

            try
            {
                StreamWriter sw = new StreamWriter(path);

                instDate = EncryptionIO.EncryptString(instDate, FileIO.GetDriveVolumeSerial(null));

                sw.Write(instDate);

                sw.Close();

            }
            catch (Exception)
            {
            }
        }
    }
}
