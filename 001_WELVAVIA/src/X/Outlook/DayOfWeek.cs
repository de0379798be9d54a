/*
 * Weekday flags, one bit each from Sunday 0x1 to Saturday 0x40; Monday and Friday combined give
 * 0x22.
 */
using System;

namespace WELVAVIA.X.Outlook
{
    [Flags]
    enum DayOfWeek
    {
        Sunday    = 0x00000001,
        Monday    = 0x00000002,
        Tuesday   = 0x00000004,
        Wednesday = 0x00000008,
        Thursday  = 0x00000010,
        Friday    = 0x00000020,
        Saturday  = 0x00000040
    }
}
