/*
 * Sixteen-byte layout: task type byte at offset 0, 64-bit peer id at offset 8.
 */
using System;
using System.Runtime.InteropServices;

namespace WELVAVIA.X
{
    [StructLayout(LayoutKind.Explicit)]
    internal struct PEER_DISCOVER64
    {
        [FieldOffset(0)]
        public Byte TaskType;

        [FieldOffset(8)]
        public ulong PeerUniqueId;
    }
}
