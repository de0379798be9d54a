/*
 * Explicit 32-byte layout of an add response: a task type byte at offset 0, then three 64-bit
 * values at offsets 8, 16 and 24.
 */
using System;
using System.Runtime.InteropServices;

namespace WELVAVIA.X
{
    [StructLayout(LayoutKind.Explicit)]
    internal struct ADD_RESPONSE64
    {
        [FieldOffset(0)]
        public Byte TaskType;
        
        /// <summary>
        /// Bytes 1 to 7 are left as padding, so the first 64-bit value starts at offset 8.
        /// </summary>
        [FieldOffset(8)]
        public UInt64 FileUniqueId;

        [FieldOffset(16)]
        public UInt64 FileSize;

        [FieldOffset(24)]
        public UInt64 StartPos;
    }
}
