using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace WELVAVIA.X
{
	/// <summary>
	/// The in-memory index of every team's files and folders. It is loaded from data.db at Init and
	/// follows the File and Folder rows as they are added, renamed and deleted. Files are found by
	/// id, full path, name or local name within a team, and short name; folders by id, full path and
	/// short path; names compare in lower case. It also starts the server updates, applies the
	/// server's FILE pushes and serves the files peers ask for.
	/// </summary>
	public class FileManager
	{
		/// <summary>
		/// A file found on disk carries an id from this range until the server answers with its
		/// own; such files live only in memory (EventManager.CleanFileTable clears the range at
		/// start).
		/// </summary>
		const ulong TempFileUniqueIdBase = 9223372036000000000;
		const long LargeFileSize = P2PConst.LARGE_FILESIZELIMIT;

		static readonly MethodInfo StartServerUpdateMethod = typeof(ServerUpdate).GetMethod("Start", new Type[] { typeof(File), typeof(ServerUpdate) });

		EventManager _eventManager;
		WorkspaceManager _workspaceManager;
		ConnectionManager _connectionManager;
		FileSignals _fileSignals;
		object _lock = new object();
		// Keys: full path, team and name, team and local name, short name.
		EntryIndex<File> _fileIndex = new EntryIndex<File>(4);
		// Keys: full path, short path.
		EntryIndex<Folder> _folderIndex = new EntryIndex<Folder>(2);
		List<FileSender> _fileSenders = new List<FileSender>();
		Dictionary<int, ManualResetEvent> _serverUpdateGroups = new Dictionary<int, ManualResetEvent>();
		ulong _nextTempFileUniqueId = TempFileUniqueIdBase;
		ulong _nextFileSenderIndex = 0;
		int _nextGroupId = 0;

		public FileManager(EventManager eventManager, WorkspaceManager workspaceManager, ConnectionManager connectionManager)
		{
			_eventManager = eventManager;
			_workspaceManager = workspaceManager;
			_connectionManager = connectionManager;

			// File raises its signals without a null check, so every slot starts with a handler:
			// the index follows adds and deletes, the other slots wait for the Subscribe calls.
			FileSignals.Slot none = delegate { };
			_fileSignals = new FileSignals();
			_fileSignals.FileAdded = IndexFile;
			_fileSignals.FileDeleted = UnindexFile;
			_fileSignals.FileUpdated = none;
			_fileSignals.FileRenamed = none;
			_fileSignals.FileSyncStatusChanged = none;
			_fileSignals.FileUnreadChanged = none;
			_fileSignals.FileCheckOutChanged = none;
			_fileSignals.FileStored = none;
		}

		~FileManager()
		{
		}

		/// <summary>
		/// Loads the files and folders of data.db, counts the file sizes into their teams, and
		/// registers for the server's FILE pushes and for the peers' file and checksum-error
		/// requests.
		/// </summary>
		public void Init()
		{
			List<FileEntity> fileEntities = new List<FileEntity>();
			FileEntity.RetrieveRecordsWhere(string.Empty, fileEntities);
			foreach (FileEntity entity in fileEntities)
			{
				if (entity.UniqueId >= TempFileUniqueIdBase)
				{
					continue;
				}
				File file = NewFile();
				file.Copy(entity);
				file.ReadOnlyCopy = false;
				file.Team = _workspaceManager.GetTeam(file.TeamUniqueId);
				file.OnLormevioStart();
				IndexFile(file);
				if (file.Team != null)
				{
					file.Team.UpdateNetworkSize(file.FileSize);
				}
			}

			List<FolderEntity> folderEntities = new List<FolderEntity>();
			FolderEntity.RetrieveRecordsWhere(string.Empty, folderEntities);
			foreach (FolderEntity entity in folderEntities)
			{
				Folder folder = new Folder(_eventManager, this);
				folder.Copy(entity);
				folder.ReadOnlyCopy = false;
				UpdateFolderIndex(folder);
			}

			_eventManager.Server.RegisterObjectHandler("FILE", new ServerConnection.ObjectEventHandler(ProcessFileServerData));
			_connectionManager.RegisterProtocolConsumer((byte)TaskType.QUERY_FILES_REQUEST, new Connection.ConnectionEventHandler(OnIncomingFileRequest));
			_connectionManager.RegisterProtocolConsumer((byte)P2PTask.CHECKSUM_ERROR, new Connection.ConnectionEventHandler(OnChecksumErrorReport));
			_workspaceManager.RegisterOfflineNotification(OnOffline);
		}

		#region Files

		/// <summary>
		/// With copy set, the caller gets a detached copy instead of the indexed object.
		/// </summary>
		public bool GetFile(out File file, ulong uniqueId, bool copy = false)
		{
			lock (_lock)
			{
				_fileIndex.ById.TryGetValue(uniqueId, out file);
			}
			return Found(ref file, copy);
		}

		public bool GetFile(out File file, string fullPathName, bool copy = false)
		{
			return FindFile(out file, 0, fullPathName, copy);
		}

		public bool GetFile(out File file, string relativeName, ulong teamUniqueId, bool copy = false)
		{
			return FindFile(out file, 1, teamUniqueId + "?" + relativeName, copy);
		}

		/// <summary>
		/// Looks the file up by the name it has on disk, which differs from Filename while a local
		/// rename is not yet confirmed by the server.
		/// </summary>
		public bool GetLocalFile(out File file, string relativeName, ulong teamUniqueId)
		{
			return FindFile(out file, 2, teamUniqueId + "?" + relativeName, false);
		}

		public bool GetShortFile(out File file, string shortName)
		{
			return FindFile(out file, 3, shortName, false);
		}

		/// <summary>
		/// Returns true only when every id was found.
		/// </summary>
		public bool GetFiles(out List<File> files, List<ulong> fileUniqueIds)
		{
			files = new List<File>();
			foreach (ulong uniqueId in fileUniqueIds)
			{
				File file;
				if (GetFile(out file, uniqueId))
				{
					files.Add(file);
				}
			}
			return files.Count == fileUniqueIds.Count;
		}

		/// <summary>
		/// Returns true only when every full path was found.
		/// </summary>
		public bool GetFiles(out List<File> files, List<string> fullPathNames)
		{
			files = new List<File>();
			foreach (string fullPathName in fullPathNames)
			{
				File file;
				if (GetFile(out file, fullPathName))
				{
					files.Add(file);
				}
			}
			return files.Count == fullPathNames.Count;
		}

		public void GetAllFiles(out List<File> files, bool copy)
		{
			files = SelectFiles(file => true, copy);
		}

		public void GetFilesForTeam(out List<File> files, ulong teamUniqueId, bool copy)
		{
			files = SelectFiles(file => file.TeamUniqueId == teamUniqueId, copy);
		}

		/// <summary>
		/// The files anywhere below the given folders.
		/// </summary>
		public void GetFilesInFolders(out List<File> files, List<ulong> folderUniqueIds)
		{
			List<Folder> folders = folderUniqueIds.Select(uniqueId => GetFolder(uniqueId)).Where(folder => folder != null).ToList();
			files = SelectFiles(file => folders.Any(folder => IsBelow(file.TeamUniqueId, file.Filename, folder)));
		}

		/// <summary>
		/// The visitor runs outside the lock, on a snapshot, so it may change files and signal.
		/// </summary>
		internal void IterateFiles(FileIterator iterator, ref FileSyncMap files)
		{
			foreach (File file in SelectFiles(f => true))
			{
				iterator.Visit(file, ref files);
			}
		}

		internal void IterateFiles(FileIterator iterator, ref List<ulong> fileUniqueIds)
		{
			foreach (File file in SelectFiles(f => true))
			{
				iterator.Visit(file, ref fileUniqueIds);
			}
		}

		public bool IsFileShared(string filename)
		{
			File file;
			return GetFile(out file, filename);
		}

		/// <summary>
		/// Of the team type's files that are up to date on disk: those the server keeps for this
		/// device (SyncStore) and those it keeps for the offline peers (Stored).
		/// </summary>
		public void GetSyncStoreAndStoredLatestFiles(out List<File> syncStoreFiles, out List<File> storedFiles, TeamTypeFunction teamType)
		{
			List<File> latest = SelectFiles(file => teamType(file.GetTeam()) && (file.SyncStore || file.Stored)).Where(file => file.IsLatest()).ToList();
			syncStoreFiles = latest.Where(file => file.SyncStore).ToList();
			storedFiles = latest.Where(file => file.Stored).ToList();
		}

		public void GetCopyOfAllProblemFiles(out List<ProblemFile> problemFiles)
		{
			List<ProblemFileEntity> entities;
			ProblemFile.RetrieveRecordsWhere(out entities, string.Empty, _eventManager);
			problemFiles = new List<ProblemFile>();
			foreach (ProblemFileEntity entity in entities)
			{
				ProblemFile problemFile = new ProblemFile(_eventManager, this);
				problemFile.Copy(entity);
				problemFiles.Add(problemFile);
			}
		}

		/// <summary>
		/// Re-keys a file already in the index after a change of its names; other objects, such as
		/// copies, are left out.
		/// </summary>
		public void UpdateFileIndex(File file)
		{
			lock (_lock)
			{
				if (_fileIndex.Contains(file))
				{
					IndexFile(file);
				}
			}
		}

		/// <summary>
		/// Makes the file wanted again from the peers: its local copy counts as out of date.
		/// </summary>
		public void ResyncFile(ulong fileUniqueId)
		{
			File file;
			if (GetFile(out file, fileUniqueId))
			{
				file.LocalVersion = 0;
				file.SyncAttempts = 0;
				file.SetSyncStatus(FileSyncStatus.SyncRequired);
				file.Save();
			}
		}

		public ulong GetTempFileUniqueId()
		{
			lock (_lock)
			{
				return _nextTempFileUniqueId++;
			}
		}

		/// <summary>
		/// True while a file found on disk still waits for its id from the server.
		/// </summary>
		public bool AreNewFilesPending()
		{
			lock (_lock)
			{
				return _fileIndex.ById.Keys.Any(uniqueId => uniqueId >= TempFileUniqueIdBase);
			}
		}

		/// <summary>
		/// Prepares a file found on disk for the server's add: it gets a temporary id and joins the
		/// index, so it is not detected twice. False for a known, ignored or locked file.
		/// </summary>
		public bool OnNewFileDetected(out File file, string fullPathName, bool dontTakeChecksum = false)
		{
			file = null;
			File known;
			if (GetFile(out known, fullPathName))
			{
				return false;
			}
			File newFile = NewFile();
			if (!newFile.HandleFileAdd(fullPathName, dontTakeChecksum))
			{
				return false;
			}
			IndexFile(newFile);
			file = newFile;
			return true;
		}

		/// <summary>
		/// The server accepted a new file: it is saved under the server's id, which signals the add.
		/// If a FILE push already recorded that id, the pushed record is kept.
		/// </summary>
		public void OnNewFileCreated(File file, ulong newUniqueId)
		{
			UnindexFile(file);
			File known;
			if (GetFile(out known, newUniqueId))
			{
				return;
			}
			file.UniqueId = newUniqueId;
			file.Save();
		}

		public void SubscribeToFileAdded(FileSignals.Slot slot)
		{
			_fileSignals.FileAdded += slot;
		}

		public void SubscribeToFileDeleted(FileSignals.Slot slot)
		{
			_fileSignals.FileDeleted += slot;
		}

		public void SubscribeToFileRenamed(FileSignals.Slot slot)
		{
			_fileSignals.FileRenamed += slot;
		}

		public void SubscribeToFileUpdated(FileSignals.Slot slot)
		{
			_fileSignals.FileUpdated += slot;
		}

		public void SubscribeToFileSyncStatusChanged(FileSignals.Slot slot)
		{
			_fileSignals.FileSyncStatusChanged += slot;
		}

		public void SubscribeToFileStored(FileSignals.Slot slot)
		{
			_fileSignals.FileStored += slot;
		}

		#endregion

		#region Folders

		public Folder GetFolder(ulong uniqueId)
		{
			Folder folder;
			lock (_lock)
			{
				_folderIndex.ById.TryGetValue(uniqueId, out folder);
			}
			return folder;
		}

		public Folder GetFolder(string fullPath)
		{
			lock (_lock)
			{
				return _folderIndex.Find(0, Utilities.RemoveLastSlash(fullPath));
			}
		}

		public Folder GetShortFolder(string shortPath)
		{
			lock (_lock)
			{
				return _folderIndex.Find(1, Utilities.RemoveLastSlash(shortPath));
			}
		}

		/// <summary>
		/// All folders below the folder, at any depth.
		/// </summary>
		public void GetChildFolders(out List<Folder> folders, Folder folder)
		{
			lock (_lock)
			{
				folders = _folderIndex.ById.Values.Where(child => child.UniqueId != folder.UniqueId && IsBelow(child.TeamUniqueId, child.Name, folder)).ToList();
			}
		}

		/// <summary>
		/// Adds the full paths of the team's known folders, its share root first, so a rescan does
		/// not take the root for a new folder.
		/// </summary>
		public void GetFoldersForTeam(ref List<string> folders, ulong teamUniqueId)
		{
			Team team = _workspaceManager.GetTeam(teamUniqueId);
			if (team != null)
			{
				folders.Add(team.SharePath);
			}
			lock (_lock)
			{
				folders.AddRange(_folderIndex.ById.Values.Where(folder => folder.TeamUniqueId == teamUniqueId).Select(folder => folder.FullPath()));
			}
		}

		public bool DoesFolderHaveKnownChildren(string fullPath)
		{
			string prefix = (Utilities.RemoveLastSlash(fullPath) + Utilities.DirectorySeparator).ToLower();
			lock (_lock)
			{
				return _fileIndex.ByKey[0].Keys.Any(key => key.StartsWith(prefix, StringComparison.Ordinal))
					|| _folderIndex.ByKey[0].Keys.Any(key => key.StartsWith(prefix, StringComparison.Ordinal));
			}
		}

		/// <summary>
		/// Adds the folder, or re-keys it after a rename; it replaces another object with its id.
		/// </summary>
		public void UpdateFolderIndex(Folder folder)
		{
			lock (_lock)
			{
				_folderIndex.Add(folder, folder.UniqueId, new string[] {
					Utilities.RemoveLastSlash(folder.GetFullPathNameLowerCase()),
					Utilities.RemoveLastSlash(folder.GetFullShortPathNameLowerCase()) });
			}
		}

		/// <summary>
		/// Called by Folder.Delete before its own row goes. With deleteContents, the files below it
		/// and the rows of its subfolders are deleted as well.
		/// </summary>
		public void OnFolderDeleted(Folder folder, bool deleteContents)
		{
			if (deleteContents)
			{
				List<File> files;
				GetFilesInFolders(out files, new List<ulong> { folder.UniqueId });
				foreach (File file in files)
				{
					file.Delete(true);
				}
				List<Folder> children;
				GetChildFolders(out children, folder);
				foreach (Folder child in children)
				{
					Database.Connection.Delete<DataDb.Folder>((long)child.UniqueId);
					lock (_lock)
					{
						_folderIndex.Remove(child);
					}
				}
			}
			lock (_lock)
			{
				_folderIndex.Remove(GetFolder(folder.UniqueId) ?? folder);
			}
		}

		#endregion

		#region Server updates

		/// <summary>
		/// Starts one server update over the given full paths. A non-zero groupId is reported back
		/// through OnServerUpdateFinished; with waitMilliseconds the call waits for that (off the
		/// event thread only) and returns whether it came in time. Nothing is sent while the server
		/// is not connected; the rescan after the next logon finds the changes.
		/// </summary>
		public bool StartMultipleServerUpdate(List<string> files, ServerUpdate.eInterface type, ulong teamUniqueId, int groupId = 0, int waitMilliseconds = 0)
		{
			ServerUpdate update = NewServerUpdate(type, teamUniqueId, groupId);
			foreach (string file in files)
			{
				update.Files.AddLast(file);
			}
			return RunServerUpdate(update, waitMilliseconds);
		}

		public bool StartMultipleServerUpdate(List<ulong> fileUniqueIds, ServerUpdate.eInterface type, ulong teamUniqueId, int groupId = 0, int waitMilliseconds = 0)
		{
			ServerUpdate update = NewServerUpdate(type, teamUniqueId, groupId);
			foreach (ulong fileUniqueId in fileUniqueIds)
			{
				update.FileUniqueIds.AddLast(fileUniqueId);
			}
			return RunServerUpdate(update, waitMilliseconds);
		}

		public bool StartMultipleServerUpdate(RenamedItemArray renamedItems, ServerUpdate.eInterface type, ulong teamUniqueId, int groupId = 0, int waitMilliseconds = 0)
		{
			ServerUpdate update = NewServerUpdate(type, teamUniqueId, groupId);
			update.RenamedItems.AddRange(renamedItems);
			return RunServerUpdate(update, waitMilliseconds);
		}

		public void OnServerUpdateFinished(int groupId)
		{
			lock (_lock)
			{
				ManualResetEvent finished;
				if (_serverUpdateGroups.TryGetValue(groupId, out finished))
				{
					finished.Set();
				}
			}
		}

		/// <summary>
		/// Shares a file of a sync folder and waits for the server's answer.
		/// </summary>
		public bool AddFile(string filename)
		{
			return StartMultipleServerUpdate(new List<string> { filename }, ServerUpdate.eInterface.ADD_FILE, TeamUniqueIdOf(filename), NextGroupId(), _eventManager.Settings.MaxMethodWait);
		}

		public void AddFiles(List<string> fileNames, ulong teamUniqueId)
		{
			StartMultipleServerUpdate(fileNames, ServerUpdate.eInterface.ADD_FILES, teamUniqueId);
		}

		public bool UpdateFile(string filename)
		{
			return StartMultipleServerUpdate(new List<string> { filename }, ServerUpdate.eInterface.UPDATE_FILE, TeamUniqueIdOf(filename), NextGroupId(), _eventManager.Settings.MaxMethodWait);
		}

		public bool UpdateFiles(List<string> fileNames, ulong teamUniqueId)
		{
			return StartMultipleServerUpdate(fileNames, ServerUpdate.eInterface.UPDATE_FILE, teamUniqueId, NextGroupId(), _eventManager.Settings.MaxMethodWait);
		}

		public bool DeleteFile(string filename)
		{
			File file;
			return GetFile(out file, filename)
				&& StartMultipleServerUpdate(new List<ulong> { file.UniqueId }, ServerUpdate.eInterface.DELETE_FILE, file.TeamUniqueId, NextGroupId(), _eventManager.Settings.MaxMethodWait);
		}

		public bool DeleteFiles(List<string> fileNames, ulong teamUniqueId)
		{
			List<File> files;
			GetFiles(out files, fileNames);
			return StartMultipleServerUpdate(files.Select(file => file.UniqueId).ToList(), ServerUpdate.eInterface.DELETE_FILES, teamUniqueId, NextGroupId(), _eventManager.Settings.MaxMethodWait);
		}

		#endregion

		#region Transfers

		/// <summary>
		/// The callback runs on the event thread, where the caller's connection is served.
		/// </summary>
		public void AddTimerCallback(int milliseconds, ref CancellationTokenSource token, TimerCallback.TimerEventHandler handler)
		{
			token = _eventManager.TimerCallback.AddCallback(milliseconds, delegate
			{
				_eventManager.AsyncCallInThread(new CompletionPacket(CompletionPacketType.CrossThreadCall, handler.Method, handler.Target));
			}, token);
		}

		public void ActiveTransferStarted(ActiveTransferEvent transfer)
		{
			_eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(transfer);
			_eventManager.GuiWorkerComm.NotifySubscriber();
		}

		public void OnFinishedSendingFiles(FileSender sender, Connection connection)
		{
			lock (_lock)
			{
				_fileSenders.Remove(sender);
			}
			_connectionManager.OnFinishedWithConnection(connection);
		}

		/// <summary>
		/// A file deleted here must stop being sent to any peer.
		/// </summary>
		public void HandleFileDeletedAll(ulong fileUniqueId)
		{
			List<FileSender> senders;
			lock (_lock)
			{
				senders = _fileSenders.ToList();
			}
			foreach (FileSender sender in senders)
			{
				sender.HandleFileDeleted(fileUniqueId);
			}
		}

		public ulong GetNumberProxySendConnections()
		{
			lock (_lock)
			{
				return (ulong)_fileSenders.Count(sender => sender.IsProxyConnection());
			}
		}

		/// <summary>
		/// Files over 50 MB go out over proxy and STUNT connections only up to their own limits.
		/// </summary>
		public bool AllowLargeFileTransfer(FileSender sender)
		{
			lock (_lock)
			{
				if (sender.IsProxyConnection())
				{
					return CountLargeFileSends(sender, other => other.IsProxyConnection()) < _connectionManager.MaxSendLargeFileProxyConnections;
				}
				if (sender.IsStuntConnection())
				{
					return CountLargeFileSends(sender, other => other.IsStuntConnection()) < _connectionManager.MaxSendLargeFileStuntConnections;
				}
				return true;
			}
		}

		/// <summary>
		/// The file came in with a wrong checksum: the peer that sent it is told.
		/// </summary>
		public void OnChecksumError(File file, Peer peer)
		{
			new ReportChecksumError(_connectionManager).Report(peer, file.UniqueId);
		}

		#endregion

		#region Private

		File NewFile()
		{
			return new File(_eventManager, this, _workspaceManager, _fileSignals);
		}

		File CopyOf(File file)
		{
			File copy = NewFile();
			copy.Copy(file);
			copy.Team = file.Team;
			return copy;
		}

		bool Found(ref File file, bool copy)
		{
			if (file != null && copy)
			{
				file = CopyOf(file);
			}
			return file != null;
		}

		bool FindFile(out File file, int key, string value, bool copy)
		{
			lock (_lock)
			{
				file = _fileIndex.Find(key, value);
			}
			return Found(ref file, copy);
		}

		List<File> SelectFiles(Func<File, bool> match, bool copy = false)
		{
			List<File> files;
			lock (_lock)
			{
				files = _fileIndex.ById.Values.Where(match).ToList();
			}
			return copy ? files.Select(CopyOf).ToList() : files;
		}

		static bool IsBelow(ulong teamUniqueId, string relativeName, Folder folder)
		{
			return teamUniqueId == folder.TeamUniqueId
				&& relativeName.StartsWith(Utilities.RemoveLastSlash(folder.Name) + Utilities.DirectorySeparator, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The FileAdded handler; it replaces another object with the same id.
		/// </summary>
		void IndexFile(File file)
		{
			lock (_lock)
			{
				_fileIndex.Add(file, file.UniqueId, new string[] {
					file.GetFullPathNameLowerCase(),
					file.GetFilenameAndTeamLowerCase(),
					file.GetLocalFilenameAndTeamLowerCase(),
					(file.ShortFilename ?? string.Empty).ToLower() });
			}
		}

		/// <summary>
		/// The FileDeleted handler.
		/// </summary>
		void UnindexFile(File file)
		{
			lock (_lock)
			{
				_fileIndex.Remove(file);
			}
		}

		/// <summary>
		/// Files that waited for a server id will not get it once the session is gone; they leave
		/// the index (and their team's size) and the rescan after the next logon adds them again.
		/// </summary>
		void OnOffline()
		{
			foreach (File file in SelectFiles(f => f.UniqueId >= TempFileUniqueIdBase))
			{
				UnindexFile(file);
				if (file.Team != null)
				{
					file.Team.UpdateNetworkSize(-file.FileSize);
				}
			}
		}

		/// <summary>
		/// The server's FILE push: a file or folder was added, changed, renamed or deleted. Known
		/// files apply it themselves; a new file starts as a blank record of its team.
		/// </summary>
		void ProcessFileServerData(XmlElement element)
		{
			// Relative names travel with backslashes.
			element.SetAttribute("Filename", element.GetAttribute("Filename").Replace('\\', Path.DirectorySeparatorChar));
			ServerUpdate.eInterface operation = (ServerUpdate.eInterface)int.Parse(element.GetAttribute("Operation"));
			File file = null;
			if (operation != ServerUpdate.eInterface.ADD_FOLDER && operation != ServerUpdate.eInterface.DELETE_FOLDER
				&& !GetFile(out file, ulong.Parse(element.GetAttribute("UniqueId"))) && operation == ServerUpdate.eInterface.DELETE_FILE)
			{
				return;
			}
			if (file == null)
			{
				file = NewFile();
				file.Team = _workspaceManager.GetTeam(ulong.Parse(element.GetAttribute("TeamUniqueId")));
			}
			file.ProcessServerData(element);
		}

		/// <summary>
		/// A peer asks for files; a sender serves it unless the send limits are reached.
		/// </summary>
		void OnIncomingFileRequest(Connection connection)
		{
			FileSender sender = null;
			lock (_lock)
			{
				if (MaySend(connection))
				{
					sender = new FileSender(this, _workspaceManager);
					sender.Index = _nextFileSenderIndex++;
					_fileSenders.Add(sender);
				}
			}
			if (sender == null)
			{
				Logger.DebugOutput("Too many file transfers, refusing a file request");
				_connectionManager.OnFinishedWithConnection(connection);
				return;
			}
			sender.OnIncomingFileRequest(connection);
		}

		bool MaySend(Connection connection)
		{
			if ((ulong)_fileSenders.Count >= _connectionManager.MaxSendConnections)
			{
				return false;
			}
			if (connection.IsProxyConnection())
			{
				return (ulong)_fileSenders.Count(sender => sender.IsProxyConnection()) < _connectionManager.MaxSendProxyConnections;
			}
			if (connection.IsStuntConnection())
			{
				return (ulong)_fileSenders.Count(sender => sender.IsStuntConnection()) < _connectionManager.MaxSendStuntConnections;
			}
			return !connection.IsDirectConnection() || (ulong)_fileSenders.Count(sender => sender.IsDirectConnection()) < _connectionManager.MaxSendDirectConnections;
		}

		/// <summary>
		/// The other senders of the kind now sending a file over 50 MB; a sender has a file only
		/// between taking a request and ResetForNextFile.
		/// </summary>
		ulong CountLargeFileSends(FileSender sender, Func<FileSender, bool> kind)
		{
			return (ulong)_fileSenders.Count(other => other != sender && kind(other)
				&& other.GetState() != FileSender.FileSendState.StateReceivingFileList
				&& other.GetState() != FileSender.FileSendState.StateSentFileList
				&& other.GetFileSize() > LargeFileSize);
		}

		void OnChecksumErrorReport(Connection connection)
		{
			new ChecksumError(this, _connectionManager).OnNewConnection(connection);
		}

		ServerUpdate NewServerUpdate(ServerUpdate.eInterface type, ulong teamUniqueId, int groupId)
		{
			ServerUpdate update = new ServerUpdate(_eventManager, this, type, teamUniqueId);
			update.GroupId = groupId;
			return update;
		}

		/// <summary>
		/// Starts the update on the event thread. When waiting, its group is registered first, and
		/// an update that finds nothing to send counts as finished at once.
		/// </summary>
		bool RunServerUpdate(ServerUpdate update, int waitMilliseconds)
		{
			if (!_eventManager.IsConnected())
			{
				return false;
			}
			if (!_eventManager.PerformIocpCrossThreadCall())
			{
				update.Start();
				return true;
			}
			CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, StartServerUpdateMethod, update, null, null);
			if (waitMilliseconds == 0 || update.GroupId == 0)
			{
				_eventManager.AsyncCallInThread(packet);
				return true;
			}
			ManualResetEvent finished = new ManualResetEvent(false);
			lock (_lock)
			{
				_serverUpdateGroups[update.GroupId] = finished;
			}
			bool started = (bool)_eventManager.CallInThread(packet);
			bool done = !started || finished.WaitOne(waitMilliseconds);
			lock (_lock)
			{
				_serverUpdateGroups.Remove(update.GroupId);
			}
			finished.Dispose();
			return done;
		}

		int NextGroupId()
		{
			return Interlocked.Increment(ref _nextGroupId);
		}

		ulong TeamUniqueIdOf(string fullPathName)
		{
			Team team = _workspaceManager.GetTeamFromPath(fullPathName);
			return team == null ? 0 : team.UniqueId;
		}

		/// <summary>
		/// Entries by id and by several lower-case keys; each entry remembers its keys, so a rename
		/// drops the old ones. Callers hold the manager's lock.
		/// </summary>
		class EntryIndex<T> where T : class
		{
			public Dictionary<ulong, T> ById = new Dictionary<ulong, T>();
			public Dictionary<string, T>[] ByKey;
			Dictionary<T, KeyValuePair<ulong, string[]>> _entries = new Dictionary<T, KeyValuePair<ulong, string[]>>();

			public EntryIndex(int keyCount)
			{
				ByKey = Enumerable.Range(0, keyCount).Select(i => new Dictionary<string, T>()).ToArray();
			}

			public bool Contains(T entry)
			{
				return _entries.ContainsKey(entry);
			}

			public T Find(int key, string value)
			{
				T entry;
				ByKey[key].TryGetValue(value.ToLower(), out entry);
				return entry;
			}

			public void Add(T entry, ulong uniqueId, string[] keys)
			{
				Remove(entry);
				T old;
				if (ById.TryGetValue(uniqueId, out old))
				{
					Remove(old);
				}
				ById[uniqueId] = entry;
				_entries[entry] = new KeyValuePair<ulong, string[]>(uniqueId, keys);
				for (int i = 0; i < keys.Length; i++)
				{
					if (!string.IsNullOrEmpty(keys[i]))
					{
						ByKey[i][keys[i]] = entry;
					}
				}
			}

			public void Remove(T entry)
			{
				KeyValuePair<ulong, string[]> indexed;
				if (!_entries.TryGetValue(entry, out indexed))
				{
					return;
				}
				T found;
				for (int i = 0; i < indexed.Value.Length; i++)
				{
					if (!string.IsNullOrEmpty(indexed.Value[i]) && ByKey[i].TryGetValue(indexed.Value[i], out found) && found == entry)
					{
						ByKey[i].Remove(indexed.Value[i]);
					}
				}
				if (ById.TryGetValue(indexed.Key, out found) && found == entry)
				{
					ById.Remove(indexed.Key);
				}
				_entries.Remove(entry);
			}
		}

		#endregion
	}
}
