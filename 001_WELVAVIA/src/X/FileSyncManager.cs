using System;
using System.Collections.Generic;
using System.Xml;
using System.Net.Sockets;
using System.Reflection;

namespace WELVAVIA.X
{
	/// <summary>
	/// Owns the pool of FileSync workers, the shared queue of files needing sync and one SyncPeer
	/// per known remote team peer; every FileSync is given the same _filesNeedingSync list, so
	/// clearing or replacing that list changes what all workers see.
	/// </summary>
	public class FileSyncManager
	{
		/// <summary>
		/// Keyed by peer UniqueId; the local peer is never added here by Init, so the "not local
		/// peer" checks below guard entries added through other paths.
		/// </summary>
		Dictionary<ulong, SyncPeer> _syncPeers;

		TeamTypeFunction _teamType;
		List<FileSync> _fileSyncs;
		FileSyncMap _filesNeedingSync;
		EventManager _eventManager;
		WorkspaceManager _workspaceManager;
		ConnectionManager _connectionManager;
		FileManager _fileManager;

		/// <summary>
		/// When true, StartFileSyncs is a no-op.
		/// </summary>
		public bool PauseNewTransfers { get; set; }

		public FileSyncManager(EventManager eventManager, WorkspaceManager workspaceManager, ConnectionManager connectionManager, FileManager fileManager)
		{
			_eventManager = eventManager;
			_workspaceManager = workspaceManager;
			_connectionManager = connectionManager;
			_fileManager = fileManager;
			_syncPeers = new Dictionary<ulong,SyncPeer>();
			_fileSyncs = new List<FileSync>();
			_filesNeedingSync = new FileSyncMap();
		}

        ~FileSyncManager()
        {
        }

		/// <summary>
		/// Must run once before any other member is used: it sets _teamType, which almost every
		/// handler invokes, and builds the worker pool before any event can call StartFileSyncs.
		/// </summary>
		public void Init(TeamTypeFunction teamType, int numFileSyncs, int logIndexStart)
		{
			_teamType = teamType;

			// Workers are created before the event subscriptions so that a handler firing straight
			// away finds a populated pool.
			CreateFileSyncs(numFileSyncs, logIndexStart);

			_workspaceManager.RegisterPeerEvents(OnPeerChange);
			_workspaceManager.SubscribeToPeerAddedToTeam(OnPeerAddedToTeam);
			_workspaceManager.SubscribeToPeerRemovedFromTeam(OnPeerRemovedFromTeam);
			_workspaceManager.SubscribeToTeamTypeChanged(OnTeamTypeChanged);
			_workspaceManager.RegisterOnlineNotification(OnOnline);
			_workspaceManager.RegisterOfflineNotification(OnOffline);
			_eventManager.Server.RegisterObjectHandler ("TEAM_DATA_SENT", OnTeamDataSent);
			_fileManager.SubscribeToFileDeleted(OnFileDeleted);
			_fileManager.SubscribeToFileAdded(OnFileAdded);
			_fileManager.SubscribeToFileRenamed(OnFileRenamed);
			_fileManager.SubscribeToFileSyncStatusChanged(OnFileSyncStatusChanged);
			_fileManager.SubscribeToFileUpdated(OnFileUpdated);

			// initialize SyncPeers for online peers
			Dictionary<UInt64, Peer> peerMap;
			_workspaceManager.GetAllPeers(out peerMap);
			foreach (KeyValuePair<UInt64, Peer> pair in peerMap)
			{
				if (pair.Value.IsOnTeam(_teamType) && !pair.Value.IsLocalPeer()) {
					_syncPeers[pair.Value.UniqueId] = new SyncPeer(pair.Value);
				}
			}
		}

		/// <summary>
		/// Fills the caller's map with files in a matching team that are SyncRequired, have had at
		/// most 3 attempts, have an online peer and are neither server-held offline changes nor
		/// MultiProxy.
		/// </summary>
		public void GetFilesNeedingSync(ref FileSyncMap files)
		{
			FilesNeedingSync fileIterator = new FilesNeedingSync(_workspaceManager, _teamType, _fileManager);
			_fileManager.IterateFiles(fileIterator, ref files);
		}

		/// <summary>
		/// Two passes over all files: first demote files whose team has no online peer to
		/// NoOnlinePeers, then promote NoOnlinePeers files whose team now has one back to
		/// SyncRequired; OnDemand and Paused rows are excluded both in the iterators and again in
		/// the SQL.
		/// </summary>
		public void UpdateFileSyncStatus()
		{
			// the filesNeedingSync list already includes all files which need sync
			// here we update all files which are no longer eligible for sync or which are now eligible for sync
			List<ulong> fileUniqueIds = new List<ulong>();
			GetNoOnlinePeersFiles noOnlinePeersIterator = new GetNoOnlinePeersFiles(_workspaceManager, _teamType);
			_fileManager.IterateFiles(noOnlinePeersIterator, ref fileUniqueIds);
			Query query = new Query(null);
			string wantedValues = "";
			// The SQL is only run for a non-empty id list, so an empty "In" clause is never
			// produced.
			if (fileUniqueIds.Count > 0) {
				// LocalVersion is reset to 0 here, which also makes ShouldAllowOnDemandSync stop
				// treating the file as partly downloaded.
				wantedValues = "Update File Set SyncStatus = " + (int) FileSyncStatus.NoOnlinePeers + ", LocalVersion = 0"
					+ " Where UniqueId In " + Utilities.BuildSqlCsv(fileUniqueIds) 
					+ " And SyncStatus != " + (int) FileSyncStatus.OnDemand
					+ " And SyncStatus != " + (int) FileSyncStatus.Paused;
				query.Execute(wantedValues);
			}

			fileUniqueIds.Clear();
			wantedValues = "";
			GetSyncRequiredFiles syncRequiredIterator = new GetSyncRequiredFiles(_workspaceManager, _teamType);
			_fileManager.IterateFiles(syncRequiredIterator, ref fileUniqueIds);
			if (fileUniqueIds.Count > 0) {
				// SyncAttempts is reset so a file that ran past the 3-attempt limit becomes
				// eligible again once a peer returns.
				wantedValues = "Update File Set SyncStatus = " + (int) FileSyncStatus.SyncRequired + ", SyncAttempts = 0"
					+ " Where UniqueId In " + Utilities.BuildSqlCsv(fileUniqueIds) 
					+ " And SyncStatus != " + (int) FileSyncStatus.OnDemand
					+ " And SyncStatus != " + (int) FileSyncStatus.Paused;
				query.Execute(wantedValues);
			}
		}

		public bool AreFilesSyncing()
		{
			foreach (FileSync fileSync in _fileSyncs)
			{
				if (!fileSync.IsStateIdle()) {
					return true;
				}
			}
			return false;
		}

		public bool IsFileBeingSynced(File file)
		{
			bool isFileBeingSynced = false;
			if (_teamType(file.GetTeam()))
			{
				foreach (FileSync fileSync in _fileSyncs)
				{
					if (fileSync.IsFileBeingSynced(file)) {
						isFileBeingSynced = true;
						break;
					}
				}
			}
			return isFileBeingSynced;
		}

		/// <summary>
		/// Returns null for id 0 or for a peer the workspace does not know; otherwise creates the
		/// SyncPeer on demand, so callers may see entries for peers not yet seen through team
		/// events.
		/// </summary>
		public SyncPeer GetSyncPeer(UInt64 peerUniqueId)
		{
			if (peerUniqueId == 0) {
				return null;
			}

			if (!_syncPeers.ContainsKey(peerUniqueId)) {
				// this is because before TEAM_UPDATE and ASSIGNED_PEER have been processed, we get told to sync something
				Peer tmpPeer;
				_workspaceManager.GetPeer(out tmpPeer, peerUniqueId);
				if (tmpPeer != null) {
					_syncPeers[tmpPeer.UniqueId] = new SyncPeer(tmpPeer);
				}
				else {
					return null;
				}
			}
			return(_syncPeers[peerUniqueId]);
		}

		/// <summary>
		/// A leading '.' marks a user-initiated request; the id string is then parsed with 16
		/// characters per id instead of 8. Only the first file's team is checked, so all ids are
		/// assumed to share one team.
		/// </summary>
		public void DownloadNow(string hexFileUniqueIds)
		{
			// When called off the event thread, the call is re-posted to that thread with the same
			// arguments and this invocation returns; the same pattern guards the other public
			// request methods.
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new Object[] {hexFileUniqueIds});
				_eventManager.AsyncCallInThread(cp);
				return;
			}
			
			bool downloadAsSelectiveFile = false;
			if (hexFileUniqueIds[0] == '.') {
				// if the ID has a dot, it means this was user who asked to download the file, not the UI
				// so the file must not be a zero byte file
				downloadAsSelectiveFile = true;
				hexFileUniqueIds = hexFileUniqueIds.Substring(1);
			}

			Logger.DebugOutput("Received Download Now request for " + hexFileUniqueIds);

			List<ulong> fileUniqueIds;
			Utilities.ToUIDVector(out fileUniqueIds, hexFileUniqueIds, downloadAsSelectiveFile ? 16 : 8);
			if (fileUniqueIds.Count == 0) {
				return;
			}
			List<File> files;
			_fileManager.GetFiles(out files, fileUniqueIds);
			if (files.Count == 0) {
				return;
			}
			if (!_teamType(files[0].GetTeam())) {
				return;
			}
			// The queue is cleared first so the requested files are the only ones queued when
			// workers restart.
			_filesNeedingSync.Clear();
			foreach (File file in files) {
				file.MultiProxy = false;
				if (file.SyncStatus == FileSyncStatus.OnDemand) {
					file.SetSyncStatus(FileSyncStatus.SyncRequired, true);
					file.SyncAttempts = 0;
					file.Save();
				}
				_filesNeedingSync.Add(file);
			}

			// tell any syncing files to disconnect so that we force them to get new sync method
			foreach (FileSync fileSync in _fileSyncs) {
				fileSync.Disconnect(SocketShutdown.Send, false);
			}

			StartFileSyncs();
		}

		// Restore user request that may have been shutdown
		public void RequestFileDownload(UInt64 fileUniqueId)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new Object[] {fileUniqueId});
				_eventManager.AsyncCallInThread(cp);
				return;
			}

			File file;
			if (!_fileManager.GetFile(out file, fileUniqueId))
			{
				return;
			}
			if (!_teamType(file.GetTeam()))
			{
				return;
			}

			Logger.DebugOutput("RequestFileDownload: file " + fileUniqueId.ToString() + " (" + file.Filename + ")");

			_fileManager.RequestOnDemandDownload(fileUniqueId);
			// Re-fetch the file to get the updated SyncStatus after RequestOnDemandDownload
			if (!_fileManager.GetFile(out file, fileUniqueId)) {
				return;
			}

			if (file.SyncStatus == FileSyncStatus.SyncRequired)
			{
				file.MultiProxy = false;
				// A server-stored file is queued only when a peer of its team is online; otherwise
				// it stays SyncRequired without being queued here.
				if (!file.Stored || _workspaceManager.NumOnlinePeers(file.TeamUniqueId) > 0)
				{
					_filesNeedingSync.Add(file);
					StartFileSyncs();
					return;
				}
				Logger.DebugOutput("RequestFileDownload: file " + fileUniqueId.ToString() + " is stored on server, deferring to StoreAndForwardManager");
			}
		}

		/// <summary>
		/// Order matters: the file leaves the queue before workers disconnect, so a worker cannot
		/// pick it up again before the FileManager records the cancel.
		/// </summary>
		public void CancelFileDownload(UInt64 fileUniqueId)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new Object[] {fileUniqueId});
				_eventManager.AsyncCallInThread(cp);
				return;
			}

			Logger.DebugOutput("CancelFileDownload: file " + fileUniqueId.ToString());

			RemoveFromSyncList(fileUniqueId);
			foreach (FileSync fileSync in _fileSyncs)
			{
				File file = fileSync.GetCurrentFile();
				if ((file != null) && (file.UniqueId == fileUniqueId))
				{
					fileSync.Disconnect(SocketShutdown.Both, false);
				}
			}

			_fileManager.CancelDownload(fileUniqueId);
		}

		/// <summary>
		/// Same order as cancel: dequeue, drop any worker on this file, then mark it paused.
		/// </summary>
		public void PauseFileDownload(UInt64 fileUniqueId)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new Object[] {fileUniqueId});
				_eventManager.AsyncCallInThread(cp);
				return;
			}

			Logger.DebugOutput("PauseFileDownload: file " + fileUniqueId.ToString());

			RemoveFromSyncList(fileUniqueId);
			foreach (FileSync fileSync in _fileSyncs)
			{
				File file = fileSync.GetCurrentFile();
				if ((file != null) && (file.UniqueId == fileUniqueId))
				{
					fileSync.Disconnect(SocketShutdown.Both, false);
				}
			}

			_fileManager.PauseDownload(fileUniqueId);
		}
		
		/// <summary>
		/// Queues the file only if resuming left it SyncRequired.
		/// </summary>
		public void ResumeFileDownload(UInt64 fileUniqueId)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket cp = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, new Object[] {fileUniqueId});
				_eventManager.AsyncCallInThread(cp);
				return;
			}

			Logger.DebugOutput("ResumeFileDownload: file " + fileUniqueId.ToString());

			_fileManager.ResumeDownload(fileUniqueId);
			File file;
			if (_fileManager.GetFile(out file, fileUniqueId) && file.SyncStatus == FileSyncStatus.SyncRequired) {
				_filesNeedingSync.Add(file);
				StartFileSyncs();
			}
		}

		/// <summary>
		/// Bytes is the sum of FileSize over the queue; with files of 100 and 250 bytes it reports
		/// Files 2, Bytes 350.
		/// </summary>
		public TransferQueueStatus GetTransferStatus()
		{
			TransferQueueStatus status = new TransferQueueStatus();
			status.Files = _filesNeedingSync.Count;
			status.Bytes = 0;
			foreach (File file in _filesNeedingSync)
			{
				status.Bytes += file.FileSize;
			}

			return status;
		}

        /// <summary>
        /// A file has been deleted so we should remove it from any peers which have asked for it
        /// </summary>
        public void RemoveFileFromAllPeers(File file)
        {
			foreach (KeyValuePair<UInt64, SyncPeer> peers in _syncPeers)
            {
                SyncPeer syncPeer = peers.Value;
                SyncPeer.AskedForFile askedFor = null;
                if (syncPeer.AskedForFiles.ContainsKey(file.UniqueId))
                {
                    askedFor = syncPeer.AskedForFiles[file.UniqueId];
                }
                if ((askedFor != null) && askedFor.DoesNotHaveConfirmed)
                {
                    syncPeer.AskedForFiles.Remove(file.UniqueId);
                }
            }
        }

		/// <summary>
		/// True only when every online remote peer on the file's team has confirmed it lacks the
		/// file; any peer not yet asked or not yet answered makes it false. An unknown file also
		/// gives false, and with no such peers at all it gives true.
		/// </summary>
		public bool DoAllOnlinePeersNotHaveFile(UInt64 fileUniqueId)
		{
			File file;
			if (!_fileManager.GetFile(out file, fileUniqueId)) {
				return(false);
			}

			UInt64 teamUniqueId = file.TeamUniqueId;
			foreach (KeyValuePair<UInt64, SyncPeer> peers in _syncPeers)
			{
				SyncPeer syncPeer = peers.Value;
				if (syncPeer.Peer.IsOnTeam(teamUniqueId)
					&& (syncPeer.Peer.Online == Peer.PeerOnlineStatus.ONLINE)
					&& !syncPeer.Peer.IsLocalPeer()
				)
				{
					SyncPeer.AskedForFile askedFor = null;
					if (syncPeer.AskedForFiles.ContainsKey(fileUniqueId)) {
						askedFor = syncPeer.AskedForFiles[fileUniqueId];
					}
					if (askedFor != null) {
						if (askedFor.DoesNotHaveConfirmed) {
							continue;	// this peer doesn't have the file so move onto the next one
						}
						else {
							return false;	// this peer hasn't got back to us yet about whether they have the file or not
						}
					}
					else {
						return false;	// this peer hasn't been asked for the file yet so it's not true to say they don't have it
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Same rule as DoAllOnlinePeersNotHaveFile, but peers that cannot be reached by direct or
		/// STUNT connection are skipped entirely.
		/// </summary>
		public bool DoAllOnlineDirectPeersNotHaveFile(UInt64 fileUniqueId)
		{
			File file;
			if (!_fileManager.GetFile(out file, fileUniqueId)) {
				return(false);
			}

			UInt64 teamUniqueId = file.TeamUniqueId;
			foreach (KeyValuePair<UInt64, SyncPeer> peers in _syncPeers)
			{
				SyncPeer syncPeer = peers.Value;
				if (syncPeer.GetPeer().IsOnTeam(teamUniqueId)
					&& (syncPeer.GetPeer().Online == Peer.PeerOnlineStatus.ONLINE)
					&& !syncPeer.GetPeer().IsLocalPeer()
				)
				{
					if ((syncPeer.GetPeer().CanConnectTo == Peer.PeerConnectionType.DC_DIRECT_CONNECT)
					|| (syncPeer.GetPeer().CanConnectTo == Peer.PeerConnectionType.DC_STUNT_CONNECT)
					) {
						SyncPeer.AskedForFile askedFor = null;
						if (syncPeer.AskedForFiles.ContainsKey(fileUniqueId)) {
							askedFor = syncPeer.AskedForFiles[fileUniqueId];
						}
						if (askedFor != null) {
							if (askedFor.DoesNotHaveConfirmed) {
								continue;	// this peer doesn't have the file so move onto the next one
							}
							else {
								return false;	// this peer hasn't got back to us yet about whether they have the file or not
							}
						}
						else {
							return false;	// this peer hasn't been asked for the file yet so it's not true to say they don't have it
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// True if, on any of the given teams, an online remote peer is unconnected or has fewer
		/// than 3 connections and matches the wanted connection type; UNDEFINED matches every type.
		/// </summary>
		public bool IsAnyNotConnectedPeerOnline(SortedSet<UInt64> teams, Peer.PeerConnectionType connect)
		{
			foreach (UInt64 teamUniqueId in teams)
			{
				foreach (KeyValuePair<UInt64, SyncPeer> peers in _syncPeers)
				{
					SyncPeer syncPeer = peers.Value;
					if (syncPeer.GetPeer().IsOnTeam(teamUniqueId)
						&& (syncPeer.GetPeer().Online == Peer.PeerOnlineStatus.ONLINE)
						&& !syncPeer.GetPeer().IsLocalPeer()
					)
					{
						if (!syncPeer.Connected() || (syncPeer.GetConnectionCount() < 3)) {
							if (connect == Peer.PeerConnectionType.UNDEFINED
							|| syncPeer.GetPeer().CanConnectTo == connect) {
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Rescan first so local changes made while offline are known before statuses are
		/// recomputed and syncs started.
		/// </summary>
		void OnOnline()
		{
			ScanForChangedFiles();
			UpdateFileSyncStatus();
			StartFileSyncs();
		}

		/// <summary>
		/// Receive-side disconnect, with the second argument true, unlike cancel and pause, which
		/// pass false.
		/// </summary>
		void OnOffline()
		{
			// tell any syncing files to disconnect but keep equeued
			foreach (FileSync fileSync in _fileSyncs) {
				fileSync.Disconnect(SocketShutdown.Receive, true);
			}
		}

		private void OnFileDeleted(File file)
		{
			if (_teamType.Invoke(file.GetTeam()))
			{
				RemoveFromSyncList(file.UniqueId);
				foreach (FileSync fileSync in _fileSyncs) {
					fileSync.HandleFileDeleted(file.UniqueId);
				}
			}
		}

		/// <summary>
		/// Check if an on-demand file has local data that can be synced.
		/// Returns true if the file should be queued for sync.
		/// </summary>
		private bool ShouldAllowOnDemandSync(File file)
		{
			if (file.LocalVersion > 0) {
				return true; // sync has started, we have local data to serve
			}
			String fullPath = file.GetFullPathName();
			if (IOFile.Exists(fullPath)) {
				return true;
			}
			String synPath = fullPath + ".syn";
			if (IOFile.Exists(synPath) && IOFile.GetSize(synPath) > 0) {
				return true;
			}
			String stfSynPath = fullPath + ".stf.syn";
			if (IOFile.Exists(stfSynPath) && IOFile.GetSize(stfSynPath) > 0) {
				return true;
			}
			return false;
		}

		private void OnFileAdded(File file)
		{
			if (_teamType(file.GetTeam()))
			{
				// On-demand teams hold placeholders: files with no local data are marked OnDemand
				// and not queued, except when they are already InSync.
				if (_fileManager.IsOnDemandTeam(file.GetTeam())
					&& !ShouldAllowOnDemandSync(file))
				{
					// On-demand file with no local data: set to OnDemand to prevent downloading.
					// But only if not already InSync (means another machine already chose to download it).
					if (file.SyncStatus != FileSyncStatus.OnDemand && file.SyncStatus != FileSyncStatus.InSync) {
						file.SyncStatus = FileSyncStatus.OnDemand;
						file.Save();
						Logger.DebugOutput("OnFileAdded: on-demand placeholder for " + file.Filename);
					}
					return;
				}

				// do not sync files which are stored on the server (may be offline files)
				if (file.SyncStatus == FileSyncStatus.SyncRequired
					&& (!file.Stored || !file.ChangedWhileOnline)
					&& !file.MultiProxy
				)
				{
					// make sure the new file is first in line to be handled
					_filesNeedingSync.Add(file);
					StartFileSyncs();
				}
			}
		}

		private void OnFileUpdated(File file)
		{
			// An update first drops any queued entry and running worker for the file, so the
			// checks below start from a clean state.
			if (_teamType(file.GetTeam()))
			{
				RemoveFromSyncList(file.UniqueId);
				foreach (FileSync fileSync in _fileSyncs) {
					fileSync.HandleFileDeleted(file.UniqueId);
				}

				if (_fileManager.IsOnDemandTeam(file.GetTeam())
					&& !ShouldAllowOnDemandSync(file))
				{
					if (file.SyncStatus != FileSyncStatus.OnDemand && file.SyncStatus != FileSyncStatus.InSync) {
						file.SyncStatus = FileSyncStatus.OnDemand;
						file.Save();
						Logger.DebugOutput("OnFileUpdated: on-demand placeholder for " + file.Filename);
					}
					return;
				}

				// do not sync files which are stored on the server (may be offline files)
				if (file.SyncStatus == FileSyncStatus.SyncRequired
					&& (!file.Stored || !file.ChangedWhileOnline)
					&& !file.MultiProxy
				)
				{
					// make sure the new file is first in line to be handled
					_filesNeedingSync.Add(file);
					StartFileSyncs();
				}
			}
		}

		/// <summary>
		/// Keeps the queue and peer records matching the new status: InSync also forgets which
		/// peers lacked the file, and SyncRequired also resets those records and stops any running
		/// transfer before requeueing.
		/// </summary>
		private void OnFileSyncStatusChanged(File file)
		{
			if (_teamType(file.GetTeam()))
			{
				switch (file.SyncStatus) {
					case FileSyncStatus.InSync: {
						RemoveFromSyncList(file.UniqueId);
						RemoveFileFromAllPeers(file);
						break;
					}
					case FileSyncStatus.OnDemand: {
						RemoveFromSyncList(file.UniqueId);
						break;
					}
					case FileSyncStatus.Paused: {
						RemoveFromSyncList(file.UniqueId);
						break;
					}
					case FileSyncStatus.SyncRequired: {
						RemoveFileFromAllPeers(file);
						foreach (FileSync fileSync in _fileSyncs) {
							fileSync.HandleFileDeleted(file.UniqueId);
						}
						// do not sync files which are stored on the server (may be offline files)
						if ((!file.Stored || !file.ChangedWhileOnline) && !file.MultiProxy)
						{
							if (_fileManager.IsOnDemandTeam(file.GetTeam())
								&& !ShouldAllowOnDemandSync(file))
							{
								break;
							}
							// make sure the new file is first in line to be handled
							_filesNeedingSync.Add(file);
							StartFileSyncs();
						}
						break;
					}
					case FileSyncStatus.Ignored: {
						// cancel any syncs which are in progress for this file
						foreach (FileSync fileSync in _fileSyncs) {
							fileSync.HandleFileDeleted(file.UniqueId);
						}
						break;
					}
				}
			}
		}

		private void OnFileRenamed(File file)
		{
			if (_teamType.Invoke(file.GetTeam()))
			{
				foreach (FileSync fileSync in _fileSyncs) {
					fileSync.HandleFileRenamed(file.UniqueId);
				}
			}
		}

		/// <summary>
		/// Every peer of the changed team is dropped and re-added, so a peer is kept only if the
		/// team now matches _teamType, and its file records are reset.
		/// </summary>
		private void OnTeamTypeChanged(Team team)
		{
			List<Peer> peers;
			_workspaceManager.GetPeers(out peers, team.UniqueId);
			foreach (Peer peer in peers) {
				_syncPeers.Remove(peer.UniqueId);
				OnPeerAddedToTeam(peer, team);
			}
		}

		/// <summary>
		/// An offline peer keeps its SyncPeer but loses its file records; any other status triggers
		/// a status recompute and a start of syncs.
		/// </summary>
		private void OnPeerChange(Peer peer)
		{
			if (peer.IsOnTeam(_teamType))
			{
				if (!_syncPeers.ContainsKey(peer.UniqueId)) {
					_syncPeers[peer.UniqueId] = new SyncPeer(peer);
				}

				if (peer.Online == Peer.PeerOnlineStatus.OFFLINE)
				{
					_syncPeers[peer.UniqueId].ClearFiles();
				}
				else
				{
					// as peers have come online, update if we are eligable to sync some files off them
					UpdateFileSyncStatus();
					// now peer is online, start any syncs which are required
					StartFileSyncs();

					// new direct connect peer online, tell anyone currently having trouble connecting as we might be able to connect first time
					if ((peer.CanConnectTo == Peer.PeerConnectionType.DC_DIRECT_CONNECT)
						&& (peer.Online == Peer.PeerOnlineStatus.ONLINE)
					) {
						foreach (FileSync fileSync in _fileSyncs) {
							fileSync.HandlePeerDirectConnectAvailable(peer.UniqueId);
						}
					}
				}
			}
		}

		private void OnPeerAddedToTeam(Peer peer, Team team)
		{
			if (_teamType.Invoke(team))
			{
				if (!_syncPeers.ContainsKey(peer.UniqueId)) {
					_syncPeers[peer.UniqueId] = new SyncPeer(peer);
				}
			}
		}

		private void OnPeerRemovedFromTeam(Peer peer, Team team)
		{
			if (_teamType.Invoke(team)) {
				if (!peer.IsOnTeam(_teamType)) {
					_syncPeers.Remove(peer.UniqueId);
				}
			}
		}

		/// <summary>
		/// Throws if the TeamUniqueId attribute is missing or not a number.
		/// </summary>
		private void OnTeamDataSent(XmlElement element)
		{
			UInt64 teamUniqueId = ulong.Parse(element.GetAttribute("TeamUniqueId"));
			Team team = _workspaceManager.GetTeam(teamUniqueId);
			if ((team != null) && _teamType.Invoke(team) && team.WatchFolder) {
				team.Rescan();
			}
			UpdateFileSyncStatus();
			StartFileSyncs();
		}

		void CreateFileSyncs(int numFileSyncs, int logIndexStart)
		{
			_fileSyncs.Clear();
			// Worker log indexes run from logIndexStart; for example 3 workers with start 10 get
			// 10, 11 and 12.
			for (int ii = 0; ii < numFileSyncs; ++ii) {
				FileSync fileSync = new FileSync(_eventManager, ii + logIndexStart, _filesNeedingSync, this, _fileManager);
				_fileSyncs.Add(fileSync);
			}
		}

		/// <summary>
		/// Starts only as many idle workers as there are queued files not already being synced,
		/// less workers that are busy without a file. For example, 5 queued with 1 in progress and
		/// 1 busy without a file gives 5 - 1 - 1 = 3 starts, capped at the number of idle workers.
		/// </summary>
		public void StartFileSyncs()
		{
			if (PauseNewTransfers) {
				Logger.DebugOutput("FileSyncManager.StartFileSyncs skipped - paused for personal data priority. "
					+ _filesNeedingSync.Count + " files queued.");
				return;
			}

			if (_filesNeedingSync.Count == 0) {
				// An empty queue is refilled from the database before deciding that there is
				// nothing to do.
				GetFilesNeedingSync(ref _filesNeedingSync);
				if (_filesNeedingSync.Count == 0) {
					return;
				}
			}

			// count the queued files which are not currently being synced
			int numFilesNeedingSync = 0;
			foreach (File file in _filesNeedingSync) {
				bool isFileBeingSynced = false;
				foreach (FileSync fileSync in _fileSyncs) {
					if (!fileSync.IsStateIdle() && fileSync.IsFileBeingSynced(file)) {
						isFileBeingSynced = true;
						break;
					}
				}
				if (!isFileBeingSynced) {
					numFilesNeedingSync++;
				}
			}

			// count how many syncs are currently incomplete but have no file assigned
			int numSyncsAwaitingCompletion = 0;
			foreach (FileSync fileSync in _fileSyncs) {
				if (!fileSync.IsStateIdle() && (fileSync.GetCurrentFile() == null)) {
					numSyncsAwaitingCompletion++;
				}
			}

			// calulate new syncs needed
			int numFileSyncsNeeded = Math.Max(0, numFilesNeedingSync - numSyncsAwaitingCompletion);

			// finally try to start any FileSyncs required
			foreach (FileSync fileSync in _fileSyncs)
			{
				if (numFileSyncsNeeded <= 0) {
					return;
				}
				else if (fileSync.IsStateIdle()) {
					// A worker that fails to start does not reduce the count, so the next idle
					// worker is tried.
					if (fileSync.Start()) {
						--numFileSyncsNeeded;
					}
				}
			}
		}

		private void ScanForChangedFiles()
		{
			Dictionary<ulong, Team> teamMap;
			_workspaceManager.GetAllTeams(out teamMap);
			foreach (KeyValuePair<ulong, Team> pair in teamMap)
			{
				Team team = pair.Value;
				if ((_teamType(team)) && (team.WatchFolder))
				{
					team.Rescan();
				}
			}
		}

		void RemoveFromSyncList(ulong fileUniqueId)
		{
			// Only the first match is removed, so a file queued twice stays queued once.
			File file = _filesNeedingSync.Find(x => x.UniqueId == fileUniqueId);
			if (file != null) {
				_filesNeedingSync.Remove(file);
			}
		}

		#region offline actions: rename/copy/delete/mkdir when not connected to the server

		Object _lockOfflineFileAction = new Object();
		/// <summary>
		/// Records a file action to replay later; a null item, an empty name or a team id of 0 is
		/// ignored. Single quotes are doubled to keep the SQL literal intact.
		/// </summary>
		public void SaveFileSystemManualEvent(ModifiedItem item, UInt64 teamUniqueId)
		{
			lock (_lockOfflineFileAction)
			{
				if (item == null || string.IsNullOrEmpty(item.Name) || teamUniqueId <= 0)
				{
					return;
				}
				String strSql = string.Format("INSERT INTO FileOperationOffline(Action, Name, NewName, FileUniqueId, TeamUniqueId, ActionTime) VALUES({0},'{1}','{2}',{3},{4},{5})",
					(int)item.Action, item.Name.Replace("'", "''"), item.NewName != null ? item.NewName.Replace("'", "''") : "", item.UniqueId, teamUniqueId, item.ActionTime);
				Query query = new Query(null);
				query.Execute(strSql);
			}
		}

		/// <summary>
		/// Replays saved actions in insertion order onto the GUI command queue, then deletes them
		/// all; the lock keeps new saves from landing between the read and the delete.
		/// </summary>
		public void PostOfflineFileActions()
		{
			lock (_lockOfflineFileAction)
			{
				bool isEmpty = true;
				Query query = new Query(null);
				List<DataDb.FileOperationOffline> list = query.GetList<DataDb.FileOperationOffline>("select * from FileOperationOffline order by UniqueId");
				foreach (DataDb.FileOperationOffline row in list)
				{
					isEmpty = false;
					ModifiedItem modifiedItem = new ModifiedItem { Action = (FileNotifyAction)row.Action, Name = row.Name, NewName = row.NewName, UniqueId = (ulong)row.FileUniqueId, TeamUniqueId = (ulong)row.TeamUniqueId, ActionTime = (ulong)row.ActionTime };
					FileSystemEvent fileEvent = new FileSystemEvent();
					fileEvent.Event = EventType.FileSystem;
					fileEvent.Item = modifiedItem;
					fileEvent.Item.TeamUniqueId = (ulong)row.TeamUniqueId;
					_eventManager.GuiWorkerComm.FromGuiCommands.Enqueue(fileEvent);
				}
				if (!isEmpty)
				{
					query.Execute("DELETE FROM FileOperationOffline");
				}
			}
		}

		#endregion
	}

	/// <summary>
	/// Visitor used by FileManager.IterateFiles; each subclass fills only one of the two Visit
	/// overloads and leaves the other empty.
	/// </summary>
	abstract class FileIterator
	{
		protected TeamTypeFunction _teamType;
		protected WorkspaceManager _workspaceManager;

		public abstract void Visit(File file, ref List<UInt64> fileUniqueIds);
		public abstract void Visit(File file, ref FileSyncMap files);
		public FileIterator(WorkspaceManager workspaceManager, TeamTypeFunction teamType)
		{
			_workspaceManager = workspaceManager;
			_teamType = teamType;
		}
	};

	class FilesNeedingSync : FileIterator
	{
		private FileManager _fileManager;

		public FilesNeedingSync(WorkspaceManager workspaceManager, TeamTypeFunction teamType, FileManager fileManager) : base (workspaceManager, teamType)
		{
			_fileManager = fileManager;
		}

		public override void Visit(File file, ref FileSyncMap files)
		{
			// work out is eligable to sync
			if (_teamType.Invoke(file.GetTeam())
				&& (file.SyncStatus == FileSyncStatus.SyncRequired)
				&& (file.SyncAttempts <= 3)
				&& (_workspaceManager.NumOnlinePeers(file.TeamUniqueId) > 0)
			)
			{
				// do not sync files which are stored on the server (may be offline files)
				if (!file.Stored || !file.ChangedWhileOnline) {
					if (!file.MultiProxy) {
						files.Add(file);
					}
				}
			}
		}
		public override void Visit(File file, ref List<UInt64> fileUniqueIds)
		{
		}
	};

	class GetNoOnlinePeersFiles : FileIterator
	{
		public GetNoOnlinePeersFiles(WorkspaceManager workspaceManager, TeamTypeFunction teamType) : base (workspaceManager, teamType)
		{
		}

		/// <summary>
		/// Sets the status in memory as well as collecting the id; the caller then writes the same
		/// change to the database in bulk.
		/// </summary>
		public override void Visit(File file, ref List<UInt64> fileUniqueIds)
		{
			// Don't change status of on-demand files
			if (file.SyncStatus == FileSyncStatus.OnDemand) {
				return;
			}
			if (file.SyncStatus == FileSyncStatus.Paused) {
				return;
			}

			if (_teamType.Invoke(file.GetTeam()) && (_workspaceManager.NumOnlinePeers(file.TeamUniqueId) == 0)) {
				if (file.SyncStatus == FileSyncStatus.SyncRequired
					|| file.SyncStatus == FileSyncStatus.SyncInProgress
				) {
					file.SetSyncStatus(FileSyncStatus.NoOnlinePeers, true);
					fileUniqueIds.Add(file.UniqueId);
				}
			}
		}
		public override void Visit(File file, ref FileSyncMap files)
		{
		}
	};

	class GetSyncRequiredFiles : FileIterator
	{
		public GetSyncRequiredFiles(WorkspaceManager workspaceManager, TeamTypeFunction teamType) : base (workspaceManager, teamType)
		{
		}

		public override void Visit(File file, ref List<UInt64> fileUniqueIds)
		{
			// Don't change status of on-demand files
			if (file.SyncStatus == FileSyncStatus.OnDemand) {
				return;
			}
			if (file.SyncStatus == FileSyncStatus.Paused) {
				return;
			}

			if ((file.SyncStatus == FileSyncStatus.NoOnlinePeers)
				&& (_workspaceManager.NumOnlinePeers(file.TeamUniqueId) > 0)
			)
			{
				file.SyncAttempts = 0;
				file.SetSyncStatus(FileSyncStatus.SyncRequired, true);
				fileUniqueIds.Add(file.UniqueId);
			}
		}
		public override void Visit(File file, ref FileSyncMap files)
		{
		}
	};

	public class FileSyncMap : List<File>
	{
		public FileSyncMap()
		{
		}
	}
}
