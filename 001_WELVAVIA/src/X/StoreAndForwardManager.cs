/*
 * Routes files and messages through the server so that offline peers can still receive them. Init
 * connects handlers to the workspace, file and message managers. A file event then does one of
 * three things: it queues the file in _storedFiles for its team's offline peers, it pushes queued
 * files to the server once a team has no online peer, or it asks the receiver to fetch a copy held
 * on the server. When the workspace comes online, the four sender and receiver workers start.
 * Stored files that have synced are gathered in _directSyncedStoredFiles and reported to the
 * server in one batch when a timer fires. Every file handler ignores events while offline and
 * ignores files whose team fails the _teamType filter.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using WELVAVIA.T;

namespace WELVAVIA.X
{
    public class StoreAndForwardManager
    {
        /// <summary>
        /// Filter applied to a file's team or to a Team; anything it rejects is skipped. Only Init
        /// sets it, so the handlers depend on Init having run.
        /// </summary>
        private TeamTypeFunction _teamType;
        private StoredFileSender _storedFileSender;
        private StoredFileReceiver _storedFileReceiver;
        private StoredMessageSender _storedMessageSender;
        private StoredMessageReceiver _storedMessageReceiver;
        /// <summary>
        /// Files waiting to be pushed to the server for offline peers, keyed by file UniqueId. An
        /// entry is dropped once it is sent, once its file is deleted, or once its last peer comes
        /// online.
        /// </summary>
        private Dictionary<ulong, StoredFile> _storedFiles;
        /// <summary>
        /// Stored files that reached InSync, held until OnSyncFilesTimeout reports them and clears
        /// the set. Because it is a set, adding the same file twice keeps one entry.
        /// </summary>
        private SortedSet<File> _directSyncedStoredFiles;
        private FileManager _fileManager;
        private EventManager _eventManager;
        private WorkspaceManager _workspaceManager;
        private MessageManager _messageManager;
        private ConnectionManager _connectionManager;
        /// <summary>
        /// Handle of the pending sync-report timer. Null means no timer is armed, and both places
        /// that arm it check for that before adding another callback.
        /// </summary>
        private System.Threading.CancellationTokenSource _syncFilesTimerToken;

        public StoreAndForwardManager(EventManager eventManager,
            WorkspaceManager workspaceManager, ConnectionManager connectionManager,
            FileManager fileManager, MessageManager messageManager)
        {
            _eventManager = eventManager;
            _workspaceManager = workspaceManager;
            _connectionManager = connectionManager;
            _fileManager = fileManager;
            _messageManager = messageManager;
            _syncFilesTimerToken = (null);

            // Both collections start empty. The four workers stay null until Init or
            // OnLocalPeerCreated has a local peer id.
            _storedFiles = new Dictionary<ulong, StoredFile>();
            _directSyncedStoredFiles = new SortedSet<File>();
        }

        ~StoreAndForwardManager() 
        {
        }

        /// <summary>
        /// Creates the workers at once when the local peer id is already nonzero. Otherwise
        /// creation waits for the local-peer-created event handled by OnLocalPeerCreated. Handlers
        /// are registered in both cases.
        /// </summary>
        public void Init(TeamTypeFunction teamType)
        {
            _teamType = teamType;
            if(_workspaceManager.LocalPeerUniqueId() != 0)
            {
                _storedFileSender = new StoredFileSender(_connectionManager, _workspaceManager.LocalPeerUniqueId());
                _storedFileReceiver = new StoredFileReceiver(_connectionManager, _eventManager.Server.BytesStoredOnServer, _workspaceManager.LocalPeerUniqueId(), _workspaceManager.PrivateKey());
                _storedMessageSender = new StoredMessageSender(_connectionManager, _workspaceManager.LocalPeerUniqueId());
                _storedMessageReceiver = new StoredMessageReceiver(_connectionManager, _messageManager, _workspaceManager.LocalPeerUniqueId(), _workspaceManager.PrivateKey());
            }
            else
            {
                _workspaceManager.RegisterLocalPeerCreatedEvent(new PeerEventHandler(OnLocalPeerCreated));
            }
            _workspaceManager.RegisterPeerEvents(new PeerEventHandler(OnPeerChanged));
            _workspaceManager.RegisterOnlineNotification(new Action(OnOnline));
            _fileManager.SubscribeToFileDeleted(new FileSignals.Slot(OnFileDeleted));
            _fileManager.SubscribeToFileAdded(new FileSignals.Slot(OnFileAddedOrChanged));
            _fileManager.SubscribeToFileUpdated(new FileSignals.Slot(OnFileAddedOrChanged));
            _fileManager.SubscribeToFileSyncStatusChanged(new FileSignals.Slot(OnFileSyncStatusChanged));
            _fileManager.SubscribeToFileStored(new FileSignals.Slot(OnFileStored));
            _messageManager.RegisterMessageEvents(new MessageManager.MessageEventHandler(OnMessageEvent));
            _messageManager.RegisterStoreMessageHandler(new MessageManager.StoreMessageEventHandler(OnStoreMessage));
        }

        /// <summary>
        /// Returns an empty status rather than failing when the sender does not exist yet because
        /// there was no local peer id.
        /// </summary>
        public TransferQueueStatus GetUploadTransferStatus()
        {
            if(_storedFileSender != null)
            {
                return _storedFileSender.GetTransferStatus();
            }
            return new TransferQueueStatus();
        }
        
        public TransferQueueStatus GetDownloadTransferStatus()
        {
            if(_storedFileReceiver != null)
            {
                return _storedFileReceiver.GetTransferStatus();
            }
            return new TransferQueueStatus();
        }

        /// <summary>
        /// Does nothing while the workspace is offline. An online peer is taken off every queued
        /// file and has its limit flag reset. The check that follows then pushes queued files for
        /// any team that still has no online peer.
        /// </summary>
        private void OnPeerChanged(Peer peer)
        {
            if(_workspaceManager.IsOnline() == true)
            {
                if(peer.Online == 1)
                {
                    this.RemoveFromStoredFiles(peer);
                    peer.StoredFileLimitExceded = false;
                }
                this.CheckForFilesToStoreOnServer();
            }
        }

        /// <summary>
        /// Calls the workers without null checks, so it relies on Init or OnLocalPeerCreated having
        /// created them.
        /// </summary>
        private void OnOnline()
        {
            List<File> syncedFiles;
            List<File> storedFiles;
            _fileManager.GetSyncStoreAndStoredLatestFiles(out syncedFiles, out storedFiles, _teamType);
            // Add syncstore latest versions to release queue.
            if(syncedFiles.Count > 0)
            {
                // The release runs only when at least one latest sync-store file exists. It is
                // built on the server connection and the local peer id.
                var releaseSyncStoreFiles = new ReleaseSyncStoreFiles<ServerConnection>(syncedFiles, _eventManager.Server, _eventManager.WorkspaceManager.LocalPeerUniqueId());
                releaseSyncStoreFiles.Execute();
            }
            _storedFileSender.RemoveMultiProxyFiles();
            if(storedFiles.Count > 0)
            {
                // Stored latest files join the batch that OnSyncFilesTimeout reports. The timer is
                // armed with 60000 passed to AddCallback, and only if no timer is pending.
                foreach(File file in storedFiles)
                {
                    _directSyncedStoredFiles.Add(file);
                }
                if(_syncFilesTimerToken == null)
                {
                    _syncFilesTimerToken = _eventManager.TimerCallback.AddCallback(60000, new TimerCallback.TimerEventHandler(OnSyncFilesTimeout), null);
                }
            }
            _storedFileSender.RemoveMultiProxyFiles();
            // The workers start only after the release and batching steps above have run.
            _storedFileSender.Start();
            _storedFileReceiver.Start();
            _storedMessageSender.Start();
            _storedMessageReceiver.Start();
        }

        /// <summary>
        /// Builds the same four workers as Init, but uses the new peer's UniqueId. It is registered
        /// only when Init found no local peer id.
        /// </summary>
        private void OnLocalPeerCreated(Peer peer)
        {
            _storedFileSender = new StoredFileSender(_connectionManager, peer.UniqueId);
            _storedFileReceiver = new StoredFileReceiver(_connectionManager, _eventManager.Server.BytesStoredOnServer, peer.UniqueId, _workspaceManager.PrivateKey());
            _storedMessageSender = new StoredMessageSender(_connectionManager, peer.UniqueId);
            _storedMessageReceiver = new StoredMessageReceiver(_connectionManager, _messageManager, peer.UniqueId, _workspaceManager.PrivateKey());
        }

        /// <summary>
        /// Acts according to the file's sync status; any status other than the three handled below
        /// is ignored.
        /// </summary>
        private void OnFileAddedOrChanged(File file)
        {
            if(_workspaceManager.IsOnline() == false)
            {
                return;
            }
            if(_teamType(file.GetTeam()) == false)
            {
                return;
            }
            // For SyncRequired, the file is queued for offline peers, and if it is already stored
            // on the server it is also fetched.
            if(file.SyncStatus == FileSyncStatus.SyncRequired)
            {
                HandleFileAdded(file);
                if(file.Stored == true)
                {
                    Logger.DebugOutput("File " + file.UniqueId + " is status sync required and added, getting from server.");
                    _storedFileReceiver.GetFromServer(file);
                }
            }
            else if(file.SyncStatus == FileSyncStatus.NoOnlinePeers)
            {
                if(file.Stored == true)
                {
                    Logger.DebugOutput("File " + file.UniqueId + " is status NoOnlinePeers and added, getting from server.");
                    _storedFileReceiver.GetFromServer(file);
                }
            }
            else if(file.SyncStatus == FileSyncStatus.InSync)
            {
                // For InSync, the file is queued, and then any queued files are pushed for teams
                // with no online peer. So the file just queued goes out at once if its team has no
                // online peer and it reports IsSetToSynced.
                HandleFileAdded(file);
                CheckForFilesToStoreOnServer();
                // Sync-store files are also sent to the server for the online peers that
                // GetOnlinePeers returns for DC_CANT_CONNECT. Nothing is sent if GetPeers returns
                // false.
                if(file.SyncStore == true)
                {
                    List<ulong> onlinePeerUniqueIds;
                    _workspaceManager.GetOnlinePeers(file.TeamUniqueId, out onlinePeerUniqueIds, Peer.PeerConnectionType.DC_CANT_CONNECT);
                    List<Peer> peers;
                    if(_workspaceManager.GetPeers(out peers, onlinePeerUniqueIds) == true)
                    {
                        var storedFile = new StoredFile();
                        storedFile.File = file;
                        storedFile.Peers = peers;
                        _storedFileSender.StoreOnServer(storedFile);
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the server copy of a stored file, under the same online and team checks as the
        /// other file handlers.
        /// </summary>
        private void OnFileStored(File file)
        {
            if(_workspaceManager.IsOnline() == false)
            {
                return;
            }
            if(_teamType(file.GetTeam()) == false)
            {
                return;
            }
            if(file.Stored == true)
            {
                _storedFileReceiver.GetFromServer(file);
            }
        }
        
        /// <summary>
        /// Removing a file that is absent from either collection simply returns false, so deleting
        /// a file that was never queued or batched is harmless.
        /// </summary>
        private void OnFileDeleted(File file)
        {
            if(_workspaceManager.IsOnline() == false)
            {
                return;
            }
            if(_teamType(file.GetTeam()) == false)
            {
                return;
            }
            _storedFiles.Remove(file.UniqueId);
            _directSyncedStoredFiles.Remove(file);
            _storedFileReceiver.HandleObjectDeleted(file);
            _storedFileSender.HandleObjectDeleted(file);
        }

        private void OnFileSyncStatusChanged(File file)
        {
            if(_workspaceManager.IsOnline() == false)
            {
                return;
            }
            if(_teamType(file.GetTeam()) == false)
            {
                return;
            }
            // For a stored file, InSync adds the file to the timed sync report instead of queuing
            // it for offline peers.
            if(file.SyncStatus == FileSyncStatus.InSync)
            {
                CheckForFilesToStoreOnServer();
                if(file.Stored == true)
                {
                    _directSyncedStoredFiles.Add(file);
                    if(_syncFilesTimerToken == null)
                    {
                        _syncFilesTimerToken = _eventManager.TimerCallback.AddCallback(60000, new TimerCallback.TimerEventHandler(OnSyncFilesTimeout), null);
                    }
                }
            }
            else if(file.SyncStatus == FileSyncStatus.SyncRequired)
            {
                // For SyncRequired, a stored file is fetched only if it changed while online or if
                // no peer of its team is online. For example, a stored file with
                // ChangedWhileOnline false and two online team peers is left alone.
                if(file.Stored == true && file.ChangedWhileOnline == true)
                {
                    _storedFileReceiver.GetFromServer(file);
                }
                else if(file.Stored == true && _workspaceManager.NumOnlinePeers(file.TeamUniqueId) == 0)
                {
                    _storedFileReceiver.GetFromServer(file);
                }
            }
            else if(file.SyncStatus == FileSyncStatus.NoOnlinePeers)
            {
                if(file.Stored == true)
                {
                    _storedFileReceiver.GetFromServer(file);
                }
            }
        }

        /// <summary>
        /// MessageSent stores the message for recipients that GetPeer finds, that have Online == 0,
        /// and that are not the local peer. For example, recipients A online, B offline and the
        /// local peer give just B, and an empty list stores nothing. MessageStored fetches the
        /// message from the server. Other event types are ignored.
        /// </summary>
        private void OnMessageEvent(MessageEntity message, EventType eventType)
        {
            switch(eventType)
            {
            case EventType.MessageSent:
                List<MessageRecipientEntity> recipients;
                message.GetRecipients(out recipients);
                var peers = new List<Peer>();
                foreach(MessageRecipientEntity recipient in recipients)
                {
                    Peer peer;
                    if(_workspaceManager.GetPeer(out peer, recipient.PeerUniqueId) == true && peer.Online == 0 && peer.UniqueId != _workspaceManager.LocalPeerUniqueId())
                    {
                        peers.Add(peer);
                    }
                }
                if(peers.Count > 0)
                {
                    OnStoreMessage(message, peers);
                }
                break;
            case EventType.MessageStored:
                _storedMessageReceiver.GetFromServer(message);
                break;
            }
        }

        /// <summary>
        /// Also registered with the message manager as the store-message handler, so both paths end
        /// in the same StoreOnServer call.
        /// </summary>
        private void OnStoreMessage(MessageEntity message, List<Peer> peers)
        {
            var storedMessage = new StoredMessage();
            storedMessage.Message = message;
            storedMessage.Peers = peers;
            _storedMessageSender.StoreOnServer(storedMessage);
        }

        /// <summary>
        /// Sends one FILES_SYNCED update listing every batched file, then clears the batch and
        /// cancels the timer. When the batch is empty, nothing is sent and the timer is left as it
        /// is.
        /// </summary>
        private void OnSyncFilesTimeout()
        {
            if(_directSyncedStoredFiles.Count > 0)
            {
                var serverUpdate = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.FILES_SYNCED, 0);
                foreach(File file in _directSyncedStoredFiles)
                {
                    serverUpdate.FileUniqueIds.AddLast(file.UniqueId);
                }
                serverUpdate.Start(null, null);
                _directSyncedStoredFiles.Clear();
                _eventManager.TimerCallback.CancelCallback(ref _syncFilesTimerToken);
            }
        }

        /// <summary>
        /// Queues a file only when its team has at least one offline peer and FileSize is above
        /// zero. A later call for the same UniqueId replaces the earlier entry.
        /// </summary>
        private void HandleFileAdded(File file)
        {
            if(_workspaceManager.NumOfflinePeers(file.TeamUniqueId) > 0 && file.FileSize > 0)
            {
                var storedFile = new StoredFile();
                storedFile.File = file;
                _workspaceManager.GetOfflinePeers(file.TeamUniqueId, out storedFile.Peers);

                // Unwanted peers are collected first and removed in a second loop, because
                // removing from a List while enumerating it throws. Example: three offline peers,
                // where one is over its limit and one has SFEnabled 0, leave one peer.
                var remove = new List<Peer>();
                foreach(Peer peer in storedFile.Peers)
                {
                    if(peer.StoredFileLimitExceded == true || peer.SFEnabled == 0)
                    {
                        remove.Add(peer);
                    }
                }
                foreach(Peer peer in remove)
                {
                    storedFile.Peers.Remove(peer);
                }
                // With one peer left, a FileSize of 1000 is queued, while a FileSize of 52428800
                // or more is not queued at all.
                if(storedFile.Peers.Count > 0 && file.FileSize < 52428800)
                {
                    _storedFiles[file.UniqueId] = storedFile;
                }
            }
        }

        /// <summary>
        /// Works on a copy of all teams. For each team that passes _teamType and has no online
        /// peer, every queued file of that team reporting IsSetToSynced is sent and then dequeued.
        /// </summary>
        private void CheckForFilesToStoreOnServer()
        {
            Dictionary<ulong, Team> teams;
            _workspaceManager.GetCopyOfAllTeams(out teams);
            foreach(KeyValuePair<ulong, Team> kvp in teams)
            {
                if(_teamType(kvp.Value) == true && _workspaceManager.NumOnlinePeers(kvp.Key) == 0)
                {
                    var removeList = new List<ulong>();
                    foreach(KeyValuePair<ulong, StoredFile> kvpF in _storedFiles)
                    {
                        if(kvpF.Value.File.TeamUniqueId == kvp.Key && kvpF.Value.File.IsSetToSynced() == true)
                        {
                            _storedFileSender.StoreOnServer(kvpF.Value);
                            removeList.Add(kvpF.Key);
                        }
                    }
                    // Keys are removed only after enumeration ends, because changing a Dictionary
                    // while enumerating it throws.
                    foreach(ulong removeKey in removeList)
                    {
                        _storedFiles.Remove(removeKey);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the peer off every queued file, matching it by List.Contains equality. Entries
        /// left with no peers are removed after the loop, for the same enumeration reason.
        /// </summary>
        private void RemoveFromStoredFiles(Peer peer)
        {
            var removeList = new List<ulong>();
            foreach(KeyValuePair<ulong, StoredFile> kvp in _storedFiles)
            {
                if(kvp.Value.Peers.Contains(peer) == true)
                {
                    kvp.Value.Peers.Remove(peer);
                    if(kvp.Value.Peers.Count == 0)
                    {
                        removeList.Add(kvp.Key);
                    }
                }
            }
            foreach(ulong removeKey in removeList)
            {
                _storedFiles.Remove(removeKey);
            }
        }
    }
}
