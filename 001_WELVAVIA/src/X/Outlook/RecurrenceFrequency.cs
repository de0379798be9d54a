/*
 * Recurrence frequencies with fixed codes; 4 is unassigned and Yearly is 5.
 */
namespace WELVAVIA.X.Outlook
{
    internal enum RecurrenceFrequency
    {
        Daily = 0,
        Weekly = 1,
        Monthly = 2,
        MonthlyNth = 3,
        Yearly = 5
    }
}
