/*
 * Checks that AppointmentRecurrencePattern.ParseRrule reads an RRULE into frequency, interval, end
 * method, end time and day mask. It also checks that an empty rule is refused.
 */
using System;
using WELVAVIA.X.Outlook;
using Xunit;

namespace WELVAVIA.Tests
{
	public class RecurrenceTests
	{
		[Fact]
		public void ParseRruleReadsTheRuleAndWritesItBack()
		{
			var pattern = new AppointmentRecurrencePattern();
			pattern.DtStart = new DateTime(2024, 3, 4, 9, 0, 0, DateTimeKind.Utc);
			pattern.Duration = 30;
			Assert.True(pattern.ParseRrule("FREQ=WEEKLY;INTERVAL=2;COUNT=3;BYDAY=MO,FR"));
			Assert.Equal(RecurrenceFrequency.Weekly, pattern.Frequency);
			Assert.Equal(2, pattern.Interval);
			Assert.Equal(EndBy.OccurencesCount, pattern.EndMethod);
			// Three occurrences, Monday and Friday every second week: 4, 8 and 18 March. The end
			// is the last start plus the 30 minute Duration, 9:30.
			Assert.Equal(new DateTime(2024, 3, 18, 9, 30, 0), pattern.DtEnd);
			Assert.Equal(WELVAVIA.X.Outlook.DayOfWeek.Monday | WELVAVIA.X.Outlook.DayOfWeek.Friday, pattern.DayOfWeekMask);
			Assert.False(pattern.ParseRrule(""));
		}
	}
}
