/*
 * 32-byte layout: task byte at 0, 64-bit file id at 8, 32-bit version at 16, 64-bit size at 24.
 */
using System;
using System.Runtime.InteropServices;

namespace WELVAVIA.X
{
    [StructLayout(LayoutKind.Explicit)]
    internal struct SYNC_RESPONSE64
    {
        [FieldOffset(0)]
        public Byte TaskType;
        
        [FieldOffset(8)]
        public UInt64 FileUniqueId;

        /// <summary>
        /// Version takes four bytes, leaving offsets 20 to 23 as padding before Size.
        /// </summary>
        [FieldOffset(16)]
        public UInt32 Version;

        [FieldOffset(24)]
        public UInt64 Size;
    }
}
