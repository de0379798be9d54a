/*
 * Change highlight, then a sized reserved block, start, end and original start times,
 * wide-character subject and location each preceded by its length, and a second sized reserved
 * block.
 */
using System.Runtime.InteropServices;

namespace WELVAVIA.X.Outlook
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ExtendedException
    {
        public ChangeHighlight ChangeHighlight;
        public uint ReservedBlockEE1Size;

        public byte[] ReservedBlockEE1;
        public uint StartDateTime;
        public uint EndDateTime;
        public uint OriginalStartDate;
        public ushort WideCharSubjectLength;

        public string WideCharSubject;
        public ushort WideCharLocationLength;

        public string WideCharLocation;
        public uint ReservedBlockEE2Size;

        public byte[] ReservedBlockEE2;
    }
}
