/*
 * Reads and writes the recurrence pattern of a calendar appointment in two forms: a binary blob
 * and an RRULE-style string. ParseBinary first lets the nested RecurrencePattern parse the blob,
 * then reads the fields that follow, the exception records and the trailing blocks.
 * ProcessInternal then turns the raw values into the public-facing properties. ParseRrule fills
 * the same properties from text. AsRRule and GetBinaryRecurrencePattern write those properties
 * back out, so all four methods share one set of state. Times in the blob are counted in minutes
 * since 1601 and are converted by RTimeToDateTime and DateTimeToRTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;

namespace WELVAVIA.X.Outlook
{
	class AppointmentRecurrencePattern : BinaryParser
		{
		/// <summary>
		/// Appointment length in minutes. ParseBinary sets it from the difference of the two time
		/// offsets, and ParseRrule and GetBinaryRecurrencePattern add it to the end time.
		/// </summary>
		internal int Duration;
		internal RecurrencePattern _recurrencePattern;
		internal uint _readerVersion2;
		internal uint _writerVersion2;
		/// <summary>
		/// Minutes after midnight at which instances start. It is added to StartDate for DtStart
		/// and to each deleted date; _endTimeOffset plays the same role for DtEnd.
		/// </summary>
		internal uint _startTimeOffset;
		internal uint _endTimeOffset;
		internal ushort _exceptionCount;
		/// <summary>
		/// Kept in step with _extendedException: entry i of both lists describes the same modified
		/// instance, and the extended read uses the OverrideFlags of entry i here.
		/// </summary>
		internal List<ExceptionInfo> _exceptionInfo;
		internal uint _reservedBlock1Size;
		internal byte[] _reservedBlock1;
		internal List<ExtendedException> _extendedException;
		internal uint _reservedBlock2Size;
		internal byte[] _reservedBlock2;
		internal int Count {get; set;}
		internal int DayOfMonth {get;set;}
		/// <summary>
		/// Combined day bits. ParseByDay builds it, or ProcessInternal casts it from the weekly or
		/// monthly-nth pattern value; zero means AsRRule writes no BYDAY.
		/// </summary>
		internal DayOfWeek DayOfWeekMask {get;set;}
		internal DateTime DtEnd {get;set;}
		internal EndBy EndMethod {get;set;}
		internal RecurrenceFrequency Frequency {get;set;}
		internal int Interval {get;set;}
		internal int Month {get;set;}
		internal DateTime DtStart {get;set;}
		/// <summary>
		/// Which occurrence in the month a monthly-nth rule means; when nonzero, AsRRule puts it in
		/// front of each BYDAY code.
		/// </summary>
		internal int WeekInterval {get;set;}
		internal bool IsAllDayEvent {get;set;}
		internal List<RecurrenceException> RecurrenceExceptions {get; set;}
		static Regex _startTimePattern = new Regex(@"DTSTART(;TZID=.+?)?(;VALUE=DATE)?:(\d{4})(\d{2})(\d{2})(T(\d{2})(\d{2})(\d{2})Z?)?(\r|$)", RegexOptions.Compiled | RegexOptions.Multiline);
		static Regex _endTimePattern = new Regex(@"DTEND(;TZID=.+?)?(;VALUE=DATE)?:(\d{4})(\d{2})(\d{2})(T(\d{2})(\d{2})(\d{2})Z?)?(\r|$)", RegexOptions.Compiled | RegexOptions.Multiline);
		static Regex _frequencyPattern = new Regex(@"FREQ=(.*?)(;|\r|$)", RegexOptions.Compiled | RegexOptions.Multiline);
		static Regex _byDayPattern = new Regex(@"(?<!BEGIN.*)BYDAY=(((-?\d*)([A-Z]{2},?))+)(;|\r|$)", RegexOptions.Compiled | RegexOptions.Multiline);
		static Regex _byMonthPattern = new Regex(@"(?<!BEGIN.*)BYMONTH=(\d+)(;|\r|$)", RegexOptions.Compiled | RegexOptions.Multiline);
		static Regex _byMonthDayPattern = new Regex(@"(?<!BEGIN.*)BYMONTHDAY=(\d+)(;|\r|$)", RegexOptions.Compiled | RegexOptions.Multiline);
		static Regex _countPattern = new Regex(@"COUNT=(\d+)(;|\r|$)", RegexOptions.Compiled | RegexOptions.Multiline);
		static Regex _intervalPattern = new Regex(@"INTERVAL=(\d+)(;|\r|$)", RegexOptions.Compiled | RegexOptions.Multiline);
		static Regex _untilPattern = new Regex(@"UNTIL=(\d{4})(\d{2})(\d{2})(T(\d{2})(\d{2})(\d{2})Z)?(;|\r|$)", RegexOptions.Compiled | RegexOptions.Multiline);
		public AppointmentRecurrencePattern()
			{
			_readerVersion2 = 0;
			_writerVersion2 = 0;
			_startTimeOffset = 0;
			_endTimeOffset = 0;
			_exceptionCount = 0;
			_reservedBlock1Size = 0;
			_reservedBlock2Size = 0;
			_exceptionInfo = new List<ExceptionInfo>();
			_extendedException = new List<ExtendedException>();
			IsAllDayEvent = false;
			_recurrencePattern = new RecurrencePattern();
			RecurrenceExceptions = new List<RecurrenceException>();
			}

		public void ParseBinary(byte[] data)
			{
			Init(data);           
			_recurrencePattern.Parse(data);
			// The nested parser reads the same buffer from its start, so its final offset is
			// skipped here and reading continues right after the part it consumed.
			Advance(_recurrencePattern.GetCurrentOffset());
			_readerVersion2 = GetUInt32();
			_writerVersion2 = GetUInt32();
			_startTimeOffset = GetUInt32();
			_endTimeOffset = GetUInt32();
			_exceptionCount = GetUInt16();
			// Both offsets are minutes after midnight, so for example start 570 and end 630 give a
			// 60-minute Duration.
			Duration = (int)(_endTimeOffset - _startTimeOffset);

			// Exception records are read only when the count is nonzero, matches the nested
			// pattern's modified-instance count and stays below MaxEntriesSmall (500); otherwise
			// none are read.
			if(_exceptionCount != 0 && _exceptionCount == this._recurrencePattern.ModifiedInstanceCount && _exceptionCount < MaxEntriesSmall)
            {
				for (int i = 0; i < _exceptionCount; i++)
					{
					ExceptionInfo info = new ExceptionInfo();
					info.StartDateTime = GetUInt32();
					info.EndDateTime = GetUInt32();
					info.OriginalStartDate = GetUInt32();
					info.OverrideFlags = GetUInt16();
					// Each set ARO bit means one optional field follows in the record, in the
					// fixed order checked below; an unset bit means the field is absent and it is
					// not read.
					if ((info.OverrideFlags & MsOxoCal.ARO_SUBJECT) != 0)
						{
						info.SubjectLength = GetUInt16();
						info.SubjectLength2 = GetUInt16();
						// The subject text is read only when the second length is nonzero and one
						// less than the first, e.g. 6 and 5; otherwise Subject stays unset.
						if(info.SubjectLength2 != 0 && info.SubjectLength2 + 1 == info.SubjectLength)
							{
							info.Subject = GetStringA(info.SubjectLength2);
							}

						}


					if ((info.OverrideFlags & MsOxoCal.ARO_MEETINGTYPE) != 0)
						{
						info.MeetingType = GetUInt32();
						}
					
					if ((info.OverrideFlags & MsOxoCal.ARO_REMINDERDELTA) != 0)
						{
						info.ReminderDelta = GetUInt32();
						}

					if ((info.OverrideFlags & MsOxoCal.ARO_REMINDER) != 0)
						{
						info.ReminderSet = GetUInt32();
						}

					if ((info.OverrideFlags & MsOxoCal.ARO_LOCATION) != 0)
						{
						info.LocationLength = GetUInt16();
						info.LocationLength2 = GetUInt16();
						if(info.LocationLength2 != 0 && info.LocationLength2 + 1 == info.LocationLength)
							{
							info.Location = GetStringA(info.LocationLength2);
							}
						}						

					if ((info.OverrideFlags & MsOxoCal.ARO_BUSYSTATUS) != 0)
						{
						info.BusyStatus = GetUInt32();
						}

					if ((info.OverrideFlags & MsOxoCal.ARO_ATTACHMENT) != 0)
						{
						info.Attachment = GetUInt32();
						}

					if ((info.OverrideFlags & MsOxoCal.ARO_SUBTYPE) != 0)
						{
						info.SubType = GetUInt32();
						}

					if ((info.OverrideFlags & MsOxoCal.ARO_APPTCOLOR) != 0)
						{
						info.AppointmentColor = GetUInt32();
						}

					_exceptionInfo.Add(info);					
					}
            }

			_reservedBlock1Size = GetUInt32();
			_reservedBlock1 = GetBytes((int)_reservedBlock1Size);

			// Same guard as the first loop, so extended records are read only for exceptions whose
			// basic records were read and stored in _exceptionInfo.
			if (_exceptionCount != 0 && _exceptionCount == this._recurrencePattern.ModifiedInstanceCount && _exceptionCount < MaxEntriesSmall)
            {
				if(_exceptionInfo.Count > 0)
                {
					for (int i = 0; i < _exceptionCount; i++)
                    {
						ExtendedException info = new ExtendedException();
						info.ReservedBlockEE2Size = 0;
						info.ReservedBlockEE1Size = 0;
						info.StartDateTime = 0;
						info.EndDateTime = 0;
						info.OriginalStartDate = 0;
						info.WideCharSubjectLength = 0;
						info.WideCharLocationLength = 0;
						info.ReservedBlockEE2Size = 0;

						// The change-highlight block is present only for writers at or above this
						// version. Its size includes the 4-byte value, so a size of 8 leaves 4
						// reserved bytes.
						if (_writerVersion2 >= 12297u)
                        {
							info.ChangeHighlight.ChangeHighlightSize = GetUInt32();
							info.ChangeHighlight.ChangeHighlightValue = GetUInt32();
							if(info.ChangeHighlight.ChangeHighlightSize > 4)
                            {
								info.ChangeHighlight.Reserved = GetBytes((int)info.ChangeHighlight.ChangeHighlightSize - 4);
							}
						}

						info.ReservedBlockEE1Size = GetUInt32();
						info.ReservedBlockEE1 = GetBytes((int)info.ReservedBlockEE1Size);

						// The three date fields, and later the second reserved block, appear only
						// when the matching basic record overrides subject or location.
						if((_exceptionInfo[i].OverrideFlags & MsOxoCal.ARO_SUBJECT) != 0 ||
							(_exceptionInfo[i].OverrideFlags & MsOxoCal.ARO_LOCATION) != 0)
                        {
							info.StartDateTime = GetUInt32();
							info.EndDateTime = GetUInt32();
							info.OriginalStartDate = GetUInt32();
                        }

						if((_exceptionInfo[i].OverrideFlags & MsOxoCal.ARO_SUBJECT) != 0)
                        {
							info.WideCharSubjectLength = GetUInt16();
							if(info.WideCharSubjectLength != 0)
                            {
								// The length counts UTF-16 characters, so GetStringW reads twice
								// that many bytes.
								info.WideCharSubject = GetStringW(info.WideCharSubjectLength);
							}							
                        }

						if ((_exceptionInfo[i].OverrideFlags & MsOxoCal.ARO_LOCATION) != 0)
						{
							info.WideCharLocationLength = GetUInt16();
							if (info.WideCharLocationLength != 0)
							{
								info.WideCharLocation = GetStringW(info.WideCharLocationLength);
							}
						}

						if ((_exceptionInfo[i].OverrideFlags & MsOxoCal.ARO_SUBJECT) != 0 ||
							(_exceptionInfo[i].OverrideFlags & MsOxoCal.ARO_LOCATION) != 0)
						{
							info.ReservedBlockEE2Size = GetUInt32();
							info.ReservedBlockEE2 = GetBytes( (int) info.ReservedBlockEE2Size);
						}

						_extendedException.Add(info);

					}
				}
			}

			_reservedBlock2Size = GetUInt32();
			_reservedBlock2 = GetBytes((int)_reservedBlock2Size);
			// The raw fields are all read by this point, and ProcessInternal maps them onto the
			// public-facing properties.
			ProcessInternal();
			}

		void ProcessInternal()
			{
			switch ((IdGroup)_recurrencePattern.RecurFrequency)
				{
				case IdGroup.IDC_RCEV_PAT_ORB_DAILY:
					Frequency = RecurrenceFrequency.Daily;
					break;
				case IdGroup.IDC_RCEV_PAT_ORB_WEEKLY:
					Frequency = RecurrenceFrequency.Weekly;
					break;
				case IdGroup.IDC_RCEV_PAT_ORB_MONTHLY:
					if (_recurrencePattern.PatternType == (ushort)RecurrenceType.rptMonthNth)
						{
						Frequency = RecurrenceFrequency.MonthlyNth;
						}
					else
						{
						Frequency = RecurrenceFrequency.Monthly;
						}
					break;
				case IdGroup.IDC_RCEV_PAT_ORB_YEARLY:
					Frequency = RecurrenceFrequency.Yearly;
					break;
				}
			// Daily rules store their period in minutes and yearly rules store it in months. So a
			// period of 2880 gives Interval 2 (days), and a yearly period of 24 gives Interval 2
			// (years).
			if (Frequency == RecurrenceFrequency.Daily && _recurrencePattern.PatternType == (ushort)RecurrenceType.rptMinute)
				{
				Interval = (int)(_recurrencePattern.Period / 1440);
				}
			else if (Frequency == RecurrenceFrequency.Yearly && _recurrencePattern.PatternType == (ushort)RecurrenceType.rptMonth)
				{
				Interval = (int)(_recurrencePattern.Period / 12);
				}
			else
				{
				Interval = ((int)_recurrencePattern.Period);
				}
			// IDC_RCEV_PAT_ERB_NOEND is the no-end value that GetEndType writes for EndBy.NoEnd.
			if (_recurrencePattern.EndType == (uint)IdGroup.IDC_RCEV_PAT_ERB_NOEND)
				{
				EndMethod = EndBy.NoEnd;
				}
			else
				{
				// An end type other than a fixed end date, with a nonzero occurrence count, is
				// taken as count-based; for example a count of 10 gives Count 10. A fixed end
				// date, or a count of zero, falls back to EndBy.Date.
				if (_recurrencePattern.EndType != (uint)IdGroup.IDC_RCEV_PAT_ERB_END && _recurrencePattern.OccurrenceCount != 0)
					{
					EndMethod = EndBy.OccurencesCount;
					Count = (int)_recurrencePattern.OccurrenceCount;
					}
				else
					{
					EndMethod = EndBy.Date;
					}
				}
			// The date part and the minute offset are summed before conversion, so DtEnd and
			// DtStart carry the time of day as well.
			DtEnd = (EndMethod == EndBy.NoEnd) ? (DateTime.MaxValue) : (RTimeToDateTime(_recurrencePattern.EndDate + _endTimeOffset));
			DtStart = RTimeToDateTime(_recurrencePattern.StartDate + _startTimeOffset);

			if (Frequency == RecurrenceFrequency.Weekly)
				{
				DayOfWeekMask = (DayOfWeek)_recurrencePattern.PatternTypeSpecific.WeekRecurrencePattern;
				}
			else if (Frequency == RecurrenceFrequency.Monthly)
				{
				DayOfMonth = (int)_recurrencePattern.PatternTypeSpecific.MonthRecurrencePattern;
				}
			else if (Frequency == RecurrenceFrequency.MonthlyNth)
				{
				WeekInterval = (int)_recurrencePattern.PatternTypeSpecific.MonthNthRecurrencePattern.N;
				DayOfWeekMask = (DayOfWeek)_recurrencePattern.PatternTypeSpecific.MonthNthRecurrencePattern.DayOfWeek;
				}
			else if (Frequency == RecurrenceFrequency.Yearly)
				{
				// Yearly rules take their month from the start date and their day from the same
				// pattern value used by monthly rules.
				Month = DtStart.Month;
				DayOfMonth = (int)_recurrencePattern.PatternTypeSpecific.MonthRecurrencePattern;
				}			

			// Parse exceptions
			if(_recurrencePattern.DeletedInstanceCount > 0)
            {
				foreach (var deletedDate in _recurrencePattern.DeletedInstanceDates)
                {
					// Deleted dates are stored as day starts, so the start offset is added to get
					// the instance time.
					var date = RTimeToDateTime(deletedDate + this._startTimeOffset);
					// Unless the event is all-day, the time is treated as local and converted to
					// UTC before it is recorded.
					if (!IsAllDayEvent)
					{
						date = DateTime.SpecifyKind(date, DateTimeKind.Local);
						date = date.ToUniversalTime();
					}
					RecurrenceExceptions.Add(new RecurrenceException() { IsDeleted = true, InstanceDateUtc = date });
                }
            }
			}			

		/// <summary>
		/// Builds the rule text from the current properties, leaving out parts with zero or default
		/// values. For example Weekly, Interval 2, Count 5 and a day mask giving "Monday" yield
		/// "FREQ=WEEKLY;INTERVAL=2;COUNT=5;BYDAY=MO". Interval 1 is not written.
		/// </summary>
		public string AsRRule()
			{
			string prefix = (WeekInterval != 0) ? WeekInterval.ToString() : "";
			// The regex cuts each day name to its first two letters and adds the prefix. A mask
			// whose ToString is "Monday, Wednesday" becomes "MO,WE", or "2MO,2WE" when
			// WeekInterval is 2.
			string byDay = DayOfWeekMask != 0 ? string.Format("BYDAY={0};", Regex.Replace(DayOfWeekMask.ToString(), @"((\w{2})\w+)", prefix + "$2").ToUpper().Replace(" ", "")) : "";
			string byMonthDay = DayOfMonth != 0 ? string.Format("BYMONTHDAY={0};", DayOfMonth) : "";
			string count = (EndMethod == EndBy.OccurencesCount && Count != 0) ? string.Format("COUNT={0};", Count) : "";
			// MonthlyNth has no RRULE name of its own, so it is written as MONTHLY.
			string freq = string.Format("FREQ={0};", (Frequency == RecurrenceFrequency.MonthlyNth ? RecurrenceFrequency.Monthly.ToString().ToUpper() : Frequency.ToString().ToUpper()));
			string interval = Interval > 1 ? string.Format("INTERVAL={0};", Interval) : "";
			string byMonth = Frequency == RecurrenceFrequency.Yearly ? string.Format("BYMONTH={0};", Month) : "";
			// UNTIL is last and carries no semicolon; the other parts end with one, which is cut
			// off at the end if the result ends with it.
			string until = (EndMethod == EndBy.Date) ? string.Format("UNTIL={0}", DtEnd.ToString("yyyyMMddTHHmmssZ")) : "";

			string result = $"{freq}{interval}{count}{byMonth}{byDay}{byMonthDay}{until}";
			return result.EndsWith(";") ? result.Substring(0, result.Length - 1) : result;
			}

		/// <summary>
		/// Returns the deleted instance dates shifted by the given offset as comma-separated
		/// timestamps, or an empty string when there are none.
		/// </summary>
		public string ExDateAsString(TimeSpan offset)
			{
			if(_recurrencePattern.DeletedInstanceCount == 0)
            {
				return string.Empty;
            }

			string result = "";

			foreach(var exDate in _recurrencePattern.DeletedInstanceDates)
            {
				// The one-element array and Select only add the offset to the converted date
				// before it is formatted.
				result += new DateTime[]{ RTimeToDateTime(exDate) }
					.Select(x => x + offset)
					.FirstOrDefault()
					.ToString("yyyyMMddTHHmmssZ");
				result += ",";
			}
			return result.Substring(0, result.Length - 1);
			}

		/// <summary>
		/// Sets the properties from an RRULE string and returns false only for null or empty input.
		/// DtStart and Duration are not set here, so they must already hold the appointment's
		/// values for the end date of count-based rules to come out right.
		/// </summary>
		public bool ParseRrule(string rrule)
			{
			if (string.IsNullOrEmpty(rrule))
				{
				return false;
				}
			// Defaults for keys the rule may leave out: interval 1 and no end.
			Interval = 1;
			EndMethod = EndBy.NoEnd;
			DtEnd = RTimeToDateTime(1525252319);
			_recurrencePattern.FirstDateTime = 0;
			string[] list = rrule.Split(';');
			foreach (string pair in list)
				{
				string[] pairSplit = pair.Split('=');
				// Parts without exactly one '=' are skipped, and unknown keys fall through the
				// switch and are ignored. INTERVAL, COUNT and BYMONTHDAY throw on non-numeric
				// values.
				if (pairSplit == null || pairSplit.Count() != 2)
					continue;
				string key = pairSplit[0];
				string val = pairSplit[1];
				switch (key)
					{
					case ("FREQ"):
						ParseFrequency(val);
						break;
					case ("INTERVAL"):
						Interval = int.Parse(val);
						break;
					case ("COUNT"):
						Count = int.Parse(val);
						EndMethod = EndBy.OccurencesCount;
						break;
					case ("BYDAY"):
						ParseByDay(val);
						break;
					case ("BYMONTHDAY"):
						DayOfMonth = int.Parse(val);
						break;
					case ("UNTIL"):
						EndMethod = EndBy.Date;
						// The format expects a full timestamp ending in a literal Z; a date-only
						// UNTIL throws.
						DateTime parsedValDate = DateTime.ParseExact(val, "yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
						DtEnd = parsedValDate.ToUniversalTime();
						break;
					}
				}
			// With a count, the end is the last instance's start plus the duration. For example
			// Daily with COUNT=3 gives DtStart plus 2 days plus Duration minutes.
			if (EndMethod == EndBy.OccurencesCount)
				{
				switch (Frequency)
					{
					case (RecurrenceFrequency.Daily):
						DtEnd = DtStart.AddDays(Count - 1);
						break;
					case (RecurrenceFrequency.Weekly):
						DtEnd = DtStart.AddDays((Count - 1) * 7);
						break;
					case (RecurrenceFrequency.Monthly):
						DtEnd = DtStart.AddMonths(Count - 1);
						break;
					case (RecurrenceFrequency.Yearly):
						DtEnd = DtStart.AddYears(Count - 1);
						break;
					}
				DtEnd += TimeSpan.FromMinutes(Duration);
				}
			switch (Frequency)
				{
				case (RecurrenceFrequency.Weekly):
					// A weekly rule with no BYDAY repeats on the start date's weekday, e.g. a
					// Tuesday start is parsed as "TU".
					if (DayOfWeekMask == 0)
						{
						string day = DtStart.DayOfWeek.ToString().Substring(0, 2).ToUpper();
						ParseByDay(day);
						}
					break;
				case (RecurrenceFrequency.Monthly):
					// Monthly and yearly rules always take their day from DtStart here, replacing
					// any BYMONTHDAY value read above.
					DayOfMonth = DtStart.Day;
					break;
				case (RecurrenceFrequency.Yearly):
					DayOfMonth = DtStart.Day;
					// The yearly first date is the month, day and time of DtStart placed in the
					// year 1601, expressed in minutes since the start of 1601.
					_recurrencePattern.FirstDateTime = DateTimeToRTime(new DateTime(1601, DtStart.Month, DtStart.Day, DtStart.Hour, DtStart.Minute, DtStart.Second, 0, DateTimeKind.Utc));
					break;
				}
			return true;
			}

		/// <summary>
		/// Writes the pattern in the same field order that ParseBinary reads. Frequency, pattern
		/// type and period come from the helper mappings, and an end date is written only for date-
		/// or count-ended rules.
		/// </summary>
		public byte[] GetBinaryRecurrencePattern()
			{
			using (MemoryStream stream = new MemoryStream())
				{
				BinaryWriter writer = new BinaryWriter(stream);
				writer.Write((ushort)12292);
				writer.Write((ushort)12292);
				ushort frequency = GetRecurrenceFrequency(Frequency);
				writer.Write(frequency);
				ushort patternType = GetPatternType(frequency);
				writer.Write(patternType);
				writer.Write((ushort)0);
				writer.Write(_recurrencePattern.FirstDateTime);
				writer.Write(GetPeriod(frequency, Interval));
				writer.Write(0u);
				// Only week and month pattern types write a pattern-specific value; the daily
				// minute type writes nothing here.
				switch (patternType)
					{
					case (ushort)RecurrenceType.rptWeek:
						writer.Write((uint)DayOfWeekMask);
						break;
					case (ushort)RecurrenceType.rptMonth:
					case (ushort)RecurrenceType.rptMonthEnd:
					case (ushort)RecurrenceType.rptHjMonth:
					case (ushort)RecurrenceType.rptHjMonthEnd:
						writer.Write((uint)DayOfMonth);
						break;
					case (ushort)RecurrenceType.rptMinute:
						break;
					}
				writer.Write(GetEndType(EndMethod));
				writer.Write((uint)Count);
				writer.Write(0u);
				writer.Write(0u);
				writer.Write(0u);
				// Only the date part is written here; the time of day goes into the two offsets
				// below.
				writer.Write(DateTimeToRTime(DtStart.Date));
				writer.Write(EndMethod == EndBy.NoEnd ? (uint)(1525252319) : DateTimeToRTime(DtEnd.Date));
				writer.Write(12294u);
				writer.Write(12297u);
				// Start and end are written as minutes after midnight, e.g. 09:30 with Duration 60
				// gives 570 and 630, which ParseBinary reads back as Duration 60.
				writer.Write((UInt32)(DtStart.TimeOfDay.TotalMinutes));
				writer.Write((UInt32)(DtStart.TimeOfDay.TotalMinutes + Duration));
				writer.Write((ushort)(0));
				writer.Write(0u);
				writer.Write(0u);
				return stream.ToArray();
				}
			}

		/// <summary>
		/// Maps a frequency to the binary frequency value; values without a case return 0.
		/// </summary>
		ushort GetRecurrenceFrequency(RecurrenceFrequency frequency)
			{
			switch (frequency)
				{
				case RecurrenceFrequency.Daily:
					return (ushort)IdGroup.IDC_RCEV_PAT_ORB_DAILY;
				case RecurrenceFrequency.Weekly:
					return (ushort)IdGroup.IDC_RCEV_PAT_ORB_WEEKLY;
				case RecurrenceFrequency.Monthly:
					return (ushort)IdGroup.IDC_RCEV_PAT_ORB_MONTHLY;
				case RecurrenceFrequency.Yearly:
					return (ushort)IdGroup.IDC_RCEV_PAT_ORB_YEARLY;
				default:
					return 0;
				}
			}

		ushort GetPatternType(ushort frequency)
			{
			switch ((IdGroup)frequency)
				{
				case IdGroup.IDC_RCEV_PAT_ORB_DAILY:
					return (ushort)RecurrenceType.rptMinute;
				case IdGroup.IDC_RCEV_PAT_ORB_WEEKLY:
					return (ushort)RecurrenceType.rptWeek;
				case IdGroup.IDC_RCEV_PAT_ORB_MONTHLY:
					return (ushort)RecurrenceType.rptMonth;
				case IdGroup.IDC_RCEV_PAT_ORB_YEARLY:
					return (ushort)RecurrenceType.rptMonth;
				default:
					return 0;
				}
			}

		/// <summary>
		/// Converts Interval to the stored period: days to minutes (2 → 2880), weeks and months
		/// unchanged, years to months (2 → 24).
		/// </summary>
		uint GetPeriod(ushort frequency, int interval)
			{
			switch ((IdGroup)frequency)
				{
				case IdGroup.IDC_RCEV_PAT_ORB_DAILY:
					return (uint)(interval * (1440));
				case IdGroup.IDC_RCEV_PAT_ORB_WEEKLY:
					return (uint)interval;
				case IdGroup.IDC_RCEV_PAT_ORB_MONTHLY:
					return (uint)interval;
				case IdGroup.IDC_RCEV_PAT_ORB_YEARLY:
					return (uint)interval * 12;
				default:
					return 0;
				}
			}

		/// <summary>
		/// Inverse of the end-type test in ProcessInternal; an unlisted value returns 0.
		/// </summary>
		uint GetEndType(EndBy endType)
			{
			switch (endType)
				{
				case EndBy.Date:
					return (uint)IdGroup.IDC_RCEV_PAT_ERB_END;
				case EndBy.OccurencesCount:
					return (uint)IdGroup.IDC_RCEV_PAT_ERB_AFTERNOCCUR;
				case EndBy.NoEnd:
					return (uint)IdGroup.IDC_RCEV_PAT_ERB_NOEND;
				}
			return 0;
			}

		/// <summary>
		/// Unknown values return false and leave Frequency as it was.
		/// </summary>
		bool ParseFrequency(string val)
			{
			switch (val)
				{
				case ("DAILY"):
					Frequency = RecurrenceFrequency.Daily;
					break;
				case ("WEEKLY"):
					Frequency = RecurrenceFrequency.Weekly;
					break;
				case ("MONTHLY"):
					Frequency = RecurrenceFrequency.Monthly;
					break;
				case ("YEARLY"):
					Frequency = RecurrenceFrequency.Yearly;
					break;
				default:
					return false;
				}
			return true;
			}

		/// <summary>
		/// Matches each comma-separated part against the first two letters of the enum names,
		/// uppercased, and combines the matches with bitwise OR. A part that matches no name makes
		/// Enum.Parse throw, so the call returns false and leaves DayOfWeekMask unchanged.
		/// </summary>
		bool ParseByDay(string val)
			{
			try
				{
				DayOfWeek byDay = 0;
				string[] dayOfWeeks = Enum.GetNames(typeof(DayOfWeek));
				string[] dayOfWeek = val.Split(',');
				for (int i = 0; i < dayOfWeek.Length; i++)
					{
					string day = dayOfWeek[i];
					var fullDayString = dayOfWeeks.FirstOrDefault(x => x.Substring(0, 2).ToUpper() == day);
					var resultString = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), fullDayString);
					byDay |= resultString;
					}
				DayOfWeekMask = byDay;
				return true;
				}
			catch
				{
				return false;
				}
			}

		/// <summary>
		/// An RTime counts minutes since 1601, and file time counts 100-nanosecond ticks, so one
		/// minute is 600,000,000 ticks.
		/// </summary>
		DateTime RTimeToDateTime(uint time)
			{
			//Converts an RTime into a DateTime
			return DateTime.FromFileTimeUtc((time * 10000000L * 60L));
			}

		/// <summary>
		/// The kind is relabelled as UTC without conversion, and the division truncates seconds.
		/// </summary>
		uint DateTimeToRTime(DateTime time)
			{
			//Converts a DateTime into an RTime
			return (uint)(DateTime.SpecifyKind(time, DateTimeKind.Utc).ToFileTimeUtc() / 600000000L);
			}

		/// <summary>
		/// Only a switch to count-based ending is supported; any other value throws. The switch
		/// happens only when the current end is a date, and Count is derived from the span between
		/// DtStart and DtEnd.
		/// </summary>
		public void SetEndMethod(EndBy endMethod)
			{
			if (endMethod == EndBy.OccurencesCount)
				{
				if (EndMethod == EndBy.Date)
					{
					int count = 1;
					if (Frequency == RecurrenceFrequency.Daily)
						{
						// Partial days are dropped: an end 4.5 days after the start gives 4 + 1 =
						// 5 occurrences.
						count = ((int)(DtEnd - DtStart).TotalDays) + 1;
						}
					else if (Frequency == RecurrenceFrequency.Weekly)
						{
						count = (int)(((DtEnd - DtStart).TotalDays) / 7) + 1;
						}
					else if (Frequency == RecurrenceFrequency.Monthly || Frequency == RecurrenceFrequency.MonthlyNth)
						{
						DateTime current = DtStart;
						// Counts monthly steps until reaching DtEnd, starting from 1. For an end
						// exactly two months after the start, the loop steps twice and Count is 3.
						while (current < DtEnd)
							{
							current = current.AddMonths(1);
							count++;
							}
						}
					else if (Frequency == RecurrenceFrequency.Yearly)
						{
						DateTime current = DtStart;
						while (current < DtEnd)
							{
							current = current.AddYears(1);
							count++;
							}
						}

					this.Count = count;
					EndMethod = EndBy.OccurencesCount;
					}
				}
			else
				{
				throw new NotSupportedException();
				}
			}

		/// <summary>
		/// Returns 1 to 4 for daily, weekly, monthly and yearly rules, with MonthlyNth sharing 3
		/// with Monthly and anything else giving 0.
		/// </summary>
		public int GetFrequencyTypeMsOxoCal()
			{
			switch (Frequency)
				{
				case RecurrenceFrequency.Daily:
					return 1;
				case RecurrenceFrequency.Weekly:
					return 2;
				case RecurrenceFrequency.Monthly:
				case RecurrenceFrequency.MonthlyNth:
					return 3;
				case RecurrenceFrequency.Yearly:
					return 4;
				default:
					return 0;
				}
			}  
		}
	}
