using System;
using System.IO;
using System.Xml;

#if !PCL
#if !MONO
#if !MONO_MAC
using Microsoft.Win32;
#endif
#endif
#endif

namespace WELVAVIA.X
{
	internal class StoredFileReceiver : StoredObjectReceiver<File, FileStream>
	{
	private DateTime			_lastUpdateTime;
	private ActiveFileTransfer 	_activeTransfer;
	private	long				_bytesStoredOnServer;

	public StoredFileReceiver( ConnectionManager connectionManager, long bytesStoredOnServer, ulong localPeerUniqueId, string privateKey ) : base( connectionManager, localPeerUniqueId, privateKey )
	{
		_bytesStoredOnServer = bytesStoredOnServer;
		_lastUpdateTime = DateTime.MinValue;
	}

	~StoredFileReceiver()
	{}

	public override	string	GetServerCommandName()
	{
		return "GetFile";
	}

	// Get a stream where the received file will go
	public override bool GetDestinationStream( out FileStream fileStream, File file )
	{
		fileStream = null;
		_lastUpdateTime = DateTime.MinValue;

		if( file.UniqueId == 0 )
		{
			Logger.DebugOutput( "StoredFileReceiver.GetDestinationStream - file deleted just before getting from server" );
			return false;
		}
		
		fileStream = new FileStream(file.GetFullPathName() + ".syn", FileMode.Create);
		if (fileStream != null)
		{
			return true;
		}
		else
		{
			Logger.Add("Unable to create temp .syn file while downloading from server " + file.GetFullPathName() + ".syn", true, false);
		}
		
		return false;
	}

	public override	void	OnServerError( File file )
	{
		_lastUpdateTime = DateTime.MinValue;
		if( file != null )
		{
			if( file.UniqueId != 0 )
			{
				file.Stored = false;
				file.MultiProxy = false;
				file.ChangedWhileOnline = false;
				
				IOFile.Delete( file.GetFullPathName() + ".stf.syn", false, false );
				
				if( _connectionManager.WorkspaceManager.NumOnlinePeers( file.TeamUniqueId ) > 0 )
				{
					file.SetSyncStatus( FileSyncStatus.SyncRequired, true );
				}
				else
				{
					file.SetSyncStatus( FileSyncStatus.NoOnlinePeers, true );
				}
				
				file.Save( 0 );

				if( _bytesStoredOnServer < file.FileSize )
				{
					_bytesStoredOnServer = 0;
				}
				else
				{
					_bytesStoredOnServer -= file.FileSize;
				}
			}
		}

		if( _activeTransfer != null )
		{
			_activeTransfer.Finished = true;
			_activeTransfer = null;
		}
	}

	public	override	string	GetTempFileName( File file )
	{
		return file.GetFullPathName() + ".stf.syn";
	}

	public	override	bool	GetResumePos( ref long resumePos, File file )
	{	
		resumePos = 0;
		if( IOFile.Exists( file.GetFullPathName() + ".stf.syn" ) )
		{
			resumePos = IOFile.GetSize( file.GetFullPathName() + ".stf.syn" );
		}
		return true;
	}

	// _currentFile received everything: fileStream is complete - now check md5 and close the file
	public	override	void	OnReceiveObject( FileStream oSharedObject, File file )
	{
		_activeTransfer.Finished = true;
		_activeTransfer = null;

		if( _bytesStoredOnServer < file.FileSize )
		{
			_bytesStoredOnServer = 0;
		}
		else
		{
			_bytesStoredOnServer -= file.FileSize;
		}
		
		oSharedObject.Dispose();
		oSharedObject = null;

		if( file.UniqueId == 0 )
		{
			Logger.DebugOutput( "StoredFileReceiver.OnReceiveObject - file deleted while downloading from server" );
			return;
		}

		file.Stored = false;
		IOFile.Delete( file.GetFullPathName() + ".stf.syn", false, false );
		
		// calc md5 checksum and compare it to the one of the server
		string md5;
		bool overrideIncorrectChecksum = false;
		Peer remotePeer;
		if( _connectionManager.WorkspaceManager.GetPeer( out remotePeer, file.SourcePeerUniqueId ) )
		{
			if( remotePeer.Version.CompareTo( "3.0.0.000.000" ) < 0 )
			{
				md5 = IOFile.GetMd5CheckSumOverlapped( file.GetFullPathName() + ".syn", false );
			}
			else
			{
				md5 = IOFile.GetMd5CheckSumOverlapped( file.GetFullPathName() + ".syn", true );
			}
		}
		else
		{
			md5 = IOFile.GetMd5CheckSumOverlapped( file.GetFullPathName() + ".syn", false );
			overrideIncorrectChecksum = true;
		}
		
		// if the xls has an incorrect checksum, it might just need cloning (since its save approach is to read the whole file in and destroy its internal pointers as it writes it)
		if( file.CheckSum.ToLower() == md5.ToLower() || (overrideIncorrectChecksum == true && IOFile.GetSize( file.GetFullPathName() + ".syn" ) == file.FileSize && IOFile.GetExtension( file.Filename ).ToLower() == "xls" ) ) 
		{
			file.MakeBackupIfNeccessary();
			if( IOFile.Rename( file.GetFullPathName() + ".syn", file.GetFullPathName(), 0, false ) == false )
			{
				file.OnUpdateFileLocked();
			}
			else
			{
				Logger.DebugOutput( "Synced from server: " + file.UniqueId.ToString() );
				
				file.SetSyncStatus( FileSyncStatus.InSync, true );
			
				file.NotifyGuiFileSystem( new ModifiedItem() { Action = FileNotifyAction.FILE_ACTION_SYNCED, Name = file.Filename, ActionTime = Utilities.UInt64UtcNow(), UniqueId = file.UniqueId, TeamUniqueId = file.TeamUniqueId } );
			}
		}
		else
		{
			Logger.Add( "StoredFileReceiver.OnReceiveObject - MD5 checksum mismatch " + file.Filename, true, false );
			
			IOFile.Delete( file.GetFullPathName() + ".syn", true, false );

			if( IOFile.Exists( file.GetFullPathName() ) == false )
			{
				file.CreatePlaceholderFile();
			}
			
			file.OnIncorrectChecksum();
		}

		// save it the new checksum as it gets lost when synced from server
		file.Save( 0 );
	}

	public	override	void	OnReceiveObjectProgress( File file, long bytesReceived, long objectSize )
	{
		if( file.SyncStatus == FileSyncStatus.InSync )
		{
			_lastUpdateTime = DateTime.MinValue;
			file.SyncStatus = FileSyncStatus.SyncInProgress;
		}
			
		if( _activeTransfer == null )
		{
			_activeTransfer = new ActiveFileTransfer( objectSize );
			_activeTransfer.Filename = file.GetFullPathName();
			_activeTransfer.Direction = TransferDirection.DownloadTransfer;
			_activeTransfer.TeamUniqueId = file.TeamUniqueId;
			_activeTransfer.PeerUniqueId = 0;

			if( file.MultiProxy )
			{
				_activeTransfer.ConnectionType = TransferType.MultiProxyTransfer;
			}
			else
			{
				_activeTransfer.ConnectionType = TransferType.ServerRelayTransfer;
			}
					
			ActiveTransferEvent eventData = new ActiveTransferEvent();
			eventData.Event = EventType.ActiveTransferStarted;
			eventData.ActiveTransfer = _activeTransfer;
			
			file.ActiveTransferStarted( eventData );
		}
		
		_activeTransfer.TotalDataTransferred( bytesReceived );
	}

	public	override	bool	ShouldDownload( File file )
	{
		if( file.UniqueId == 0 )
		{
			return false;
		}
		
		if( file.SyncStatus == FileSyncStatus.OnDemand )
		{
			return false;
		}
		
		if( file.SyncStatus == FileSyncStatus.Paused )
		{
			return false;
		}
		
		if( file.Stored == true )
		{
			if( file.SyncStatus == FileSyncStatus.InSync || file.SyncStatus == FileSyncStatus.NoOnlinePeers )
			{
				file.SyncStatus = FileSyncStatus.SyncInProgress;
				file.Save( 0 );
				return true;
			}
		}
		
		return false;
	}

	public	TransferQueueStatus GetTransferStatus()
	{
		TransferQueueStatus	status = new TransferQueueStatus();
		
		status.Files = _downloadObjects.Count;
		foreach( File file in _downloadObjects )
		{
			status.Bytes += file.FileSize;
		}
		
		return status;
	}
	}
}
