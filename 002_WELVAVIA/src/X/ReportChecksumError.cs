/*
 * Tells a peer that a file failed its checksum by sending a nine-byte message: one task byte
 * followed by the 8-byte file id. Report stores the peer and the id in fields, then asks the
 * connection manager for a connection. The send happens later, in OnConnect, which reads those
 * fields. So a second Report on the same instance before the callback fires changes what is sent.
 * After sending, the connection is handed back to the manager.
 */
using System;

namespace WELVAVIA.X
{
	//
	//===========================================================================================
	//	Class
	//===========================================================================================
	//
	class ReportChecksumError
	{
		//
		//===========================================================================================
		//	Constructors
		//===========================================================================================
		//
		public ReportChecksumError(ConnectionManager connectionManager)
		{
			_connectionManager = connectionManager;
			_fileUniqueId = 0;
		}	// ReportChecksumError	
		

		//
		//===========================================================================================
		//	Finalizer
		//===========================================================================================
		//
		~ReportChecksumError()
		{

		}	// ~ReportChecksumError	
		

		//
		//===========================================================================================
		//	Methods
		//===========================================================================================
		//
		public void Report(Peer peer, UInt64 fileUniqueId)
		{
			_peer = peer;
			_fileUniqueId = fileUniqueId;

			Connection.Callback callback = new Connection.Callback();
			callback.OnConnect = new Connection.ConnectionEventHandler(OnConnect);
			_connectionManager.GetBestConnection(_peer, callback);
		}	// Report	
		
			
		private void OnConnect(Connection connection)
		{
			byte[] buffer = new byte[1 + 8];
			buffer[0] = P2PTask.CHECKSUM_ERROR;
			// BitConverter writes the id in the machine's byte order; on a little-endian machine,
			// id 1 fills offsets 1 to 8 with 01 00 00 00 00 00 00 00.
			Buffer.BlockCopy(BitConverter.GetBytes(_fileUniqueId), 0, buffer, 1, 8);
			connection.Send(buffer, _peer.PublicKey, true);
			// Handing the connection back comes after Send, so this object does not keep the
			// connection.
			_connectionManager.OnFinishedWithConnection(connection);
		}	// OnConnect
		

		//
		//===========================================================================================
		//	Attributes
		//===========================================================================================
		//
		// other objects
		ConnectionManager _connectionManager;

		// message
		UInt64 _fileUniqueId;
		Peer _peer;
	}	// ReportChecksumError	
}
