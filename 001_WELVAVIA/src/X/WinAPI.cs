/*
 * Declares Windows shell interop shapes: a packed SHFILEOPSTRUCT for file operations, flag enums
 * for shell change-notification events and their item formats, and file-operation constants. The
 * enums are passed through Utilities.SHChangeNotify and SHChangeNotifyIfExists, whose body is
 * empty.
 */
using System;
using System.Runtime.InteropServices;

namespace WELVAVIA.X
{
    /// <summary>
    /// Windows API wrappers
    /// </summary>
    public class WinAPI
    {
        /// <summary>
        /// Pack = 1 keeps fields byte-adjacent, and CharSet.Unicode marshals the path strings as
        /// UTF-16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            /// <summary>
            /// wFunc is marshalled as a 4-byte unsigned value and takes an operation code such as
            /// FO_DELETE.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public int wFunc;
            public string pFrom;
            public string pTo;
            public short fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }
        
        /// <summary>
        /// Marked [Flags] so event IDs can be OR-combined; SHCNE_ALLEVENTS sets every bit below the
        /// sign bit.
        /// </summary>
        [Flags]
        public enum HChangeNotifyEventID
        {
            SHCNE_ALLEVENTS = 0x7FFFFFFF,
            SHCNE_ASSOCCHANGED = 0x8000000,
            SHCNE_ATTRIBUTES = 0x00000800,
            SHCNE_CREATE = 0x00000002,
            SHCNE_DELETE = 0x00000004,
            SHCNE_DRIVEADD = 0x00000100,
            SHCNE_DRIVEADDGUI = 0x00010000,
            SHCNE_DRIVEREMOVED = 0x00000080,
            SHCNE_EXTENDED_EVENT = 0x04000000,
            SHCNE_FREESPACE = 0x00040000,
            SHCNE_MEDIAINSERTED = 0x00000020,
            SHCNE_MEDIAREMOVED = 0x00000040,
            SHCNE_MKDIR = 0x00000008,
            SHCNE_NETSHARE = 0x00000200,
            SHCNE_NETUNSHARE = 0x00000400,
            SHCNE_RENAMEFOLDER = 0x00020000,
            SHCNE_RENAMEITEM = 0x00000001,
            SHCNE_RMDIR = 0x00000010,
            SHCNE_SERVERDISCONNECT = 0x00004000,
            SHCNE_UPDATEDIR = 0x00001000,
            SHCNE_UPDATEITEM = 0x00002000,
            SHCNE_UPDATEIMAGE = 0x00008000,
        }

        /// <summary>
        /// SHCNF_IDLIST is zero, so it cannot be tested with a bitwise AND. The path and printer
        /// variants share bits, e.g. SHCNF_DWORD is PATHA plus PRINTERA, so they must be compared
        /// whole rather than masked.
        /// </summary>
        [Flags]
        public enum HChangeNotifyFlags
        {
            SHCNF_DWORD = 0x0003,
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHA = 0x0001,
            SHCNF_PATHW = 0x0005,
            SHCNF_PRINTERA = 0x0002,
            SHCNF_PRINTERW = 0x0006,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x2000
        }
        
        /// <summary>
        /// FO_DELETE goes in wFunc and the FOF_ flags in fFlags; combining FOF_ALLOWUNDO with
        /// FOF_NOCONFIRMATION gives 0x50.
        /// </summary>
        public const int FO_DELETE = 3;
        public const int FOF_ALLOWUNDO = 0x40;
        public const int FOF_NOCONFIRMATION = 0x0010;
    }
}
