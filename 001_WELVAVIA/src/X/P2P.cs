/*
 * Exposes the peer-to-peer engine to a user interface through one facade object. The constructor
 * wires one event manager, workspace manager, connection manager and file manager to two sets of
 * sync and store-and-forward managers: one set serves file-sharing teams and the other serves
 * Outlook teams. Init and Start bring the engine up, and Start can be called again after a failed
 * event-manager start without repeating its manager setup. The properties and Get methods wrap
 * engine objects in P2P-prefixed wrappers, building them anew on each call. Most commands are
 * forwarded one-to-one, and notifications leave through the public events raised by the On
 * methods.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;


namespace WELVAVIA.X
{
    public class P2P
    {
        /// <summary>
        /// Passed to every manager created in the constructor; all peer, team and invitation
        /// lookups below go through it.
        /// </summary>
        WorkspaceManager _workspaceManager;
        /// <summary>
        /// Source of the settings behind Username, Device, PeerUniqueId and UserEmail, of the
        /// server and speed counters, and of the IpcGuiWorkerComm whose queues carry manual
        /// file-system events.
        /// </summary>
        EventManager     _eventManager;

        /// <summary>
        /// Bound in the constructor to the file-sharing sync and store-and-forward managers, while
        /// _outlookTransferStatus gets the Outlook pair; both share the same event manager and file
        /// manager.
        /// </summary>
        TransferStatus _fileSharingTransferStatus;
        TransferStatus _outlookTransferStatus;

        /// <summary>
        /// Becomes true only at the end of a successful Start; a further Start while it is true
        /// fails with P2PError.AlreadyStarted.
        /// </summary>
        bool _started;
        /// <summary>
        /// True after the event manager failed to start. The next Start then skips the whole
        /// manager setup block, which already ran, and retries only the event-manager start and the
        /// shell server setup.
        /// </summary>
        bool _needsNewSharePath;

        public WorkspaceManager WorkspaceManager
        {
            get { return _workspaceManager; }
        }

        /// <summary>
        /// Read from the event manager's settings on every call, like Device, PeerUniqueId and
        /// UserEmail below; nothing is cached in this class.
        /// </summary>
        public string Username
        {
            get
            {
                return _eventManager.Settings.UserName;
            }
        }

        public string Device
        {
            get
            {
                return _eventManager.Settings.DeviceName;
            }
        }

        public UInt64 PeerUniqueId
        {
            get
            {
                return _eventManager.Settings.UserUniqueId;
            }
        }

        public string UserEmail
        {
            get { return _eventManager.Settings.Email; }
        }

        /// <summary>
        /// Each get builds a new collection from the workspace manager's peers, so two reads give
        /// two separate collection objects; the same holds for every collection property below.
        /// </summary>
        public P2PPeerCollection Peers
        {
            get
            {
                Dictionary<UInt64, Peer> peers;
                _workspaceManager.GetCopyOfAllPeers(out peers);

                P2PPeerCollection peerCollection = new P2PPeerCollection();
                peerCollection.FillCollection(peers);

                return peerCollection;
            }
        }

        /// <summary>
        /// Files come from the file manager rather than the workspace manager; the flag true is
        /// handed to GetAllFiles unchanged.
        /// </summary>
        public P2PFileCollection Files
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
        /// Teams receive this P2P instance through FillCollection, as messages do below, while
        /// peers, files, invitations and sync warnings are filled without it.
        /// </summary>
        public P2PTeamCollection Teams
        {
            get
            {
                Dictionary<UInt64, Team> teams;
                _workspaceManager.GetAllTeams(out teams);

                P2PTeamCollection teamCollection = new P2PTeamCollection();
                teamCollection.FillCollection(teams, this);

                return teamCollection;
            }
        }

        /// <summary>
        /// Messages and AllMessages differ only in the flag passed to GetAllMessages: false here,
        /// true for AllMessages.
        /// </summary>
        public P2PMessageCollection Messages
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

        public P2PMessageCollection AllMessages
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
        /// Sent and received messages come from separate MessageManager queries instead of being
        /// filtered out of Messages.
        /// </summary>
        public P2PMessageCollection SentMessages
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

        public P2PMessageCollection ReceivedMessages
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
        /// Received and sent invitations are read through two different workspace manager calls,
        /// each wrapped the same way.
        /// </summary>
        public P2PInvitationCollection ReceivedInvitations
        {
            get
            {
                List<Invitation> invitations;
                _workspaceManager.GetCopyOfAllReceivedInvitations(out invitations);

                P2PInvitationCollection invitationCollection = new P2PInvitationCollection();
                invitationCollection.FillCollection(invitations);

                return invitationCollection;
            }
        }

        public P2PInvitationCollection SentInvitations
        {
            get
            {
                List<Invitation> invitations;
                _workspaceManager.GetCopyOfAllSentInvitations(out invitations);

                P2PInvitationCollection invitationCollection = new P2PInvitationCollection();
                invitationCollection.FillCollection(invitations);

                return invitationCollection;
            }
        }

        /// <summary>
        /// Sync warnings are built from the file manager's problem files.
        /// </summary>
        public P2PSyncWarningCollection SyncWarnings
        {
            get
            {
                List<ProblemFile> problemFiles;
                _fileManager.GetCopyOfAllProblemFiles(out problemFiles);

                P2PSyncWarningCollection syncWarningCollection = new P2PSyncWarningCollection();
                syncWarningCollection.FillCollection(problemFiles);

                return syncWarningCollection;
            }
        }

        /// <summary>
        /// Computed by Utilities.GetMacAddress on every read.
        /// </summary>
        public string LocalMacAddress
        {
            get
            {
                return Utilities.GetMacAddress();
            }
        }

        public TransferStatus OutlookTransferStatus
        {
            get { return _outlookTransferStatus; }
        }

        public TransferStatus FileSharingTransferStatus
        {
            get { return _fileSharingTransferStatus; }
        }

        public Int64 StoredFileSize
        {
            get { return _eventManager.Server.BytesStoredOnServer; }
        }

        /// <summary>
        /// Upload and download speeds are read from the event manager's send and receive speed
        /// counters at call time.
        /// </summary>
        public UInt64 UploadSpeed
        {
            get { return _eventManager.SendSpeed.Speed(); }
        }

        public UInt64 DownloadSpeed
        {
            get { return _eventManager.ReceiveSpeed.Speed(); }
        }

        /// <summary>
        /// Asked of the event manager on each read, so it reflects the current server connection.
        /// </summary>
        public ServerConnectionType ConnectionType
        {
            get { return _eventManager.GetServerConnectionType(); }
        }

        /// <summary>
        /// Construction order follows dependencies: each manager receives the ones built before it,
        /// so IpcGuiWorkerComm comes first, then the event manager, then the workspace manager.
        /// Both FileSyncManager instances and both StoreAndForwardManager instances share the same
        /// event, workspace, connection and file managers. They are told apart only in Start, by
        /// the team filter each one is given there.
        /// </summary>
        public P2P()
        {
            _started = false;
            _guiWorkerComm = new IpcGuiWorkerComm();
            _eventManager = new EventManager(_guiWorkerComm);
            _workspaceManager = new WorkspaceManager(_eventManager);
            _connectionManager = new ConnectionManager(_eventManager, _workspaceManager);
            _messageManager = new MessageManager(_eventManager, _workspaceManager, _connectionManager);
            _dummyMessageManager = new MessageManager(_eventManager, _workspaceManager, _connectionManager);
            _fileManager = new FileManager(_eventManager, _workspaceManager, _connectionManager);
            _iconManager = new IconManager(_eventManager, _fileManager, _workspaceManager, _connectionManager);
            _fsFileSyncManager = new FileSyncManager(_eventManager, _workspaceManager,
                _connectionManager, _fileManager);
            _olFileSyncManager = new FileSyncManager(_eventManager, _workspaceManager,
                _connectionManager, _fileManager);
            _fsSafManager = new StoreAndForwardManager(_eventManager, _workspaceManager, _connectionManager, _fileManager, _messageManager);
            _olSafManager = new StoreAndForwardManager(_eventManager, _workspaceManager, _connectionManager, _fileManager, _messageManager);

            _needsNewSharePath = false;
            // The notify thread gets the GUI worker channel as its consumer and this instance as
            // subscriber; it is only started in Start, after the managers are set up.
            _notifyThread = new NotifyThread();
            _notifyThread.SetConsumer(_eventManager.GuiWorkerComm);
            _notifyThread.SetSubscriber(this);

            // Each TransferStatus is bound to one sync and store-and-forward pair, so file-sharing
            // and Outlook transfers are reported separately.
            _fileSharingTransferStatus = new TransferStatus();
            _fileSharingTransferStatus.Init(_eventManager, _fsFileSyncManager, _fileManager, _fsSafManager);
            _outlookTransferStatus = new TransferStatus();

            //Outlook workspace_manager refers to same object as filesharing at this time
            // - file sync manager refers to diff manager object
            _outlookTransferStatus.Init(_eventManager, _olFileSyncManager, _fileManager, _olSafManager);
        }

        /// <summary>
        /// Initialises the event manager with the account folder, log file, workspace manager and
        /// file manager, then the connection manager. If the event manager's Init fails, false is
        /// returned at once and the connection manager is left uninitialised.
        /// </summary>
        public bool Init(string accountFolder, string logFilename)
        {
            if (!_eventManager.Init(accountFolder, logFilename, _workspaceManager, _fileManager))
                return false;

            _connectionManager.Init();

            return true;
        }

        /// <summary>
        /// Runs in two phases. The first phase is skipped when _needsNewSharePath is true; it
        /// refuses a second start, checks the shared folders, creates the GUI notify event and
        /// initialises the file, sync, icon and store-and-forward managers, then starts the message
        /// manager and notify thread. The second phase starts the event manager and the shell
        /// server and marks the instance started. Any exception is logged and turns into false,
        /// leaving _started unchanged.
        /// </summary>
        public bool Start()
        {
            try
            {
                //If we have a valid Db
                if (!_needsNewSharePath)
                {
                    // Checked only inside the first phase, so a retry after a failed event-manager
                    // start is not rejected as a second start.
                    if (_started)
                    {
                        _eventManager.SetLastError(P2PError.AlreadyStarted);
                        return false;
                    }

                    Logger.DebugOutput("P2P.Start - start");

                    //Maybe a removable drive share has been reinserted since we were last started and not yet stopped but logged off
                    _workspaceManager.UpdateSharedFoldersOnRemovableDrives();

                    //Handle check share folders here and still return false if it fails
                    if (!_workspaceManager.CheckSharedFolders())
                    {
                        // A failed shared-folder check ends Start before any manager is
                        // initialised, so a later Start runs the whole first phase again.
                        Logger.DebugOutput("P2P.Start - end (fail)");
                        return false;
                    }

                    // The GUI channel gets a fresh, unsignalled ManualResetEvent and is told to
                    // set it on notify; this happens before the notify thread is started further
                    // down.
                    _eventManager.GuiWorkerComm.SetEventOnNotify = true;
                    _eventManager.GuiWorkerComm.Event = new ManualResetEvent(false);

                    _fileManager.Init();
                    Logger.DebugOutput("FileManager.Init() ended");

                    // Both connection counts come from options. Example: FSConnections 4 and
                    // OLConnections 2 give the file-sharing manager Init(filter, 4, 0) and the
                    // Outlook manager Init(filter, 2, 4), so the Outlook manager also receives the
                    // file-sharing count.
                    int nFolderSync = _eventManager.Settings.GetOptionInt("FSConnections");
                    // IsFileSharingTeam and IsOutlookTeam split teams by WatchFolder; this is what
                    // makes the two otherwise identical sync managers serve different teams.
                    _fsFileSyncManager.Init(new TeamTypeFunction(IsFileSharingTeam), nFolderSync, 0);

                    int nOutlookSync = _eventManager.Settings.GetOptionInt("OLConnections");
                    _olFileSyncManager.Init(new TeamTypeFunction(IsOutlookTeam), nOutlookSync, nFolderSync);

                    _iconManager.Init();

                    // Store-and-forward is set up only when the option reads exactly 1. Any other
                    // value leaves both StoreAndForwardManager instances without Init, while their
                    // TransferStatus objects still refer to them.
                    if (_eventManager.Settings.GetOptionULong("EnableStoreAndForward") == 1)
                    {
                        _fsSafManager.Init(new TeamTypeFunction(IsFileSharingTeam));
                        _olSafManager.Init(new TeamTypeFunction(IsOutlookTeam));
                    }

                    _messageManager.Start();
                    _notifyThread.Start();
                }

                // Cleared on both paths before the event manager starts, and set again just below
                // if that start fails.
                _needsNewSharePath = false;

                // Read before the event manager starts and handed to ShellServer.Init, which is
                // only reached after a successful start.
                bool updateFinderExts = _eventManager.Settings.GetOptionULong("UpdateShellXmlFiles") == 1;

                if (!_eventManager.Start())
                {
                    Logger.DebugOutput("P2P.Start - end (fail)");

                    //If we fail to get a port from options we will have locked ourselves into an infinite loop so need to reset flag
                    _needsNewSharePath = true;

                    return false;
                }

                // ShellServer receives the file-sharing sync manager only; the Outlook sync
                // manager is not passed.
                ShellServer.Init(_iconManager, _workspaceManager, _eventManager,
                    _fsFileSyncManager, updateFinderExts);

                UInt64 uniqueId = _eventManager.Settings.UserUniqueId;

                // Set last, so any failure above leaves the instance not started and a later Start
                // may try again.
                _started = true;
                Logger.DebugOutput("P2P.Start - end");
            }
            catch (Exception err)
            {
                // Only the exception message is logged before false is returned.
                Logger.DebugOutput(err.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Forwards to the event manager's Stop; an exception becomes false.
        /// </summary>
        public bool Stop()
        {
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
        /// All arguments go unchanged to the workspace manager's CreateLocalPeerAccount.
        /// </summary>
        public bool CreatePeer(string email, string userName, string password, string device,
                               bool existingUser, bool deletePrevious)
        {
            return _workspaceManager.CreateLocalPeerAccount(email, userName, password, device, existingUser, deletePrevious);
        }

        public bool SetOption(string name, string value)
        {
            return _eventManager.SetOption(name, value);
        }

        public string GetOption(string name)
        {
            return _eventManager.GetOption(name);
        }

        /// <summary>
        /// Exceptions from the event manager's Login are logged and reported as false; Logoff below
        /// returns false on an exception without logging.
        /// </summary>
        public bool Login()
        {
            try
            {
                return _eventManager.Login();
            }
            catch (Exception err)
            {
                Logger.Add("Error P2P.Login(). " + err.Message, true, false);
                return false;
            }
        }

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

        public void ResumeStandby()
        {
            _eventManager.ResumeStandby();
        }

        /// <summary>
        /// Error and ErrorDescription report what the event manager stored last, such as
        /// AlreadyStarted set by Start.
        /// </summary>
        public P2PError Error()
        {
            return _eventManager.GetLastError();
        }

        public string ErrorDescription()
        {
            return _eventManager.GetLastErrorDescription();
        }

        /// <summary>
        /// GetPeer, GetPeerCopy and GetPeerByEmail share one pattern: the workspace manager fills
        /// an out Peer by id, entity or email. A null result is returned as null; otherwise a new
        /// P2PPeer is attached to the Peer.
        /// </summary>
        public P2PPeer GetPeer(UInt64 uniqueId)
        {
            Peer peer;
            _workspaceManager.GetPeerCopy(out peer, uniqueId);
            if (peer == null)
                return null;

            P2PPeer p2pPeer = new P2PPeer();
            p2pPeer.Attach(peer);
            return p2pPeer;
        }

        public P2PPeer GetPeerCopy(PeerEntity peerEntity)
        {
            Peer peer;
            _workspaceManager.GetPeerCopy(out peer, peerEntity);
            if (peer == null)
                return null;

            P2PPeer p2pPeer = new P2PPeer();
            p2pPeer.Attach(peer);
            return p2pPeer;
        }

        public P2PPeer GetPeerByEmail(string peerEmail)
        {
            Peer peer;
            _workspaceManager.GetPeerCopy(out peer, peerEmail);
            if (peer == null)
                return null;

            P2PPeer p2pPeer = new P2PPeer();
            p2pPeer.Attach(peer);
            return p2pPeer;
        }

        /// <summary>
        /// Unlike the two overloads below, this one attaches the Team returned by GetTeam itself
        /// rather than one filled through GetTeamCopy.
        /// </summary>
        public P2PTeam GetTeam(UInt64 uniqueId)
        {
            Team team = _workspaceManager.GetTeam(uniqueId);
            if (team == null)
                return null;

            P2PTeam p2pTeam = new P2PTeam();
            p2pTeam.Attach(team, this);
            return p2pTeam;
        }

        public P2PTeam GetTeam(TeamEntity teamEntity)
        {
            Team team;
            _workspaceManager.GetTeamCopy(out team, teamEntity);
            if (team == null)
                return null;

            P2PTeam p2pTeam = new P2PTeam();
            p2pTeam.Attach(team, this);
            return p2pTeam;
        }

        public P2PTeam GetTeamByName(string teamName)
        {
            Team team;
            _workspaceManager.GetTeamCopy(out team, teamName);
            if (team == null)
                return null;

            P2PTeam p2pTeam = new P2PTeam();
            p2pTeam.Attach(team, this);
            return p2pTeam;
        }

        /// <summary>
        /// All three file lookups pass true as the last argument and return null when no File comes
        /// back; otherwise the File is wrapped in a new P2PFile.
        /// </summary>
        public P2PFile GetFile(UInt64 fileUniqueId)
        {
            File file;
            _fileManager.GetFile(out file, fileUniqueId, true);

            if (file == null)
                return null;

            P2PFile p2pFile = new P2PFile();
            p2pFile.Attach(file);
            return p2pFile;
        }

        public P2PFile GetFileByRelativeName(string relativeFilename, UInt64 teamId)
        {
            File file;
            _fileManager.GetFile(out file, relativeFilename, teamId, true);

            if (file == null)
                return null;

            P2PFile p2pFile = new P2PFile();
            p2pFile.Attach(file);
            return p2pFile;
        }

        public P2PFile GetFileByAbsoluteName(string fullFilename)
        {
            File file;
            _fileManager.GetFile(out file, fullFilename, true);

            if (file == null)
                return null;

            P2PFile p2pFile = new P2PFile();
            p2pFile.Attach(file);
            return p2pFile;
        }

        public bool IsFileShared(string filename)
        {
            return _fileManager.IsFileShared(filename);
        }

        /// <summary>
        /// A path counts as shared when it is a shared file or GetFolder finds a folder for it; the
        /// folder lookup runs only when the file check is false.
        /// </summary>
        public bool IsFileOrFolderShared(string path)
        {
            return _fileManager.IsFileShared(path) || _fileManager.GetFolder(path) != null;
        }

        /// <summary>
        /// Returns true when GetMessage and Send did not throw. Any exception, including the one
        /// from calling GetMessage on a null message, gives false.
        /// </summary>
        public bool SendMessage(P2PMessage message)
        {
            try
            {
                MessageEntity messageEntity;
                message.GetMessage(out messageEntity);
                _messageManager.Send(messageEntity);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the Message text of the new entity is set here before it is wrapped.
        /// </summary>
        public P2PMessage CreateMessage(string messageBody)
        {
            MessageEntity messageEntity = new MessageEntity();
            messageEntity.Message = messageBody;

            P2PMessage p2pMessage = new P2PMessage();
            p2pMessage.Attach(messageEntity, this);

            return p2pMessage;
        }

        /// <summary>
        /// Returns false when no message has this id; otherwise deletes the entity GetMessage found
        /// and returns true.
        /// </summary>
        public bool DeleteMessage(UInt64 messageUniqueId)
        {
            MessageEntity messageEntity;
            if (_messageManager.GetMessage(messageUniqueId, out messageEntity))
            {
                _messageManager.DeleteMessage(messageEntity);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when no message has this id. Otherwise it wraps the message that
        /// GetMessage returns.
        /// </summary>
        public P2PMessage GetMessage(UInt64 messageUniqueId)
        {
            MessageEntity messageEntity;
            if (!_messageManager.GetMessage(messageUniqueId, out messageEntity) || messageEntity == null)
                return null;

            P2PMessage p2pMessage = new P2PMessage();
            p2pMessage.Attach(messageEntity, this);

            return p2pMessage;
        }

        /// <summary>
        /// Wraps a new MessageEntity filled by Copy from the given one, so the returned P2PMessage
        /// is attached to that new entity, not to the passed one.
        /// </summary>
        public P2PMessage CopyMessage(MessageEntity messageEntity)
        {
            MessageEntity newMessageEntity = new MessageEntity();
            newMessageEntity.Copy(messageEntity);

            P2PMessage p2pMessage = new P2PMessage();
            p2pMessage.Attach(newMessageEntity, this);

            return p2pMessage;
        }

        /// <summary>
        /// Each event has a matching public On method below that raises it.
        /// </summary>
        public event PeerAddedHandler PeerAdded;
        public event PeerChangedHandler PeerChanged;
        public event PeerDeletedHandler PeerDeleted;
        public event InvitationReceivedHandler InvitationReceived;
        public event ServerConnectedHandler ServerConnected;
        public event ServerDisconnectedHandler ServerDisconnected;
        public event MessageReceivedHandler MessageReceived;
        public event MessageSentHandler MessageSent;
        public event TeamChangedHandler TeamChanged;
        public event TeamDeletedHandler TeamDeleted;
        public event TeamUnreadChangedHandler TeamUnreadChanged;
        public event EmailConfirmedHandler EmailConfirmed;
        public event InvitationRejectedHandler InvitationRejected;
        public event InvitationDeletedHandler InvitationDeleted;
        public event SyncWarningAddedHandler SyncWarningAdded;
        public event SyncWarningDeletedHandler SyncWarningDeleted;
        public event LocalPeerDeletedHandler LocalPeerDeleted;
        public event ListeningPortChangedHandler ListeningPortChanged;
        public event ActiveTransferStartedHandler ActiveTransferStarted;
        public event IllegalFileChangeHandler IllegalFileChange;
        public event NetworkSizeWarningHandler NetworkSizeWarning;
        public event NetworkSizeExceededHandler NetworkSizeExceeded;
        public event FileSyncStatusHandler FileSyncStatus;
        public event FileSystemEventHandler FileSystem;

        public delegate void PeerAddedHandler(P2PPeer peer, P2PTeam team);
        public delegate void PeerChangedHandler(P2PPeer peer);
        public delegate void PeerDeletedHandler(P2PPeer peer, P2PTeam team);
        public delegate void InvitationReceivedHandler(P2PInvitation invitation);
        public delegate void ServerConnectedHandler();
        public delegate void ServerDisconnectedHandler();
        public delegate void MessageReceivedHandler(P2PMessage message);
        public delegate void MessageSentHandler(P2PMessage message, P2PPeer peer);
        public delegate void TeamChangedHandler(P2PTeam team);
        public delegate void TeamDeletedHandler(P2PTeam team);
        public delegate void TeamUnreadChangedHandler(P2PTeam team);
        public delegate void EmailConfirmedHandler (string email);
        public delegate void InvitationRejectedHandler (UInt64 teamId, string email);
        public delegate void InvitationDeletedHandler (UInt64 teamId);
        public delegate void SyncWarningAddedHandler (P2PSyncWarning syncWarning);
        public delegate void SyncWarningDeletedHandler (P2PSyncWarning syncWarning);
        public delegate void LocalPeerDeletedHandler ();
        public delegate void ListeningPortChangedHandler();
        public delegate void ActiveTransferStartedHandler(ActiveTransfer activeTransfer);
        public delegate void IllegalFileChangeHandler(string filename, FileOperation operation, UInt64 teamId);
        public delegate void NetworkSizeWarningHandler(string filename, FileOperation operation, UInt64 teamId);
        public delegate void NetworkSizeExceededHandler(string filename, FileOperation operation, UInt64 teamId);
        public delegate void FileSyncStatusHandler(UInt64 timestamp, int messageType);
        public delegate void FileSystemEventHandler(ModifiedItem item);

        /// <summary>
        /// Each On method raises its event only when at least one handler is attached; with none,
        /// the call does nothing. Being public, they can be called from code outside this class.
        /// </summary>
        public void OnPeerAdded(P2PPeer peer, P2PTeam team)
        {
            if (PeerAdded != null)
                PeerAdded(peer, team);
        }

        public void OnPeerChanged(P2PPeer peer)
        {
            if (PeerChanged != null)
                PeerChanged(peer);
        }

        public void OnPeerDeleted(P2PPeer peer, P2PTeam team)
        {
            if (PeerDeleted != null)
                PeerDeleted(peer, team);
        }

        public void OnInvitationReceived(P2PInvitation invitation)
        {
            if (InvitationReceived != null)
                InvitationReceived(invitation);
        }

        public void OnServerConnected()
        {
            if (ServerConnected != null)
                ServerConnected();
        }

        public void OnServerDisconnected()
        {
            if (ServerDisconnected != null)
                ServerDisconnected();
        }

        public void OnMessageReceived(P2PMessage message)
        {
            if (MessageReceived != null)
                MessageReceived(message);
        }

        public void OnMessageSent(P2PMessage message, P2PPeer peer)
        {
            if (MessageSent != null)
                MessageSent(message, peer);
        }

        public void OnTeamChanged(P2PTeam team)
        {
            if (TeamChanged != null)
                TeamChanged(team);
        }

        public void OnTeamDeleted(P2PTeam team)
        {
            if (TeamDeleted != null)
                TeamDeleted(team);
        }

        public void OnTeamUnreadChanged(P2PTeam team)
        {
            if (TeamUnreadChanged != null)
                TeamUnreadChanged(team);
        }

        public void OnEmailConfirmed(string email)
        {
            if (EmailConfirmed != null)
                EmailConfirmed(email);
        }

        public void OnInvitationRejected(UInt64 teamId, string email)
        {
            if (InvitationRejected != null)
                InvitationRejected(teamId, email);
        }

        public void OnInvitationDeleted(UInt64 teamId)
        {
            if (InvitationDeleted != null)
                InvitationDeleted(teamId);
        }

        public void OnSyncWarningAdded(P2PSyncWarning syncWarning)
        {
            if (SyncWarningAdded != null)
                SyncWarningAdded(syncWarning);
        }

        public void OnSyncWarningDeleted(P2PSyncWarning syncWarning)
        {
            if (SyncWarningDeleted != null)
                SyncWarningDeleted(syncWarning);
        }

        public void OnLocalPeerDeleted()
        {
            if (LocalPeerDeleted != null)
                LocalPeerDeleted();
        }

        public void OnListeningPortChanged()
        {
            if (ListeningPortChanged != null)
                ListeningPortChanged();
        }

        public void OnActiveTransferStarted(ActiveTransfer activeTransfer)
        {
            if (ActiveTransferStarted != null)
                ActiveTransferStarted(activeTransfer);
        }

        public void OnIllegalFileChange(string filename, FileOperation operation, UInt64 teamId)
        {
            if (IllegalFileChange != null)
                IllegalFileChange(filename, operation, teamId);
        }

        public void OnNetworkSizeWarning(string filename, FileOperation operation, UInt64 teamId)
        {
            if (NetworkSizeWarning != null)
                NetworkSizeWarning(filename, operation, teamId);
        }

        public void OnNetworkSizeExceeded(string filename, FileOperation operation, UInt64 teamId)
        {
            if (NetworkSizeExceeded != null)
                NetworkSizeExceeded(filename, operation, teamId);
        }

        public void OnFileSyncStatus(UInt64 timestamp, int messageType)
        {
            if (FileSyncStatus != null)
                FileSyncStatus(timestamp, messageType);
        }

        /// <summary>
        /// Raises FileSystem with the ModifiedItem as given; no name shortening happens here.
        /// </summary>
        public void OnFileSystemEvent(ModifiedItem item)
        {
            if (FileSystem != null)
                FileSystem(item);
        }

        /// <summary>
        /// Puts the item on the FromGuiCommands queue as a FileSystem event stamped with the team
        /// id. Unlike SaveFileSystemManualEvent, it does not call NotifySubscriber and does not
        /// shorten the item's names.
        /// </summary>
        public void PostFileSystemManualEvent(ModifiedItem item, UInt64 teamUniqueId)
        {
            FileSystemEvent fse = new FileSystemEvent();
            fse.Event = EventType.FileSystem; //Mimic a FSEvents call
            fse.Item = item;
            fse.Item.TeamUniqueId = teamUniqueId;

            _eventManager.GuiWorkerComm.FromGuiCommands.Enqueue(fse);
        }

        /// <summary>
        /// Handles a manual file-system change in this order: items with a .syn extension and
        /// unknown team ids are dropped, and the file-sharing sync manager records the item. The
        /// names are then shortened to be relative to the team folder, and the item is pushed to
        /// the GUI queue with a notify.
        /// </summary>
        public void SaveFileSystemManualEvent(ModifiedItem item, UInt64 teamUniqueId)
        {
            // Temporarily ignore .syn files
            if (Path.GetExtension(item.Name) == ".syn")
            {
                return;
            }

            // GetTeam serves both as the existence check and as the source of the folder whose
            // length is cut from the names.
            P2PTeam team = GetTeam(teamUniqueId);
            if (team == null)
                return;

            // Must run before the names are shortened, because the sync manager is given the same
            // item and sees whatever Name holds at this point.
            _fsFileSyncManager.SaveFileSystemManualEvent(item, teamUniqueId);

            // We use complete path as name internally but UI expects relative to share folder
            item.Name = item.Name.Remove(0, team.Folder.Length);
            // Name above and NewName here lose as many leading characters as team.Folder has.
            // Example: folder C:\Share (8 characters) and Name C:\Share\doc.txt give \doc.txt. The
            // prefix is not compared, and NewName is only shortened when it is non-empty.
            if (!string.IsNullOrEmpty(item.NewName)) 
                item.NewName = item.NewName.Remove(0, team.Folder.Length);

            FileSystemEvent fse = new FileSystemEvent();
            fse.Event = EventType.FileSystem; //Mimic a FSEvents call
            fse.Item = item;
            fse.Item.TeamUniqueId = teamUniqueId;

            // The item goes to ToGuiCommands and NotifySubscriber is called, whereas
            // PostFileSystemManualEvent feeds FromGuiCommands without a notify.
            _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(fse);
            _eventManager.GuiWorkerComm.NotifySubscriber();
        }

        //On Demand Download
        public void SetOnDemandDownloadEnabled(bool enabled)
        {
            // Only sets the file manager's flag.
            if (_fileManager != null)
                _fileManager.OnDemandDownloadEnabled = enabled;
        }

        /// <summary>
        /// Downloads are requested, cancelled, paused and resumed through the file-sharing sync
        /// manager only; none of these methods reaches the Outlook sync manager.
        /// </summary>
        public void RequestFileDownload(UInt64 fileUniqueId)
        {
            if (_fsFileSyncManager != null)
                _fsFileSyncManager.RequestFileDownload(fileUniqueId);
        }

        /// <summary>
        /// Returns false when the file manager field is null, else whatever UnloadFile reports;
        /// HasUnsyncedLocalChanges below follows the same rule.
        /// </summary>
        public bool UnloadFile(UInt64 fileUniqueId)
        {
            if (_fileManager == null)
                return false;
            return _fileManager.UnloadFile(fileUniqueId);
        }

        public bool HasUnsyncedLocalChanges(UInt64 fileUniqueId)
        {
            if (_fileManager == null)
                return false;
            return _fileManager.HasUnsyncedLocalChanges(fileUniqueId);
        }

        public void CancelFileDownload(UInt64 fileUniqueId)
        {
            _fsFileSyncManager.CancelFileDownload(fileUniqueId);
        }

        public void PauseFileDownload(UInt64 fileUniqueId)
        {
            _fsFileSyncManager.PauseFileDownload(fileUniqueId);
        }

        public void ResumeFileDownload(UInt64 fileUniqueId)
        {
            _fsFileSyncManager.ResumeFileDownload(fileUniqueId);
        }

        /// <summary>
        /// Adds the file, reads it back by name and then builds the wrapper through GetFile by its
        /// unique id. Null comes back if adding fails, if the name lookup fails or if the id lookup
        /// finds nothing.
        /// </summary>
        public P2PFile ShareFile(string filename)
        {
            P2PFile file = null;

            File fileInfo;
            if (_fileManager.AddFile(filename) &&
                _fileManager.GetFile(out fileInfo, filename, true))
            {
                file = GetFile(fileInfo.UniqueId);
            }

            return file;
        }

        /// <summary>
        /// Returns null when UpdateFile reports failure; otherwise the file is looked up again by
        /// its absolute name.
        /// </summary>
        public P2PFile UpdateFile(string filename)
        {
            P2PFile file = null;
            if (_fileManager.UpdateFile(filename))
            {
                file = GetFileByAbsoluteName(filename);
            }

            return file;
        }

        public bool DeleteFile(string filename)
        {
            return _fileManager.DeleteFile(filename);
        }

        /// <summary>
        /// Returns true whatever AddFiles does; UpdateFiles and DeleteFiles pass on the file
        /// manager's result.
        /// </summary>
        public bool ShareFiles(List<string> fileNames, UInt64 teamId)
        {
            _fileManager.AddFiles(fileNames, teamId);
            return true;
        }

        public bool UpdateFiles(List<string> fileNames, UInt64 teamId)
        {
            return _fileManager.UpdateFiles(fileNames, teamId);
        }

        public bool DeleteFiles(List<string> fileNames, UInt64 teamId)
        {
            return _fileManager.DeleteFiles(fileNames, teamId);
        }

        /// <summary>
        /// Fills a TeamEntity from the arguments and lets the workspace manager create the team,
        /// returning null if it yields none.
        /// </summary>
        public P2PTeam CreateTeam(string               name,
                                  string               folder,
                                  string               customData,
                                  string               teamPeerCustomData,
                                  bool                 watchFolder,
                                  Int64                sizeLimit,
                                  Int64                currentSize,
                                  Int64                warningSizePercent,
                                  OverSizeAction       action)
        {
            TeamEntity teamEntity = new TeamEntity();

            teamEntity.UniqueId       = 0;
            teamEntity.Name           = name;
            teamEntity.SharePath      = folder;
            teamEntity.CustomData     = customData;
            teamEntity.WatchFolder    = watchFolder;
            teamEntity.SizeLimit      = sizeLimit;
            teamEntity.TotalSize      = currentSize;
            // The caller's warningSizePercent is stored inverted. Example: 80 stores
            // SizeWarningPercent 20, while 0 or anything above 100 is first set to 100 and stores
            // 0. Negative input is not clamped, so -10 stores 110.
            if (warningSizePercent > 100 || warningSizePercent == 0)
            {
                warningSizePercent = 100;
            }
            teamEntity.SizeWarningPercent = 100 - warningSizePercent;
            teamEntity.SizeLimitAction = action;

            Team team = _workspaceManager.CreateTeam(teamEntity, teamPeerCustomData);
            if (team == null)
                return null;

            P2PTeam p2pTeam = new P2PTeam();
            p2pTeam.Attach(team, this);
            return p2pTeam;
        }

        public void DeleteAccount()
        {
            _workspaceManager.DeleteAccount();
        }


        public string GetAccountInfo(bool returnCustomData, bool returnUsersForInvitedTeams)
        {
            return _workspaceManager.GetAccountInfo(returnCustomData, returnUsersForInvitedTeams);
        }

        /// <summary>
        /// Uses the four-argument GetAccountInfo and always passes false as its last argument.
        /// </summary>
        public string GetAccountInfo2(string userName, string password, bool returnCustomData)
        {
            return _workspaceManager.GetAccountInfo(userName, password, returnCustomData, false);
        }

        public bool DeletePeerFromServer(UInt64 uniqueId)
        {
            return _workspaceManager.DeletePeerFromServer(uniqueId);
        }

        public bool SendConfirmationEmail()
        {
            return _workspaceManager.SendConfirmationEmail();
        }

        /// <summary>
        /// Returns null when ProcessInvitation reports failure; otherwise wraps the Invitation it
        /// filled.
        /// </summary>
        public P2PInvitation ProcessInvitationFile(string filename)
        {
            Invitation invitationEntity;
            if (_workspaceManager.ProcessInvitation(filename, out invitationEntity))
            {
                P2PInvitation invitation = new P2PInvitation();
                invitation.Attach(invitationEntity);
                return invitation;
            }
            return null;
        }


        public P2PTeam JoinExistingTeam(UInt64 teamUId, string folder)
        {
            return null;
        }

        public bool IsValidAccount(string email, string password)
        {
            return _workspaceManager.IsValidAccount(email, password);
        }

        public bool DoesUserExist(string email)
        {
            return _workspaceManager.DoesUserExist(email);
        }

        /// <summary>
        /// Both invitation lookups return null when GetInvitationCopy reports failure and otherwise
        /// wrap the Invitation it filled in a new P2PInvitation.
        /// </summary>
        public P2PInvitation GetInvitation(UInt64 teamId, string email)
        {
            Invitation invitationEntity;
            if (_workspaceManager.GetInvitationCopy(out invitationEntity, teamId, email))
            {
                P2PInvitation invitation = new P2PInvitation();
                invitation.Attach(invitationEntity);
                return invitation;
            }
            return null;
        }

        public P2PInvitation GetInvitationCopy(InvitationEntity invitationEntity)
        {
            Invitation invitationEntityCopy;
            if (_workspaceManager.GetInvitationCopy(out invitationEntityCopy, invitationEntity))
            {
                P2PInvitation invitation = new P2PInvitation();
                invitation.Attach(invitationEntityCopy);
                return invitation;
            }
            return null;
        }

        /// <summary>
        /// Example: maxFileSize 5 becomes 5 * 1048576 = 5242880 bytes. Both values go to static
        /// Logger members, so they apply process-wide and not only to this instance.
        /// </summary>
        public void SetLogParams(LogLevel logLevel, Int64 maxFileSize)
        {
            Logger.LogLevel = logLevel;
            Logger.MaxLogFileSize = maxFileSize * 1048576; //convert maxlogfilesize from mb to bytes
        }

        public bool UpdateLocalPeerCustomData(string customData)
        {
            return _workspaceManager.UpdateLocalPeerCustomData(customData);
        }

        public bool LicenseUser(string licenseKey, string expiryDate)
        {
            return _workspaceManager.LicenseUser(licenseKey, expiryDate);
        }

        /// <summary>
        /// Narrows the value to int before passing it to Utilities.Delay.
        /// </summary>
        public void DemoWait(UInt64 milliseconds)
        {
            Utilities.Delay((int)milliseconds);
        }

        /// <summary>
        /// InsertStat, UpdateStat and SaveStats pass their arguments to the workspace manager
        /// unchanged.
        /// </summary>
        public void InsertStat(string key, string description)
        {
            _workspaceManager.InsertStat(key, description);
        }

        public void UpdateStat(string key, string description, bool insertIfChanged)
        {
            _workspaceManager.UpdateStat(key, description, insertIfChanged);
        }

        public void SaveStats()
        {
            _workspaceManager.SaveStats();
        }


        //Miscelaneous commands
        public void TakeFolderScreenshot()
        {
            ProblemReport.CreateShareFolderScreenshot("");
        }

        /// <summary>
        /// Sets upload and download limits on the event manager; DisableLoadControl below turns
        /// throttling off through a separate event-manager call.
        /// </summary>
        public void SetControlPoint(Int64 upSpeed, Int64 downSpeed)
        {
            _eventManager.SetBandwidthLimit(upSpeed, downSpeed);
        }

        public void UpdateOthersRights(string email, UInt64 teamUniqueId)
        {
            _workspaceManager.SetOthersRights(email, teamUniqueId);
        }

        /// <summary>
        /// Does nothing when the team id is unknown to the workspace manager.
        /// </summary>
        public void DoOverSizeLimitAction(string file, UInt64 teamUniqueId)
        {
            Team team = _workspaceManager.GetTeam(teamUniqueId);
            if (team != null)
                team.DoOverSizeLimitAction(file);
        }

        public void DisableLoadControl()
        {
            _eventManager.DisableBandwidthThrottling();
        }

        public void RemoveOtherPeerFromTeam(UInt64 teamUniqueId, UInt64 peerUniqueId)
        {
            _workspaceManager.RemoveOtherPeerFromTeam(teamUniqueId, peerUniqueId);
        }

        public void DeleteOtherTeam(UInt64 teamUniqueId)
        {
            _workspaceManager.DeleteOtherTeam(teamUniqueId);
        }

        /// <summary>
        /// Runs InviteOtherTeam on a newly constructed Team built from the event and file managers,
        /// not on a team looked up from the workspace manager.
        /// </summary>
        public void InviteOtherTeam()
        {
            Team t = new Team(_eventManager, _fileManager);
            t.InviteOtherTeam();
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
        /// MarkUnread and MarkRead always return true; they differ only in the flag handed to the
        /// icon manager's ChangeUnreadStatus.
        /// </summary>
        public bool MarkUnread(Team team)
        {
            _iconManager.ChangeUnreadStatus(team, true);
            return true;
        }

        public bool MarkRead(Team team)
        {
            _iconManager.ChangeUnreadStatus(team, false);
            return true;
        }

        /// <summary>
        /// Copies the entity into a new ProblemFile bound to the event and file managers and wraps
        /// that copy, not the passed entity.
        /// </summary>
        public P2PSyncWarning GetSyncWarning(ProblemFileEntity warning)
        {
            ProblemFile warningCopy = new ProblemFile(_eventManager, _fileManager);
            warningCopy.Copy(warning);

            P2PSyncWarning p2pwarning = new P2PSyncWarning();
            p2pwarning.Attach(warningCopy);
            return p2pwarning;
        }

        /// <summary>
        /// Team filters for the sync and store-and-forward managers: WatchFolder teams count as
        /// file sharing and all others as Outlook, while a null team matches neither.
        /// </summary>
        bool IsFileSharingTeam(Team team)
        {
            return team != null && team.WatchFolder;
        }

        bool IsOutlookTeam(Team team)
        {
            return team != null && !team.WatchFolder;
        }

        /// <summary>
        /// Sets PauseNewTransfers on the file-sharing sync manager only; the Outlook sync manager
        /// is not affected.
        /// </summary>
        public void PauseFileSharingSync()
        {
            if (_fsFileSyncManager != null)
                _fsFileSyncManager.PauseNewTransfers = true;
        }

        /// <summary>
        /// Clears PauseNewTransfers first and then calls StartFileSyncs; the reverse order would
        /// call StartFileSyncs while the flag is still set.
        /// </summary>
        public void ResumeFileSharingSync()
        {
            if (_fsFileSyncManager != null)
            {
                _fsFileSyncManager.PauseNewTransfers = false;
                _fsFileSyncManager.StartFileSyncs();
            }
        }

        /// <summary>
        /// Toggles the file manager's PauseFileSharingOutgoing flag, separate from the sync-manager
        /// pause above.
        /// </summary>
        public void PauseFileSharingOutgoing()
        {
            if (_fileManager != null)
                _fileManager.PauseFileSharingOutgoing = true;
        }

        public void ResumeFileSharingOutgoing()
        {
            if (_fileManager != null)
                _fileManager.PauseFileSharingOutgoing = false;
        }

        //Outlook API functions
        public int ActiveOLFileSenderCount
        {
            // The Outlook counters and their reset come from the single file manager, which both
            // team types share.
            get { return _fileManager.GetActiveOLFileSenderCount(); }
        }

        public int PendingOLSendCount
        {
            get { return _fileManager.GetPendingOLSendCount(); }
        }

        public void ResetPendingOLFileSendCount()
        {
            _fileManager.ResetPendingOLFileSendCount();
        }

        /// <summary>
        /// Exposes the shared FileManager itself rather than a wrapper.
        /// </summary>
        public FileManager FileManager
        {
            get {return _fileManager; }
        }

        #region Private fields

        /// <summary>
        /// Channel between GUI and worker; the event manager is constructed with it.
        /// </summary>
        IpcGuiWorkerComm        _guiWorkerComm;
        ConnectionManager       _connectionManager;
        MessageManager          _messageManager;
        MessageManager          _dummyMessageManager;
        FileManager             _fileManager;
        /// <summary>
        /// One store-and-forward manager per team type; each gets its team filter in Start, and
        /// only when store-and-forward is enabled.
        /// </summary>
        StoreAndForwardManager  _fsSafManager;
        StoreAndForwardManager  _olSafManager;
        IconManager             _iconManager;
        /// <summary>
        /// One sync manager per team type; the file-sharing one also serves downloads, pause and
        /// resume, manual file-system events and the shell server.
        /// </summary>
        FileSyncManager         _fsFileSyncManager;
        FileSyncManager         _olFileSyncManager;

        /// <summary>
        /// Started at the end of the first phase of Start.
        /// </summary>
        NotifyThread _notifyThread;

        #endregion
    }
}
