/*
 * Eight-byte layout: task type byte at offset 0, then a 32-bit file count at offset 4.
 */
using System.Runtime.InteropServices;

namespace WELVAVIA.X
{
    [StructLayout(LayoutKind.Explicit)]
    internal struct QUERY_FILES_RESPONSE
    {
        [FieldOffset(0)]
        public byte TaskType;

        [FieldOffset(4)]
        public uint NumFiles;
    }
}
