/*
 * Serves a connection on which a peer reports files whose checksums failed. After one leading
 * byte, the stream is read as 8-byte file ids. Each known file is then skipped if it is an xls,
 * pushed to the server again when the workspace allows changes, or marked to resync. On
 * disconnect, the connection goes back to the connection manager.
 */
using System;

namespace WELVAVIA.X
{
	class ChecksumError
	{
		Connection				_connection;
		FileManager				_fileManager;
		ConnectionManager		_connectionManager;

		public ChecksumError( FileManager fileManager, ConnectionManager connectionManager )
		{
			_fileManager = fileManager;
			_connectionManager = connectionManager;
		}

		~ChecksumError()
		{
		}

		public void OnNewConnection( Connection connection )
		{
			_connection = connection;
			Connection.Callback cb = new Connection.Callback();
			cb.OnRead = OnRead;
			cb.OnDisconnect = OnDisconnect;
			connection.SetCallback( cb );

			byte[] buf = new byte[ 1 ];
			// Reads one leading byte into a buffer that is not used further. The call to OnRead
			// then handles any ids that have already arrived.
			connection.GetData( ref buf, 1, true );

			OnRead( connection );
		}

		private void OnRead( Connection connection )
		{
			byte[] buf = new byte[ 8 ];
			// Only whole 8-byte records are taken, so a partial tail stays buffered until the next
			// read. BitConverter decodes each id in the machine's byte order.
			while ( connection.GetDataSize() >= 8 )
			{
				connection.GetData( ref buf, 8, true );
				ulong fileId = BitConverter.ToUInt64( buf, 0 );
				File file;
				if ( _fileManager.GetFile( out file, fileId, false ) )
				{
					// Only an extension exactly equal to "xls" is ignored.
					if ( IOFile.GetExtension( file.GetFullPathName() ) == "xls" )
					{
						Logger.DebugOutput( "Ignoring checksum error for " + file.UniqueId + ", because it's an xls" );
					}
					else if ( _connectionManager.WorkspaceManager.CanModify( file ) )
					{
						file.CheckSum = string.Empty;
						Logger.DebugOutput( connection.GetConnectedPeer().UsernameAndDevice() + " reporting checksum error for " + file.UniqueId + ", updating on server" );
						file.UpdateOnServer();
					}
					else
					{
						Logger.DebugOutput( connection.GetConnectedPeer().UsernameAndDevice() + " reporting checksum error for read-only file " + file.UniqueId + ", resyncing from valid source" );
						file.SetSyncStatus( FileSyncStatus.SyncRequired, true );
					}
				}
				else
				{
					Logger.DebugOutput( "ChecksumError: File with id " + fileId + " not found!" );
				}
			}
		}

		private void OnDisconnect( Connection connection )
		{
			Logger.DebugOutput( "ChecksumError.OnDisconnect" );
			_connectionManager.OnFinishedWithConnection( connection );
		}
	}
}
