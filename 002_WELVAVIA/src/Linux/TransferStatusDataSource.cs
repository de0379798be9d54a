/*
 * Holds preformatted rows for the transfer status list: each TransferStatusItem carries the
 * strings shown for one transfer, and TransferStatusDataSource keeps a list of them that the
 * dialog clears and refills on every refresh.
 */
using System;
using System.Collections.Generic;

using WELVAVIA.X;

namespace WELVAVIA.Linux
{
    //---------------------------------------------------------------------
	public class TransferStatusItem
	{
		public WELVAVIA.X.TransferDirection Direction;
		public string Filename;
		public string TeamName;
		public string Progress;
		public string Speed;
		public string Recipient;
		public string Sender;
		public string ConnectionType;

		/// <summary>
		/// The constructor takes sender before recipient, the reverse of the field order, so
		/// callers must pass them in that order.
		/// </summary>
		public TransferStatusItem(WELVAVIA.X.TransferDirection direction, string filename,
                string teamName, string progress, string speed, string sender, string recipient,
                string connectionType)
		{
			this.Direction = direction;
			this.Filename = filename;
			this.TeamName = teamName;
			this.Progress = progress;
			this.Speed = speed;
			this.Sender = sender;
			this.Recipient = recipient;
			this.ConnectionType = connectionType;
		}
	}

    /// <summary>
    /// Wraps a public Items list, which callers fill and clear directly.
    /// </summary>
    public class TransferStatusDataSource
    {
        //---------------------------------------------------------------------  
		#region Public Members

		public List<TransferStatusItem> Items = new List<TransferStatusItem>();

		#endregion
		//---------------------------------------------------------------------  
		#region Constructor
        
        public TransferStatusDataSource()
        {
        }

		#endregion
    }
}
