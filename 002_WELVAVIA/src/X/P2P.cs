#pragma warning disable 1591

using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
#region X namespace

namespace WELVAVIA.X
{
    /// <summary>
    /// The P2P class - the singleton entrypoint into the whole P2P system. It is the only class in the native .NET API
    /// </summary>
    public class P2P
    {
        #region	Properties

        /// <summary>
        /// The underlaying WorkspaceManager, through which all account information is managed
        /// </summary>
        public WorkspaceManager WorkspaceManager
        {
            get { return _workspaceManager; }
        }
        
        /// <summary>
        /// The user name that is in the account settings file
        /// </summary>
        public string Username
        {
            get { return _eventManager.Settings.UserName; }
        }

        /// <summary>
        /// The device name that is in the account settings file
        /// </summary>
        public string Device
        {
            get { return _eventManager.Settings.DeviceName; }
        }

        /// <summary>
        /// The unique id that was assigned to this peer by the server
        /// </summary>
        public ulong PeerUniqueId
        {
            get { return _eventManager.Settings.UserUniqueId; }
        }

        /// <summary>
        /// The email address for the account
        /// </summary>
        public string UserEmail
        {
            get { return _eventManager.Settings.Email; }
        }

        /// <summary>
        /// A collection of all known Peers
        /// </summary>
        public P2PPeerCollection	Peers
        {
            get
            {
                Dictionary<ulong, Peer> peers;
                _workspaceManager.GetCopyOfAllPeers(out peers);
                P2PPeerCollection peerCollection = new P2PPeerCollection();
                peerCollection.FillCollection(peers);

                return peerCollection;
            }
        }

        /// <summary>
        /// A collection of all known file items
        /// </summary>
        public P2PFileCollection	Files
        {
            get 
            {
                List<File> files;
                _fileManager.GetAllFiles(out files, true);
                P2PFileCollection fileCollection = new P2PFileCollection();
                fileCollection.FillCollection(files);

                return fileCollection;
            }
        }

        /// <summary>
        /// A collection of all known teams
        /// </summary>
        public P2PTeamCollection Teams
        {
            get
            {
                Dictionary<ulong, Team> teams;
                _workspaceManager.GetAllTeams(out teams);
                P2PTeamCollection teamCollection = new P2PTeamCollection();
                teamCollection.FillCollection(teams, this);

                return teamCollection;
            }
        }

        /// <summary>
        /// A collection of all known messages
        /// </summary>
        public P2PMessageCollection	Messages
        {
            get 
            {
                List<MessageEntity> messages;
                _messageManager.GetAllMessages(out messages, false);
                P2PMessageCollection messageCollection = new P2PMessageCollection();
                messageCollection.FillCollection(messages, this);

                return messageCollection;
            }
        }

        /// <summary>
        /// A collection of all known messages, including those for teams that we are not a member of (only possible as an administrator)
        /// </summary>
        public P2PMessageCollection	AllMessages
        {
            get
            {
                List<MessageEntity> messages;
                _messageManager.GetAllMessages(out messages, true);
                P2PMessageCollection messageCollection = new P2PMessageCollection();
                messageCollection.FillCollection(messages, this);

                return messageCollection;
            }
        }

        /// <summary>
        /// A collection of messages that we have sent with delivery information
        /// </summary>
        public P2PMessageCollection	SentMessages
        {
            get 
            {
                List<MessageEntity> messages;
                _messageManager.GetSentMessages(out messages);
                P2PMessageCollection messageCollection = new P2PMessageCollection();
                messageCollection.FillCollection(messages, this);

                return messageCollection;
            }
        }

        /// <summary>
        /// A  collection of messages that we have recieved
        /// </summary>
        public P2PMessageCollection	ReceivedMessages
        {
            get 
            {
                List<MessageEntity> messages;
                _messageManager.GetReceivedMessages(out messages);
                P2PMessageCollection messageCollection = new P2PMessageCollection();
                messageCollection.FillCollection(messages, this);

                return messageCollection;
            }
        }
        
        /// <summary>
        /// A collection of all team invitations that we have recieved
        /// </summary>
        public P2PInvitationCollection	ReceivedInvitations
        {
            get
            {
                List<Invitation> invitations;
                _workspaceManager.GetCopyOfAllReceivedInvitations(out invitations);
                P2PInvitationCollection iC = new P2PInvitationCollection();
                iC.FillCollection(invitations);
                return iC;
            }
        }

        /// <summary>
        /// A collection of all team invitations that we have sent
        /// </summary>
        public P2PInvitationCollection	SentInvitations
        {
            get 
            {
                List<Invitation> invitations;
                _workspaceManager.GetCopyOfAllSentInvitations(out invitations);
                P2PInvitationCollection iC = new P2PInvitationCollection();
                iC.FillCollection(invitations);
                return iC;
            }
        }

        /// <summary>
        /// A collection of all known sync warnings
        /// </summary>
        public P2PSyncWarningCollection SyncWarnings
        {
            get
            {
                List<ProblemFile> problemFiles;
                _fileManager.GetCopyOfAllProblemFiles(out problemFiles);
                P2PSyncWarningCollection sC = new P2PSyncWarningCollection();
                sC.FillCollection(problemFiles);
                return sC;
            }
        }

        public string								LocalMacAddress
        {
            get
            {
                string macAddress = Utilities.GetMacAddress();
                return macAddress;
            }
        }

        /// <summary>
        /// The current status of messages being sent, received in transfer
        /// </summary>
        public TransferStatus						OutlookTransferStatus
        {
            get
            {
                return _outlookTransferStatus;
            }
        }

        /// <summary>
        /// The current status of files being sent, received, or coming in
        /// </summary>
        public TransferStatus						FileSharingTransferStatus
        {
            get
            {
                return _fileSharingTransferStatus;
            }
        }

        /// <summary>
        /// How much storage is on the server for this user
        /// </summary>
        public long									StoredFileSize
        {
            get
            {
                return _eventManager.Server.BytesStoredOnServer;
            }
        }

        /// <summary>
        /// Current upload speed (in K/sec)
        /// </summary>
        public ulong								UploadSpeed
        {
            get
            {
                return _eventManager.SendSpeed.Speed();
            }
        }

        /// <summary>
        /// Current download speed (in K/sec)
        /// </summary>
        public ulong								DownloadSpeed
        {
            get
            {
                return _eventManager.ReceiveSpeed.Speed();
            }
        }

        /// <summary>
        /// Returns the last type of connection we had: Never, Direct, Proxy, RServer.
        /// </summary>
        public ServerConnectionType					ConnectionType
        {
            get
            {
                return _eventManager.GetServerConnectionType();
            }
        }
        #endregion

        #region	Events

		/// <summary>
		/// Peer delegate types
		/// </summary>
		public delegate	void			PeerAddedHandler(P2PPeer peer, P2PTeam team);

		public delegate void PeerChangedHandler(P2PPeer peer);

		public delegate void PeerDeletedHandler(P2PPeer peer, P2PTeam team);

		/// <summary>
		/// Invitation delegate types
		/// </summary>
		public delegate	void			InvitationReceivedHandler(P2PInvitation invitation);

		/// <summary>
		/// Connection delegate types
		/// </summary>
		public delegate	void			ServerConnectedHandler();

		public delegate	void			ServerDisconnectedHandler();

		/// <summary>
		/// Message delegate types
		/// </summary>
		public delegate	void			MessageReceivedHandler(P2PMessage message);

		public delegate	void			MessageSentHandler(P2PMessage message, P2PPeer peer);

		/// <summary>
		/// Team delegate types
		/// </summary>
		public delegate	void			TeamChangedHandler(P2PTeam team);

		public delegate	void			TeamDeletedHandler(P2PTeam team);

		public delegate	void			TeamUnreadChangedHandler(P2PTeam team);

		/// <summary>
		/// EmailConfirmed delegate type
		/// </summary>
		public delegate	void			EmailConfirmedHandler(string email);

		/// <summary>
		/// InvitationRejected delegate type
		/// </summary>
		public delegate	void			InvitationRejectedHandler(ulong teamId, string email);

		/// <summary>
		/// InvitationDeleted delegate type
		/// </summary>
		public delegate	void			InvitationDeletedHandler(ulong teamId);

		/// <summary>
		/// SyncWaring delegate types
		/// </summary>
		public delegate	void			SyncWarningAddedHandler(P2PSyncWarning syncWarning);

		public delegate	void			SyncWarningDeletedHandler(P2PSyncWarning syncWarning);

		/// <summary>
		/// LocalPeerDeleted delegate type
		/// </summary>
		public delegate	void			LocalPeerDeletedHandler();

		/// <summary>
		/// ListeningPortChanged delegate type
		/// </summary>
		public delegate	void			ListeningPortChangedHandler();

		/// <summary>
		/// FileSharingStarted delegate type
		/// </summary>
		public delegate	void			ActiveTransferStartedHandler(ActiveTransfer activeTransfer);

		/// <summary>
		/// IllegalFileChange delegate type
		/// </summary>
		public delegate	void			IllegalFileChangeHandler(string filename, FileOperation operation, ulong teamId);

		/// <summary>
		/// NetworkSizeWarning delegate type
		/// </summary>
		public delegate	void			NetworkSizeWarningHandler(string filename, FileOperation operation, ulong teamId);

		/// <summary>
		/// NetworkSizeExceeded delegate type
		/// </summary>
		public delegate void			NetworkSizeExceededHandler(string filename, FileOperation operation, ulong teamId);
        
		/// <summary>
		/// FileSyncStatus delegate type
		/// </summary>
		public delegate void			FileSyncStatusHandler(ulong timestamp, int messageType);

        /// <summary>
        /// A Peer has been added
        /// </summary>
		public event PeerAddedHandler		PeerAdded;

        /// <summary>
        /// A peer has changed
        /// </summary>
        public event PeerChangedHandler PeerChanged;

        /// <summary>
        /// A peer has been deleted
        /// </summary>
        public event PeerDeletedHandler PeerDeleted;
        
        /// <summary>
        /// A TeamInvitation has been received
        /// </summary>
		public event InvitationReceivedHandler	InvitationReceived;

        /// <summary>
        /// The server as connected
        /// </summary>
		public event ServerConnectedHandler		ServerConnected;

        /// <summary>
        /// The server has disconnected
        /// </summary>
		public event ServerDisconnectedHandler	ServerDisconnected;

        /// <summary>
        /// A message has been received on any team
        /// </summary>
		public event MessageReceivedHandler		MessageReceived;

        /// <summary>
        /// A message has been sent to a peer for any team
        /// </summary>
		public event MessageSentHandler			MessageSent;

        /// <summary>
        /// A teams information was changed
        /// </summary>
		public event TeamChangedHandler			TeamChanged;

        /// <summary>
        /// A team was deleted
        /// </summary>
        public event TeamDeletedHandler			TeamDeleted;

        /// <summary>
        /// Unread status has been changed
        /// </summary>
        public event TeamUnreadChangedHandler   TeamUnreadChanged;

        /// <summary>
        /// A email was confirmed from any machine
        /// </summary>
		public event EmailConfirmedHandler		EmailConfirmed;

        /// <summary>
        /// An invitation was rejected (someone that we invited responded with false)
        /// </summary>
		public event InvitationRejectedHandler	InvitationRejected;

        /// <summary>
        /// An invitation was deleted
        /// </summary>
		public event InvitationDeletedHandler   InvitationDeleted;

        /// <summary>
        /// A sync warning was added
        /// </summary>
		public event SyncWarningAddedHandler		SyncWarningAdded;
		
		/// <summary>
		/// A sync warning was deleted
		/// </summary>
		public event SyncWarningDeletedHandler		SyncWarningDeleted;

        /// <summary>
        /// The local peer was deleted from the server
        /// </summary>
		public event LocalPeerDeletedHandler		LocalPeerDeleted;

		/// <summary>
        /// The underlaying listening port has changed
		/// </summary>
		public event ListeningPortChangedHandler	ListeningPortChanged;

		/// <summary>
		/// A message has been sent or received, or a file has been sent or received
		/// </summary>
		public event ActiveTransferStartedHandler	ActiveTransferStarted;

		/// <summary>
		/// File change was detected outside of watched folder
		/// </summary>
		public event IllegalFileChangeHandler	IllegalFileChange;
		
		/// <summary>
		/// Team has crossed size warning limit
		/// </summary>
		public event NetworkSizeWarningHandler		NetworkSizeWarning;

		/// <summary>
		/// Team has crossed size limit
		/// </summary>
		public event NetworkSizeExceededHandler		NetworkSizeExceeded;

		/// <summary>
		/// We have status on a file
		/// </summary>
		public event FileSyncStatusHandler			FileSyncStatus;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor for P2P class
        /// </summary>
		public P2P()
        {
            // Construction only wires the managers together and opens nothing; Init and Start do
            // the real work. The order matters because each manager takes the ones created before
            // it, so the event manager must exist before the workspace manager, and that before
            // the connection manager.
            _started					= false;
            _guiWorkerComm				= new IpcGuiWorkerComm();
            _eventManager				= new EventManager(_guiWorkerComm);
            _workspaceManager			= new WorkspaceManager(_eventManager);
            _connectionManager			= new ConnectionManager(_eventManager, _workspaceManager);
            _messageManager				= new MessageManager(_eventManager, _workspaceManager, _connectionManager);
            // This second message manager is never started or read anywhere in this class; only
            // _messageManager is passed on to the store-and-forward managers and started in Start.
            _dummyMessageManager		= new MessageManager(_eventManager, _workspaceManager, _connectionManager);
            _fileManager				= new FileManager(_eventManager, _workspaceManager, _connectionManager);
			_iconManager				= new IconManager(_eventManager, _fileManager, _workspaceManager, _connectionManager);
            // There are two independent file sync managers that share one file manager. One serves
            // watched-folder teams and the other serves unwatched teams, as selected by the
            // predicate given to each in Start.
            _fsFileSyncManager			= new FileSyncManager(_eventManager, _workspaceManager, _connectionManager, _fileManager);
            _olFileSyncManager			= new FileSyncManager(_eventManager, _workspaceManager, _connectionManager, _fileManager);
            _fsSafManager				= new StoreAndForwardManager(_eventManager, _workspaceManager, _connectionManager, _fileManager, _messageManager);
            _olSafManager				= new StoreAndForwardManager(_eventManager, _workspaceManager, _connectionManager, _fileManager, _messageManager);
			_needsNewSharePath			= false;

            // The notify thread takes its input from the GUI-worker channel and raises events on
            // this object through the On* methods below.
            _notifyThread				= new NotifyThread();
            _notifyThread.SetConsumer(_eventManager.GuiWorkerComm);
            _notifyThread.SetSubscriber(this);

            // Each transfer status is bound to the sync and store-and-forward managers of the same
            // team kind. File sharing uses the fs pair and the Outlook status uses the ol pair, so
            // the two never mix counts.
            _fileSharingTransferStatus	= new TransferStatus();
            _fileSharingTransferStatus.Init(_eventManager, _fsFileSyncManager, _fileManager, _fsSafManager);
            _outlookTransferStatus		= new TransferStatus();
            _outlookTransferStatus.Init(_eventManager, _olFileSyncManager, _fileManager, _olSafManager);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Given a place to store the account, open or create WelvaViaUser.sqlite as well as the logfile.
        /// </summary>
		public bool Init(string accountFolder, string logFilename)
        {
            // If the event manager fails to initialise, the connection manager is never
            // initialised and Start should not be called. The error can be read back through
            // Error().
            if (!_eventManager.Init(accountFolder, logFilename, _workspaceManager, _fileManager))
                return false;

            _connectionManager.Init();
            return true;
        }

        /// <summary>
        /// Starts the listening port on an already configured account, starts network connectivity threads
        /// </summary>
		public bool Start()
        {
            // Any exception during start-up is logged by message only and turned into false.
            // _started stays false, so a later call runs the whole sequence again.
            try
            {
                // When a previous attempt failed at _eventManager.Start, _needsNewSharePath is
                // true. A retry then skips the one-time manager set-up, which already ran, and the
                // AlreadyStarted check, and goes straight to the event manager start.
                if (!_needsNewSharePath)
                {
                    if (_started)
                    {
                        _eventManager.SetLastError(P2PError.AlreadyStarted);
                        return false;
                    }

                    Logger.DebugOutput("P2P.Start - start");

                    // Removable-drive share paths are refreshed before CheckSharedFolders, so the
                    // check runs against the current drive letters.
                    _workspaceManager.UpdateSharedFoldersOnRemovableDrives();

                    if (!_workspaceManager.CheckSharedFolders())
                    {
                        Logger.DebugOutput("P2P.Start - end (fail)");
                        return false;
                    }

                    // The notify event and flag must be in place before any manager can post
                    // notifications to the GUI-worker channel.
                    _eventManager.GuiWorkerComm.SetEventOnNotify	= true;
                    _eventManager.GuiWorkerComm.Event				= new ManualResetEvent(false);
                    _fileManager.Init();
					
                    Logger.DebugOutput("FileManager.Init() ended");

                    int	fsConnections	= _eventManager.Settings.GetOptionInt("FSConnections");
                    // The third argument appears to be an offset into a shared connection range.
                    // File sharing starts at 0 and Outlook starts after the fs connections: with
                    // FSConnections=4 and OLConnections=2, the Outlook manager gets offset 4.
                    _fsFileSyncManager.Init(IsFileSharingTeam, fsConnections, 0);
                    int olConnections = _eventManager.Settings.GetOptionInt("OLConnections");
                    _olFileSyncManager.Init(IsOutlookTeam, olConnections, fsConnections);
					
					_iconManager.Init();

					// Store and forward is started only when the option is exactly 1. Any other
					// value, including an unset one, leaves both managers uninitialised.
					if (_eventManager.Settings.GetOptionULong("EnableStoreAndForward")	== 1)
					{
						_fsSafManager.Init(IsFileSharingTeam);
						_olSafManager.Init(IsOutlookTeam);
					}
					
                    _messageManager.Start();
                    _notifyThread.Start();
                }
                // The flag is cleared before the event manager start, so it is true again only if
                // this attempt fails.
                _needsNewSharePath = false;

                // The option is read before _eventManager.Start but used only after that start
                // succeeds, when the shell server is initialised.
                var updateShellXmlFiles = _eventManager.Settings.GetOptionULong("UpdateShellXmlFiles")	== 1;
								
                if (!_eventManager.Start())
                {
                    Logger.DebugOutput("P2P.Start - end (fail)");
					_needsNewSharePath = true; // if we retry it will run through the team share points again, pick up any changes there
                    return false;
                }
				// The shell server is initialised only after the event manager has started, and
				// only once per successful start, because _started blocks a second full run.
				ShellServer.Init(_iconManager, _workspaceManager, _eventManager, _fsFileSyncManager, updateShellXmlFiles);

                _started	= true;

                Logger.DebugOutput("P2P.Start - end");

            }
            catch (Exception ex)
            {
                Logger.DebugOutput(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops the running threads, closes the listener port, lets all transfers finish.
        /// </summary>
		public bool Stop()
        {
            // Any exception from stopping is reported as false, the same as a failed stop.
            // _started is not reset here.
            try
            {
                return _eventManager.Stop();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Create an account for the email login.  User name and device name must be unique to this account.  If existingUser
        /// is true then the account information is downloaded.
        /// </summary>
		public bool CreatePeer(string email, string userName, string password, string device, bool existingUser, bool deletePrevious)
        {
            // The user name and device name must be unique within the account. With existingUser
            // set, the account data is downloaded instead of created.
            return _workspaceManager.CreateLocalPeerAccount(email, userName, password, device, existingUser, deletePrevious);
        }

        /// <summary>
        /// Set an option (stores in WelvaViaUser.sqlite)
        /// </summary>
		public bool SetOption(string name, string value)
        {
            return _eventManager.SetOption(name, value);
        }

        /// <summary>
        /// Return an option by name (from WelvaViaUser.sqlite)
        /// </summary>
		public string GetOption(string name)
        {
            return _eventManager.GetOption(name);
        }

        /// <summary>
        /// Hard login to a different account than the current one.
        /// </summary>
		public bool Login()
        {
            try
            {
                // Exceptions are logged with the message and turned into false. Logoff swallows
                // them silently instead.
                return _eventManager.Login();
            }
            catch (Exception ex)
            {
                Logger.Add("Error P2P.Login(). " + ex.Message, true, false);
                return false;
            }
        }

        /// <summary>
        /// Soft disconnect from the current account.
        /// </summary>
		public bool Logoff()
        {
            try
            {
                return _eventManager.Logoff();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Resume operation after the system returns from standby.
        /// </summary>
        public void ResumeStandby()
        {
            _eventManager.ResumeStandby();
        }

        /// <summary>
        /// Call to return the last known P2PError if the service is having trouble connecting or a generic error has occurred.
        /// </summary>
		public P2PError Error()
        {
            return _eventManager.GetLastError();
        }

        /// <summary>
        /// Call to return the last known error description.
        /// </summary>
        public string ErrorDescription()
        {
            return _eventManager.GetLastErrorDescription();
        }

        /// <summary>
        /// Lookup a Peer by the unique id.
        /// </summary>
        public P2PPeer GetPeer(ulong uniqueId)
        {
            Peer peerCopy;
            _workspaceManager.GetPeerCopy(out peerCopy, uniqueId);
            // A P2PPeer is returned even when the lookup finds nothing. The wrapper is then
            // attached to whatever GetPeerCopy left in peerCopy, which may be null, so callers
            // cannot rely on a null return to mean not found.
            P2PPeer peer = new P2PPeer();
            peer.Attach(peerCopy);
            return peer;
        }

	    public P2PPeer GetPeerCopy(PeerEntity peerEntity)
	    {
		    Peer peerCopy;
			_workspaceManager.GetPeerCopy(out peerCopy, peerEntity);
			P2PPeer peer = new P2PPeer();
			peer.Attach(peerCopy);
			return peer;		    
	    }

        /// <summary>
        /// Lookup a Peer by email address
        /// </summary>
        public P2PPeer GetPeerByEmail(string peerEmail)
        {
            Peer peerCopy;
            _workspaceManager.GetPeerCopy(out peerCopy, peerEmail);
            P2PPeer peer = new P2PPeer();
            peer.Attach(peerCopy);
            return peer;
        }

        /// <summary>
        /// Lookup a Team by the unique id.
        /// </summary>
        public P2PTeam GetTeam(ulong uniqueId)
        {
            // This overload does not check for null, unlike the TeamEntity and name lookups. A
            // missing id gives a P2PTeam wrapping null.
            Team teamCopy = _workspaceManager.GetTeam(uniqueId);
            P2PTeam team = new P2PTeam();
            team.Attach(teamCopy, this);
            return team;
        }

        /// <summary>
        /// Return a copy of a teams information using a snapshot reference.
        /// </summary>
        public P2PTeam GetTeam(TeamEntity teamEntity)
        {
            Team team;
            _workspaceManager.GetTeamCopy(out team, teamEntity);
            if (team == null)
                return null;
            P2PTeam peerTeam = new P2PTeam();
            peerTeam.Attach(team, this);
            return peerTeam;
        }

        /// <summary>
        /// Lookup a Team by the team name. (returns null if not found)
        /// </summary>
        public P2PTeam GetTeamByName(string teamName)
        {
            Team teamCopy;
            _workspaceManager.GetTeamCopy(out teamCopy, teamName);
            if (teamCopy == null)
                return null;
            P2PTeam team = new P2PTeam();
            team.Attach(teamCopy, this);
            return team;
        }

        /// <summary>
        /// Lookup a File by the unique id. (returns null if not found)
        /// </summary>
        public P2PFile GetFile(ulong fileUniqueId)
        {
            File theFile;
            _fileManager.GetFile(out theFile, fileUniqueId, true);
            if (theFile == null)
                return null;
            P2PFile file = new P2PFile();
            file.Attach(theFile);
            return file;
        }

        /// <summary>
        /// Lookup a file on any team by using the relative path name (relative to watch folder of team). (returns null if not found)
        /// </summary>
        public P2PFile GetFileByRelativeName(string relativeFilename, ulong teamId)
        {
            File theFile;
            _fileManager.GetFile(out theFile, relativeFilename, teamId, true);
            if (theFile == null)
                return null;
            P2PFile file = new P2PFile();
            file.Attach(theFile);
            return file;   
        }

        /// <summary>
        /// Lookup file belonging to any team by using the absolute path name of the file (full path on local machine). (returns null if not found)
        /// Tip: If Team A has a file at "C:\WelvaVia\Network1\Documents\Readme.txt" and Team B has a file at "C:\SharedFiles\Readme.txt" - use the
        /// full path to access one or the other.
        /// </summary>
        public P2PFile GetFileByAbsoluteName(string fullFilename)
        {
            File theFile;
            _fileManager.GetFile(out theFile, fullFilename, true);
            if (theFile == null)
                return null;
            P2PFile file = new P2PFile();
            file.Attach(theFile);
            return file;
        }

        /// <summary>
        /// check to see if a specific file is shared (on any network)
        /// </summary>
        public bool IsFileShared(string filename)
        {
            return _fileManager.IsFileShared(filename);
        }

        /// <summary>
        /// verifies if file or folder is shared (on any network)
        /// </summary>
        public bool IsFileOrFolderShared(string path)
        {
            // A path counts as shared if it is a shared file or a known shared folder. The file
            // check runs first, so a folder lookup happens only for paths that are not files.
            if (_fileManager.IsFileShared(path))
                return true;

            if (_fileManager.GetFolder(path) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Send a P2PMessage to any peers on any team
        /// </summary>
        public void SendMessage(P2PMessage message)
        {
            MessageEntity messageEntity;
            // The public wrapper is converted to its internal entity before sending. The message
            // manager never sees the P2PMessage itself.
            message.GetMessage(out messageEntity);
            _messageManager.Send(messageEntity);
        }

        /// <summary>
        /// Create a new P2PMessage object and add the body of the message
        /// </summary>
        public	P2PMessage CreateMessage(string messageBody)
        {
            MessageEntity entity = new MessageEntity();
            entity.Message = messageBody;
            P2PMessage message = new P2PMessage();
            message.Attach(entity, this);
            return message;
        }

        /// <summary>
        /// Delete a sent or recieved P2PMessage object (removes from collections on other peers also)
        /// </summary>
        public bool DeleteMessage(ulong messageUniqueId)
        {
            MessageEntity msg;
            // The return value tells the caller only whether the message was found. The result of
            // the delete itself is not reported.
            if (_messageManager.GetMessage(messageUniqueId, out msg))
            {
                _messageManager.DeleteMessage(msg);
                return true;
            }
            return false;
        }

        /// <summary>
        ///  Gets a message from this peers list of messages
        /// </summary>
        public P2PMessage GetMessage(ulong messageUniqueId)
        {
            MessageEntity message;
            // An unknown id gives null.
            if (!_messageManager.GetMessage(messageUniqueId, out message) || message == null)
                return null;
            P2PMessage msg = new P2PMessage();
            msg.Attach(message, this);
            return msg;
        }

        /// <summary>
        /// Return a copy of a message using a snapshot reference.
        /// </summary>
        public	P2PMessage CopyMessage(MessageEntity messageEntity)
        {
            // A fresh entity is filled from the snapshot, so the returned message does not share
            // the caller's entity instance.
            MessageEntity entity = new MessageEntity();
            entity.Copy(messageEntity);
            P2PMessage message = new P2PMessage();
            message.Attach(entity, this);
            return message;
        }

        /// <summary>
        /// Share a file that has already been written as a zip on another network, and overwritten the .xml
        /// file with proper sharing information
        /// </summary>
        public P2PFile ShareFile(string filename)
        {
            P2PFile pF = null;
            File theFile;
            // A file is returned only when adding succeeded and a second lookup by path finds it.
            // Otherwise the result is null.
            if (_fileManager.AddFile(filename))
            {
                if (_fileManager.GetFile(out theFile, filename, true))
                    pF = GetFile(theFile.UniqueId);
            }
            return pF;
        }

        /// <summary>
        /// update the file on all networks (must be a valid path of a valid file item on a valid network)
        /// </summary>
        public P2PFile UpdateFile(string filename)
        {
            P2PFile pF = null;
            if(_fileManager.UpdateFile(filename))
                pF = GetFileByAbsoluteName(filename);
            return pF;
        }

        /// <summary>
        /// delete a file on all networks
        /// </summary>
        public bool DeleteFile(string filename)
        {
            return _fileManager.DeleteFile(filename);
        }

        /// <summary>
        /// Share several files at once
        /// </summary>
        public bool ShareFiles(List<string> fileNames, ulong teamId)
        {
            // AddFiles has no result, so this always reports true, whatever happened to the
            // individual files.
            _fileManager.AddFiles(fileNames, teamId);  // is not returning bool value rigth now (void)
            return true;
        }

        /// <summary>
        /// Updates several files at once
        /// </summary>
        public bool UpdateFiles(List<string> fileNames, ulong teamId)
        {
            if (_fileManager.UpdateFiles(fileNames, teamId))
                return true;
            return false;
        }

        /// <summary>
        /// Deletes several files at once
        /// </summary>
        public bool DeleteFiles(List<string> fileNames, ulong teamId)
        {
            if (_fileManager.DeleteFiles(fileNames, teamId))
                return true;
            return false;
        }

        /// <summary>
        /// Create a team using a folder location, a free text field, and choose if the folder is watched for changes.  The other peers in the team to be created are not yet resolved to actual peers, and a invitation was already sent to the server (synchronously) when the corresponding P2PTeam.Activate was called.
        /// </summary>
        public P2PTeam CreateTeam(string name, string folder, string customData, string teamPeerCustomData,
		                          bool watchFolder, long sizeLimit, long currentSize, long warningSizePercent, OverSizeAction action)
        {
            TeamEntity teamEntity = new TeamEntity();
            // Id 0 marks a team that does not exist yet. The workspace manager creates it and
            // returns the stored copy.
            teamEntity.UniqueId				= 0;
            teamEntity.Name					= name;
            teamEntity.SharePath			= folder;
            teamEntity.CustomData			= customData;
            teamEntity.WatchFolder			= watchFolder;
		    teamEntity.SizeLimit			= sizeLimit;
			teamEntity.TotalSize			= currentSize;

			// Values above 100 and 0 are both treated as 100. The result is stored inverted: 80 is
			// stored as 20, and 100 (or 0, or 150) is stored as 0.
			// P2PInvitation.SizeWarningPercent reverses this conversion.
			if (warningSizePercent > 100 || warningSizePercent == 0)
				warningSizePercent = 100;
		    teamEntity.SizeWarningPercent	= 100 - warningSizePercent;
			teamEntity.SizeLimitAction		= action;

            // A null result means creation failed, and it is passed on as a null team.
            Team teamCopy = _workspaceManager.CreateTeam(teamEntity, teamPeerCustomData);
            if (teamCopy == null)
                return null;
            P2PTeam team = new P2PTeam();
            team.Attach(teamCopy, this);

            return team;
        }
        /// <summary>
        /// Deletes the current account from the server
        /// </summary>
        public void DeleteAccount()
        {
            _workspaceManager.DeleteAccount();
        }

        /// <summary>
        /// Returns an XML formatted string containing the teams & peers in network & the invitations that have been created
        /// </summary>
        public string GetAccountInfo(bool returnCustomData, bool returnUsersForInvitedTeams)
        {
            return _workspaceManager.GetAccountInfo(returnCustomData, returnUsersForInvitedTeams);
        }
        
        /// <summary>
        /// demo code for quick peek at account info
        /// </summary>
        public string GetAccountInfo2(string userName, string password, bool returnCustomData)
        {
            return _workspaceManager.GetAccountInfo(userName, password, returnCustomData, false);
        }
        /// <summary>
        /// Remove a peer from the server account info completely, that is leave and join new teams
        /// </summary>
        public bool DeletePeerFromServer(ulong uniqueId)
        {
            return _workspaceManager.DeletePeerFromServer(uniqueId);
        }

        /// <summary>
        /// Send a request to the server to send the confirmation email for the peer referenced by the uniqueId
        /// </summary>
        public bool SendConfirmationEmail()
        {
            return _workspaceManager.SendConfirmationEmail();
        }

        /// <summary>
        /// Process an invitation that has been recived (make the appropriate .xml file and move the .zip file to the proper
        /// location.  Also, if accept was set to true in the .xml, then we have already accepted the invitation and are now
        /// subscribed to these peers as members in the new team.
        /// </summary>
        public	P2PInvitation ProcessInvitationFile(string filename)
        {
            Invitation invitation;
            if (!_workspaceManager.ProcessInvitation(filename, out invitation))
                return null;
            else
            {
                P2PInvitation pI = new P2PInvitation();
                pI.Attach(invitation);
                return pI;
            }
        }

        /// <summary>
        /// Joining an existing team is not supported; always returns null
        /// </summary>
        public	P2PTeam JoinExistingTeam(ulong teamUId, string folder)
        {
            // The arguments are ignored and nothing is contacted.
            return null;
        }

        /// <summary>
        /// Validate this account against the server
        /// </summary>
        public	bool IsValidAccount(string email, string password)
        {
            return _workspaceManager.IsValidAccount(email, password);
        }

        /// <summary>
        /// Check to see if the user exists
        /// </summary>
        public bool DoesUserExist(string email)
        {
            return _workspaceManager.DoesUserExist(email);
        }

        /// <summary>
        /// Return a invitation pointer by unique id - null if not found (read only)
        /// </summary>
        public P2PInvitation GetInvitation(ulong teamId, string email)
        {
            Invitation invitation;
            if (!_workspaceManager.GetInvitationCopy(out invitation, teamId, email))
                return null;

            P2PInvitation pI = new P2PInvitation();
            pI.Attach(invitation);
            return pI;
        }

        /// <summary>
        /// Return a invitation pointer using a snapshot reference
        /// </summary>
        public P2PInvitation GetInvitationCopy(InvitationEntity invitationEntity)
        {
            Invitation invitation;
            if (!_workspaceManager.GetInvitationCopy(out invitation, invitationEntity))
                return null;
            P2PInvitation pI = new P2PInvitation();
            pI.Attach(invitation);
            return pI;
        }

        /// <summary>
        /// Set the logparams
        /// </summary>
        public void SetLogParams(LogLevel logLevel, long maxFileSize)
        {
            Logger.LogLevel			= logLevel;
            // maxFileSize is given in megabytes and converted to bytes. For example, 5 becomes
            // 5*1024*1024 = 5242880. Because long arithmetic is used, it does not overflow for any
            // realistic value.
            Logger.MaxLogFileSize	= maxFileSize*1024*1024; // Size in MB
        }

        /// <summary>
        /// Update the custom data of the local peer
        /// </summary>
        public bool UpdateLocalPeerCustomData(string customData)
        {
            return _workspaceManager.UpdateLocalPeerCustomData(customData);
        }

        /// <summary>
        /// Send user license information to the license server
        /// </summary>
		public bool LicenseUser(string licenseKey, string expiryDate)
        {
            return _workspaceManager.LicenseUser(licenseKey, expiryDate);
		}

        /// <summary>
        /// Wait for the given number of milliseconds
        /// </summary>
        public void DemoWait(ulong milliseconds)
        {
            // The cast truncates values above int.MaxValue milliseconds.
            Utilities.Delay((int) milliseconds);
        }

        /// <summary>
        /// Insert a performance stat
        /// </summary>
        public void InsertStat(string key, string description)
        {
            _workspaceManager.InsertStat(key, description);
        }
        /// <summary>
        /// Update a performance stat
        /// </summary>
        public void UpdateStat(string key, string description, bool insertIfChanged)
        {
            _workspaceManager.UpdateStat(key, description, insertIfChanged);
        }
        /// <summary>
        /// Save stats to xml file
        /// </summary>
        public void SaveStats()
        {
            _workspaceManager.SaveStats();
        }

        public void TakeFolderScreenshot()
        {
            ProblemReport.CreateShareFolderScreenshot(string.Empty);
        }

        public void SetControlPoint(long upSpeed, long downSpeed)
        {
            _eventManager.SetBandwidthLimit(upSpeed, downSpeed);
        }

        public void UpdateOthersRights(string email, ulong teamUniqueId)
        {
            _workspaceManager.SetOthersRights(email, teamUniqueId);
        }

        public void DoOverSizeLimitAction(string file, ulong teamUniqueId)
        {
            // An unknown team id is ignored without error.
            Team team		= _workspaceManager.GetTeam(teamUniqueId);
            if(team == null)
                return;
			team.DoOverSizeLimitAction(file);
        }

        public void DisableLoadControl()
        {
            _eventManager.DisableBandwidthThrottling();
        }

        public void RemoveOtherPeerFromTeam(ulong teamUniqueId, ulong peerUniqueId)
        {
            _workspaceManager.RemoveOtherPeerFromTeam(teamUniqueId, peerUniqueId);
        }

        public void DeleteOtherTeam(ulong teamUniqueId)
        {
            _workspaceManager.DeleteOtherTeam(teamUniqueId);
        }

		public void InviteOtherTeam()
		{
			// A new Team object is built just to run the invite, and it is not stored or
			// registered with the workspace manager here.
			Team otherTeam			= new Team(_eventManager, _fileManager);
			otherTeam.InviteOtherTeam();
		}

		public string GetAdditionalEmails()
	    {
		    return _workspaceManager.GetAdditionalEmails();
	    }

		public bool SetAdditionalEmails(string additionalEmails)
		{
			return _workspaceManager.SetAdditionalEmails(additionalEmails);
		}

        /// <summary>
        /// mark a team as unread
        /// </summary>
        /// <param name="team"></param>
        /// <returns></returns>
        public bool MarkUnread(Team team)
        {
            // This always returns true, because ChangeUnreadStatus gives no result to pass on.
            _iconManager.ChangeUnreadStatus(team, true);
            return true;
        }

        /// <summary>
        /// mark a team as read
        /// </summary>
        /// <param name="team"></param>
        /// <returns></returns>
        public bool MarkRead(Team team)
        {
            _iconManager.ChangeUnreadStatus(team, false);
            return true;
        }

        /// <summary>
        /// obtain a sync warning from a problem file entity
        /// </summary>
	    public P2PSyncWarning GetSyncWarning(ProblemFileEntity warning)
	    {
            // The warning is rebuilt as a fresh ProblemFile copied from the entity. The returned
            // object does not track the stored warning afterwards.
            ProblemFile problemFile = new ProblemFile(_eventManager, _fileManager);
            problemFile.Copy(warning);
	        P2PSyncWarning p2PSyncWarning = new P2PSyncWarning();
            p2PSyncWarning.Attach(problemFile);
	        return p2PSyncWarning;
	    }
        
		#endregion

        #region	Internal Methods

		// fs = file sync - not performance related, simply names the file sync control for internal API dealing
		// with file syncing
		private bool IsFileSharingTeam(Team team)
        {
            // A null team belongs to neither kind. Both predicates return false for it, so no sync
            // manager claims it.
            if (team != null)
                return team.WatchFolder;
            return false;
        }

		// the other configuration is it is NOT file sharing
        private bool IsOutlookTeam(Team team)
        {
            // This is the exact complement of IsFileSharingTeam for non-null teams, so every real
            // team is handled by exactly one of the two file sync managers.
            if (team != null)
                return !team.WatchFolder;
            return false;
        }
        #endregion

        #region	Event Processing

        /// <summary>
        /// Peer Added
        /// </summary>
		public void OnPeerAdded(P2PPeer peer, P2PTeam team)
		{
			// All On* methods raise their event only when a handler is subscribed. They run on the
			// caller's thread, which is normally the notify thread, so handlers must marshal to
			// the GUI thread themselves.
			if (PeerAdded != null)
				PeerAdded(peer, team);
		}

        /// <summary>
        /// Peer Changed
        /// </summary>
        public void OnPeerChanged(P2PPeer peer)
        {
            if (PeerChanged != null)
                PeerChanged(peer);
        }

        /// <summary>
        /// Peer Deleted
        /// </summary>
        public void OnPeerDeleted(P2PPeer peer, P2PTeam team)
        {
            if (PeerDeleted != null)
                PeerDeleted(peer, team);
        }

        /// <summary>
        /// Invitation added
        /// </summary>
		public void OnInvitationReceived(P2PInvitation invitation)
		{
			if (InvitationReceived != null)
				InvitationReceived(invitation);
		}

        /// <summary>
        /// Server connection
        /// </summary>
		public void OnServerConnected()
		{
			if (ServerConnected != null)
				ServerConnected();
		}

        /// <summary>
        /// Server disconnected
        /// </summary>
		public void OnServerDisconnected()
		{
			if (ServerDisconnected != null)
				ServerDisconnected();
		}

        /// <summary>
        /// message received
        /// </summary>
		public void OnMessageReceived(P2PMessage message)
		{
			if (MessageReceived != null)
				MessageReceived(message);
		}

        /// <summary>
        /// Message sent to a peer in a team
        /// </summary>
		public void OnMessageSent(P2PMessage message, P2PPeer peer)
		{
			if (MessageSent != null)
				MessageSent(message, peer);
		}

        /// <summary>
        /// Team changed
        /// </summary>
		public void OnTeamChanged(P2PTeam team)
		{
			if (TeamChanged != null)
				TeamChanged(team);
		}

        /// <summary>
        /// Team deleted
        /// </summary>
        public void OnTeamDeleted(P2PTeam team)
        {
            if (TeamDeleted != null)
                TeamDeleted(team);
        }

        /// <summary>
        /// Team unread status changed
        /// </summary>
        public void OnTeamUnreadChanged(P2PTeam team)
        {
            if (TeamUnreadChanged != null)
                TeamUnreadChanged(team);
        }

        /// <summary>
        /// Confirmation changed
        /// </summary>
		public void OnEmailConfirmed(string email)
		{
			if (EmailConfirmed != null)
                EmailConfirmed(email);
		}

        /// <summary>
        /// Invitation rejected
        /// </summary>
		public void OnInvitationRejected(ulong teamId, string email)
		{
			if (InvitationRejected != null)
			    InvitationRejected(teamId, email);
		}

        /// <summary>
        /// Invitation deleted
        /// </summary>
		public void OnInvitationDeleted(ulong teamId)
		{
			if (InvitationDeleted != null)
			    InvitationDeleted(teamId);
		}

        /// <summary>
        /// Sync warning added
        /// </summary>
		public void OnSyncWarningAdded(P2PSyncWarning syncWarning)
		{
			if (SyncWarningAdded != null)
				SyncWarningAdded(syncWarning);
        }
        
        /// <summary>
        /// sync warning deleted
        /// </summary>
		public void OnSyncWarningDeleted(P2PSyncWarning syncWarning)
		{
			if (SyncWarningDeleted != null)
				SyncWarningDeleted(syncWarning);
		}

        /// <summary>
        /// Local peer deleted
        /// </summary>
		public void OnLocalPeerDeleted()
		{
			if (LocalPeerDeleted != null)
				LocalPeerDeleted();
		}

        /// <summary>
        /// listening port has changed
        /// </summary>
		public void OnListeningPortChanged()
		{
			if (ListeningPortChanged != null)
				ListeningPortChanged();
		}

        /// <summary>
        /// message sent or recieved, or a file start
        /// </summary>
		public void OnActiveTransferStarted(ActiveTransfer activeTransfer)
		{
			if (ActiveTransferStarted != null)
				ActiveTransferStarted(activeTransfer);
		}

        /// <summary>
        /// File change outside of watched folder
        /// </summary>
		public void OnIllegalFileChange(string filename, FileOperation operation, ulong teamId)
		{
			if (IllegalFileChange != null)
				IllegalFileChange(filename, operation, teamId);
		}

		/// <summary>
		/// Size warning
		/// </summary>
		public void OnNetworkSizeWarning(string filename, FileOperation operation, ulong teamId)
		{
			if (NetworkSizeWarning != null)
				NetworkSizeWarning(filename, operation, teamId);
		}

		/// <summary>
		/// Size limit exceeded
		/// </summary>
		public void	OnNetworkSizeExceeded(string filename, FileOperation operation, ulong teamId)
		{
			if (NetworkSizeExceeded != null)
				NetworkSizeExceeded(filename, operation, teamId);
		}
        
        /// <summary>
        /// File status change
        /// </summary>
		public void OnFileSyncStatus(ulong timestamp, int messageType)
		{
			if (FileSyncStatus != null)
				FileSyncStatus(timestamp, messageType);
		}
        #endregion

        #region FileSystemEvents for Linux

        /// <summary>
        /// file system change detection
        /// </summary>
        public delegate void FileSystemEventHandler(ModifiedItem item);

        /// <summary>
        /// File change detection
        /// </summary>
        public event FileSystemEventHandler FileSystem;


		public void OnFileSystemEvent(ModifiedItem item)
		{
			if (this.FileSystem != null)
				this.FileSystem(item);
		}

		/// <summary>
		/// simulate events from native windows client
		/// </summary>
		public void PostFileSystemManualEvent(ModifiedItem item, ulong teamUniqueId)
		{
			// The event is queued on the GUI-to-worker command queue and handled asynchronously by
			// the worker. The team id is written into the caller's item before queuing, which
			// changes that object.
			var fse		= new FileSystemEvent();
			fse.Event	= EventType.FileSystem;
			fse.Item	= item;

			// This overwrites any team id already set on the item.
			fse.Item.TeamUniqueId = teamUniqueId;

			this._eventManager.GuiWorkerComm.FromGuiCommands.Enqueue(fse);
		}
        #endregion

        #region Private Variables
        private					WorkspaceManager	_workspaceManager;
		private					EventManager		_eventManager;
        private					TransferStatus		_fileSharingTransferStatus, _outlookTransferStatus;
        private					bool				_started;
        /// <summary>
        /// This is true after _eventManager.Start failed inside Start. It makes the next Start skip
        /// the one-time manager set-up and rescan team share points.
        /// </summary>
        private					bool				_needsNewSharePath;
        private					NotifyThread		_notifyThread;
        private					IpcGuiWorkerComm	_guiWorkerComm;
        private					ConnectionManager	_connectionManager;
        private					MessageManager		_messageManager;
        private					MessageManager		_dummyMessageManager;
        private					FileManager			_fileManager;
		private					StoreAndForwardManager	_fsSafManager;
        private                 StoreAndForwardManager  _olSafManager;
        private                 IconManager				_iconManager;

        // file sync manager re-implemneted in two instantiations for two sets of independent threads
        private					FileSyncManager		_fsFileSyncManager;
        private					FileSyncManager		_olFileSyncManager;
        #endregion
    }
}
#endregion
