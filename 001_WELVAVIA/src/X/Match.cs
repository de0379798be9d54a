/*
 * Packed with no padding: one command byte followed by two 32-bit ints, nine bytes when marshaled.
 */
using System.Runtime.InteropServices;

namespace WELVAVIA.X
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Match {
        public byte Command;
        public int FilePosition;
        public int Size;
    }
}
