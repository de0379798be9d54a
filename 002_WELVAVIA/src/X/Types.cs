using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;


namespace WELVAVIA.X
{
    #region "Structures"

	/// <summary>
	/// Explicit offsets pin this layout to the peer's binary packet, so moving or retyping a field
	/// changes the bytes on the wire.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
    struct ADD_RESPONSE64
    {
        [FieldOffset(0)]
        public byte TaskType;	//getting alignment to match C++ structure right required lots of experimentation
        /// <summary>
        /// Bytes 1 to 7 are padding, placing each ulong on an 8 byte boundary and making the packet
        /// 32 bytes long.
        /// </summary>
        [FieldOffset(8)]
        public ulong FileUniqueId;
        [FieldOffset(16)]
        public ulong FileSize;
        [FieldOffset(24)]
        public ulong StartPos;
    };

    /// <summary>
    /// P2P Invitation type. These are used in the GetInvitations() call.
    /// </summary>
    public enum InvitationType
    {
        InvitationTypeSent = 0,
        InvitationTypeReceived
    }

    /// <summary>
    /// Status of a file. This is more fundamental than the sync status and is about whether the file on disk is in sync or not
    /// </summary>
    public enum FileSyncStatus
    {
        SyncRequired = 0,
        SyncInProgress,
        InSync,
        SyncError,
        /// <summary>
        /// The values 5 and 7 are set explicitly, so 4 and 6 are unused; a member added before
        /// these would not move them.
        /// </summary>
        NoOnlinePeers = 5,
        Ignored = 7
    }
    public enum LongOperationType
	{
        FolderDelete      = 0,
        FolderRename      = 1,
        TeamDelete        = 2
    };	// long operation types. These are used to store the status of a lengthy operation

    //the file action codes
    public enum FileNotifyAction
    {
        FILE_ACTION_ADDED				= 1,
        FILE_ACTION_REMOVED				= 2,
        FILE_ACTION_MODIFIED			= 3,
        FILE_ACTION_RENAMED_OLD_NAME	= 4,
        FILE_ACTION_RENAMED_NEW_NAME	= 5,
        /// <summary>
        /// Codes 1 to 5 are fixed and -1 marks a value outside that set, so the numbers must stay
        /// as they are.
        /// </summary>
        FILE_ACTION_INVALID				= -1
    };
    /// <summary>
    /// Constants for the forms of transfer that can be initiated by a peer
    /// </summary>
	public enum TransferType
	{
		DirectTransfer,
		ProxyTransfer,
		StuntTransfer,
		MultiProxyTransfer,
        ServerRelayTransfer
	};	// what sort of transfer is this?

	/// <summary>
	/// Type of transfer for transfer progress event details.
	/// </summary>
	public enum TransferDirection
	{
		DownloadTransfer = 0,
		UploadTransfer
	};

    /// <summary>
	/// Operation on a prolem file to perform
	/// </summary>
    public enum FileOperation
    {
        ModifyOperation,
        RenameOperation,
        MoveOperation,
        DeleteOperation,
        AddOperation,
        UnsetReadOnlyOperation
    };

    public struct HTTP_TEAM_INFO
    {
        public ulong UniqueId;
        public string Name;
        public string SharePath;
        public byte AcceptJoin;
    }
    public struct HTTP_PROXY_INFO
    {
        public uint ProxyUserUniqueId;
        public uint ConnectionUniqueId;  
        public bool Status;
        
     }
     public struct HTTP_USER_INFO
    {     
        public ulong UniqueId;
        public ulong TeamUniqueId; 
        public string Email;              
        public string Name;
        public string Password;
        public string Team;
        public string Device;
        public string Key;
        public bool Start;
        public bool Existing;
        public bool DeletePrevious;
    }
    public struct HTTP_FILE_INFO
    {
        public string Filename;
        public ulong UniqueId;
        public ulong TeamUniqueId;  
        public string ModifiedDate;      
        public bool CheckOut;
        public long Version;
        public long FileSize;
        public long DiffFileSize;
        public string CheckSum;
    }
    /// <summary>
    /// Event that is returned from WaitForEvent()
    /// </summary>
    public enum EventType
    {
        NoEvent = 0,

        FileAdded,
        FileChanged,
        FileDeleted,
        FileProgressChanged,
        TotalProgressChanged,

        PeerAdded,
        PeerChanged,
        PeerDeleted,

        TeamAdded,
        TeamChanged,
        TeamDeleted,
        TeamUnreadChanged,
        
        //invitation events
        InvitationReceived,
        InvitationAccepted,
        InvitationRejected,
        InvitationDeleted,

        //server events
        ServerConnected,
        ServerDisconnected,

        //other events
        AsyncErrorOccurred,
        Alert,
        MinVersionChanged,

        GuiQuestion,
        TrialExpired,
        RegistrationExpired,
        
        //File Problem events
        ProblemFileAdded,
        /// <summary>
        /// The order of these members fixes their numbers, so new events belong at the end to keep
        /// existing values unchanged.
        /// </summary>
        ProblemFileChanged,
        ProblemFileDeleted,

        //SyncFolder events
        FolderAdded,
        FolderChanged,
        FolderDeleted,

        //Messaging events
        MessageReceived,
        MessageSent,
        MessageStored,

        FileSynced,
        FileNoOnlinePeers,

        EmailConfirmed,
        LocalPeerDeleted,
        ListeningPortChanged,
        ActiveTransferStarted,
        IllegalFileChange,
        NetworkSizeWarning,
        NetworkSizeExceeded,
        FileSyncStatus,
        FileSystem
        
    };
    public enum LogLevel
    {
        NoLogging,			//just in case we want this
        ErrorLogging,		//captures fatal errors only
        DebugLogging		//for limited extra debug information. no verbosity here
        
    };	// logging levels
    /// <summary>
    /// Type of peer to peer connection made
    /// </summary>
    public enum ConnectionType
    {
	    DirectConnection = 0,
	    ProxyRequestConnection = 1,
        ProxyResponseConnection = 2,
        StuntSendConnection = 3,
	    StuntReceiveConnection = 4,
        DirectServerConnection = 5,
	    StuntRequestConnection = 6,
        StuntRespondConnection = 7
    }
    /// <summary>
    /// State of a P2P conneciton.
    /// </summary>
    public enum ConnectionState
    {
	    Closed = 0,
             Connecting,
             Connected,
             Disconnecting,
	    ConnectingOverStunt,
	    AwaitProxyResponse	
    }
    public enum OverSizeAction
    {
        WarnOnly = 0,
        MoveFile,
        DeleteFile,
        Unused,
        IgnoreOverLimit,
        Max
    };

    /// <summary>
    /// File.SyncType of a file that was created on this peer.
    /// </summary>
    public enum SyncType_enum
    {
        Master = 1
    }

    /// <summary>
    /// Pack = 1 removes padding, so this packs to 9 bytes: a 1 byte command and then two 4 byte
    /// ints at offsets 1 and 5.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Match
    {
        public byte Command;
        public int FilePosition;
        public int Size;
    };	// a matching block
    [StructLayout(LayoutKind.Explicit)]
    internal struct QUERY_FILES_RESPONSE
    {
        [FieldOffset(0)]
        public byte TaskType;	//getting alignment to match C++ structure right required lots of experimentation
        /// <summary>
        /// TaskType is followed by 3 bytes of padding so the count starts on a 4 byte boundary,
        /// giving an 8 byte structure.
        /// </summary>
        [FieldOffset(4)]
        public uint NumFiles;
    };

	public delegate void CheckOutHandler(string s1, string s2);
	/// <summary>
	/// conn defaults to null, so callers that have no existing connection can leave it out.
	/// </summary>
	public delegate void STUNTCompleteCallback(System.Net.Sockets.Socket socket, ulong peerId, Connection conn = null);
    public delegate void STUNTLoggingCallback(string message);

    /// <summary>
    /// The DELAY values are in milliseconds; the ATTEMPTS, SIZE and ACCEPTABLE values are counts or
    /// thresholds.
    /// </summary>
    enum STUNT_CONSTANTS : int
    {
	    MAX_CONNECTION_ATTEMPTS = 1,
	    FAILED_CONNECTION_DELAY = 500,
	    LOGIN_REQUIRED = 1,
	    MAX_MAPPING_ATTEMPTS = 3,
	    FAILED_MAPPING_DELAY = 500,
	    MAPPING_SAMPLE_SIZE = 5,
	    INDEPENDENT_ACCEPTABLE = 8,
	    CONNECTION_ACCEPTABLE = 7,
	    /// <summary>
	    /// Retrying after a failure waits 3000 ms, which is six times FAILED_CONNECTION_DELAY.
	    /// </summary>
	    RETRY_DELAY = 3000
    }		//	in milliseconds
    // constants for STUNT

    public enum STUNT_RESPONSE
    {
        STUNT_OK = 0, 
        STUNT_TRYAGAIN, 
        STUNT_REJECTED 
    }
    public enum STUNT_MAPPING_TYPE
    {
        NB_UNKNOWN = 0, 
        NB_INDEPENDENT, 
        NB_CONNECTION 
    } // NAT behaviours

	public enum STUNT_CONNECTION_STATUS
    {
		CONNECTION_FAILED = 0,
		CONNECTION_SUCCEEDED,
		CONNECTION_DELAYED,
		CONNECTION_RETRY
	};	// the connection status that gets reported
    /// <summary>
    /// Same layout as the response below: a one byte task type, 7 bytes of padding and an 8 byte
    /// peer id, 16 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] 
    struct PEER_DISCOVER64
    {
        [FieldOffset(0)]
        public byte TaskType;	//getting alignment to match C++ structure right required lots of experimentation
        [FieldOffset(8)]
        public ulong PeerUniqueId;
    };
   [StructLayout(LayoutKind.Explicit)] 
    struct PEER_DISCOVER_RESPONSE64
    {
        [FieldOffset(0)]
        public byte TaskType;	//getting alignment to match C++ structure right required lots of experimentation
        [FieldOffset(8)]
        public ulong PeerUniqueId;
    };
    [StructLayout(LayoutKind.Explicit)]
   struct SYNC_RESPONSE64
   {
       [FieldOffset(0)]
       public byte TaskType;	//getting alignment to match C++ structure right required lots of experimentation
       [FieldOffset(8)]
       public ulong FileUniqueId;
       /// <summary>
       /// Version is a 4 byte uint, but Size still starts at offset 24, leaving bytes 20 to 23 as
       /// padding.
       /// </summary>
       [FieldOffset(16)]
       public uint Version;
       [FieldOffset(24)]
       public ulong Size;
   };
    public delegate void CheckInHandler();
    public delegate void LoggerHandler(string filename);
    public delegate void RemoteCheckInHandler();
    /// <summary>
    /// renameEvent defaults to null, so callers pass it only for a rename.
    /// </summary>
    public delegate void FolderChangeHandler( System.IO.FileSystemEventArgs changeEvent, ulong actionTime, System.IO.RenamedEventArgs renameEvent = null);
    public delegate void PeerEventHandler(Peer peer);
	public delegate void PeerTeamEventHandler(Peer peer, Team team);
	public delegate void TeamEventHandler(Team team);
	public delegate void MarkUnreadHandler(MarkUnread markUnread);
	public delegate bool TeamTypeFunction(Team team);
    public enum P2PInvitationType
    {
        Sent = 0,
	    Received
    }
	public enum CompletionPacketType
	{
		/// <summary>
		/// These values must match the task codes used elsewhere, since Read and Write share
		/// numbers with those defines.
		/// </summary>
		Read			= 0,    //the same as define TaskBacklogRead
        Write			= 1,    //the same as define TaskBacklogWrite
		Connect			= 2,    //special case to inform the port threadpool that we have achieved a TCP connection
		Disconnect		= 3,	//special case to inform the port threadpool that this connection has dropped
        CrossThreadCall = 4,    //special case to have the port threadpool call a function in a client thread
        Shutdown		= 5,    //special case to tell the threadpool to cleanly shut down
		Unknown			= 6,    //unknown ... 
	};	// packet type that gets put on the completion port queue


	public enum ProxyState
	{
        SendXmlToServer = 0,
		WaitForResponse = 1,
        Connected = 2
	};	// so a client knows what the proxy server is doing
    /// <summary>
    /// Communication type to identify between a direct peer connection or a proxy connection
	/// </summary>
    public enum PeerConnectionType
    {
	    InProgress = 0, 
	    Direct,
	    Proxy,
	    Stunt
    }
    /// <summary>
    /// return codes that go to the GUI when we do an async operation
    /// </summary>
    public enum P2PError
	{
		Success = 0,
		UsernameExists,
		UnknownUser,
		TeamExists,
		InvalidTeam,
		InvalidFile,
		FileExists,
		UserAlreadyInvited,
		UserNotInvited,
		UserAlreadyOnTeam,
		InvalidLogon,
        InvalidCharacters,
        InvalidServerResponse,
        ServerTimeout,
        ServerReturnedUnknownError,
        ServerTransactionDisconnected,
        InvalidParameterError,
        ServerNotConnected,
        ObjectNotRetrieved,
        FileLocked,
        ServerAlreadyConnected,
        ServerAlreadyDisconnected,
        TrialFinished,
        InvalidActivationKey,
        ErrorSendingEmail,
        MissingSharedFolder,
        AlreadyStarted, 
        NoNetwork,
        LoginAlreadyInProgress,
        AddressAlreadyDefined
    };	//end of return codes

	public enum ProblemFileResult
	{
		Success = 0,
		Fail,
		NotShared,
		AlreadySolved,
		FileNotShared,
		FileDoesNotExist,
		QueuedToSync,
		FileIgnored,
		NoPeers,
		InvalidOperation
	};	//end of problem file return codes
	/// <summary>
	/// The possible types of operation that cause a problem file.
	/// </summary>
	public enum ProblemOperation
	{
		NoProblem = 0,
		RenameFileLocked,
		MoveFileLocked,
		DeleteFileLocked,
		UpdateFileLocked,
		IncorrectChecksum,
		ConflictRename,
		DeleteFolderLocked,
		AddFileLocked,
		FilenameTooLong
	};	// end of problem operations


    public struct StoredObjectReceiveHeader
    {
        public ulong UniqueId;
        public uint NumPeers;
        public long StoredObjectSize;
    };

    public struct StoredFileHeader
    {
       public ulong FileUniqueId;
       public ulong TeamUniqueId;
       public ushort Version;
       public ushort SyncStore;
       public long StoredObjectSize;
       public uint NumPeers;
    };
    public struct StoredMessageHeader
    {
        public ulong MessageUniqueId;
        public long StoredObjectSize;
        public ulong SendingPeerUniqueId;
        public uint NumPeers;
        public uint NumRecipients;
    };
    public enum UserRights
    {
	    ReadOnly = 0,
	    ModifyOwn,
	    FullAccess,
	    NoAccess
    };	// user access rights for objects

	public enum ServerConnectionType
	{
		ServerConnectionDirect = 0,
		ServerConnectionProxy,
		ServerConnectionNone
	};	// shows how we connected to the server - directly or using a proxy
	public enum SyncOperationType
	{
		ReloadIgnore = 0,
		StartSyncing,
		AddFolderChangeType,
		RemoveFolderChangeType,
		ProblemFileResolve
	};	// Types of operation for the Sync Folder.
	public enum SyncWarningType
	{
		NoWarning = 0,
		RenameFileLocked,
		MoveFileLocked,
		DeleteFileLocked,
		UpdateFileLocked,
		IncorrectChecksum,
		ConflictRename,
		DeleteFolderLocked,
		AddFileLocked,
		FilenameTooLong
	}
	/// <summary>
	/// Resolved is 0 like ProblemFileResult.Success, but FileNotShared is absent, so from
	/// FileDoesNotExist onward the numbers differ by one from ProblemFileResult.
	/// </summary>
	public enum SyncWarningResult
	{
		Resolved,
		Fail,
		NotShared,
		AlreadySolved,
		FileDoesNotExist,
		QueuedToSync,
		FileIgnored,
		NoPeers,
		InvalidOperation
	}
    public enum TeamConnectionType
    {
        TeamConnectionTypeFilesharing = 0,
        TeamConnectionTypeOutlook,
        TeamConnectionTypeWatchFolder
    }
    #endregion
}
