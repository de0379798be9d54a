/*
 * Describes one running file transfer by adding a file name, direction, team and peer ids and a
 * connection type to TransferStats, defaulting to a direct download.
 */
using System;

namespace WELVAVIA.X
{
	public class ActiveFileTransfer : TransferStats
	{
		public ActiveFileTransfer(Int64 transferSize) : base(transferSize)
		{
			TeamUniqueId = 0;
			PeerUniqueId = 0;
			Direction = TransferDirection.DownloadTransfer;
			ConnectionType = TransferType.DirectTransfer;
		}

		public String Filename;
		public TransferDirection Direction;
		public UInt64 TeamUniqueId;
		public UInt64 PeerUniqueId;
		public TransferType ConnectionType;
	}
}
