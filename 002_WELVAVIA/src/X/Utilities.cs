/*
 * Static helpers for waiting on handles, building and trimming paths, byte serialization, struct
 * marshalling, zlib compression, directory walking, hashing, reading XML attributes and checking
 * input, plus two IOFile subclasses that compress or decompress data as it passes through.
 * Compressed text goes from UTF-8 bytes through CompressData to Base64, and DecodeDecompress
 * reverses each step. ZlibOutInflate inflates bytes handed to Write and passes the plain output on
 * to base.Write. ZlibInDeflate pulls plain bytes from base.Read and hands compressed bytes to the
 * caller. Each of the two keeps its own ZStream, which Reset must set up before the first Write or
 * Read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Org.BouncyCastle.Utilities.Zlib;

namespace WELVAVIA.X
{
  public class Utilities
  {
    /// <summary>
    /// Without processMessages a single WaitOne blocks for up to timeOut. Otherwise it polls in 10
    /// ms slices until signaled or until timeOut has elapsed, so a 50 ms timeout makes about five
    /// polls. A negative timeOut means an endless wait in the first branch, but in the polling
    /// branch the loop never runs and it returns false.
    /// </summary>
    public static bool LormevioWait(EventWaitHandle waitHandle, int timeOut, bool processMessages)
    {
      bool signaled = false;

      if (!processMessages)
      {
        signaled = waitHandle.WaitOne(timeOut, true);
      }
      else
      {
        DateTime timeStart = DateTime.Now;

        while (((!signaled) && ((DateTime.Now - timeStart).TotalMilliseconds < timeOut)))
        {
          signaled = waitHandle.WaitOne(10, true);
        }
      }
      
      return signaled;
    }

    /// <summary>
    /// Builds &lt;Personal folder&gt;/WELVAVIA/config and ends it with the platform separator, so
    /// callers can append a file name directly.
    /// </summary>
    public static string GetConfigFolder()
    {
      var userDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      var syncPath = Path.Combine(userDocuments, "WELVAVIA");
      syncPath = Path.Combine(syncPath, "config");
      syncPath += DirectorySeparator;
      return syncPath;
    }

    /// <summary>
    /// Null or empty input comes back unchanged. Every trailing primary or alternate separator is
    /// trimmed, so "/home/a//" becomes "/home/a". A root such as "/" has a null GetDirectoryName,
    /// so it is kept whole.
    /// </summary>
    public static string RemoveLastSlash(string fullPath)
    {
      string folder = fullPath;
      if (String.IsNullOrEmpty(folder))
        return folder;

      if (Path.GetDirectoryName(fullPath) != null)
      {
        folder = fullPath.TrimEnd(new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar });
      }
      return folder;
    }

    /// <summary>
    /// Returns null for null input; otherwise the BinaryFormatter bytes of the whole object graph,
    /// which ByteArrayToObject turns back into an object.
    /// </summary>
    public static byte[] ObjectToByteArray(object obj)
    {
      if (obj == null)
        return null;

      System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
      System.IO.MemoryStream ms = new System.IO.MemoryStream();
      bf.Serialize(ms, obj);

      return ms.ToArray();
    }

    public static object ByteArrayToObject(byte[] arrBytes)
    {
      System.IO.MemoryStream memStream = new System.IO.MemoryStream();
      System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binForm = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
      memStream.Write(arrBytes, 0, arrBytes.Length);
      // Write leaves the position at the end, so the stream is rewound before Deserialize reads it
      // from the start.
      memStream.Seek(0, System.IO.SeekOrigin.Begin);
      return binForm.Deserialize(memStream);
    }


    public static string GetDeviceName()
    {
      return System.Environment.MachineName;
    }

    public static Version GetOSVersion()
    {
      return Environment.OSVersion.Version;
    }

    public static string GetSyncVersion()
    {
      return Assembly.GetEntryAssembly().GetName().Version.ToString();
    }

    /// <summary>
    /// Takes the first interface, in enumeration order, whose status is Up.
    /// PhysicalAddress.ToString gives uppercase hex with no separators, which is then lowercased.
    /// </summary>
    public static string GetMacAddress()
    {
      string firstMacAddress = NetworkInterface
        .GetAllNetworkInterfaces()
        .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
        .Select(nic => nic.GetPhysicalAddress().ToString())
        .FirstOrDefault();

      return firstMacAddress.ToLower();
    }

    public static string GetGuiLanguage()
    {
      return Thread.CurrentThread.CurrentUICulture.Name;
    }

    public static string GetSyncP2PVersion()
    {
      return Utilities.GetSyncVersion();
    }

    /// <summary>
    /// Compares dotted version strings part by part as numbers, so "10.0" is newer than "3.3.000.000";
    /// a missing or unreadable part counts as 0.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
      string[] pa = a.Split('.');
      string[] pb = b.Split('.');
      for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
      {
        long na = 0, nb = 0;
        if (i < pa.Length) long.TryParse(pa[i], out na);
        if (i < pb.Length) long.TryParse(pb[i], out nb);
        if (na != nb) return na < nb ? -1 : 1;
      }
      return 0;
    }

    /// <summary>
    /// Copies length bytes from source starting at offset into a new array; Buffer.BlockCopy throws
    /// if that range runs past source.
    /// </summary>
    public static byte[] SubArray(byte[] source, int offset, int length)
    {
      byte[] block = new byte[length];
      Buffer.BlockCopy(source, offset, block, 0, length);
      return block;
    }

    /// <summary>
    /// Sizes the buffer by the marshalled layout of T, not the managed one. The struct goes through
    /// a temporary unmanaged block, is copied out, and the block is freed; ArrayToStruct reverses
    /// this.
    /// </summary>
    public static byte[] StructToArray<T>(T data) where T : struct
    {
      int size = Marshal.SizeOf(typeof(T));
      byte[] additionalPayloadBytes = new byte[size];

      IntPtr p = Marshal.AllocHGlobal(size);
      Marshal.StructureToPtr(data, p, false);
      Marshal.Copy(p, additionalPayloadBytes, 0, size);
      Marshal.FreeHGlobal(p);

      return additionalPayloadBytes;
    }

    /// <summary>
    /// Reads exactly SizeOf(T) bytes from data starting at offset, so data must hold at least
    /// offset + size bytes.
    /// </summary>
    public static T ArrayToStruct<T>(byte[] data, int offset = 0) where T : struct
    {
      int msgsize = Marshal.SizeOf(typeof(T));
      IntPtr i = Marshal.AllocHGlobal(msgsize);
      Marshal.Copy(data, offset, i, msgsize);
      T msg = Marshal.PtrToStructure<T>(i);
      Marshal.FreeHGlobal(i);

      return msg;
    }

    public static int SizeOfStruct<T>()
    {
      var size = Marshal.SizeOf(typeof(T));
      return size;
    }

    /// <summary>
    /// Doubles each single quote for use inside an SQL string literal: O'Neil becomes O''Neil. Null
    /// or empty gives an empty string.
    /// </summary>
    public static string SqlFix(string sql)
    {
      if (string.IsNullOrEmpty(sql))
        return string.Empty;

      return sql.Replace("'", "''");
    }

    public static string FixXml(string xml)
    {
      if (string.IsNullOrEmpty(xml))
        return string.Empty;

      // The ampersand is replaced first, so the entities added next are not escaped a second time:
      // a<b&c becomes a&lt;b&amp;c.
      string result = xml.Replace("&", "&amp;");
      result = result.Replace("\"", "&quot;");
      result = result.Replace("<", "&lt;");
      result = result.Replace(">", "&gt;");

      return result;
    }

    /// <summary>
    /// Appends each number followed by ", " and strips the last separator. For [1, 2], "(1, 2, "
    /// becomes "(1, 2)". An empty list is left as "(" (length 1) and gives "()".
    /// </summary>
    public static string BuildSqlCsv(List<ulong> items)
    {
      string result = "(";

      foreach (ulong number in items)
      {
        result += number;
        result += ", ";
      }
      if (result.Length > 2)
        result = result.Remove(result.Length - 2);
      result += ")";

      return result;
    }
    
    public static string GetShortFilename(string filename)
    {
      return filename;
    }
    
    /// <summary>
    /// False as soon as any character is in IsValidNameLetter's rejected set; an empty name passes.
    /// </summary>
    public static bool IsValidName(string name) 
    {
      for (int i = 0; i < name.Length; ++i) 
      {
        char c = name[i];
        if (!IsValidNameLetter(c))
          return false;
      }

      return true;
    }

    private static bool IsValidNameLetter(char letter) 
    {
      switch (letter) 
      {
      case '"':
      case '$':
      case '%':
      case '&':
      case '\'':
      case '/':
      case '`':
      case '´':
        return false;
      default:
        break;
      }

      return true;
    }
    
    /// <summary>
    /// A root starting with two backslashes counts as UNC. Otherwise DriveInfo for the root is
    /// asked whether it is a network drive.
    /// </summary>
    public static bool PathIsUNC(string path)
    {
      string root = Path.GetPathRoot(path);
      if (root.StartsWith(@"\\"))
        return true;
      var drive = new DriveInfo(root);
      if (drive.DriveType == DriveType.Network)
        return true;

      return false;
    }
    
    public static string CompressEncode(string plain) 
    {
      byte[] compressedData;

      Utilities.CompressData(Encoding.UTF8.GetBytes(plain), out compressedData);
      
      return System.Convert.ToBase64String(compressedData, 0, compressedData.Length);
    }
    
    public static string DecodeDecompress(string data) 
    {
      byte[] rawData = Convert.FromBase64String(data);

      byte[] decompressedData;

      Utilities.DecompressData(rawData, out decompressedData);

      return Encoding.UTF8.GetString(decompressedData);
    }
    
    /// <summary>
    /// ZOutputStream writes zlib-format data into outMemoryStream. Finish must run before ToArray,
    /// or the last block and the checksum would still be in the compressor and the array would be
    /// cut short.
    /// </summary>
    public static void CompressData(byte[] inData, out byte[] outData)
    {
      using (MemoryStream outMemoryStream = new MemoryStream())
      using (ZOutputStream outZStream = new ZOutputStream(outMemoryStream, JZlib.Z_DEFAULT_COMPRESSION))
      using (Stream inMemoryStream = new MemoryStream(inData))
      {
        CopyStream(inMemoryStream, outZStream);
        outZStream.Finish();
        outData = outMemoryStream.ToArray();
      }
    }

    public static void DecompressData(byte[] inData, out byte[] outData)
    {
      // BouncyCastle's port inflates through its input stream; its output stream refuses the
      // end of a complete stream.
      using (MemoryStream outMemoryStream = new MemoryStream())
      using (Stream inZStream = new ZInputStream(new MemoryStream(inData)))
      {
        // Reads inflated bytes until ZInputStream reports no more, then takes the collected array.
        CopyStream(inZStream, outMemoryStream);
        outData = outMemoryStream.ToArray();
      }
    }

    /// <summary>
    /// Copies in 2000-byte chunks until Read returns 0, then flushes output. Neither stream is
    /// closed.
    /// </summary>
    public static void CopyStream(System.IO.Stream input, System.IO.Stream output)
    {
      byte[] buffer = new byte[2000];
      int len;
      while ((len = input.Read(buffer, 0, 2000)) > 0)
      {
        output.Write(buffer, 0, len);
      }
      output.Flush();
    }

    /// <summary>
    /// Appends to the caller's list without clearing it; returns false only when folder is missing.
    /// At the top level the folder itself and its direct subfolders are listed. Each subfolder's
    /// files are added here, and the recursive call with includeParentFolder false handles that
    /// subfolder's own subfolders. For root/a/b, the top call adds root and a, and recursing on a
    /// adds b and recurses on b, so each file appears once.
    /// </summary>
    public static bool GetFilenamesUnderFolder(ref List<string> filenames, string folder, bool getSynFiles = false, bool includeParentFolder = true)
    {
      if (!Directory.Exists(folder))
        return false;

      List<string> folders = new List<string>();
      if (includeParentFolder)
      {
        folders.Add(folder);
      }
      folders.AddRange(Directory.GetDirectories(folder));

      foreach (string tempFolder in folders)
      {
        foreach (string currFilename in Directory.GetFiles(tempFolder))
        {
          // Keeps every file when getSynFiles is set; otherwise drops files whose extension is
          // ".syn" in any letter case.
          if ((getSynFiles) || (!getSynFiles && (Path.GetExtension(currFilename).ToLower() != ".syn")))
            filenames.Add(currFilename);
        }

        // Skipping the starting folder stops a call with includeParentFolder true from recursing
        // into itself for ever.
        if (tempFolder != folder)
          GetFilenamesUnderFolder(ref filenames, tempFolder, getSynFiles, false);
      }

      return true;
    }

    /// <summary>
    /// Depth-first, parent before children, appended to the caller's list; the starting folder
    /// itself is not added.
    /// </summary>
    public static bool GetFoldersUnderFolder(ref List<string> allFolders, string folder)
    {
      if (!Directory.Exists(folder))
        return false;

      foreach (string currFolder in Directory.GetDirectories(folder))
      {
        allFolders.Add(currFolder);

        GetFoldersUnderFolder(ref allFolders, currFolder);
      }

      return true;
    }
    
    public static bool IsFileReadable(string path)
    {
      // Check if we can read a file (it might be locked by the OS)
      try
      {
        if (!System.IO.File.Exists(path))
          return false;

        // FileShare.ReadWrite lets the open succeed while other handles are reading or writing the
        // file. It still fails, and so returns false, when another handle denies sharing.
        using(FileStream SourceStream = new FileStream(path,
          FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite))
        {
          return true;
        }
      }
      catch
      {
        // Ignore..
      }

      return false;
    }

    public static bool PathMatchSpec(string path, string spec)
    {
      // Turns a wildcard spec into a regex: the escaped \* becomes .* and \? becomes a single dot.
      // Only the end is anchored, so "*.txt" becomes .*\.txt$ and matches "dir/a.txt", and "a.txt"
      // also matches "ba.txt". Matching is case-sensitive.
      string regexPattern = Regex.Escape(spec).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";

      return Regex.IsMatch(path, regexPattern);
    }

    public static bool IsFolderASymLink(string folder)
    {
      try
      {
        DirectoryInfo directory = new DirectoryInfo(folder);

        // The ReparsePoint attribute is set on symbolic links and on other reparse points such as
        // junctions; an exception here gives false.
        if (directory.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
          return true;
      }
      catch
      {
        // Ignore..
      }

      return false;
    }

    /// <summary>
    /// Any exception while reading the attribute gives false.
    /// </summary>
    public static bool IsReadOnly(string filename)
    {
      try
      {
        FileInfo fileInfo = new FileInfo(filename);
        if (fileInfo.IsReadOnly)
          return true;
      }
      catch
      {
        // Ignore..
      }

      return false;
    }

    /// <summary>
    /// File.Exists is false for directories and missing paths, and in that case nothing changes.
    /// </summary>
    public static void SetReadOnly(string filename, bool readOnly)
    {
      // Make sure that the filename exists..
      if (!System.IO.File.Exists(filename))
        return;

      FileInfo fi = new FileInfo(filename);
      fi.IsReadOnly = readOnly;
    }

    /// <summary>
    /// Returns the MD5 as 32 lowercase hex characters, or an empty string for a missing file or any
    /// error. The share flags let other handles write to or delete the file while it is hashed.
    /// </summary>
    public static string GetMd5CheckSum(string filename)
    {
      try
      {
        if (!IOFile.Exists(filename))
          return string.Empty;
        
        using (var password = MD5.Create())
        {
          using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
          {
            byte[] hashResult = password.ComputeHash(fileStream);
            return BitConverter.ToString(hashResult).Replace("-", String.Empty).ToLower();
          }
        }
      }
      catch
      {
        // Ignore..
      }
      
      return string.Empty;
    }
    
    /// <summary>
    /// Encoding.ASCII turns each non-ASCII character into '?' before hashing. "x2" writes each of
    /// the 16 hash bytes as two lowercase hex digits, 32 characters in all.
    /// </summary>
    public static string CalculateMD5Hash(string input)
    {
      MD5 md5 = MD5.Create();
      byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
      byte[] hash = md5.ComputeHash(inputBytes);

      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < hash.Length; ++i)
      {
        sb.Append(hash[i].ToString("x2"));
      }
      return sb.ToString();
    }
    
    /// <summary>
    /// Windows file time: the count of 100-nanosecond intervals since the file-time epoch, in UTC.
    /// </summary>
    public static ulong UInt64UtcNow() 
    {
      return (ulong)DateTime.UtcNow.ToFileTime();
    }

    /// <summary>
    /// ToFileTime converts a local DateTime to UTC before encoding, so this gives about the same
    /// value as UInt64UtcNow.
    /// </summary>
    public static ulong UInt64Now()
    {
      return (ulong)DateTime.Now.ToFileTime();
    }

    public static string DateToString(DateTime datetime)
    {
      // 24-hour time with no zone or fraction, sortable as text.
      return datetime.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Accepts only ASCII hex digits in either case.
    /// </summary>
    public static bool IsXDigit(char c)
    {
      if (('0' <= c && c <= '9') || ('a' <= c && c <= 'f') ||	('A' <= c && c <= 'F'))
        return true;
      return false;
    }
    
    /// <summary>
    /// Absolute, so argument order does not matter; the cast drops the fraction, so 2.9 seconds
    /// gives 2.
    /// </summary>
    public static ulong DiffSeconds(DateTime d1, DateTime d2)
    {
      return (ulong)Math.Abs((d1 - d2).TotalSeconds);
    }

    public static bool DoesFileObjectExist(string path)
    {
      if (System.IO.File.Exists(path))
        return true;

      return Directory.Exists(path);
    }

    /// <summary>
    /// Returns 0 for a missing path, a directory or any error, the same as for an empty file.
    /// </summary>
    public static long GetSizeOfFile(string path)
    {
      try
      {
        if (!System.IO.File.Exists(path))
          return 0;

        FileInfo info = new FileInfo(path);
        return info.Length;
      }
      catch (Exception)
      {
        // Ignore..
      }

      return 0;
    }

    public static bool IsFolderEmpty(string path)
    {
      if (!Directory.Exists(path))
        return true;

      // Counts only files directly inside the folder, so a folder holding only subfolders counts
      // as empty; a missing folder counts as empty too.
      return (Directory.GetFiles(path).Length == 0);
    }

    public static string GetModifiedDate(string path)
    {
      try
      {
        // Uses the UTC last-write time, in the same format as DateToString; any exception gives an
        // empty string.
        FileInfo info = new FileInfo(path);
        DateTime lastmod = info.LastWriteTimeUtc;

        return lastmod.ToString("yyyy-MM-dd HH:mm:ss");
      }
      catch(Exception)
      {
        // Ignore..
      }

      return string.Empty;
    }

    public static bool IsUserAnAdmin()
    {
      return true;
    }

    public static string ToHex(byte[] data)
    {
      // Lowercase hex with no separators: {0x0A, 0xFF} becomes "0aff".
      return BitConverter.ToString(data).Replace("-", String.Empty).ToLower();
    }

    public static int GetXmlAttributeInt(XmlElement element, string name)
    {
      int number;
      // GetAttribute returns an empty string for a missing attribute, so a missing, malformed or
      // out-of-range value all give 0. The long and ulong versions below behave the same way, and
      // the ulong one also gives 0 for negative text.
      if (Int32.TryParse(element.GetAttribute(name), out number))
        return number;
      else
        return 0;
    }

    public static long GetXmlAttributeLong(XmlElement element, string name)
    {
      long number;
      if (Int64.TryParse(element.GetAttribute(name), out number))
        return number;
      else
        return 0;
    }

    public static ulong GetXmlAttributeULong(XmlElement element, string name)
    {
      ulong number;
      if (UInt64.TryParse(element.GetAttribute(name), out number))
        return number;
      else
        return 0;
    }

    /// <summary>
    /// Returns node itself when its name matches. Otherwise it returns the first matching element
    /// among all descendants in document order, not only direct children, or null when there is
    /// none.
    /// </summary>
    public static XmlElement GetXmlFirstChild(XmlElement node, string name)
    {
      if (node != null)
      {
        if (node.Name == name)
          return node;
      }
      XmlElement element = null;
      XmlNodeList list = node.GetElementsByTagName(name);
      if (list != null)
      {
        if (list.Count > 0)
          element = (XmlElement)list[0];
      }
      return element;
    }

    /// <summary>
    /// Same lookup as GetXmlFirstChild, but returns the match as an XmlNode.
    /// </summary>
    public static XmlNode GetXmlChildNode(XmlElement node, string name)
    {
      if (node != null)
      {
        if (node.Name == name)
          return node;
      }

      XmlNodeList list = node.GetElementsByTagName(name);
      if (list != null)
      {
        if (list.Count > 0)
          return list[0];
      }

      return null;
    }

    public static string GetXmlValueForParam(System.Xml.XmlElement parentNode, string paramName)
    {
      // Finds the first descendant <param> whose name attribute equals paramName exactly, case
      // included.
      System.Xml.XmlNode node = parentNode.GetElementsByTagName("param").Cast<XmlNode>().Where(x => x.Attributes.GetNamedItem("name").Value.Equals(paramName)).FirstOrDefault();
      if (node != null)
      {
        // Returns that param's value attribute, or null if no param matches or the value attribute
        // is absent.
        var value = node.Attributes.GetNamedItem("value");
        if (value != null)
          return value.Value;
      }
      return null;
    }

    public static bool ShouldCompressBasedOnExt(string filename)
    {
      // The extension is uppercased and its dot is stripped below; no extension, or a bare ".",
      // means compress.
      string ext = IOFile.GetExtension(filename).ToUpper();
      if (String.IsNullOrEmpty(ext) || ext.Length < 2)
        return true;

      ext = ext.Substring(1);
      // Switching on the first letter limits the string comparisons to one small group.
      // "photo.jpeg" becomes "JPEG", falls under 'J' and returns false; "notes.txt" becomes "TXT",
      // matches no case and returns true.
      switch (ext[0])
      {
        case 'A':
          if (ext == "ASF" || ext == "ASX" || ext == "AVI")
            return false;
          break;
        case 'D':
          if (ext == "DL")
            return false;
          break;
        case 'E':
          if (ext == "EXE")
            return false;
          break;
        case 'G':
          if (ext == "GZIP")
            return false;
          break;
        case 'I':
          if (ext == "IDB")
            return false;
          break;
        case 'J':
          if (ext == "JPG" || ext == "JPEG")
            return false;
          break;
        case 'L':
          if (ext == "LIB")
            return false;
          break;
        case 'M':
          if (ext == "MOV")
            return false;
          break;
        case 'O':
          if (ext == "OBJ")
            return false;
          break;
        case 'P':
          if (ext == "PCH" || ext == "PST" || ext == "PNG")
            return false;
          break;
        case 'R':
          if (ext == "RAR")
            return false;
          break;
        case 'W':
          if (ext == "WM3" || ext == "WMA" || ext == "WMV")
            return false;
          break;
        case 'Z':
          if (ext == "ZIP")
            return false;
          break;
      }
      return true;
    }

    public static string GetTempPathName()
    {
      // Path.GetTempFileName creates an empty file and returns its full path.
      return Path.GetTempFileName(); // GetTempPath/GetTempFileName is taking care of both Windows & Linux.
    }

    /// <summary>
    /// Cuts hexString into sizeOfID-character pieces and parses each as a base-16 ulong. With the
    /// default 16, "000000000000000A0000000000000010" gives [10, 16]. The length must be a multiple
    /// of sizeOfID or Substring throws; an empty string gives an empty list.
    /// </summary>
    public static void ToUIDVector(out List<ulong> numbers, string hexString, int sizeOfID = 16)
    {
      numbers = new List<ulong>();
      for(; hexString.Length > 0; hexString = hexString.Substring(sizeOfID) )
      {
        string currUID = hexString.Substring(0, sizeOfID);
        ulong numberID = Convert.ToUInt64(currUID, 16);
        numbers.Add(numberID);
      }
    }

    public static string DirectorySeparator
    {
      // "/" on Linux and "\" on Windows.
      get { char separator = Path.DirectorySeparatorChar; return separator.ToString(); }
    }
    
    public static void SHChangeNotify(WinAPI.HChangeNotifyEventID eventId, WinAPI.HChangeNotifyFlags flags, string item1, string item2)
    {
    }

    public static void SHChangeNotifyIfExists(WinAPI.HChangeNotifyEventID eventId, WinAPI.HChangeNotifyFlags flags, string item1, string item2)
    {
      // Forwards only when item1 exists as a file or a directory.
      if (Utilities.DoesFileObjectExist(item1))
        Utilities.SHChangeNotify(eventId, flags, item1, item2);
    }
    
    public static bool MoveToRecycleBin(string path)
    {
      try
      {
        // Linux does not have a direct function for this like in Windows (Read: No reference platform function), we need process to start a process instead..
        string quotedPath = (path ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        // Runs gio trash and blocks until it exits.
        Process.Start("gio", "trash \""+ quotedPath + "\"").WaitForExit();
      }
      catch (Exception e)
      {
        // Returns false, after logging, only when starting or waiting on the process throws.
        Logger.Add("Unable to move file/folder to trash. Path="+ path +" : " + e.Message, true, false);
        return false;
      }
      return true;
    }
    
    public static bool IsEmailAddress(string email)
    {
      if (string.IsNullOrEmpty(email))
        return false;

      RegexOptions ops = RegexOptions.CultureInvariant;
      Regex regex = new Regex(@"[^@]+@.+\.[^.]+", ops);
      return regex.IsMatch(email);
    }

    public static bool IsAlphaNumericI(string strToCheck)
    {
      if (string.IsNullOrEmpty(strToCheck))
        return false;

      RegexOptions ops = RegexOptions.CultureInvariant;
      // Finds any character that is not a word character, digit, space, underscore or hyphen. \w
      // covers Unicode letters, so "é" is allowed.
      Regex regex = new Regex(@"[^\w\d _\-]", ops);
      return !regex.IsMatch(strToCheck);
    }

    public static bool IsValidUserName(string str)
    {
      // The length must be 3 to 127 inclusive, so "ab" fails.
      if (string.IsNullOrEmpty(str) || str.Length < 3 || str.Length > 127 || !Utilities.IsAlphaNumericI(str))
        return false;
      return true;
    }

    public static bool IsValidPassword(string str)
    {
      // Same as IsValidUserName, but the minimum length is 5.
      if (string.IsNullOrEmpty(str) || str.Length < 5 || str.Length > 127 || !Utilities.IsAlphaNumericI(str))
        return false;
      return true;
    }
    
    public static void Delay(int milliseconds)
    {
      Thread.Sleep(milliseconds);
    }

    public static int CurrentManagedThreadId
    {
      get { return Thread.CurrentThread.ManagedThreadId; }
    }
  }
  
  /// <summary>
  /// Decompresses data as it is written. Compressed bytes go to Write and the inflated bytes go on
  /// to base.Write. Reset must run first because the constructor does not call inflateInit.
  /// </summary>
  public class ZlibOutInflate : IOFile
  {
    private ZStream _zStream;

    public ZlibOutInflate()
    {
      _zStream = new ZStream();
    }

    /// <summary>
    /// Clears the stream's buffers and starts a new inflater; the status returned by inflateInit is
    /// not checked.
    /// </summary>
    public void Reset()
    {
      _zStream.avail_in = 0;
      _zStream.avail_out = 0;
      _zStream.next_in = null;
      _zStream.next_out = null;

      int status = _zStream.inflateInit();
    }

    /// <summary>
    /// Returns the number of input bytes consumed, and bytesWritten receives the total of inflated
    /// bytes passed to base.Write.
    /// </summary>
    public override long Write(byte[] buffer, int size, ref int bytesWritten)
    {
      bytesWritten = 0;

      _zStream.avail_in = size;
      // When size is smaller than the buffer, only the first size bytes are copied, so next_in
      // holds exactly the bytes to inflate.
      _zStream.next_in = (size == buffer.Length) ? buffer : Utilities.SubArray(buffer, 0, size);
      _zStream.next_in_index = 0;

      const int KIN_CHUNK_LEN = 32768;

      byte[] tmpbuf = new byte[KIN_CHUNK_LEN];

      // Inflates into a 32 KB chunk. A full chunk (avail_out 0) may mean more output is waiting,
      // so the loop repeats; a partly filled chunk means the input is used up.
      do
      {
        _zStream.avail_out = KIN_CHUNK_LEN;
        _zStream.next_out = tmpbuf;
        _zStream.next_out_index = 0;

        int status = _zStream.inflate(JZlib.Z_NO_FLUSH);
        switch (status)
        {
          case JZlib.Z_NEED_DICT:
          case JZlib.Z_DATA_ERROR:
          case JZlib.Z_MEM_ERROR:
            // A dictionary request is reported as a data error. These errors end the inflater and
            // return 0; a stream error returns 0 without inflateEnd.
            if (status == JZlib.Z_NEED_DICT)
              status = JZlib.Z_DATA_ERROR;
            _zStream.inflateEnd();
            Logger.DebugOutput("ZlibOutInflate.Write - inflate error " + status);
            return 0;
          case JZlib.Z_STREAM_ERROR:
            Logger.DebugOutput("ZlibOutInflate.Write - inflate error " + status);
            return 0;
        }
        int have = KIN_CHUNK_LEN - _zStream.avail_out;
        if (have > 0)
        {
          int currBytesWritten = 0;
          base.Write(tmpbuf, have, ref currBytesWritten);

          bytesWritten = bytesWritten + currBytesWritten;
        }
        // At the end of the stream the inflater is released and any bytes after it are left
        // unconsumed. For example, size 100 with the stream ending after 90 bytes returns 90.
        if (status == JZlib.Z_STREAM_END)
        {
          _zStream.inflateEnd();
          Logger.DebugOutput("ZLIB end of stream found");
          return size - _zStream.avail_in;
        }
      }
      while (_zStream.avail_out == 0);

      return size - _zStream.avail_in;
    }
  }

  /// <summary>
  /// Compresses data as it is read. Raw bytes are pulled from base.Read 4096 at a time and
  /// compressed output fills the caller's buffer. _done starts true, so Read returns true with no
  /// data until Reset starts a deflater.
  /// </summary>
  public class ZlibInDeflate : IOFile
  {
    private const int _bufferSize = 4096;
    private byte[] _buffer;
    private ZStream _zStream;
    private bool _done;

    public ZlibInDeflate()
    {
      _zStream = new ZStream();
      _buffer = new byte[_bufferSize];
      _done = true;
    }

    /// <summary>
    /// Ends any deflater that is still running before starting a new one, so Reset can be called
    /// between streams.
    /// </summary>
    public void Reset()
    {
      if (!_done)
      {
        _zStream.deflateEnd();
      }

      _zStream.avail_in = 0;
      _zStream.avail_out = 0;
      _zStream.next_in = null;
      _zStream.next_out = null;

      int status = _zStream.deflateInit(JZlib.Z_DEFAULT_COMPRESSION);

      _done = false;
    }

    /// <summary>
    /// Fills up to size bytes of buffer and sets bufferUsed to the count produced. It returns false
    /// only on a stream error. Once the stream is complete, Read returns true with bufferUsed 0,
    /// which tells the caller the data has ended.
    /// </summary>
    public override bool Read(byte[] buffer, int size, ref int bufferUsed, int offset = 0)
    {
      bufferUsed = 0;
      if (_done)
        return true;

      int status = JZlib.Z_OK;
      int flush = 0;
      do
      {
        if (_zStream.avail_in == 0)
        {
          int bytesRequested = 0;
          base.Read(_buffer, _bufferSize, ref bytesRequested, 0);
          // When base.Read returns no more data, flush switches to 4 (Z_FINISH) so deflate writes
          // its last block and trailer.
          flush = (bytesRequested > 0) ? 0 : 4; //zlibConst.Z_FINISH;
          _zStream.avail_in = bytesRequested;
          _zStream.next_in = _buffer;
          _zStream.next_in_index = 0;
        }

        while (true)
        {
          // The output window is set again from bufferUsed on each pass, so new output is appended
          // after what this call has already produced.
          _zStream.avail_out = size - bufferUsed;
          _zStream.next_out = buffer;
          _zStream.next_out_index = bufferUsed;

          status = _zStream.deflate(flush);

          switch (status)
          {
            case JZlib.Z_STREAM_ERROR:
              Logger.DebugOutput("ZlibInDeflate.Read - Z_STREAM_ERROR");
              return false; // Error
          }

          int have = size - bufferUsed - _zStream.avail_out;
          bufferUsed = bufferUsed + have;

          if (status == JZlib.Z_STREAM_END)
          {
            _done = true;
            _zStream.deflateEnd();
            return true;
          }
          else if (_zStream.avail_out == 0)
            return true; // We filled the buffer..
          else if (_zStream.avail_in == 0)
            break; // We read the input, process more data..
        }
      }
      while (flush != 4);

      // Reached when a finishing pass ends without returning earlier. The deflater is released,
      // and later Reads return no data.
      _done = true;
      _zStream.deflateEnd();
      return true;
    }
  }
}
