/*
 * How a recurrence ends: no end, after a count of occurrences, or on a date.
 */
namespace WELVAVIA.X.Outlook
{
    internal enum EndBy
    {
        NoEnd = 0,
        OccurencesCount = 1,
        Date = 2
    }
}
