/*
 * Serves a connection on which a peer reports files that failed checksum verification.
 * OnNewConnection installs read and disconnect callbacks, drops one leading byte and then drains
 * what is already buffered. OnRead takes 8-byte file ids and, for each known file, ignores xls
 * files, clears the stored checksum and re-uploads files the workspace lets this side modify, and
 * marks the rest for resync. On disconnect the connection goes back to the connection manager.
 */
using System;

namespace WELVAVIA.X
{
	class ChecksumError
	{
		private Connection _connection;

		private FileManager _fileManager;
		private ConnectionManager _connectionManager;

		public ChecksumError (FileManager fileManager, ConnectionManager connectionManager)
		{
			_fileManager = fileManager;
			_connectionManager = connectionManager;
		}

		~ChecksumError()
		{
		}

		public void OnNewConnection (Connection connection)
		{
			_connection = connection;

			Connection.Callback cb = new Connection.Callback ();
			cb.OnRead = this.OnRead;
			cb.OnDisconnect = this.OnDisconnect;


			connection.SetCallback (cb);

			byte[] buf = new byte[1];

			connection.GetData (ref buf, 1, true);

			// Handles ids that arrived along with the leading byte.
			OnRead (connection);
		}

		void OnRead (Connection connection)
		{
			byte[] buf = new byte[8];
			// Only whole 8-byte ids are taken; a shorter remainder is left in the connection for a
			// later read.
			while (connection.GetDataSize() >= 8) {

				connection.GetData (ref buf, 8, true);
				UInt64 fileId = BitConverter.ToUInt64 (buf, 0);

				File file;
				Boolean found = _fileManager.GetFile (out file, fileId, false);
				if (found) {
					if (IOFile.GetExtension(file.GetFullPathName()) == "xls") {
						Logger.DebugOutput ("Ignoring checksum error for " + file.UniqueId + ", because it's an xls");
					} else {
						if (_connectionManager.WorkspaceManager.CanModify (file)) {
							file.CheckSum = "";
							Logger.DebugOutput (connection.GetConnectedPeer().UsernameAndDevice() + " reporting checksum error for " + file.UniqueId + ", updating on server");
							file.UpdateOnServer ();
						} else {
							Logger.DebugOutput (connection.GetConnectedPeer().UsernameAndDevice() + " reporting checksum error for read-only file " + file.UniqueId + ", resyncing from valid source");

							file.SetSyncStatus (FileSyncStatus.SyncRequired, true);
						}
					}

				} else {
					Logger.DebugOutput ("ChecksumError: File with id " + fileId + " not found!");
				}
			}
		}

		void OnDisconnect(Connection connection)
		{
			Logger.DebugOutput ("ChecksumError.OnDisconnect");
			_connectionManager.OnFinishedWithConnection (connection);
		}
	}
}
