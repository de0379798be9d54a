/*
 * Union-style layout: all three fields start at offset 0, so writing one overwrites the others;
 * the Nth pattern spans eight bytes, the others four.
 */
using System.Runtime.InteropServices;

namespace WELVAVIA.X.Outlook
{
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Ansi)]
    public struct PatternTypeSpecific
    {
        [FieldOffset(0)]
        public uint WeekRecurrencePattern;

        [FieldOffset(0)]
        public uint MonthRecurrencePattern;

        [FieldOffset(0)]
        public MonthNthRecurrencePattern MonthNthRecurrencePattern;
    }
}
