/*
 * Fields of one recurrence exception: start, end and original start times as 32-bit values,
 * override flags, subject and location each preceded by two length fields, then meeting type,
 * reminder, busy status, attachment, subtype and color values.
 */
using System.Runtime.InteropServices;

namespace WELVAVIA.X.Outlook
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ExceptionInfo
    {
        public uint StartDateTime;
        public uint EndDateTime;
        public uint OriginalStartDate;
        public ushort OverrideFlags;
        public ushort SubjectLength;
        public ushort SubjectLength2;
        public string Subject;
        public uint MeetingType;
        public uint ReminderDelta;
        public uint ReminderSet;
        public ushort LocationLength;
        public ushort LocationLength2;
        public string Location;
        public uint BusyStatus;
        public uint Attachment;
        public uint SubType;
        public uint AppointmentColor;
    }
}
