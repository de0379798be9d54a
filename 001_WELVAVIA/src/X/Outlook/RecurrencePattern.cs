using System;
using System.Collections.Generic;

namespace WELVAVIA.X.Outlook
{
    /// <summary>
    /// Decodes a binary recurrence blob field by field, so the order of the Get calls below must
    /// follow the stored layout exactly.
    /// </summary>
    public class RecurrencePattern : BinaryParser
    {
        public uint ModifiedInstanceCount { get; private set; }
        public ushort ReaderVersion { get; private set; }
        public ushort WriterVersion { get; private set; }
        public ushort RecurFrequency { get; private set; } // Daily = 0x200A, Weekly = 0x200B, Monthly = 0x200C, Yearly = 0x200D
        public ushort PatternType { get; private set; }
        public ushort CalendarType { get; private set; } // Gregorian = 0x0000, Gregorian (US) = 0x0001, Japanese Emperor Era = 0x0002, Taiwan calendar = 0x0003, Korean Tangun Era = 0x0004, Middle Eastern French calendar = 0x0009, Arabic Hijri calendar = 0x000A, Thai Buddhist calendar = 0x000B, Hebrew Lunar calendar = 0x000C, Gregorian Middle East French calendar = 0x000D, Gregorian Arabic calendar = 0x000E, Gregorian Transliterated English calendar = 0x000F, Gregorian Transliterated French calendar = 0x0010, Japanese Lunar calendar = 0x0011, Chinese Lunar calendar = 0x0012, Korean Lunar calendar = 0x0014, Saka calendar = 0x0016
        public uint FirstDateTime { get; set; } // Denotes minutes since January 1, 1601
        public uint Period { get; private set; } // unused
        public uint SlidingFlag { get; private set; } // unused
        public PatternTypeSpecific PatternTypeSpecific;
        public uint EndType { get; private set; } // 0x00002021 endAfterDate / 0x00002022 endAfterNOccurrences / 0x00002023 neverEnd
        public uint OccurrenceCount { get; private set; }
        public uint FirstDOW { get; private set; } // (uint)DayOfWeek
        public uint DeletedInstanceCount { get; private set; }
        public List<uint> DeletedInstanceDates; // Dates are Julian dates, (uint)startdate.Date.ToOADate() + 2415019
        public List<uint> ModifiedInstanceDates;
        public uint StartDate { get; private set; } // options.startdate in minutes since January 1, 1601
        public uint EndDate { get; private set; } // options.enddate in minutes since January 1, 1601

        public RecurrencePattern()
        {
            ReaderVersion = 0;
            WriterVersion = 0;
            RecurFrequency = 0;
            PatternType = 0;
            CalendarType = 0;
            FirstDateTime = 0;
            Period = 0;
            SlidingFlag = 0;
            PatternTypeSpecific.MonthNthRecurrencePattern.DayOfWeek = 0;
            PatternTypeSpecific.MonthNthRecurrencePattern.N = 0;
            EndType = 0;
            OccurrenceCount = 0;
            FirstDOW = 0;
            DeletedInstanceCount = 0;
            DeletedInstanceDates = new List<uint>();
            ModifiedInstanceCount = 0;
            ModifiedInstanceDates = new List<uint>();
            StartDate = 0;
            EndDate = 0;
        }

        /// <summary>
        /// Overwrites every scalar field, but the deleted and modified date lists are only appended
        /// to, so parsing twice on one instance accumulates dates.
        /// </summary>
        public void Parse(byte[] data)
        {
            Init(data, false);

            ReaderVersion = GetUInt16();
            WriterVersion = GetUInt16();
            RecurFrequency = GetUInt16();
            PatternType = GetUInt16();
            CalendarType = GetUInt16();
            FirstDateTime = GetUInt32();
            Period = GetUInt32();
            SlidingFlag = GetUInt32();
            // Only some pattern types carry extra data, and any type not listed here reads
            // nothing, so the offset of EndType depends on this switch.
            switch ((RecurrenceType)PatternType)
            {
                case RecurrenceType.rptWeek:
                    PatternTypeSpecific.WeekRecurrencePattern = GetUInt32();
                    break;
                case RecurrenceType.rptMonth:
                case RecurrenceType.rptMonthEnd:
                case RecurrenceType.rptHjMonth:
                case RecurrenceType.rptHjMonthEnd:
                    PatternTypeSpecific.MonthRecurrencePattern = GetUInt32();
                    break;
                case RecurrenceType.rptMonthNth:
                case RecurrenceType.rptHjMonthNth:
                    // The nth-weekday variants store two values, a day-of-week field followed by
                    // N.
                    PatternTypeSpecific.MonthNthRecurrencePattern.DayOfWeek = GetUInt32();
                    PatternTypeSpecific.MonthNthRecurrencePattern.N = GetUInt32();
                    break;
                case RecurrenceType.rptMinute:
                    break;
            }
            EndType = GetUInt32();
            OccurrenceCount = GetUInt32();
            FirstDOW = GetUInt32();
            DeletedInstanceCount = GetUInt32();
            // A count of zero or 500 and above reads no dates, yet the following fields are still
            // read at the current position, assuming no date entries follow.
            if (DeletedInstanceCount != 0 && DeletedInstanceCount < MaxEntriesSmall)
            { // rough guess for plausibility
                for (int i = 0; i < DeletedInstanceCount; i++)
                {
                    DeletedInstanceDates.Add(GetUInt32());
                }
            }
            ModifiedInstanceCount = GetUInt32();
            // Modified dates are only read when their count does not exceed the deleted count, so
            // a larger count also skips its entries.
            if (ModifiedInstanceCount != 0 && ModifiedInstanceCount <= DeletedInstanceCount && ModifiedInstanceCount < MaxEntriesSmall)
            { // rough guess for plausibility
                for (int i = 0; i < ModifiedInstanceCount; i++)
                {
                    ModifiedInstanceDates.Add(GetUInt32());
                }
            }
            // These are read right after the modified dates, so a skipped date list above shifts
            // where they are taken from.
            StartDate = GetUInt32();
            EndDate = GetUInt32();
        }
    }
}
