/*
 * Builds and parses zero-padded timestamp strings. GetDateAsString1 writes the current UTC time as
 * yyyyMMdd HH:mm:ss, and ConvertStringtoDate1 reads that layout back by fixed offsets.
 * GetDateAsString2 and ConvertStringtoDate2 do the same for the compact yyyyMMddHHmmss form, and
 * ConvertStringtoDate3 reads a semicolon-separated year;month;day. Every writer pads its two-digit
 * parts through FormatDatePart.
 */
using System;

namespace WELVAVIA.Mac
{
	public sealed class DateIO
	{
		/// <summary>
		/// The private constructor keeps callers from creating instances, since every member is
		/// static.
		/// </summary>
		private DateIO ()
		{
		}

		public static string GetTime()
		{
			return FormatDatePart(DateTime.UtcNow.Hour.ToString()) + ":" + FormatDatePart(DateTime.UtcNow.Minute.ToString()) + ":" + FormatDatePart(DateTime.UtcNow.Second.ToString());
		}

		public static string GetDateAsString1()
		{
			return (DateTime.UtcNow.Year.ToString() + FormatDatePart(DateTime.UtcNow.Month.ToString()) + FormatDatePart(DateTime.UtcNow.Day.ToString()) + " " + FormatDatePart(DateTime.UtcNow.Hour.ToString()) + ":" + FormatDatePart(DateTime.UtcNow.Minute.ToString()) + ":" + FormatDatePart(DateTime.UtcNow.Second.ToString()));
		}

		public static string GetDateAsString2(DateTime date)
		{
			return (date.Year.ToString() + FormatDatePart(date.Month.ToString()) + FormatDatePart(date.Day.ToString()) + FormatDatePart(date.Hour.ToString()) + FormatDatePart(date.Minute.ToString()) + FormatDatePart(date.Second.ToString()));
		}

		/// <summary>
		/// Reads the GetDateAsString1 layout by position: year at 0, month at 4, day at 6, hour at
		/// 9, minute at 12 and second at 15, which skips the space and both colons. Null or empty
		/// input returns a fixed fallback value instead of throwing.
		/// </summary>
		public static DateTime ConvertStringtoDate1(string strDateTime)
		{
			if (String.IsNullOrEmpty(strDateTime))
				return new DateTime(1980,1,1,0,0,1);
			else
				return new DateTime(Int32.Parse(strDateTime.Substring(0,4)), Int32.Parse(strDateTime.Substring(4,2)), Int32.Parse(strDateTime.Substring(6,2)), Int32.Parse(strDateTime.Substring(9,2)), Int32.Parse(strDateTime.Substring(12,2)), Int32.Parse(strDateTime.Substring(15,2)));
		}

		/// <summary>
		/// Parses the compact layout written by GetDateAsString2, which has no separators, so hour,
		/// minute and second sit at offsets 8, 10 and 12.
		/// </summary>
		public static DateTime ConvertStringtoDate2(string strDateTime)
		{
			if (String.IsNullOrEmpty(strDateTime))
				return new DateTime(1980,1,1,0,0,1);
			else
				return new DateTime(Int32.Parse(strDateTime.Substring(0,4)), Int32.Parse(strDateTime.Substring(4,2)), Int32.Parse(strDateTime.Substring(6,2)), Int32.Parse(strDateTime.Substring(8,2)), Int32.Parse(strDateTime.Substring(10,2)), Int32.Parse(strDateTime.Substring(12,2)));
		}

		public static DateTime ConvertStringtoDate3(string strDateTime)
		{
			if (String.IsNullOrEmpty(strDateTime))
				return new DateTime(1980,1,1,0,0,1);
			else {
				// Only the first three fields (year, month, day) are read, so the returned time is
				// always midnight.
				var strTmp = strDateTime.Split(';');
				return new DateTime(Convert.ToInt32(strTmp[0]), Convert.ToInt32(strTmp[1]), Convert.ToInt32(strTmp[2]));
			}
		}

		/// <summary>
		/// Pads a one-digit part with a leading zero, so "7" becomes "07". Two-character input
		/// passes through unchanged, while null, empty or longer input yields "00". The four-digit
		/// year is never passed through here.
		/// </summary>
		public static string FormatDatePart(string strInput)
		{
			if (String.IsNullOrEmpty(strInput))
				return "00";
			else if (strInput.Length == 1)
				return "0"+strInput;
			else if (strInput.Length == 2)
				return strInput;
			else
				return "00";
		}
	}
}
