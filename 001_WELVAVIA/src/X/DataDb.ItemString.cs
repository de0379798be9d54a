/*
 * Holds a single string in a settable Value property, nothing else.
 */
namespace WELVAVIA.X
{
	public class ItemString
	{
		public string Value
		{
			get;
			set;
		}
	}
}
