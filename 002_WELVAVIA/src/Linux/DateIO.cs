using System;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// All values produced here use UTC; the parse methods return DateTime values of unspecified
	/// kind.
	/// </summary>
	public sealed class DateIO
	{
		private DateIO()
		{
		}

		/// <summary>
		/// Get the current time
		/// </summary>
		/// <returns>Current time</returns>
		public static String GetTime()
		{
			// Example: 9:05:03 UTC becomes "09:05:03".
			return FormatDatePart(DateTime.UtcNow.Hour.ToString())
				+ ":" + FormatDatePart(DateTime.UtcNow.Minute.ToString())
				+ ":" + FormatDatePart(DateTime.UtcNow.Second.ToString());
		}

        /// <summary>
        /// reads the current date as a string
        /// </summary>
        /// <returns>Date as string YYYYMMDD hh:mm:ss</returns>
        public static string GetDateAsString1()
        {
            // The year is written unpadded, so the layout is fixed-width only for four-digit
            // years.
            return DateTime.UtcNow.Year
                + FormatDatePart(DateTime.UtcNow.Month.ToString())
                + FormatDatePart(DateTime.UtcNow.Day.ToString()) + " "
                + FormatDatePart(DateTime.UtcNow.Hour.ToString()) + ":"
                + FormatDatePart(DateTime.UtcNow.Minute.ToString()) + ":"
                + FormatDatePart(DateTime.UtcNow.Second.ToString());
        }

        /// <summary>
        /// converts the given date to a string without spaces or colons
        /// </summary>
        /// <returns>String in YYYYMMDDhhmmss format</returns>
        public static String GetDateAsString2(DateTime date)
        {
            return date.Year
                + FormatDatePart(date.Month.ToString())
                + FormatDatePart(date.Day.ToString())
                + FormatDatePart(date.Hour.ToString())
                + FormatDatePart(date.Minute.ToString())
                + FormatDatePart(date.Second.ToString());
        }

        /// <summary>
        /// Converts a String to a Datetime Object. 
        /// Param: strDateTime Has to have the format YYYYMMDD hh:mm:ss
        /// </summary>
        /// <param name="strDateTime">Datetime string of format <i>YYYYMMDD hh:mm:ss</i></param>
        /// <returns>DateTime object</returns>
        public static DateTime ConvertStringtoDate1(string strDateTime)
        {
            // if a null is passed, return an old date
            if (string.IsNullOrEmpty(strDateTime))
                return new DateTime(1980, 1, 1, 0, 0, 1);

            // Positions 8, 11 and 14 are skipped as the space and the two colons. Input shorter
            // than 17 characters makes Substring throw, and non-digits make Int32.Parse throw.
            DateTime dt = new DateTime(
                Int32.Parse(strDateTime.Substring(0, 4)),
                Int32.Parse(strDateTime.Substring(4, 2)),
                Int32.Parse(strDateTime.Substring(6, 2)),
                Int32.Parse(strDateTime.Substring(9, 2)),
                Int32.Parse(strDateTime.Substring(12, 2)),
                Int32.Parse(strDateTime.Substring(15, 2))
                );

            return dt;
        }

        /// <summary>
        /// Converts a String to a DateTime object. 
        /// Param: strDateTime Has to have the format YYYYMMDDhhmmss (eg. 20051023080123)
        /// </summary>
        /// <param name="strDateTime">Datetime string of format <i>YYYYMMDDhhmmss</i></param>
        /// <returns>DateTime object</returns>
        public static DateTime ConvertStringtoDate2(string strDateTime)
        {
            // if a null is passed, return an old date
            if (string.IsNullOrEmpty(strDateTime))
                return new DateTime(1980, 1, 1, 0, 0, 1);

            // Needs at least 14 characters with no separators between the parts.
            DateTime dt = new DateTime(
                Int32.Parse(strDateTime.Substring(0, 4)),
                Int32.Parse(strDateTime.Substring(4, 2)),
                Int32.Parse(strDateTime.Substring(6, 2)),
                Int32.Parse(strDateTime.Substring(8, 2)),
                Int32.Parse(strDateTime.Substring(10, 2)),
                Int32.Parse(strDateTime.Substring(12, 2))
                );

            return dt;
        }

        /// <summary>
        /// Converts a String to a Datetime Object. 
        /// Param: strDateTime Has to have the format "YYYY;MM;DD"
        /// </summary>
        /// <param name="strDateTime">Datetime string of format <i>YYYY;MM;DD</i></param>
        /// <returns>DateTime object</returns>
        public static DateTime ConvertStringtoDate3(string strDateTime)
        {
            // if a null is passed, return an old date
            if (string.IsNullOrEmpty(strDateTime))
                return new DateTime(1980, 1, 1, 0, 0, 1);

            // Fewer than three parts throw IndexOutOfRangeException; the time of day is always
            // midnight.
            string[] date = strDateTime.Split(new char[] { ';' });

            DateTime dt = new DateTime(
                Convert.ToInt32(date[0]),
                Convert.ToInt32(date[1]),
                Convert.ToInt32(date[2])
                );

            return dt;
        }

		/// <summary>
		/// Keeps our format of 0x the same for everything.
		/// </summary>
		/// <param name="strInput">Datepart (Hours, Minutes, Seconds)</param>
		/// <returns>Correctly formatted Datepart</returns>
		public static String FormatDatePart(String strInput)
		{
			if (string.IsNullOrEmpty(strInput))
				return "00";

			// Pads single digits: "7" becomes "07".
			if (strInput.Length == 1)
				return "0" + strInput; 

			if (strInput.Length == 2) 
				return strInput;

			// Longer input is not truncated but replaced, e.g. "123" becomes "00".
			return "00";
		}
	}
}
