/*
 * Recurrence pattern types with codes 0 to 4; the Hj variants at 10 to 12 parallel Month, MonthNth
 * and MonthEnd.
 */
namespace WELVAVIA.X.Outlook
{
    public enum RecurrenceType
    {
        rptMinute = 0,
        rptWeek = 1,
        rptMonth = 2,
        rptMonthNth = 3,
        rptMonthEnd = 4,
        rptHjMonth = 10,
        rptHjMonthNth = 11,
        rptHjMonthEnd = 12
    }
}
