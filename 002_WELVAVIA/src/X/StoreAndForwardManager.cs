/*
 * Routes files and messages through the server when team peers are offline. It listens to
 * workspace, file and message events and hands the work to four stored-file and stored-message
 * senders and receivers. _storedFiles keeps pending candidates, each with the offline peers that
 * still need it, until the file's team has no online peers. _directSyncedStoredFiles collects
 * server-stored files that were synced directly, and reports them in one batch when a 60-second
 * timer fires. Init must run first, and the handlers that use the senders and receivers rely on
 * the local peer existing.
 */
using System.Collections.Generic;
using System.Threading;

namespace WELVAVIA.X
{

  public class StoreAndForwardManager
  {
    private TeamTypeFunction _teamType;

    private FileManager _fileManager;

    private EventManager _eventManager;

    private WorkspaceManager _workspaceManager;

    private MessageManager _messageManager;

    private ConnectionManager _connectionManager;

    private StoredFileSender _storedFileSender;

    private StoredFileReceiver _storedFileReceiver;

    private StoredMessageSender _storedMessageSender;

    private StoredMessageReceiver _storedMessageReceiver;

    /// <summary>
    /// Keyed by file UniqueId. A newer entry for the same file replaces the older one.
    /// </summary>
    private Dictionary<ulong, StoredFile> _storedFiles;

    /// <summary>
    /// A set, so adding the same file twice within one timer period reports it only once.
    /// </summary>
    private SortedSet<File> _directSyncedStoredFiles;

    /// <summary>
    /// Non-null while a report timer is pending. A non-null value stops a second timer from being
    /// scheduled.
    /// </summary>
    private CancellationTokenSource _syncFilesTimerToken;

    public StoreAndForwardManager(EventManager eventManager, WorkspaceManager workspaceManager, ConnectionManager connectionManager, FileManager fileManager, MessageManager messageManager)
    {
      _eventManager = eventManager;
      _workspaceManager = workspaceManager;
      _connectionManager = connectionManager;
      _fileManager = fileManager;
      _messageManager = messageManager;
      _syncFilesTimerToken = null;

      _storedFiles = new Dictionary<ulong, StoredFile>();
      _directSyncedStoredFiles = new SortedSet<File>();
    }

    ~StoreAndForwardManager()
    {
    }

    public void Init(TeamTypeFunction teamType)
    {
      _teamType = teamType;

      // A local peer id of 0 means the local peer does not exist yet. The four workers are then
      // built later in OnLocalPeerCreated, and until that happens they stay null.
      if (_workspaceManager.LocalPeerUniqueId() != 0)
      {
        _storedFileSender = new StoredFileSender(_connectionManager, _workspaceManager.LocalPeerUniqueId());
        _storedFileReceiver = new StoredFileReceiver(_connectionManager, _eventManager.Server.BytesStoredOnServer, _workspaceManager.LocalPeerUniqueId(), _workspaceManager.PrivateKey());
        _storedMessageSender = new StoredMessageSender(_connectionManager, _workspaceManager.LocalPeerUniqueId());
        _storedMessageReceiver = new StoredMessageReceiver(_connectionManager, _messageManager, _workspaceManager.LocalPeerUniqueId(), _workspaceManager.PrivateKey());
      }
      else
      {
        _workspaceManager.RegisterLocalPeerCreatedEvent(OnLocalPeerCreated);
      }
      _workspaceManager.RegisterPeerEvents(OnPeerChanged);
      _workspaceManager.RegisterOnlineNotification(OnOnline);
      _fileManager.SubscribeToFileDeleted(OnFileDeleted);
      _fileManager.SubscribeToFileAdded(OnFileAddedOrChanged);
      _fileManager.SubscribeToFileUpdated(OnFileAddedOrChanged);
      _fileManager.SubscribeToFileSyncStatusChanged(OnFileSyncStatusChanged);
      _fileManager.SubscribeToFileStored(OnFileStored);

      _messageManager.RegisterMessageEvents(OnMessageEvent);
      _messageManager.RegisterStoreMessageHandler(OnStoreMessage);
    }

    /// <summary>
    /// Returns an empty status while the sender has not been created yet, so callers never see
    /// null.
    /// </summary>
    public TransferQueueStatus GetUploadTransferStatus()
    {
      if (_storedFileSender != null)
        return _storedFileSender.GetTransferStatus();
      else
        return new TransferQueueStatus();
    }

    public TransferQueueStatus GetDownloadTransferStatus()
    {
      if (_storedFileReceiver != null)
        return _storedFileReceiver.GetTransferStatus();
      else
        return new TransferQueueStatus();
    }

    private void OnPeerChanged(Peer peer)
    {
      //peer has come online remove from the stored files
      if (_workspaceManager.IsOnline())
      {
        // A peer that comes back online no longer needs copies held on the server. Its limit flag
        // is also cleared, so HandleFileAdded counts it again next time.
        if (peer.Online == 1)
        {
          RemoveFromStoredFiles(peer);
          peer.StoredFileLimitExceded = false;
        }

        // This runs for every peer change while online. A peer going offline can leave a team with
        // no online peers, and that releases its pending files to the server.
        CheckForFilesToStoreOnServer();
      }
    }

    private void OnOnline()
    {
      List<File> syncFiles;
      List<File> storedFiles;

      // syncFiles are released on the server right away. storedFiles are only queued for the later
      // FILES_SYNCED report.
      _fileManager.GetSyncStoreAndStoredLatestFiles(out syncFiles, out storedFiles, _teamType);
      if (syncFiles.Count > 0)
      {
        ReleaseSyncStoreFiles<ServerConnection> syncTask = new ReleaseSyncStoreFiles<ServerConnection>(syncFiles, _eventManager.Server, _eventManager.WorkspaceManager.LocalPeerUniqueId());
        syncTask.Execute();
      }

      _storedFileSender.RemoveMultiProxyFiles();

      if (storedFiles.Count > 0)
      {
        foreach (File file in storedFiles)
        {
          _directSyncedStoredFiles.Add(file);
        }

        // 60000 ms is one minute. If a timer is already pending, it also covers the files just
        // added.
        if (_syncFilesTimerToken == null)
          _syncFilesTimerToken = _eventManager.TimerCallback.AddCallback(60000, OnSyncFilesTimeout);
      }

      _storedFileSender.RemoveMultiProxyFiles();
      //Start the store and forward senders and receivers
      _storedFileSender.Start();
      _storedFileReceiver.Start();
      _storedMessageSender.Start();
      _storedMessageReceiver.Start();
    }

    private void OnLocalPeerCreated(Peer peer)
    {
      // This builds the same four workers as Init, now that the local peer has a UniqueId.
      _storedFileSender = new StoredFileSender(_connectionManager, peer.UniqueId);
      _storedFileReceiver = new StoredFileReceiver(_connectionManager, _eventManager.Server.BytesStoredOnServer, peer.UniqueId, _workspaceManager.PrivateKey());
      _storedMessageSender = new StoredMessageSender(_connectionManager, peer.UniqueId);
      _storedMessageReceiver = new StoredMessageReceiver(_connectionManager, _messageManager, peer.UniqueId, _workspaceManager.PrivateKey());
    }


    private void OnFileAddedOrChanged(File file)
    {
      if (!_workspaceManager.IsOnline())
        return;

      // The _teamType delegate chosen in Init decides which teams this manager handles. Events for
      // any other team are ignored.
      if (!_teamType(file.GetTeam()))
        return;

      switch (file.SyncStatus)
      {
        case FileSyncStatus.SyncRequired:
          //maintain a list of files that we may need to store later
          HandleFileAdded(file);
          if (file.Stored)
          {
            Logger.DebugOutput("File " + file.UniqueId + " is status sync required and added, getting from server.");
            _storedFileReceiver.GetFromServer(file);
          }
          break;

        case FileSyncStatus.NoOnlinePeers:
          //some how the file become no online peers while online, handle it
          if (file.Stored)
          {
            Logger.DebugOutput("File " + file.UniqueId + " is status NoOnlinePeers and added, getting from server.");
            _storedFileReceiver.GetFromServer(file);
          }
          break;

        case FileSyncStatus.InSync:
          //file synced to shared peer, add to our list of potential files to store to server
          HandleFileAdded(file);
          //check if any files can be stored on the server
          CheckForFilesToStoreOnServer();

          // A SyncStore file is sent to the server straight away for peers marked DC_CANT_CONNECT.
          // Unlike HandleFileAdded, this path does not drop peers with exceeded limits or
          // SFEnabled set to 0.
          if (file.SyncStore)
          {
            List<ulong> offlinePeers;
            //there are offline peers for this file, store it on the server
            _workspaceManager.GetOnlinePeers(file.TeamUniqueId, out offlinePeers, Peer.PeerConnectionType.DC_CANT_CONNECT);
            List<Peer> teamPeerList;
            if (_workspaceManager.GetPeers(out teamPeerList, offlinePeers))
            {
              StoredFile storedFile = new StoredFile();
              storedFile.File = file;
              storedFile.Peers = teamPeerList;
              _storedFileSender.StoreOnServer(storedFile);
            }
          }
          break;
      }
    }

    private void OnFileStored(File file)
    {
      if (!_workspaceManager.IsOnline())
        return;

      if (!_teamType(file.GetTeam()))
        return;

      if (file.Stored)
        _storedFileReceiver.GetFromServer(file);
    }

    private void OnFileDeleted(File file)
    {
      if (!_workspaceManager.IsOnline())
        return;

      if (!_teamType(file.GetTeam()))
        return;

      // The file is removed from both collections, so it is neither stored later nor named in the
      // next synced report. The workers then drop their own queued transfers for it.
      _storedFiles.Remove(file.UniqueId);
      _directSyncedStoredFiles.Remove(file);

      _storedFileReceiver.HandleObjectDeleted(file);
      _storedFileSender.HandleObjectDeleted(file);
    }

    private void OnFileSyncStatusChanged(File file)
    {
      if (!_workspaceManager.IsOnline())
        return;

      if (!_teamType(file.GetTeam()))
        return;

      switch (file.SyncStatus)
      {
        case FileSyncStatus.InSync:
          CheckForFilesToStoreOnServer();

          if (file.Stored)
          {
            _directSyncedStoredFiles.Add(file);

            if (_syncFilesTimerToken == null)
              _syncFilesTimerToken = _eventManager.TimerCallback.AddCallback(60000, OnSyncFilesTimeout);
          }

          break;

        case FileSyncStatus.NoOnlinePeers:
          if (file.Stored)
            _storedFileReceiver.GetFromServer(file);

          break;

        case FileSyncStatus.SyncRequired:
          // A stored file that needs sync is fetched from the server only if it changed while
          // online.
          if (file.Stored && file.ChangedWhileOnline)
            _storedFileReceiver.GetFromServer(file);

          break;
      }
    }

    private void OnMessageEvent(MessageEntity message, EventType eventType)
    {
      switch (eventType)
      {
        case EventType.MessageSent:
          List<MessageRecipientEntity> recipients;
          List<Peer> peers = new List<Peer>();
          //check if there are any  online clients in the recipient list, if there
          //are not online clents do a sever store
          message.GetRecipients(out recipients);
          // Example: with recipients for the local peer, an online peer and an offline peer, only
          // the offline peer is added and the message is stored for that one peer. Recipients that
          // GetPeer cannot resolve are skipped.
          foreach (MessageRecipientEntity recipient in recipients)
          {
            Peer peer;
            if (_workspaceManager.GetPeer(out peer, recipient.PeerUniqueId) && peer.Online == 0 && peer.UniqueId != _workspaceManager.LocalPeerUniqueId())
              peers.Add(peer);
          }
          if (peers.Count > 0)
            OnStoreMessage(message, peers);
          break;

        case EventType.MessageStored:
          _storedMessageReceiver.GetFromServer(message);
          break;
      }
    }

    private void OnStoreMessage(MessageEntity message, List<Peer> peers)
    {
      StoredMessage storedMessage = new StoredMessage();
      storedMessage.Message = message;
      storedMessage.Peers = peers;
      _storedMessageSender.StoreOnServer(storedMessage);
    }

    /// <summary>
    /// Sends one FILES_SYNCED update that lists every collected file id, then empties the set.
    /// Cancelling the timer sets the token field back to null, so the next stored file starts a new
    /// timer.
    /// </summary>
    private void OnSyncFilesTimeout()
    {
      if (_directSyncedStoredFiles.Count > 0)
      {
        ServerUpdate update = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.FILES_SYNCED, 0);
        foreach (File file in _directSyncedStoredFiles)
        {
          update.FileUniqueIds.AddLast(file.UniqueId);
        }
        update.Start(null, null);
        _directSyncedStoredFiles.Clear();
        _eventManager.TimerCallback.CancelCallback(ref _syncFilesTimerToken);
      }
    }

    private void HandleFileAdded(File file)
    {
      // Nothing is recorded when the team has no offline peers or the file is empty.
      if (_workspaceManager.NumOfflinePeers(file.TeamUniqueId) > 0 && file.FileSize > 0)
      {
        StoredFile storedFile = new StoredFile();
        storedFile.File = file;
        _workspaceManager.GetOfflinePeers(file.TeamUniqueId, out storedFile.Peers);
        //remove any peers that have exceded limits or can't store files
        List<Peer> peersToRemove = new List<Peer>();
        // Peers to drop are collected first and removed in a second loop, because a List cannot be
        // changed while it is being enumerated.
        foreach (Peer peer in storedFile.Peers)
        {
          if (peer.StoredFileLimitExceded || peer.SFEnabled == 0)
            peersToRemove.Add(peer);
        }
        foreach (Peer peer in peersToRemove)
        {
          storedFile.Peers.Remove(peer);
        }
        //Don't save files > 50 MB or in 0 size
        if (storedFile.Peers.Count > 0 && file.FileSize < P2PConst.LARGE_FILESIZELIMIT)
          _storedFiles[file.UniqueId] = storedFile;
      }
    }

    /// <summary>
    /// Works on a copy of the teams. For each team that passes the filter and has no online peers,
    /// it sends every pending file marked as synced and deletes it from _storedFiles once the loop
    /// ends.
    /// </summary>
    private void CheckForFilesToStoreOnServer()
    {
      Dictionary<ulong, Team> teams;
      _workspaceManager.GetCopyOfAllTeams(out teams);
      //check all teams to see if any files can be stored on the server
      foreach (KeyValuePair<ulong, Team> team in teams)
      {
        if (_teamType(team.Value))
        {
          if (_workspaceManager.NumOnlinePeers(team.Key) == 0)
          {
            List<ulong> storedFilesToRemove = new List<ulong>();
            foreach (KeyValuePair<ulong, StoredFile> pair in _storedFiles)
            {
              if (pair.Value.File.TeamUniqueId == team.Key && pair.Value.File.IsSetToSynced())
              {
                _storedFileSender.StoreOnServer(pair.Value);
                storedFilesToRemove.Add(pair.Key);
              }
            }
            foreach (ulong key in storedFilesToRemove)
            {
              _storedFiles.Remove(key);
            }
          }
        }
      }
    }

    /// <summary>
    /// Example: a file pending for peers A and B keeps [B] after A comes online. Its entry is
    /// deleted once B also comes online and the list is empty.
    /// </summary>
    private void RemoveFromStoredFiles(Peer peer)
    {
      List<ulong> storedFilesToRemove = new List<ulong>();
      foreach (KeyValuePair<ulong, StoredFile> pair in _storedFiles)
      {
        if (pair.Value.Peers.Contains(peer))
        {
          pair.Value.Peers.Remove(peer);
          if (pair.Value.Peers.Count == 0)
            storedFilesToRemove.Add(pair.Key);
        }
      }
      foreach (ulong key in storedFilesToRemove)
      {
        _storedFiles.Remove(key);
      }
    }
  }
}
