/*
 * Sequential record of a 32-bit highlight size and value, followed by a reserved byte array.
 */
using System.Runtime.InteropServices;

namespace WELVAVIA.X.Outlook
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ChangeHighlight
    {
        public uint ChangeHighlightSize;
        public uint ChangeHighlightValue;

        public byte[] Reserved;
    }
}
