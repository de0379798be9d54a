/*
 * Pairs a day-of-week value with an ordinal N, both unsigned.
 */
namespace WELVAVIA.X.Outlook
{
    public struct MonthNthRecurrencePattern
    {
        public uint DayOfWeek;
        public uint N;
    }
}
