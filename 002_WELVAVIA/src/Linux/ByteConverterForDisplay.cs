using System;

namespace WELVAVIA.Linux
{
	/// <summary>
    /// <para>Converts a byte value given as an integer (64bit) into</para>
    /// <para>other formats like kB, MB, GB or TB. The resulting value</para>
    /// <para>is formatted as a string, containing thousandpoints and</para>
    /// <para>the unit after the value.</para>
	/// </summary>
	public class ByteConverterForDisplay
	{
		/// <summary>
		/// None selects no conversion: ConvertForDisplay then returns this instance's previous
		/// result, or null on its first call, and ConvertForCalculations returns 0.
		/// </summary>
		public enum ByteFormat
		{
			None,
			kilobytes,
			megabytes,
			gigabytes,
			terabytes
		}
		
		// the value to convert
		private long inSize;
		
		// factors
		private static long kiloBytes;
		
		private static long megaBytes;

		private static long gigaBytes;

		private static long teraBytes;

		// result
		private string convertedForDisplay;
		
		/// <summary>
        /// Constructor
		/// </summary>
        /// <param name="inBytes">The value (in bytes) which should be converted</param>
		public ByteConverterForDisplay(long inBytes)
		{
			// The value is kept as given; negative sizes are not rejected and format with a
			// leading minus sign.
			inSize = inBytes;
		}
		
		/// <summary>
        /// Converts bytes to kilobytes
		/// </summary>
		/// <param name="input">Value to convert in bytes</param>
        /// <returns>The converted value in kilobytes</returns>
		public static long ConvertBytesToKB(long input)
		{
            // Integer division truncates toward zero, so 1023 bytes give 0 and 1536 bytes give 1
            // kilobyte. The result is also left in a static field shared by all callers.
            kiloBytes = input / 1024;
            return kiloBytes;
		}

        /// <summary>
        /// Converts bytes to megabytes
        /// </summary>
        /// <param name="input">Value to convert in bytes</param>
        /// <returns>The converted value in megabytes</returns>
        public static long ConvertBytesToMB(long input)
		{
            // 1048576 is 1024 squared; 3145727 bytes still give 2 MB because the remainder is
            // dropped.
            megaBytes = input / 1048576;
            return megaBytes;
		}

        /// <summary>
        /// Converts bytes to gigabytes
        /// </summary>
        /// <param name="input">Value to convert in bytes</param>
        /// <returns>The converted value in gigabytes</returns>
        public static long ConvertBytesToGB(long input)
		{
            // 1073741824 is 1024 cubed.
            gigaBytes = input / 1073741824;
            return gigaBytes;
		}

        /// <summary>
        /// Converts bytes to terabytes
        /// </summary>
        /// <param name="input">Value to convert in bytes</param>
        /// <returns>The converted value in terabytes</returns>
        public static long ConvertBytesToTB(long input)
		{
            // 1099511627776 is 1024 to the fourth power; the literal is typed as long because it
            // exceeds the int range.
            teraBytes = input / 1099511627776;
            return teraBytes;
		}

        /// <summary>
        /// Converts bytes to the requested format, formatted with two
        /// decimal places and the unit.
        /// </summary>
        /// <param name="outFormat">Specifies the Format</param>
        /// <returns>The converted formatted value in the requested format</returns>
        public string ConvertForDisplay(ByteFormat outFormat)
        {
            double result;

            string units_kB = "kB";
            string units_MB = "MB";
            string units_GB = "GB";
            string units_TB = "TB";

            // Example: 1536 bytes as kilobytes gives 1.5 and the string "1.50 kB". Group and
            // decimal separators follow the current culture.
            switch (outFormat)
            {
                case ByteFormat.kilobytes:
                    result = inSize / (float)1024;
                    convertedForDisplay = result.ToString("###,###,###,##0.00 " + units_kB);
                    break;

                case ByteFormat.megabytes:
                    result = inSize / (float)1048576; // = (1024)²
                    convertedForDisplay = result.ToString("###,###,##0.00 " + units_MB);
                    break;

                case ByteFormat.gigabytes:
                    result = inSize / (float)1073741824; // = (1024)³
                    convertedForDisplay = result.ToString("###,##0.00 " + units_GB);
                    break;

                case ByteFormat.terabytes:
                    result = inSize / (float)1099511627776; // = (1024)4
                    convertedForDisplay = result.ToString("###,##0.00 " + units_TB);
                    break;
            }

            return convertedForDisplay;
        }

        /// <summary>
        /// Converts bytes to the requested format, keeping the decimal places
        /// for further calculations.
        /// </summary>
        /// <param name="outValue">Specifies the Format</param>
        /// <returns>The converted value in the requested format</returns>
        public double ConvertForCalculations(ByteFormat outValue)
        {
            double result = 0;

            switch (outValue)
            {
                case ByteFormat.kilobytes:
                    result = inSize / (float)1024;
                    break;

                case ByteFormat.megabytes:
                    result = inSize / (float)1048576; // = 1024²
                    break;

                case ByteFormat.gigabytes:
                    result = inSize / (float)1073741824; // = 1024³
                    break;

                case ByteFormat.terabytes:
                    result = inSize / (float)1099511627776; // = 1024^4
                    break;
            }

            // Rounds to three decimals, e.g. 1500000 bytes in megabytes is 1.430511... and becomes
            // 1.431.
            result = Math.Round(result, 3);

            return result;
        }
	}
}
