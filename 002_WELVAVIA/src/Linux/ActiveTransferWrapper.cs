/*
 * Pairs an ActiveTransfer, fixed at construction, with a long DisplayID that starts at 0 and can
 * be set freely later.
 */
using WELVAVIA.X;


namespace WELVAVIA.Linux
{
	public class ActiveTransferWrapper
	{
		public ActiveTransferWrapper (WELVAVIA.X.ActiveTransfer acTransfer)
		{
		    activeTransfer = acTransfer;
			displayID = 0;
		}
		
		public WELVAVIA.X.ActiveTransfer ActiveTransfer { get{ return activeTransfer; } }
		
		public long DisplayID
		{
			get { return displayID; }
			set { displayID = value; }
		}
		
		private WELVAVIA.X.ActiveTransfer activeTransfer;
		private long displayID;
	}
}
