/*
 * A ConcurrentBag of ActiveTransferWrapper items that adds no members of its own.
 */
using System.Collections.Concurrent;


namespace WELVAVIA.Linux
{
	public class ActiveTransferCollection : ConcurrentBag<ActiveTransferWrapper>
	{
		public ActiveTransferCollection ()
		{
		}
	}
}
