using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using sdsys = System.Diagnostics;
using System.Xml;
using XamarinConnector;
#if MONO_MAC
using AppKit;
using Foundation;
#else
using UIKit;
#endif

namespace WELVAVIA.X
{
	public abstract class StoredObjectReceiver <TStoredObject, TOutputStream> where TStoredObject : UniqueIdBase where TOutputStream : Stream
	{
	public enum State
	{
		Idle,
		WaitForConnect,
		SendDownloadObjectsXmlRequest,
		ReceiveXmlResponse,
		SendObjectRequest,
		ReceiveObjectResponse,
		ReceiveObjectHeader,
		ReceiveObject
	}

	private	State					_state;
	private string 					_storedObjectName;
	private FileStream				_storedObjectFileStream;
	private	long					_resumePos;

	private ulong					_localPeerUniqueId;
	private	string					_privateKey;

	protected StoredObjectReceiveHeader 	_header;
	protected Connection					_connection;
	protected long							_totalBytesReceived;
	protected TStoredObject					_currentObject;
	protected LinkedList<TStoredObject>		_downloadObjects;
	protected ConnectionManager				_connectionManager;

	public StoredObjectReceiver( ConnectionManager connectionManager, ulong localPeerUniqueId, string privateKey )
	{
		_connectionManager = connectionManager;
		_localPeerUniqueId = localPeerUniqueId;
		_privateKey = privateKey;
		_state = State.Idle;
		_totalBytesReceived = 0;
		_resumePos = 0;
		_downloadObjects = new LinkedList<TStoredObject>();
	}

	~StoredObjectReceiver()
	{
	}

	public void GetFromServer( TStoredObject storedObject )
	{
		bool	found = false;
		foreach( TStoredObject o in _downloadObjects )
		{
			if( o.UniqueId == storedObject.UniqueId )
			{
				found = true;
			}
		}
		
		if( found == false )
		{
			_downloadObjects.AddLast( storedObject );
		}
				
		Start();
	}

	public void HandleObjectDeleted( TStoredObject storedObject )
	{
		_downloadObjects.Remove( storedObject );
		if( (object)_currentObject == (object)storedObject )
		{
			_currentObject = null;
			Reset();
			Start();
		}
	}

	public void Start()
	{
		if( _state == State.Idle && _downloadObjects.Count > 0 && _connectionManager.IsOnline() )
		{
			Connection.Callback callback = new Connection.Callback();
			callback.OnConnect = new Connection.ConnectionEventHandler( OnConnect );
			callback.OnDisconnect = new Connection.ConnectionEventHandler( OnDisconnect );
			callback.OnRead = new Connection.ConnectionEventHandler( OnRead );
			callback.OnWrite = new Connection.ConnectionEventHandler( OnWrite );
			callback.OnConnectTimeout = new Connection.ConnectionEventHandler( OnConnectTimeout );
			callback.OnReadTimeout = new Connection.ConnectionEventHandler( OnReadTimeout );
			callback.OnWriteTimeout = new Connection.ConnectionEventHandler( OnWriteTimeout );
			callback.ClassName = "StoredObjectReceiver";
			
			_state = State.WaitForConnect;
			_connectionManager.GetNewServerConnection( callback );
		}
	}

	public	virtual	string	GetTempFileName( TStoredObject obj )
	{
		return Utilities.GetTempPathName();
	}

	public	virtual	bool	GetResumePos( ref long resumePos, TStoredObject file ) 
	{	
		return false; 
	}

	public	virtual	void	OnReceiveObjectProgress( TStoredObject obj, long bytesReceived, long objectSize )
	{
	}

	public	virtual	bool	ShouldDownload( TStoredObject obj )
	{
		return true;
	}

	public	abstract	string					GetServerCommandName();
	public	abstract	bool					GetDestinationStream( out TOutputStream stream, TStoredObject obj );
	public	abstract	void					OnServerError( TStoredObject obj );
	public	abstract	void					OnReceiveObject( TOutputStream oSharedObject, TStoredObject obj );

	private void OnConnect( Connection connection )
	{
		_connection = connection;
		_state = State.SendDownloadObjectsXmlRequest;
		OnWrite( _connection );
	}	

	private	bool	GetNextObject()
	{
		if( _downloadObjects.Count == 0 )
		{
			_currentObject = null;
			Reset();
			return false;
		}
		
		if( _storedObjectFileStream != null )
		{
			_storedObjectFileStream.Dispose();
			_storedObjectFileStream = null;
		}
		
		while( _downloadObjects.Count > 0 )
		{
			_currentObject = _downloadObjects.First.Value;
			_downloadObjects.RemoveFirst();

			if( ShouldDownload( _currentObject ) )
			{
				_totalBytesReceived = 0;
				_resumePos = 0;
				_state = State.SendObjectRequest;
				OnWrite( _connection );
				return true;
			}
		}

		_currentObject = null;
		Reset();
		return false;
	}

	private void OnWrite( Connection connection )
	{
		switch( _state )
		{
		case State.SendDownloadObjectsXmlRequest:
			{
				if( SendDownloadObjectsXmlRequest() == false )
				{
					_state = State.SendDownloadObjectsXmlRequest;
				}
				else
				{	
					_connection.SetReadTimeout( 100000 );
					_state = State.ReceiveXmlResponse;
					
					if( _connection.GetDataSize() != 0 )
					{
						OnRead( _connection );
					}

					if( _state == State.SendObjectRequest )
					{
						goto case State.SendObjectRequest;
					}
				}
			}
			break;
	
		case State.SendObjectRequest:
			{
				if( SendObjectRequest() == false )
				{
					OnServerError( _currentObject );
					Reset();
					Start();
				}
				else
				{
					_connection.SetReadTimeout( 100000 );
					_state = State.ReceiveObjectResponse;
				}
			}
			break;

		default:
			{
				Logger.Add( "StoredObjectReciever.OnWrite() called with invalid state " + _state.ToString(), true, false );
			}
			break;
		}
	}

	private void OnRead( Connection connection )
	{
		if( _state == State.ReceiveXmlResponse )
		{
			if( ReceiveXmlResponse() == true )
			{
				GetNextObject();
			}
		}
		else
		{
			Logger.Add( "StoredObjectReciever.OnRead() called with invalid state " + _state.ToString(), true, false );
		}
	}

	private void OnReadFilter( Connection connection, byte[] data, int dataSize )
	{
		bool error = false;
		byte[] buf = Utilities.SubArray( data, 0, dataSize );

		switch( _state )
		{
		case State.ReceiveObjectResponse:
			{
				if( ReceiveObjectResponse( ref buf, ref error ) == false )
				{
					_state = State.ReceiveObjectResponse;
					return;
				}
				
				if( _state == State.Idle || error == true )
				{
					// _currentFile was deleted while being downloaded from server
					return;
				}
			}
			goto case State.ReceiveObjectHeader;

		case State.ReceiveObjectHeader:
			{
				if( ReceiveObjectHeader( ref buf ) == false )
				{
					_state = State.ReceiveObjectHeader;
					_connection.SetReadTimeout( 60000 );
					return;
				}
			}
			goto case State.ReceiveObject;
			
		case State.ReceiveObject:
			{
				if( ReceiveObject( ref buf ) == false )
				{
					_state = State.ReceiveObject;
					_connection.SetReadTimeout( 60000 );
					return;
				}
				
				GetNextObject();
				return;
			}

		default:
			{
				Logger.Add( "StoredObjectReciever.OnReadFilter() called with invalid state " + _state.ToString(), true, false );
			} break;
		}
	}


	private	bool	SendDownloadObjectsXmlRequest()
	{
		XmlDocument document = new XmlDocument();
		XmlElement messageElement = document.CreateElement( "REQUEST" );
		document.AppendChild( messageElement );
		messageElement.SetAttribute( "Command", GetServerCommandName() );	
		string		xmlString = "<XML>" + document.InnerXml + "</XML>";
		byte[]		buffer = Encoding.UTF8.GetBytes( xmlString );
		
		return _connection.Send( buffer, null, true, false, null, true );
	}

	private bool ReceiveXmlResponse()
	{
		XmlDocument	document = new XmlDocument();
		XmlElement	xml = _connection.ExtractXmlResponse( document );

		if( xml != null )
		{
			long	status = long.Parse( xml.GetAttribute( "Status" ) );
			if( status == 1 )
			{
				Connection.Callback callback = new Connection.Callback();
				callback.OnReadFilter = new Connection.ConnectionFilterEventHandler( OnReadFilter );
				_connection.UpdateCallback( callback );

				return true;
			}
			else
			{
				Logger.Add( "Cannot get storedObject from server, server response: " + xml.GetAttribute( "Message" ), true, false );
				GetNextObject();
			}
		}

		return false;
	}

	private	bool	SendObjectRequest()
	{
		byte[]		buffer = new byte[ 16 ];
		int			offset = 0;
		Buffer.BlockCopy( BitConverter.GetBytes( _currentObject.UniqueId ), 0, buffer, offset, 8 );
		offset += 8;

		if( GetResumePos( ref _resumePos, _currentObject ) == true)
		{
			Buffer.BlockCopy( BitConverter.GetBytes( _resumePos ), 0, buffer, offset, 8 );
			offset += 8;
		}

		Logger.DebugOutput( "Requesting item " + _currentObject.UniqueId.ToString() + " from server." );
		return _connection.Send( buffer ) != 0;
	}

	private bool ReceiveObjectResponse( ref byte[] buf, ref bool error )
	{
		if( _state == State.ReceiveObjectResponse )
		{
			byte	fileExists = buf[ 0 ];
			buf = Utilities.SubArray( buf, 1, buf.Length-1 );

			if( fileExists == 1 )
			{
				if( _currentObject.UniqueId != 0 )
				{
					_storedObjectName = GetTempFileName( _currentObject );
					Directory.CreateDirectory( IOFile.GetFolder( _storedObjectName ) );
					_storedObjectFileStream = new FileStream( _storedObjectName, FileMode.Append );
					_totalBytesReceived = _resumePos;
				}
				else
				{
					Logger.DebugOutput( "StoredObjectReceiver.ReceiveObjectResponse() - item has been deleted" );
					Reset();
					Start();
					error = true;
				}
			}
			else
			{
				Logger.DebugOutput( "StoredObjectReceiver.ReceiveObjectResponse() - server doesn't have storedObject " + _currentObject.UniqueId.ToString() );
				TStoredObject	obj = _currentObject;
				_currentObject = null;
				OnServerError( obj );
		
				return !GetNextObject();
			}
		}
		else
		{
			Logger.DebugOutput( "StoredObjectReceiver.ReceiveObjectResponse() - received read completion before write completion" );
		}
		
		return true;
	}

	private bool ReceiveObjectHeader( ref byte[] buf )
	{
		int	headerSize = Utilities.SizeOfStruct<StoredObjectReceiveHeader>();
				
		if( buf.Length >= headerSize )
		{
			_header = Utilities.ArrayToStruct<StoredObjectReceiveHeader>( Utilities.SubArray( buf, 0, headerSize ), 0 );
			buf = Utilities.SubArray( buf, headerSize, buf.Length-headerSize );
			return true;
		}
		
		return false;
	}

	private	bool	ReceiveObject( ref byte[] buf )
	{
		if( buf.Length > 0 )
		{
			_storedObjectFileStream.Write( buf, 0, buf.Length );
			_totalBytesReceived += buf.Length;
			buf = null;
	
			OnReceiveObjectProgress( _currentObject, _totalBytesReceived, _header.StoredObjectSize );
			
			if( _totalBytesReceived == _header.StoredObjectSize )
			{
				_storedObjectFileStream.Dispose();
				_storedObjectFileStream = null;

				UnpackStoredObject();

				return true;
			}		
		}
		
		return false;
	}

	private	bool UnpackStoredObject()
	{
		FileStream fileStream = null;
		FileStream	decryptedStream = null;

		try
		{
			fileStream = new FileStream( _storedObjectName, FileMode.Open, FileAccess.Read );


			string	decryptedFileName = Utilities.GetTempPathName();
			decryptedStream = new FileStream( decryptedFileName, FileMode.Create );

			Decrypt		decrypt = new Decrypt();
			bool gotHeader = false;
			byte[]		numRsaReceipents = new byte[ 4 ];

			for( ulong i = 0; i < _header.NumPeers; i++ )
			{
				fileStream.Read( numRsaReceipents, 0, numRsaReceipents.Length ); 
				UInt32	peerUniqueId = BitConverter.ToUInt32( numRsaReceipents, 0 );

				if( _localPeerUniqueId == peerUniqueId || peerUniqueId == 5 )
				{
					byte[] rsaHeader = new byte[ 128 ];
					int	rsaHeaderSize = 128;
					
					fileStream.Read( rsaHeader, 0, rsaHeaderSize );
					
					byte[] cleaned = decrypt.RsaDecrypt( rsaHeader, _privateKey );
					
					if( cleaned != null )
					{
						if( peerUniqueId != 5 )
						{
							decrypt.Reset( cleaned, "", true );
							gotHeader = true;
						}
						else
						{
							RSABLOCK	rsa = new RSABLOCK( cleaned );
							ulong	actualPeerUniqueId;

							if( rsa.UserUniqueId == 5 )
							{
								actualPeerUniqueId = rsa.RealUniqueId;
							}
							else
							{
								actualPeerUniqueId = rsa.UserUniqueId;
							}

							if( _localPeerUniqueId == actualPeerUniqueId )
							{
								decrypt.Reset( rsa.SymmetricKey, "", true );
								gotHeader = true;
							}
						}
					}
				}
				else
				{
					fileStream.Position += 128; 
				}
			}
			
			if( gotHeader == false )
			{
				Logger.Add( "UnpackStoredObject() - didn't find rsaHeader", true, false );
				OnServerError( _currentObject );
				return false;
			}
			
			byte[] buf = new byte[ 4096 ];
			while( true )
			{
				int read = fileStream.Read( buf, 0, 4096 );
				decrypt.Push( buf, read, false );
				int afterCrypt = decrypt.Pop( ref buf, 4096 );
				decryptedStream.Write( buf, 0, afterCrypt );
				if( read == 0 )
					break;
			}
	
			decryptedStream.Dispose();
			decryptedStream = null;

			fileStream.Dispose();
			fileStream = null;
			
			TOutputStream				oSharedObject;

			if( GetDestinationStream( out oSharedObject, _currentObject ) == false )
			{
				OnServerError( _currentObject );
				return false;
			}
			
			Stream tfileStream = new FileStream( decryptedFileName, FileMode.Open, FileAccess.Read );
			byte[] tdata = new byte[ tfileStream.Length ];
			tfileStream.Read( tdata, 0, (int)tfileStream.Length );

			byte[]	decompressedData;
			Utilities.DecompressData( tdata, out decompressedData );
			
			oSharedObject.Write( decompressedData, 0, decompressedData.Length );
			tfileStream.Dispose();

			OnReceiveObject( oSharedObject, _currentObject );
			IOFile.Delete( decryptedFileName, false, false );
			IOFile.Delete( _storedObjectName, false, false );
		
			return true;
		}

		catch
		{
			Logger.DebugOutput( "Error unpacking stored object" );
			OnServerError( _currentObject );
		}
		finally
		{
			if( fileStream != null )
			{
				fileStream.Dispose();
				fileStream = null;
			}
			
			if( decryptedStream != null )
			{
				decryptedStream.Dispose();
				decryptedStream = null;
			}
		}
		
		return false;
	}

	private void OnDisconnect( Connection connection )
	{
		Logger.DebugOutput( "StoredObjectReceiver.OnDisconnect()" );

		if( _state != State.Idle )
		{
			if( _connection != null && connection != _connection )
			{
				connection.SetComplete( true );
			}
			else
			{
				Reset();
				Start();
			}
		}
	}

	private void OnWriteTimeout( Connection connection )
	{
		Logger.DebugOutput( "StoredObjectReceiver.OnWriteTimeout()" );
	}

	private void OnReadTimeout( Connection connection )
	{
		Logger.DebugOutput( "StoredObjectReceiver.OnReadTimeout()" );
		if( connection != _connection )
		{
			connection.SetComplete( true );
		}
		else
		{
			OnServerError( _currentObject );
			Reset();
			Start();
		}
	}

	private void OnConnectTimeout( Connection connection )
	{
		Logger.DebugOutput( "StoredObjectReceiver.OnConnectTimeout()" );
	}

	private void Reset()
	{
		_state = State.Idle;
		if( _currentObject != null )
		{
			if( _currentObject.UniqueId != 0 )
			{
				_downloadObjects.AddLast(_currentObject);
			}
			_currentObject = null;
		}
		
		ConnectionManager.Instance.OnFinishedWithConnection( _connection );
		_connection = null;

		if( _storedObjectFileStream != null )
		{
			_storedObjectFileStream.Dispose();
			_storedObjectFileStream = null;
		}
		
		IOFile.Delete( _storedObjectName, false, false );
		_totalBytesReceived = 0;
		_resumePos = 0;
	}
	}
}
