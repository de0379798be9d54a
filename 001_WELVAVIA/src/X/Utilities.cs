/*
 * Gathers static helpers used across the program: waiting on handles, building config and temp
 * paths, reading device and OS details, binary and struct serialisation, escaping text for SQL and
 * XML, and zlib compression with Base64 wrapping. It also covers recursive file and folder
 * listing, file attribute and checksum queries, XML attribute lookups, and checks on names, emails
 * and passwords. Most methods stand alone: the CompressEncode/DecodeDecompress pair sits on
 * CompressData, DecompressData and CopyStream, and MoveToRecycleBin relies on RemoveLastSlash.
 * File queries generally turn exceptions into a neutral result such as false, 0 or an empty string
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;

using AppKit;
using Foundation;

using zlib;

namespace WELVAVIA.X
{
    /// <summary>
    /// WelvaVia.X.
    /// Utility class.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Without processMessages this is a single WaitOne. With it, the wait is split into 10 ms
        /// WaitOne calls until the handle is signalled or timeOut milliseconds pass, so a timeOut
        /// of 25 gives about three slices. With processMessages set, a negative timeOut skips the
        /// loop and returns false.
        /// </summary>
        public static bool SyncuraWait(EventWaitHandle waitHandle, int timeOut, bool processMessages)
        {
            bool ok = false;
            if (processMessages == false)
            {
                ok = waitHandle.WaitOne(timeOut, true);
            }
            else
            {
                DateTime start = DateTime.Now;
                while (ok == false && (DateTime.Now - start).TotalMilliseconds < timeOut)
                {
                    ok = waitHandle.WaitOne(10, true);
                }
            }
            return ok;
        }

        public static string GetConfigFolder()
        {
            // Builds Personal/WELVAVIA/config with a trailing separator, so callers can append a
            // file name directly.
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WELVAVIA"), "config") + DirectorySeparator;
        }

        public static string RemoveLastSlash(string fullPath)
        {
            string path = fullPath;

            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // Path.GetDirectoryName returns null for a root such as "/", which is then returned
            // unchanged instead of being trimmed to an empty string; "/a/b/" becomes "/a/b".
            if (Path.GetDirectoryName(fullPath) != null)
            {
                path = fullPath.TrimEnd(new char[]{Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar});
            }
            
            return path;
        }

        /// <summary>
        /// Null input returns null instead of a byte array, and the object graph must be
        /// serialisable by BinaryFormatter.
        /// </summary>
        public static byte[] ObjectToByteArray(object obj)
        {
            if (obj == null)
            {
                return null;
            }
            
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);
            return ms.ToArray();
        }
        
        /// <summary>
        /// Inverse of ObjectToByteArray: the whole array is copied into a stream and rewound before
        /// deserialising.
        /// </summary>
        public static object ByteArrayToObject(byte[] arrBytes)
        {
            MemoryStream memStream = new MemoryStream();
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binForm = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            memStream.Write(arrBytes, 0, arrBytes.Length);
            memStream.Seek(0, SeekOrigin.Begin);
            object obj = binForm.Deserialize(memStream);
            return obj;
        }
        
        public static string GetDeviceName()
        {
            string s = Environment.MachineName;
            // The name is cut to 25 characters before trimming, so spaces exposed at the cut are
            // removed too and the result may be shorter than 25.
            s = s.Length > 25 ? s.Substring(0, 25) : s;
            s = s.Trim();
            return s; 
        }

        public static Version GetOSVersion()
        {
            return Environment.OSVersion.Version;
        }

        public static string GetSyncVersion()
        {
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
        }
        
        public static String GetMacAddress()
        {
            // Picks the first interface that is up and whose Id starts with "en". Returns its
            // hardware address as lowercase hex with no separators, or null when none matches.
            return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.Id.StartsWith("en"))
               .Select(nic => nic.GetPhysicalAddress().ToString())
               .FirstOrDefault()?.ToLower();
        }

        public static string GetGuiLanguage()
        {
            return System.Globalization.CultureInfo.CurrentUICulture.Name;
        }

        /// <summary>
        /// Gives the same value as GetSyncVersion, the entry assembly's version.
        /// </summary>
        public static string GetSyncP2PVersion()
        {
            return GetSyncVersion();
        }
        
        public static byte[] SubArray(byte[] source, int offset, int length)
        {
            // Throws if offset plus length runs past the end of source.
            byte[] dest = new byte[length];
            Buffer.BlockCopy(source, offset, dest, 0, length);
            return dest;
        }
        
        /// <summary>
        /// Marshals the struct into a temporary unmanaged block of Marshal.SizeOf bytes and copies
        /// that block out, so the bytes follow the struct's marshalling layout rather than its
        /// managed layout.
        /// </summary>
        public static byte[] StructToArray<T>(T data) where T : struct
        {
            int rawSize = Marshal.SizeOf(typeof(T));
            byte[] rawData = new byte[rawSize];
            IntPtr handle = Marshal.AllocHGlobal(rawSize);
            Marshal.StructureToPtr(data, handle, false);
            Marshal.Copy(handle, rawData, 0, rawSize);
            Marshal.FreeHGlobal(handle);
            return rawData;
        }
    
        /// <summary>
        /// Reverse of StructToArray: data must hold at least SizeOfStruct&lt;T&gt;() bytes starting
        /// at offset.
        /// </summary>
        public static T ArrayToStruct<T> (byte[] data, int offset = 0) where T : struct
        {
            int rawsize = Marshal.SizeOf(typeof (T));
            IntPtr rawdata = Marshal.AllocHGlobal(rawsize);
            Marshal.Copy(data, offset, rawdata, rawsize);
            T retobj = (T)Marshal.PtrToStructure(rawdata, typeof(T));
            Marshal.FreeHGlobal(rawdata);
            return retobj;
        }

        public static int SizeOfStruct<T>()
        {
            return Marshal.SizeOf(typeof (T));
        }
        
        /// <summary>
        /// Doubles every single quote so the text can sit inside a quoted SQL literal, e.g. it's
        /// becomes it''s; null or empty input gives an empty string.
        /// </summary>
        public static string SqlFix(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return "";
            }
            
            return sql.Replace("'", "''");
        }
        
        /// <summary>
        /// Unlike SqlFix, apostrophes are dropped rather than escaped.
        /// </summary>
        public static string RemoveApostrophes(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            
            return s.Replace("'", "");
        }

        public static string FixXml(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return "";
            }

            // Ampersands are replaced first; replacing them later would turn the & of &quot; or
            // &lt; into &amp;quot;.
            return xml.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
        
        public static string BuildSqlCsv(List<ulong> items)
        {
            // For [1, 2] the loop builds "(1, 2, " and the trailing ", " is cut to give "(1, 2)".
            // An empty list stays "(" and becomes "()", because the length check passes only once
            // an item has been added.
            string csv = "(";
            foreach (ulong i in items)
            {
                csv += i.ToString();
                csv += ", ";
            }
            
            if (csv.Length > 2)
            {
                csv = csv.Remove(csv.Length - 2);
            }
            
            csv += ")";
            return csv;
        }

        public static string GetShortFilename(string filename)
        {
            // Returns the name unchanged.
            return filename;
        }
        
        /// <summary>
        /// An empty name is valid, and any single disallowed character makes the whole name
        /// invalid.
        /// </summary>
        public static bool IsValidName(string name)
        {
            for (int n = 0; n < name.Length; n++)
            {
                if (!IsValidNameLetter(name[n]))
                {
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Rejects double quote, dollar, percent, ampersand, apostrophe, forward slash, backtick
        /// and acute accent; every other character passes.
        /// </summary>
        static bool IsValidNameLetter(char letter)
        {
            switch (letter)
            {
                case '\"':
                case '$':
                case '%':
                case '&':
                case '\'':
                case '/':
                case '\x0060':
                case '´':
                    return false;
                default:
                    break;
            }
            
            return true;
        }

        /// <summary>
        /// A root beginning with two backslashes counts as UNC without querying the drive;
        /// otherwise the drive type of the root decides.
        /// </summary>
        public static bool PathIsUNC(string path)
        {
            string pathRoot = Path.GetPathRoot(path);
            if (pathRoot.StartsWith("\\\\"))
            {
                return true;
            }
            
            if ((new DriveInfo(pathRoot)).DriveType == DriveType.Network)
            {
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Text goes from UTF-8 to zlib to Base64, and DecodeDecompress undoes these steps in
        /// reverse order.
        /// </summary>
        public static string CompressEncode(string plain)
        {
            byte[] bz;
            CompressData(Encoding.UTF8.GetBytes(plain), out bz);
            
            return Convert.ToBase64String(bz, 0, bz.Length);
        }
        
        public static string DecodeDecompress(string data)
        {
            byte[] bz;
            DecompressData(Convert.FromBase64String(data), out bz);
            return Encoding.UTF8.GetString(bz);
        }

        /// <summary>
        /// finish() writes the final deflate block before the bytes are taken; without it the
        /// output would be cut short.
        /// </summary>
        public static void CompressData(byte[] inData, out byte[] outData)
        {
            using (MemoryStream outMemoryStream = new MemoryStream())
            using (ZOutputStream outZStream = new ZOutputStream(outMemoryStream, zlibConst.Z_DEFAULT_COMPRESSION))
            using (Stream inMemoryStream = new MemoryStream(inData))
            {
                CopyStream(inMemoryStream, outZStream);
                outZStream.finish();
                outData = outMemoryStream.ToArray();
            }
        }
        
        /// <summary>
        /// Created without a level, the ZOutputStream inflates what is written to it, so the same
        /// copy loop decompresses here.
        /// </summary>
        public static void DecompressData(byte[] inData, out byte[] outData)
        {
            using (MemoryStream outMemoryStream = new MemoryStream())
            using (ZOutputStream outZStream = new ZOutputStream(outMemoryStream))
            using (Stream inMemoryStream = new MemoryStream(inData))
            {
                CopyStream(inMemoryStream, outZStream);
                outZStream.finish();
                outData = outMemoryStream.ToArray();
            }
        }
        
        public static void CopyStream(System.IO.Stream input, System.IO.Stream output)
        {
            // Copies in 2000-byte chunks until Read returns 0, then flushes the output.
            byte[] buffer = new byte[2000];
            int len;
            while ((len = input.Read(buffer, 0, 2000)) > 0)
            {
                output.Write(buffer, 0, len);
            }
            output.Flush();
        }

        /// <summary>
        /// Results are appended to the caller's list, which is not cleared first. .syn files are
        /// skipped case-insensitively unless getSynFiles is set, and false is returned only when
        /// the starting folder is missing.
        /// </summary>
        public static bool GetFilenamesUnderFolder(ref List<string> filenames, string folder, bool getSynFiles = false, bool includeParentFolder = true)
        {
            if (Directory.Exists(folder) == false)
            {
                return false;
            }
            
            // Get files under this folder
            List<string> folders = new List<string>();
            // includeParentFolder controls only whether this folder's own files are listed.
            if (includeParentFolder)
            {
                folders.Add(folder);
            }
            
            folders.AddRange(Directory.GetDirectories(folder));
            foreach(string f in folders)
            {
                foreach (string filename in Directory.GetFiles(f))
                {
                    if (getSynFiles == true || (getSynFiles == false && Path.GetExtension(filename).ToLower() != ".syn"))
                    {
                        filenames.Add(filename);
                    }
                }
                
                // Recursively get files from all sub folders
                if (f != folder)
                {
                    // For root/sub/deep, the top call lists the files of root and sub, then
                    // recurses into sub with false. That call lists deep only and recurses into
                    // deep, so each file is added once.
                    GetFilenamesUnderFolder(ref filenames, f, getSynFiles, false);
                }
            }

            return true;
        }
        
        /// <summary>
        /// Works depth-first: each subfolder is added before its own subfolders, and the starting
        /// folder itself is not included.
        /// </summary>
        public static bool GetFoldersUnderFolder(ref List<string> allFolders, string folder)
        {
            if (Directory.Exists(folder) == false)
            {
                return false;
            }
            
            // Get folders under this folder
            string[] folders = null;
            folders = Directory.GetDirectories(folder);
            foreach(string f in folders)
            {
                // Recursively get folders from all sub folders
                if (f != folder)
                {
                    allFolders.Add(f);
                    GetFoldersUnderFolder(ref allFolders, f);
                }
            }
            
            return true;
        }

        /// <summary>
        /// Opening with ReadWrite access means true only when the file can be both read and
        /// written; a missing file or any exception gives false.
        /// </summary>
        public static bool IsFileReadable (string path)
        {
            try
            { 
                if(System.IO.File.Exists(path) == false)
                {
                    return false;
                }
            
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) 
                {
                    return true;
                }
            }
            catch 
            {
            }
            
            return false;
        }
        
        /// <summary>
        /// Converts a wildcard spec to a regex: * becomes .*, ? becomes one character, and
        /// everything else is literal. Only the end is anchored, so "*.txt" matches "/docs/a.txt",
        /// and matching is case-sensitive.
        /// </summary>
        public static bool PathMatchSpec(string path, string spec)
        {
            string pattern = System.Text.RegularExpressions.Regex.Escape(spec)
                                                      .Replace("\\*", ".*")
                                                      .Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(path, pattern);
        }
        
        /// <summary>
        /// A reparse point attribute is taken as a link; errors such as a missing folder give
        /// false.
        /// </summary>
        public static bool IsFolderASymLink(string folder)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(folder);
                if((directoryInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    return true;
                }
            }
            catch
            {
            }
            
            return false;
        }
        
        public static bool IsReadOnly(string filename)
        {
            try
            {
                FileInfo fi = new FileInfo(filename);
                if (fi.IsReadOnly)
                {
                    return true;
                }
            }
            catch
            {
            }
            
            return false;
        }
        
        /// <summary>
        /// A missing file is ignored silently.
        /// </summary>
        public static void SetReadOnly(string filename, bool readOnly)
        {
            if (System.IO.File.Exists(filename) == false)
            {
                return;
            }
            
            FileInfo file = new FileInfo(filename);
            file.IsReadOnly = readOnly;
        }
        
        /// <summary>
        /// Shares ReadWrite and Delete so other processes holding the file open do not block
        /// hashing. The digest is 32 lowercase hex characters, or an empty string when the file is
        /// missing or unreadable.
        /// </summary>
        public static string GetMd5CheckSum(string filename)
        {
            try
            {
                if (IOFile.Exists(filename) == false)
                {
                    return "";
                }
                
                using (var md5 = MD5.Create())
                {
                    using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                    }
                }
            }
            catch
            {
            }
            
            return "";
        }
        
        /// <summary>
        /// Non-ASCII characters become '?' under Encoding.ASCII before hashing, and the result is
        /// 32 lowercase hex characters.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            string hash = "";
            
            using (MD5 md5 = MD5.Create())
            {
                // convert the input text to an array of bytes
                byte[] inputBytes = Encoding.ASCII.GetBytes(input); // input is the name of the variable holding the string to hash
                
                // hash the data
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                
                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                
                hash = sb.ToString();
            } //end using
            
            return hash;
        }
     
        /// <summary>
        /// Windows file time: a count of 100-nanosecond intervals from the file-time epoch.
        /// </summary>
        public static UInt64 UInt64UtcNow()
        {
            return (UInt64)DateTime.UtcNow.ToFileTime();
        }

        /// <summary>
        /// ToFileTime converts local time to UTC before counting, so this has the same scale as
        /// UInt64UtcNow.
        /// </summary>
        public static UInt64 UInt64Now()
        {
            return (UInt64)DateTime.Now.ToFileTime();
        }

        /// <summary>
        /// Sortable 24-hour text with no time zone; GetModifiedDate uses the same pattern.
        /// </summary>
        public static string DateToString(DateTime datetime)
        {
            return datetime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        
        public static bool IsXDigit(char c)
        {
            if((('0' <= c && c <= '9') ||
               ('a' <= c && c <= 'f') ||
               ('A' <= c && c <= 'F')))
            {
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// The order of arguments does not matter, and fractional seconds are truncated, so two
        /// times 90.7 seconds apart give 90.
        /// </summary>
        public static UInt64 DiffSeconds(DateTime d1, DateTime d2)
        {
            TimeSpan span = d1 - d2;
            return (UInt64)Math.Abs(span.TotalSeconds);
        }

        public static bool DoesFileObjectExist(string path)
        {
            if (System.IO.File.Exists(path))
            {
                return true;
            }
            else if (Directory.Exists(path))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns 0 for a missing file or any error, which callers cannot tell apart from an empty
        /// file.
        /// </summary>
        public static long GetSizeOfFile(string path)
        {
            try
            {
                if (System.IO.File.Exists(path) == false)
                {
                    return 0;
                }

                FileInfo fi = new FileInfo(path);
                return fi.Length;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Only files directly inside count, so a folder holding only subfolders reports empty, and
        /// so does a missing one.
        /// </summary>
        public static bool IsFolderEmpty(string path)
        {
            if (!Directory.Exists(path))
            {
                return true;
            }
            return Directory.GetFiles(path).Length == 0;
        }

        /// <summary>
        /// Gives the last write time in UTC, formatted like DateToString, and returns an empty
        /// string only if FileInfo throws.
        /// </summary>
        public static string GetModifiedDate(string path)
        {
            try
            {
                FileInfo finfo = new FileInfo(path);
                DateTime t = finfo.LastWriteTimeUtc;
                return t.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch
            {
            }

            return string.Empty;
        }

        public static bool IsUserAnAdmin()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        
        /// <summary>
        /// Lowercase hex without separators, e.g. {0x0A, 0xFF} gives "0aff".
        /// </summary>
        public static string ToHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", string.Empty).ToLower();
        }
        
        /// <summary>
        /// A missing attribute yields an empty string from GetAttribute, which fails to parse and
        /// returns 0, as does non-numeric text. The Long and ULong versions below follow the same
        /// rule.
        /// </summary>
        public static int GetXmlAttributeInt(XmlElement element, string name)
        {
            int val;
            if (int.TryParse(element.GetAttribute(name), out val))
            {
                return val;
            }
            else
            {
                return 0;
            }
        }

        public static long GetXmlAttributeLong(XmlElement element, string name)
        {
            long val;
            if (long.TryParse(element.GetAttribute(name), out val))
            {
                return val;
            }
            else
            {
                return 0;
            }
        }

        public static ulong GetXmlAttributeULong(XmlElement element, string name)
        {
            ulong val;
            if (ulong.TryParse(element.GetAttribute(name), out val))
            {
                return val;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns node itself when its name already matches. Otherwise returns the first
        /// descendant with that tag in document order at any depth, or null.
        /// </summary>
        public static XmlElement GetXmlFirstChild(XmlElement node, string name)
        {
            if (node != null && node.Name == name)
            {
                return node;
            }

            XmlElement child = null;

            System.Xml.XmlNodeList list = node.GetElementsByTagName(name);
            if(list != null && list.Count > 0)
            {
                child = (XmlElement)list[0];
            }

            return child;
        }

        /// <summary>
        /// Same lookup as GetXmlFirstChild, but typed as XmlNode.
        /// </summary>
        public static XmlNode GetXmlChildNode(XmlElement node, string name)
        {
            if (node != null && node.Name == name)
            {
                return node;
            }
            XmlNodeList nl = node.GetElementsByTagName(name);
            if (nl != null && nl.Count > 0)
            {
                return nl[0];
            }
            return null;
        }

        /// <summary>
        /// Scans every descendant param element for the first whose name attribute equals paramName
        /// exactly, then returns its value attribute. Returns null when no such param or value
        /// exists.
        /// </summary>
        public static string GetXmlValueForParam(XmlElement parentNode, string paramName)
        {
            XmlNode result = parentNode.GetElementsByTagName("param")
                                        .Cast<XmlNode>()
                                        .Where(x =>
                                               x.Attributes.GetNamedItem("name")
                                               .Value.Equals(paramName))
                                        .FirstOrDefault();
            
            if (result != null)
            {
                XmlNode temp = result.Attributes.GetNamedItem("value");
                if (temp != null)
                {
                    return temp.Value;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Returns false only for the extensions listed in the switch; anything else, including no
        /// extension or a one-character one, returns true.
        /// </summary>
        public static bool ShouldCompressBasedOnExt(string filename)
        {
            string extension = IOFile.GetExtension(filename).ToUpper();
            if (string.IsNullOrEmpty(extension) || extension.Length < 2)
            {
                return true;
            }
            
            // The first character is dropped before matching, so ".jpg" becomes "JPG" and returns
            // false while ".txt" falls through to true. The switch on the first letter only
            // narrows the comparisons.
            extension = extension.Substring(1);
            switch (extension[0])
            {
                case 'A':
                    if (extension == "ASF" || extension == "ASX" || extension == "AVI")
                    {
                        return false;
                    }
                    break;
                case 'D':
                    if (extension == "DL")
                    {
                        return false;
                    }
                    break;
                case 'E':
                    if (extension == "EXE")
                    {
                        return false;
                    }
                    break;
                case 'G':
                    if (extension == "GZIP")
                    {
                        return false;
                    }
                    break;
                case 'I':
                    if (extension == "IDB")
                    {
                        return false;
                    }
                    break;
                case 'J':
                    if (extension == "JPG" || extension == "JPEG")
                    {
                        return false;
                    }
                    break;
                case 'L':
                    if (extension == "LIB")
                    {
                        return false;
                    }
                    break;
                case 'M':
                    if (extension == "MOV")
                    {
                        return false;
                    }
                    break;
                case 'O':
                    if (extension == "OBJ")
                    {
                        return false;
                    }
                    break;
                case 'P':
                    if (extension == "PCH" || extension == "PST" || extension == "PNG")
                    {
                        return false;
                    }
                    break;
                case 'R':
                    if (extension == "RAR")
                    {
                        return false;
                    }
                    break;
                case 'W':
                    if (extension == "WM3" || extension == "WMA" || extension == "WMV")
                    {
                        return false;
                    }
                    break;
                case 'Z':
                    if (extension == "ZIP")
                    {
                        return false;
                    }
                    break;
            }
            
            return true;
        }

        /// <summary>
        /// Tries up to five GUID-based names in the temp folder and returns the first that does not
        /// exist. The file is not created, and if all five exist the last name is returned anyway.
        /// </summary>
        public static string GetTempPathName()
        {
            string fullPath = "";
            for(int i = 0; i < 5; i++)
            {
                fullPath = Path.Combine(Path.GetTempPath(), string.Format("{0}.tmp", Guid.NewGuid()));
                if (System.IO.File.Exists(fullPath) == false)
                {
                    break;
                }
            }
            
            return fullPath;
        }

        /// <summary>
        /// Splits hexString into sizeOfID-character pieces, each parsed as base 16, e.g.
        /// "00000000000000010000000000000002" gives [1, 2]. The length must be a multiple of
        /// sizeOfID, and an empty string gives an empty list.
        /// </summary>
        public static void ToUIDVector(out List<UInt64> numbers, string hexString, int sizeOfID = 16)
        {
            numbers = new List<ulong>();

            while (hexString.Length > 0)
            {
                ulong number = Convert.ToUInt64(hexString.Substring(0, sizeOfID), 16);
                numbers.Add(number);
                hexString = hexString.Substring(sizeOfID);
            }
        }

        public static string DirectorySeparator
        {
            get
            {
                // String form of the platform separator, "/" on macOS.
                return "" + Path.DirectorySeparatorChar;
            }
        }
        
        static object _lockTempFile = new object();
        
        
        #region Windows API
        
        /// <summary>
        /// The body is empty, so calls have no effect on this platform.
        /// </summary>
        public static void SHChangeNotify(WinAPI.HChangeNotifyEventID eventId, WinAPI.HChangeNotifyFlags flags, string item1, string item2)
        {
            // Not supported on macOS
        }
       
        #endregion
        
        #region UnixChangesAPI
        
        /// <summary>
        /// Forwards only when item1 exists as a file or folder.
        /// </summary>
        public static void SHChangeNotifyIfExists(WinAPI.HChangeNotifyEventID eventId, WinAPI.HChangeNotifyFlags flags, string item1, string item2)
        {
            if (DoesFileObjectExist(item1) == true)
            {
                SHChangeNotify(eventId, flags, item1, item2);
            }
        }

        #endregion

        public static bool MoveToRecycleBin(string path)
        {
            try
            {
                nint tag = 0;
                // The trailing slash is removed first so the path splits into parent folder and
                // item name, e.g. "/a/b/" gives parent "/a" and name "b".
                path = RemoveLastSlash(path);
                bool isFolder = Directory.Exists(path);
                var nsObject = new NSObject();
                // PerformFileOperation runs on the main thread; tag receives the operation tag and
                // is not read afterwards.
                nsObject.InvokeOnMainThread (
                    delegate {
                        if(isFolder)
                        {
                            NSWorkspace.SharedWorkspace.PerformFileOperation(NSWorkspace.OperationRecycle,
                                                                             Directory.GetParent(path).FullName,
                                                                             "",
                                                                             new string[]{ (new DirectoryInfo(path)).Name },
                                                                             out tag);
                        }
                        else
                        {
                            NSWorkspace.SharedWorkspace.PerformFileOperation(NSWorkspace.OperationRecycle,
                                                                             Path.GetDirectoryName(path),
                                                                             "",
                                                                             new string[]{Path.GetFileName(path)},
                                                                             out tag);
                        }
                    }
                );
            }
            catch(Exception e)
            {
                // Any exception is logged and reported as false.
                Logger.Add("Unable to move file/folder to trash. Path=" + path + " : " + e.Message, true, false);
                return false;
            }

            return true;
        }
        
        public static bool IsEmailAddress(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return false;
            }
            
            System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.Singleline;
            return System.Text.RegularExpressions.Regex.IsMatch(email,
                                                                "[^@]+@.+\\.[^.]+",
                                                                options);
        }

        /// <summary>
        /// True when no character falls outside word characters, space, underscore and hyphen, so
        /// "ab-c 1" passes and "a.b" fails. \w also admits non-ASCII letters.
        /// </summary>
        public static bool IsAlphaNumericI(string strToCheck)
        {
            if (string.IsNullOrEmpty(strToCheck))
            {
                return false;
            }

            System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.Singleline;
            return !System.Text.RegularExpressions.Regex.IsMatch(strToCheck,
                                                                 "[^\\w\\d _\\-]",
                                                                 options);
        }

        /// <summary>
        /// Accepts 3 to 127 characters of the kind IsAlphaNumericI allows.
        /// </summary>
        public static bool IsValidUserName(string str)
        {
            if (string.IsNullOrEmpty(str) || str.Length < 3 || str.Length > 127 || IsAlphaNumericI(str) == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same rule as IsValidUserName, but with a minimum length of 5.
        /// </summary>
        public static bool IsValidPassword(string str)
        {
            if (string.IsNullOrEmpty(str) || str.Length < 5 || str.Length > 127 || IsAlphaNumericI(str) == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Blocks the calling thread.
        /// </summary>
        public static void Delay(int milliseconds)
        {
            System.Threading.Thread.Sleep(milliseconds);
        }

        public static int CurrentManagedThreadId
        {   
            get 
            {
                return Thread.CurrentThread.ManagedThreadId;
            }
        }
    }
}
