/*
 * Converts a byte count to kilobytes, megabytes, gigabytes or terabytes on a 1024 base. The static
 * helpers return whole units by integer division. An instance holds one size and either formats it
 * as labelled text or returns it rounded for calculations.
 */
using System;

namespace WELVAVIA.Mac
{
	public class ByteConverterForDisplay
	{
		#region Enums
		public enum ByteFormat { None, kilobytes, megabytes, gigabytes, terabytes };

		#endregion // Enums

		#region Private Properties
		private long inSize;
		/// <summary>
		/// These fields are shared by all callers: each static conversion stores its result here
		/// before returning it, so they hold only the latest value.
		/// </summary>
		static long kiloBytes;
		static long megaBytes;
		static long gigaBytes;
		static long teraBytes;
		private string convertedForDisplay;

		#endregion // Private Properties

		#region Contructors

		public ByteConverterForDisplay (long inBytes)
		{
			inSize = inBytes;
		}
		#endregion //Constructors

		#region Conversions

		public static long ConvertBytesToKB(long input)
		{
			kiloBytes = input / 1024;
			return kiloBytes;
		}
		public static long ConvertBytesToMB(long input)
		{
			megaBytes = input / (1024 * 1024);
			return megaBytes;
		}
		public static long ConvertBytesToGB(long input)
		{
			gigaBytes = input / (1024 * 1024 * 1024);
			return gigaBytes;
		}
		public static long ConvertBytesToTB(long input)
		{
			// The long cast makes 1024^4 be computed in 64 bits; as four int factors the product
			// would exceed the int range.
			teraBytes = input / (1024 * 1024 * 1024 * (long)1024);
			return teraBytes;
		}
		public string ConvertForDisplay(ByteFormat outFormat)
		{
			double outValue; //double is sufficient for display
			string displayUnitKB = "kB";
			string displayUnitMB = "MB";
			string displayUnitGB = "GB";
			string displayUnitTB = "TB";

			// ByteFormat.None matches no case, so the field keeps its previous text and is
			// returned as is, or null if nothing was converted yet.
			switch (outFormat)
			{
				case ByteFormat.kilobytes:
					// For 1536 bytes this gives 1.5, formatted as 1.50 kB; the unit text sits in
					// the format string as literal characters.
					outValue = (inSize / (float)1024);
					convertedForDisplay = outValue.ToString("###,###,###,##0.00" + " " + displayUnitKB);
					break;
				case ByteFormat.megabytes:
					outValue = (inSize / (float)1048576);
					convertedForDisplay = outValue.ToString("###,###,##0.00" + " " + displayUnitMB);
					break;
				case ByteFormat.gigabytes:
					outValue = (inSize / (float)1073741824);
					convertedForDisplay = outValue.ToString("###,##0.00" + " " + displayUnitGB);
					break;
				case ByteFormat.terabytes:
					outValue = (inSize / (float)1099511627776); //1024^4
					convertedForDisplay = outValue.ToString("###,##0.00" + " " + displayUnitTB);
					break;
			}
			return convertedForDisplay;
		}
		#endregion conversions

		public double ConvertForCalculations (ByteFormat outValue)
		{
			double result = 0;
			switch (outValue)
			{
				case ByteFormat.kilobytes:
					result = (inSize / (float)1024);
					break;
				case ByteFormat.megabytes:
					result = (inSize / (float)1048576);
					break;
				case ByteFormat.gigabytes:
					result = (inSize / (float)1073741824);
					break;
				case ByteFormat.terabytes:
					result = (inSize / (float)1099511627776); //1024^4
					break;
			}

			// For 1536000 bytes in megabytes the quotient 1.46484375 becomes 1.465; None leaves
			// result at 0.
			result = Math.Round(result, 3);
			return result;
		}
	}
}
