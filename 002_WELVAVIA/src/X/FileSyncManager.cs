/*
 * Keeps files of the teams accepted by a team predicate queued for download and drives a fixed
 * pool of FileSync workers that drain that queue. Peer, team, file and online/offline events from
 * WorkspaceManager, FileManager and the event server update the SyncPeer table, the shared queue
 * and file sync statuses, then call StartFileSyncs. The queue list is handed to every worker at
 * creation, so it is cleared and refilled in place rather than replaced. Init must run before any
 * event can arrive, since it creates the workers and sets the predicate.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace WELVAVIA.X {
  using System.Net.Sockets;

  public class FileSyncManager {
    public FileSyncManager(EventManager eventManager, WorkspaceManager workspaceManager, ConnectionManager connectionManager, FileManager fileManager) {
      _eventManager = eventManager;
      _workspaceManager = workspaceManager;
      _connectionManager = connectionManager;
      _fileManager = fileManager;

      _syncPeers = new Dictionary<ulong, SyncPeer>();
      _fileSyncs = new List<FileSync>();            
      _filesNeedingSync = new FileSyncMap();
    }

    ~FileSyncManager() {}

    /// <summary>
    /// Creates the workers before subscribing, so handlers never see an empty pool. It then seeds
    /// the SyncPeer table with every non-local peer on a team the predicate accepts.
    /// </summary>
    public void Init(TeamTypeFunction teamType, int numFileSyncs, int logIndexStart) {
      _teamType = teamType;
      CreateFileSyncs(numFileSyncs, logIndexStart);

      _workspaceManager.RegisterPeerEvents(OnPeerChange);
      _workspaceManager.SubscribeToPeerAddedToTeam(OnPeerAddedToTeam);
      _workspaceManager.SubscribeToPeerRemovedFromTeam(OnPeerRemovedFromTeam);
      _workspaceManager.SubscribeToTeamTypeChanged(OnTeamTypeChanged);
      _workspaceManager.RegisterOnlineNotification(OnOnline);
      _workspaceManager.RegisterOfflineNotification(OnOffline);

      _eventManager.Server.RegisterObjectHandler("TEAM_DATA_SENT", OnTeamDataSent);

      _fileManager.SubscribeToFileDeleted(OnFileDeleted);
      _fileManager.SubscribeToFileAdded(OnFileAdded);
      _fileManager.SubscribeToFileRenamed(OnFileRenamed);
      _fileManager.SubscribeToFileSyncStatusChanged(OnFileSyncStatusChanged);
      _fileManager.SubscribeToFileUpdated(OnFileUpdated);

      Dictionary<ulong, Peer> peers;
      _workspaceManager.GetAllPeers(out peers);
      foreach (KeyValuePair<ulong, Peer> pair in peers) {
        if (pair.Value.IsOnTeam(_teamType) && !pair.Value.IsLocalPeer()) {
          _syncPeers[pair.Value.UniqueId] = new SyncPeer(pair.Value);
        }
      }
    }

    /// <summary>
    /// Visits every file and appends the ones FilesNeedingSync accepts to files; existing entries
    /// are kept, so callers pass an empty list to avoid duplicates.
    /// </summary>
    public void GetFilesNeedingSync(ref FileSyncMap files) {
      FilesNeedingSync filesNeedingSync = new FilesNeedingSync(_workspaceManager, _teamType);
      _fileManager.IterateFiles(filesNeedingSync, ref files);
    }

    /// <summary>
    /// Reconciles statuses in two passes, each changing the in-memory files through the visitor and
    /// then the database with one batched update. Pass one moves SyncRequired or SyncInProgress
    /// files of accepted teams with no online peers to NoOnlinePeers and zeroes LocalVersion. Pass
    /// two moves NoOnlinePeers files whose team has online peers back to SyncRequired with
    /// SyncAttempts reset; that visitor does not test the team predicate.
    /// </summary>
    public void UpdateFileSyncStatus() {
      List<ulong> peerlessTeamFiles = new List<ulong>();
      GetNoOnlinePeersFiles getPeerlessTeamFiles = new GetNoOnlinePeersFiles(_workspaceManager, _teamType);
      _fileManager.IterateFiles(getPeerlessTeamFiles, ref peerlessTeamFiles);

      Query sql = new Query(null);
      string sqlString;
      if (peerlessTeamFiles.Count > 0) {
        sqlString = "Update File Set SyncStatus = " + (UInt64)FileSyncStatus.NoOnlinePeers + ", LocalVersion = 0 Where UniqueId In " + Utilities.BuildSqlCsv(peerlessTeamFiles);
        sql.Execute(sqlString);
      }

      peerlessTeamFiles.Clear();
      sqlString = "";

      GetSyncRequiredFiles getPeerlessFiles = new GetSyncRequiredFiles(_workspaceManager, _teamType);
      _fileManager.IterateFiles(getPeerlessFiles, ref peerlessTeamFiles);
      if (peerlessTeamFiles.Count > 0) {
        sqlString = "Update File Set SyncStatus = " + (UInt64)FileSyncStatus.SyncRequired + ", SyncAttempts = 0 Where UniqueId In " + Utilities.BuildSqlCsv(peerlessTeamFiles);
        sql.Execute(sqlString);
      }
    }

    public bool AreFilesSyncing() {
      foreach (FileSync fileSync in _fileSyncs) {
        if (!fileSync.IsStateIdle()) {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Files of teams the predicate rejects return false without asking the workers.
    /// </summary>
    public bool IsFileBeingSynced(File file) {
      if (_teamType(file.GetTeam())) {
        foreach (FileSync fileSync in _fileSyncs) {
          if (fileSync.IsFileBeingSynced(file)) {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Creates SyncPeer entries lazily for any peer WorkspaceManager knows, without a team check.
    /// An id of 0 or an unknown peer returns null and adds nothing.
    /// </summary>
    public SyncPeer GetSyncPeer(UInt64 peerUniqueId) {
      if (peerUniqueId == 0) {
        return null;
      }

      if (!_syncPeers.ContainsKey(peerUniqueId)) {
        Peer peer;
        _workspaceManager.GetPeer(out peer, peerUniqueId);
        if (peer != null) {
          _syncPeers[peer.UniqueId] = new SyncPeer(peer);
        }
        else {
          return null;
        }
      }

      return _syncPeers[peerUniqueId];
    }

    public void DownloadNow(string hexFileUniqueIds) {
      // When called off the event thread, reposts this method with its argument as a cross-thread
      // completion packet and returns; the rest only runs on that thread.
      if (_eventManager.PerformIocpCrossThreadCall()) {
        string thisHexFileUniqueIds = hexFileUniqueIds;

        CompletionPacket action = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, hexFileUniqueIds);
        _eventManager.AsyncCallInThread(action);
        return;
      }

      bool limit = false;
      // A leading '.' is stripped and switches the width passed to ToUIDVector from 8 to 16.
      if (hexFileUniqueIds[0] == '.') {
        limit = true;
        hexFileUniqueIds = hexFileUniqueIds.Substring(1);
      }

      Logger.DebugOutput("Received Download Now request for " + hexFileUniqueIds);

      List<UInt64> fileUniqueIds;
      Utilities.ToUIDVector(out fileUniqueIds, hexFileUniqueIds, limit ? 16 : 8);

      if (fileUniqueIds.Count == 0) {
        return;
      }

      List<File> files;
      _fileManager.GetFiles(out files, fileUniqueIds);

      if (files.Count == 0) {
        return;
      }

      // Only the first file's team is tested against the predicate; the whole request is dropped
      // if it fails.
      if (!_teamType(files[0].GetTeam())) {
        return;
      }

      // The queue is replaced by exactly the requested files, and every worker's current
      // connection is shut down for sending before the pool restarts on the new queue.
      _filesNeedingSync.Clear();
      foreach (File file in files) {
        file.MultiProxy = false;
        _filesNeedingSync.Add(file);
      }

      // Close existing FileSyncs
      foreach (FileSync fileSync in _fileSyncs) {
        fileSync.Disconnect(SocketShutdown.Send, false);
      }

      StartFileSyncs();
    }

    /// <summary>
    /// Returns the queued file count and the sum of their FileSize; an empty queue gives 0 files
    /// and 0 bytes.
    /// </summary>
    public TransferQueueStatus GetTransferStatus() {
      TransferQueueStatus status = new TransferQueueStatus();
      status.Files = _filesNeedingSync.Count;
      status.Bytes = 0;

      foreach (File file in _filesNeedingSync) {
        status.Bytes += file.FileSize;
      }

      return status;
    }

    /// <summary>
    /// Drops a peer's entry for this file only when that peer confirmed it lacks the file; entries
    /// still awaiting an answer stay.
    /// </summary>
    public void RemoveFileFromAllPeers(File file) {
      foreach (KeyValuePair<ulong, SyncPeer> peerPair in _syncPeers) {
        SyncPeer syncPeer = peerPair.Value;
        SyncPeer.AskedForFile askedForFile = null;

        if (syncPeer.AskedForFiles.ContainsKey(file.UniqueId)) {
          askedForFile = syncPeer.AskedForFiles[file.UniqueId];
        }

        if (askedForFile != null && askedForFile.DoesNotHaveConfirmed) {
          syncPeer.AskedForFiles.Remove(file.UniqueId);
        }
      }
    }

    /// <summary>
    /// Considers only online, non-local sync peers on the file's team. Returns false if the file is
    /// unknown or any such peer has no entry or an unconfirmed one, and true when every such peer
    /// confirmed, including when there are none. Example: two online team peers, one confirmed and
    /// one never asked, gives false.
    /// </summary>
    public bool DoAllOnlinePeersNotHaveFile(UInt64 fileUniqueId) {
      File file;
      if (!_fileManager.GetFile(out file, fileUniqueId, false)) {
        return false;
      }

      UInt64 teamUniqueId = file.TeamUniqueId;

      foreach (KeyValuePair<ulong, SyncPeer> peerPair in _syncPeers) {
        SyncPeer syncPeer = peerPair.Value;

        if (syncPeer.Peer.IsOnTeam(teamUniqueId) && syncPeer.Peer.Online == (int)Peer.PeerOnlineStatus.Online && !syncPeer.Peer.IsLocalPeer()) {
          SyncPeer.AskedForFile askedForFile = null;
          if (syncPeer.AskedForFiles.ContainsKey(fileUniqueId)) {
            askedForFile = syncPeer.AskedForFiles[fileUniqueId];
          }

          if (askedForFile != null) {
            if (askedForFile.DoesNotHaveConfirmed == false) {
              // We haven't had a chance to ask the file
              return false;
            }
          }
          else {
            // We haven't had a chance to ask the file
            return false;
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Same test as DoAllOnlinePeersNotHaveFile, but only peers reachable by direct or STUNT
    /// connection count.
    /// </summary>
    public bool DoAllOnlineDirectPeersNotHaveFile(UInt64 fileUniqueId) {
      File file;
      if (!_fileManager.GetFile(out file, fileUniqueId, false)) {
        return false;
      }

      UInt64 teamUniqueId = file.TeamUniqueId;

      foreach (KeyValuePair<ulong, SyncPeer> peerPair in _syncPeers) {
        SyncPeer syncPeer = peerPair.Value;

        if (syncPeer.GetPeer().IsOnTeam(teamUniqueId) && syncPeer.GetPeer().Online == (int)Peer.PeerOnlineStatus.Online && !syncPeer.GetPeer().IsLocalPeer()) {
          if (syncPeer.GetPeer().CanConnectTo == Peer.PeerConnectionType.DC_DIRECT_CONNECT || syncPeer.GetPeer().CanConnectTo == Peer.PeerConnectionType.DC_STUNT_CONNECT) {
            SyncPeer.AskedForFile askedForFile = null;
            if (syncPeer.AskedForFiles.ContainsKey(fileUniqueId)) {
              askedForFile = syncPeer.AskedForFiles[fileUniqueId];
            }

            if (askedForFile != null) {
              if (askedForFile.DoesNotHaveConfirmed == false) {
                // We haven't had a chance to ask the file
                return false;
              }
            }
            else {
              // We haven't had a chance to ask the file
              return false;
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// True if, for any listed team, an online non-local sync peer on it is not connected and its
    /// connection type matches connect; DC_UNKNOWN matches every type. An empty team set gives
    /// false.
    /// </summary>
    public bool IsAnyNotConnectedPeerOnline(SortedSet<ulong> teams, Peer.PeerConnectionType connect) {
      foreach (ulong team in teams) {
        foreach (KeyValuePair<ulong, SyncPeer> peerPair in _syncPeers) {
          if (peerPair.Value.GetPeer().IsOnTeam(team) && peerPair.Value.GetPeer().Online == (int)Peer.PeerOnlineStatus.Online && !peerPair.Value.GetPeer().IsLocalPeer()) {
            if (!peerPair.Value.Connected()) {
              if (connect == Peer.PeerConnectionType.DC_UNKNOWN || peerPair.Value.GetPeer().CanConnectTo == connect) {
                return true;
              }
            }
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Rescans watched folders first so changed files are recorded before statuses are reconciled
    /// and the workers start.
    /// </summary>
    void OnOnline() {
      ScanForChangedFiles();
      UpdateFileSyncStatus();
      StartFileSyncs();
    }

    void OnOffline() {
      foreach (FileSync fileSync in _fileSyncs) {
        fileSync.Disconnect(SocketShutdown.Receive, true);
      }
    }

    void OnFileDeleted(File file) {
      if (_teamType(file.GetTeam())) {
        RemoveFromSyncList(file.UniqueId);

        foreach (FileSync fileSync in _fileSyncs) {
          fileSync.HandleFileDeleted(file.UniqueId);
        }
      }
    }

    /// <summary>
    /// Queues the file only under the same status, Stored/ChangedWhileOnline and MultiProxy
    /// conditions as FilesNeedingSync; attempts and online peers are not checked here.
    /// </summary>
    void OnFileAdded(File file) {
      if (_teamType(file.GetTeam())) {
        if (file.SyncStatus == FileSyncStatus.SyncRequired) {
          if (!file.Stored || !file.ChangedWhileOnline) {
            if (!file.MultiProxy) {
              _filesNeedingSync.Add(file);
              StartFileSyncs();
            }
          }
        }
      }
    }

    void OnFileRenamed(File file) {
      if (_teamType(file.GetTeam())) {
        foreach (FileSync fileSync in _fileSyncs) {
          fileSync.HandleFileRenamed(file.UniqueId);
        }
      }
    }

    /// <summary>
    /// Removes any queued entry and stops transfers of the old content before requeueing, so an
    /// updated file is not queued twice.
    /// </summary>
    void OnFileUpdated(File file) {
      if (_teamType(file.GetTeam())) {
        RemoveFromSyncList(file.UniqueId);
        foreach (FileSync fileSync in _fileSyncs) {
          fileSync.HandleFileDeleted(file.UniqueId);
        }

        if (file.SyncStatus == FileSyncStatus.SyncRequired) {
          if (!file.Stored || !file.ChangedWhileOnline) {
            if (!file.MultiProxy) {
              _filesNeedingSync.Add(file);
              StartFileSyncs();
            }
          }
        }
      }
    }

    /// <summary>
    /// InSync dequeues the file and clears confirmed "does not have" answers. SyncRequired clears
    /// those answers, stops transfers and requeues. Ignored only stops transfers. Other statuses
    /// change nothing.
    /// </summary>
    void OnFileSyncStatusChanged(File file) {
      if (_teamType(file.GetTeam())) {
        switch (file.SyncStatus) {
          case FileSyncStatus.InSync: {
            RemoveFromSyncList(file.UniqueId);

            RemoveFileFromAllPeers(file);
            break;
          }
          case FileSyncStatus.SyncRequired: {
            RemoveFileFromAllPeers(file);

            foreach (FileSync fileSync in _fileSyncs) {
              fileSync.HandleFileDeleted(file.UniqueId);
            }

            if (!file.Stored || !file.ChangedWhileOnline) {
              if (!file.MultiProxy) {
                _filesNeedingSync.Add(file);
                StartFileSyncs();
              }
            }
            break;
          }
          case FileSyncStatus.Ignored: {
            foreach (FileSync fileSync in _fileSyncs) {
              fileSync.HandleFileDeleted(file.UniqueId);
            }
            break;
          }
        }
      }
    }

    /// <summary>
    /// Every peer of the team is dropped and passed to OnPeerAddedToTeam, which re-adds it with
    /// fresh state only if the team now passes the predicate.
    /// </summary>
    void OnTeamTypeChanged(Team team) {
      List<Peer> peers;
      _workspaceManager.GetPeers(out peers, team.UniqueId);

      foreach (Peer peer in peers) {
        _syncPeers.Remove(peer.UniqueId);
        OnPeerAddedToTeam(peer, team);
      }
    }

    /// <summary>
    /// An offline peer only has its file entries cleared. Any other state reconciles statuses and
    /// restarts workers, and a peer that is online with a direct connection is also announced to
    /// every worker.
    /// </summary>
    void OnPeerChange(Peer peer) {
      if (peer.IsOnTeam(_teamType)) {
        if (!_syncPeers.ContainsKey(peer.UniqueId)) {
          _syncPeers[peer.UniqueId] = new SyncPeer(peer);
        }

        if (peer.Online == (int)Peer.PeerOnlineStatus.Offline) {
          _syncPeers[peer.UniqueId].ClearFiles();
        }
        else {
          UpdateFileSyncStatus();
          StartFileSyncs();

          if (peer.CanConnectTo == Peer.PeerConnectionType.DC_DIRECT_CONNECT && peer.Online == (int)Peer.PeerOnlineStatus.Online) {
            foreach (FileSync fileSync in _fileSyncs) {
              fileSync.HandlePeerDirectConnectAvailable(peer.UniqueId);
            }
          }
        }
      }
    }

    /// <summary>
    /// An existing SyncPeer is kept, so its asked-for state survives.
    /// </summary>
    void OnPeerAddedToTeam(Peer peer, Team team) {
      if (_teamType(team) && !_syncPeers.ContainsKey(peer.UniqueId)) {
        _syncPeers[peer.UniqueId] = new SyncPeer(peer);
      }
    }

    /// <summary>
    /// Removal happens only when the peer is on no accepted team at all.
    /// </summary>
    void OnPeerRemovedFromTeam(Peer peer, Team team) {
      if (_teamType(team) && !peer.IsOnTeam(_teamType)) {
        _syncPeers.Remove(peer.UniqueId);
      }
    }

    void OnTeamDataSent(XmlElement element) {
      // A missing or non-numeric TeamUniqueId attribute makes UInt64.Parse throw before any work
      // is done.
      UInt64 teamUniqueId = UInt64.Parse(element.GetAttribute("TeamUniqueId"));
      Team team = _workspaceManager.GetTeam(teamUniqueId);
      if (team != null && _teamType(team)) {
        if (team.WatchFolder) {
          team.Rescan();
        }
      }

      // Runs for every notification, even when the team is unknown or rejected.
      UpdateFileSyncStatus();
      StartFileSyncs();
    }

    /// <summary>
    /// Worker log indexes start at logIndexStart; three workers starting at 10 get 10, 11 and 12.
    /// All share the one queue list and this manager.
    /// </summary>
    void CreateFileSyncs(int numFileSyncs, int logIndexStart) {
      _fileSyncs.Clear();
      for (int i = 0; i < numFileSyncs; i++) {
        FileSync fileSync = new FileSync(_eventManager, i + logIndexStart, _filesNeedingSync, this, _fileManager);
        _fileSyncs.Add(fileSync);
      }
    }

    /// <summary>
    /// The queue is refilled by a full file scan only when empty. Workers start in list order, and
    /// the loop stops at the first one whose Start returns false.
    /// </summary>
    void StartFileSyncs() {
      if (_filesNeedingSync.Count == 0) {
        GetFilesNeedingSync(ref _filesNeedingSync);
        if (_filesNeedingSync.Count == 0) {
          return;
        }
      }

      foreach (FileSync fileSync in _fileSyncs) {
        if (!fileSync.Start()) {
          break;
        }
      }
    }

    void ScanForChangedFiles() {
      Dictionary<UInt64, Team> allTeams;
      _workspaceManager.GetAllTeams(out allTeams);

      foreach (KeyValuePair<UInt64, Team> teamPair in allTeams) {
        if (_teamType(teamPair.Value) && teamPair.Value.WatchFolder) {
          teamPair.Value.Rescan();
        }
      }
    }

    /// <summary>
    /// Removes only the first queued entry with this id.
    /// </summary>
    void RemoveFromSyncList(UInt64 fileUniqueId) {
      File file = _filesNeedingSync.Find(x => (x.UniqueId == fileUniqueId));
      if (file != null) {
        _filesNeedingSync.Remove(file);
      }
    }

    Dictionary<UInt64, SyncPeer> _syncPeers;
    TeamTypeFunction _teamType;
    List<FileSync> _fileSyncs;
    /// <summary>
    /// Shared by reference with every FileSync; reassigning it would leave the workers on the old
    /// list.
    /// </summary>
    FileSyncMap _filesNeedingSync;
    EventManager _eventManager;
    WorkspaceManager _workspaceManager;
    ConnectionManager _connectionManager;
    FileManager _fileManager;
  }

  /// <summary>
  /// Visitor passed to FileManager.IterateFiles. Each subclass gives meaning to one overload and
  /// leaves the other empty, so the overload chosen by the caller's argument type decides which
  /// subclass is useful.
  /// </summary>
  abstract class FileIterator {
    public abstract void Visit(File file, ref List<ulong> fileUniqueIds);

    public abstract void Visit(File file, ref FileSyncMap files);

    public FileIterator(WorkspaceManager workspaceManager, TeamTypeFunction teamType) {
      _workspaceManager = workspaceManager;
      _teamType = teamType;
    }

    protected TeamTypeFunction _teamType;
    protected WorkspaceManager _workspaceManager;
  }

  class FilesNeedingSync : FileIterator {
    public FilesNeedingSync(WorkspaceManager workspaceManager, TeamTypeFunction teamType) :
      base(workspaceManager, teamType) {
    }

    public override void Visit(File file, ref FileSyncMap files) {
      if (_teamType(file.GetTeam()) && file.SyncStatus == FileSyncStatus.SyncRequired) {
        // A file with SyncAttempts of 4 or more is skipped until its status is reset.
        if (file.SyncAttempts <= 3) { // This is high enough to make sure we don't flood sync requests all at once
          // We will get a queue flood sync if we don't limit this.
          if (_workspaceManager.NumOnlinePeers(file.TeamUniqueId) != 0) {
            if (!file.Stored || !file.ChangedWhileOnline) {
              if (!file.MultiProxy) {
                files.Add(file);
              }
            }
          }
        }
      }
    }

    public override void Visit(File file, ref List<ulong> fileUniqueIds) {
      // ignore this
    }
  }

  class GetNoOnlinePeersFiles : FileIterator {
    public GetNoOnlinePeersFiles(WorkspaceManager workspaceManager, TeamTypeFunction teamType) :
      base(workspaceManager, teamType) {
    }

    /// <summary>
    /// Changes the file's status in memory and records its id so UpdateFileSyncStatus can persist
    /// all changes in one update.
    /// </summary>
    public override void Visit(File file, ref List<ulong> fileUniqueIds) {
      if (_teamType(file.GetTeam()) && _workspaceManager.NumOnlinePeers(file.TeamUniqueId) == 0) {
        if (file.SyncStatus == FileSyncStatus.SyncRequired || file.SyncStatus == FileSyncStatus.SyncInProgress) {
          file.SetSyncStatus(FileSyncStatus.NoOnlinePeers, true);
          fileUniqueIds.Add(file.UniqueId);
        }
      }
    }

    public override void Visit(File file, ref FileSyncMap files) {
      // ignore this
    }
  }

  class GetSyncRequiredFiles : FileIterator {
    public GetSyncRequiredFiles(WorkspaceManager workspaceManager, TeamTypeFunction teamType) :
      base(workspaceManager, teamType) {
    }

    /// <summary>
    /// Resets attempts in memory; the caller writes the same reset to the database.
    /// </summary>
    public override void Visit(File file, ref List<ulong> fileUniqueIds) {
      if (file.SyncStatus == FileSyncStatus.NoOnlinePeers) {
        if (_workspaceManager.NumOnlinePeers(file.TeamUniqueId) > 0) {
          file.SyncAttempts = 0;
          file.SetSyncStatus(FileSyncStatus.SyncRequired, true);
          fileUniqueIds.Add(file.UniqueId);
        }
      }
    }

    public override void Visit(File file, ref FileSyncMap files) {
      // ignore this
    }
  }

  /// <summary>
  /// Plain list, so it allows duplicates and Remove drops one instance.
  /// </summary>
  public class FileSyncMap : List<File> {
  }
}
