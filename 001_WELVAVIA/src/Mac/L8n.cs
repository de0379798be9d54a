/*
 * Returns the main bundle's translation of key, or key itself when none exists.
 */
using Foundation;

namespace WELVAVIA.Mac
{
	/// <summary>
	/// Localisation class.
	/// </summary>
	public class L8n
	{
		#region Translate
		public static string LocalizedString(string key) 
		{
			return NSBundle.MainBundle.LocalizedString(key, "");
		}
		#endregion
	}
}
