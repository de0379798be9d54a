/*
 * Holds byte and file totals for a transfer queue.
 */
namespace WELVAVIA.X
{
	public class TransferQueueStatus
	{
		public TransferQueueStatus()
		{
			Bytes = 0;
			Files = 0;
		}

		public long Bytes;
		public long Files;
	}
}
