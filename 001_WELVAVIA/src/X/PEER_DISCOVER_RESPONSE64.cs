/*
 * Same layout as PEER_DISCOVER64: task byte at 0 and 64-bit peer id at 8, sixteen bytes in all.
 */
using System;
using System.Runtime.InteropServices;

namespace WELVAVIA.X
{
    [StructLayout(LayoutKind.Explicit)]
    internal struct PEER_DISCOVER_RESPONSE64
    {
        [FieldOffset(0)]
        public Byte TaskType;

        [FieldOffset(8)]
        public UInt64 PeerUniqueId;
    }
}
