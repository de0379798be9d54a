/*
 * Holds a single long in a settable Value property, nothing else.
 */
namespace WELVAVIA.X
{
	public class ItemID
	{
		public long Value {
			get;
			set;
		}
	}
}
