/*
 * Runs one kind of exchange with the sync server, chosen by Interface. Start builds a REQUEST
 * element whose Command attribute names the operation, and CreateAndSendXmlRequest wraps it in XML
 * tags, sends it and moves to RECEIVE_RESPONSE. OnFire then waits for an authenticated reply
 * holding the closing XML tag, finds its RESPONSE element and hands it to ProcessResponse, which
 * updates local files, folders, teams or settings. Queue-driven operations (Files, FileUniqueIds,
 * RenamedItems) send one item or one batch per round trip and call Start again until the queue is
 * empty. PerformSyncOperation lets a caller block on _syncEvent until a response, an error or a
 * disconnect releases it, with the outcome kept as the event manager's last error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Linq; // Except()

namespace WELVAVIA.X {

	/// <summary>
	/// One instance serves a single eInterface value for its whole life. Its queues, _fileInfo and
	/// _file describe the item currently in flight, so they are rewritten on every Start.
	/// </summary>
	public class ServerUpdate : Connection {

		/// <summary>
		/// Picks which request Start builds and which branch of ProcessResponse reads the reply.
		/// The numbers themselves are not written into the request; a Command string is sent
		/// instead.
		/// </summary>
		public enum eInterface {
			ADD_FILE = 0,
			UPDATE_FILE = 1,
			CHECK_OUT_IN = 2,
			DELETE_FILE = 5,
			RENAME_FILE = 6,
			RENAME_FOLDER = 7,
			DELETE_FOLDER = 8,
			ADD_USER_ACCOUNT = 10,
			JOIN_TEAM_REQUEST = 15,
			LEAVE_TEAM_REQUEST = 18,
			CHANGE_TEAM_NAME = 23,
			DELETE_TEAM = 24,
			DELETE_NOTSHARED = 26,
			GET_TEAMS_AND_DEVICES = 27,
			CHECK_USER_ACCOUNT = 29,
			ADD_FOLDER = 31,
			DELETE_FILES = 32,
			FILES_SYNCED = 33,
			ADD_FILES = 34,
		}

		/// <summary>
		/// The state moves to RECEIVE_RESPONSE when the first request is sent and is never set
		/// back, so follow-up requests sent from ProcessResponse reuse the same receive path.
		/// </summary>
		public enum eState {
			SEND_REQUEST,
			RECEIVE_RESPONSE,
		}

		//State
		public eInterface Interface;
		/// <summary>
		/// OnFire parses incoming bytes only in RECEIVE_RESPONSE; in SEND_REQUEST it may build the
		/// request instead.
		/// </summary>
		private eState _state;
		/// <summary>
		/// Queue of full paths for ADD_FILE, ADD_FILES, ADD_FOLDER, DELETE_FOLDER and UPDATE_FILE.
		/// Each request removes what it sends from the front, and UPDATE_FILE can append a path
		/// again after a response.
		/// </summary>
		public LinkedList<string> Files;
		/// <summary>
		/// Ids for DELETE_FILE (one per request) and for DELETE_FILES and FILES_SYNCED (up to 90
		/// per request).
		/// </summary>
		public LinkedList<ulong> FileUniqueIds;
		/// <summary>
		/// Files in the current ADD_FILES batch, keyed by the UniqueId each file had when the batch
		/// was formed. That key is sent as SubRequestId, so the response can be matched back to the
		/// file.
		/// </summary>
		public Dictionary<ulong, File> BatchFiles;
		/// <summary>
		/// Ids put into the DELETE_FILES request now in flight; the response removes the ones the
		/// server reports as failed before deleting the local records of the rest.
		/// </summary>
		public List<ulong> FilesToDelete;
		/// <summary>
		/// Pending renames for RENAME_FILE and RENAME_FOLDER; each request takes element 0.
		/// </summary>
		public RenamedItemArray RenamedItems;
		/// <summary>
		/// A rename recorded by RenameOnResponse while an ADD_FOLDER is still waiting for its
		/// server id.
		/// </summary>
		public RenamedItem _renamedItem;
		/// <summary>
		/// When nonzero, FileManager.OnServerUpdateFinished receives it once the object completes,
		/// and the field is then reset to 0 so the call is made only once.
		/// </summary>
		public int GroupId;
		/// <summary>
		/// Ids sent in the current FILES_SYNCED request; the response walks them to clear each
		/// file's stored flag.
		/// </summary>
		private List<ulong> _processedObjects;

		/// <summary>
		/// True only while PerformSyncOperation is waiting. Failure branches then record the
		/// server's error code as the last error instead of logging and completing.
		/// </summary>
		private bool _inSyncOperation;
		/// <summary>
		/// Manual-reset event created by PerformSyncOperation. ProcessResponse, HandleSyncError,
		/// OnDisconnect and the connect failure paths set it to end the wait.
		/// </summary>
		private EventWaitHandle _syncEvent;
		/// <summary>
		/// Resolved once in the constructor from the team id; DELETE_FOLDER, UPDATE_FILE,
		/// CHECK_OUT_IN and RENAME_FILE read its share path or id.
		/// </summary>
		private Team _team;
		private ulong _teamUniqueId;
		/// <summary>
		/// Records whether the last UPDATE_FILE or ADD_FILES request sent SyncStore=1; the response
		/// copies it into each file's SyncStore.
		/// </summary>
		private bool _storingFiles;

		HTTP_FILE_INFO _fileInfo;
		HTTP_USER_INFO _userInfo;
		HTTP_TEAM_INFO _teamInfo;
		HTTP_PROXY_INFO _proxyInfo;
		File _file; //To speed-up some queries

		/// <summary>
		/// Start assigns this from its me argument on every call, so the follow-up Start() calls
		/// made from ProcessResponse set it back to null.
		/// </summary>
		ServerUpdate _sharedThisPtr; // A temporary pointer to an extra reference while working synchronously

		/// <summary>
		/// The GET_TEAMS_AND_DEVICES branch replaces this reference only if it is already non-null.
		/// </summary>
		XmlDocument _xmlResponseDoc; // To receive an xml response in a XmlDocument. (Used by GetTeamsAndDevices command)

		FileManager _fileManager;
		/// <summary>
		/// The full old and new paths of the last rename sent, used to undo the local rename when a
		/// synchronous rename fails.
		/// </summary>
		LastRenamedItem lastRename;

		/// <summary>
		/// Starts in SEND_REQUEST with empty queues and fresh info objects; a caller fills the info
		/// objects through the SetHTTP methods or the public queues before starting.
		/// </summary>
		public ServerUpdate(EventManager eventManager, FileManager fileManager, eInterface interfaceType, ulong teamUniqueId = 0)
			: base(eventManager, ConnectionManager.Instance.BandwidthManager)
		{
			_fileManager = fileManager;
			Interface = interfaceType;
			_state = eState.SEND_REQUEST;
			_inSyncOperation = false;
			_syncEvent = null;
			_xmlResponseDoc = null;
			GroupId = 0;
			_teamUniqueId = teamUniqueId;
			_storingFiles = false;
			Files = new LinkedList<string>();
			FileUniqueIds = new LinkedList<ulong>();
			BatchFiles = new Dictionary<ulong, File>();
			FilesToDelete = new List<ulong>();
			RenamedItems = new RenamedItemArray();
			_processedObjects = new List<ulong>();
			_renamedItem = new RenamedItem();
			_fileInfo = new HTTP_FILE_INFO();
			_userInfo = new HTTP_USER_INFO();
			_teamInfo = new HTTP_TEAM_INFO();
			_proxyInfo = new HTTP_PROXY_INFO();
			_team = _eventManager.WorkspaceManager.GetTeam(teamUniqueId);
			Logger.DebugOutput("Constructed " + Interface.ToString());
		}
		/// <summary>
		/// The finalizer disposes the wait handle created by PerformSyncOperation, if there is one.
		/// </summary>
		~ServerUpdate() {
			if (_syncEvent != null) {
				_syncEvent.Dispose();
				_syncEvent = null;
			}

			Logger.DebugOutput("Destructed " + Interface.ToString());
		}

		//Public
		public bool Start(File file = null, ServerUpdate me = null) {
			// Builds and sends one request for the current Interface. It returns false, without
			// sending anything, when a builder has nothing to send: an emptied queue, a file
			// checked out by another user, or no rename left. ADD_FILES returns true before
			// sending because CreateAddFilesWithChecksums sends later. Any exception leaves as a
			// CError with this method added to its location.
			try {
				// Note: the file parameter is used by the auto-updater functionality
				_sharedThisPtr = me;
				
				// A file passed in takes the place of _file; when none is passed, the builders
				// find the file from the queues or from _fileInfo.
				if (file != null) {
					_file = file;
				}

				// A fresh document is built on every call; only the REQUEST root is used, and
				// CreateAndSendXmlRequest wraps its InnerXml in XML tags.
				XmlDocument doc = new XmlDocument();
				XmlElement request = doc.CreateElement("REQUEST");
				doc.AppendChild(request);
				switch (Interface) {
					case eInterface.ADD_FILE:
						if (!CreateAddFileRequest(request)) {
							return false;
						}
						break;
					// The batch is sent asynchronously once checksums are ready, so this case
					// skips CreateAndSendXmlRequest below and leaves _state unchanged until then.
					case eInterface.ADD_FILES:
						if (!CreateAddFilesRequest()) {
							return false;
						}
						return true;
					case eInterface.ADD_FOLDER:
						if (!CreateAddFolderRequest(request)) {
							return false;
						}
						break;
					case eInterface.DELETE_FOLDER:
						if (!CreateDeleteFolderRequest(request)) {
							return false;
						}
						break;
					case eInterface.RENAME_FOLDER:
						if (!CreateRenameFolderRequest(request)) {
							return false;
						}
						break;
					case eInterface.UPDATE_FILE:
						if (!CreateUpdateFileRequest(request)) {
							return false;
						}
						break;
					case eInterface.CHECK_OUT_IN:
						if (!CreateCheckOutInRequest(request)) {
							return false;
						}
						break;
					case eInterface.DELETE_FILE:
						if (!CreateDeleteFileRequest(request)) {
							return false;
						}
						break;
					case eInterface.DELETE_FILES:
						if (!CreateDeleteFilesRequest(request)) {
							return false;
						}
						break;
					case eInterface.FILES_SYNCED:
						if (!CreateFilesSyncedRequest(request)) {
							return false;
						}
						break;
					case eInterface.RENAME_FILE:
						if (!CreateRenameFileRequest(request)) {
							return false;
						}
						break;
					case eInterface.ADD_USER_ACCOUNT:
						if (!CreateAddUserRequest(request)) {
							return false;
						}
						break;
					case eInterface.GET_TEAMS_AND_DEVICES:
						if (!CreateGetTeamsRequest(request)) {
							return false;
						}
						break;
					// Built inline from _userInfo. The Password attribute is stripped from the
					// debug log by SendXmlRequest.
					case eInterface.CHECK_USER_ACCOUNT:
						request.SetAttribute("Command", "CheckUserAccount");
						request.SetAttribute("Email", _userInfo.Email);
						request.SetAttribute("Password", _userInfo.Password);
						request.SetAttribute("ExistingUser", _userInfo.Existing ? "1" : "0");
						request.SetAttribute("Computer", Utilities.GetDeviceName());
						break;
					// The three team commands read _teamInfo, which SetHTTPTeamInfo must fill
					// beforehand; their responses look the team up by the same id.
					case eInterface.DELETE_TEAM:
						request.SetAttribute("Command", "DeleteTeam");
						request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
						request.SetAttribute("TeamUniqueId", _teamInfo.UniqueId.ToString());
						break;
					case eInterface.CHANGE_TEAM_NAME:
						request.SetAttribute("Command", "ChangeTeamName");
						request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
						request.SetAttribute("TeamUniqueId", _teamInfo.UniqueId.ToString());
						request.SetAttribute("Team", _teamInfo.Name);
						break;
					case eInterface.LEAVE_TEAM_REQUEST:
						request.SetAttribute("Command", "LeaveTeam");
						request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
						request.SetAttribute("TeamUniqueId", _teamInfo.UniqueId.ToString());
						break;
				}

				// Sends the request and moves the state to RECEIVE_RESPONSE, so OnFire starts
				// reading replies.
				CreateAndSendXmlRequest(request);
				return true;
			} catch (CError error) {
				// A CError is passed on with this method added to its location, so the caller sees
				// the path the error took.
				error.AppendToWhere("ServerUpdate.Start()");
				throw error;
			} catch (Exception exc) {
				CError error = new CError();
				error.SetMessage(exc.Message);
				error.AppendToWhere("ServerUpdate.Start()");
				throw error;
			}
		}

		/// <summary>
		/// Polled for this connection. It returns false once Complete or when the reply lacks the
		/// expected elements, and true otherwise, even after a handled error. Errors with a Win32
		/// exception code are rethrown; others are logged and passed to HandleSyncError.
		/// </summary>
		public override bool OnFire() // Returns true for continue
		{
			try {
				if (Complete) {
					return false;
				}

				// In SEND_REQUEST only the interfaces that StartMainThreadWork may route through
				// ConnectToServer build their request here, once the new connection fires. A
				// successful Start changes the state, so the request is not built again on later
				// fires.
				if (_state == eState.SEND_REQUEST) {
					switch (Interface) {
						// For requests that don't have a user account, log in and do the interface while connected
						case eInterface.DELETE_TEAM:
						case eInterface.GET_TEAMS_AND_DEVICES:
						case eInterface.CHECK_USER_ACCOUNT:
						case eInterface.ADD_USER_ACCOUNT:
						case eInterface.LEAVE_TEAM_REQUEST:
							Start();
							break;
					}
				} else if (_state == eState.RECEIVE_RESPONSE && _decrypt.Authentication() == Decrypt.Auth.PASSED) {
					// Decodes only the authenticated part of the decrypt buffer as UTF-8.
					string xml = Encoding.UTF8.GetString(_decrypt.GetBuffer(_decrypt.AuthenticatedMessageSize()));
					const string endTag = "</XML>";
					int pos = xml.IndexOf(endTag);
					// Until the closing tag is in the text, nothing is parsed and a later fire
					// tries again. Text after the first closing tag is dropped: for a buffer
					// holding one complete XML message followed by more bytes, the Substring keeps
					// everything up to and including the tag.
					if (pos != -1 || GetConnectionState() == ConnectionState.Closed) {
						string responseXml = xml.Substring(0, pos + endTag.Length);
						XmlDocument doc = new XmlDocument();
						doc.LoadXml(responseXml);

						XmlElement response = doc.DocumentElement;
						if (response == null) {
							_eventManager.SetLastError(P2PError.InvalidServerResponse);
							return false;
						}
						// The root is the XML wrapper, and the payload is its first RESPONSE
						// child.
						response = Utilities.GetXmlFirstChild(doc.DocumentElement, "RESPONSE");
						if (response == null) {
							_eventManager.SetLastError(P2PError.InvalidServerResponse);
							return false;
						}

						ProcessResponse(response);
					}
				} else {
					// Other receive response states
				}
			} catch (CError error) {
				// Errors with a Win32 code leave the method. Any other CError is logged with its
				// location, and a waiting synchronous caller is released through HandleSyncError.
				if (error.GetWin32ExceptionCode() != 0) {
					error.AppendToWhere("CServerUpdate.OnFire()");
					throw error;
				}
				error.AppendToWhere("CServerUpdate.OnFire()");
				Logger.Add(error.GetMessage());
				Logger.Add(error.GetWhere());
				HandleSyncError(error);
			} catch (Exception exc) {
				CError error = new CError();
				error.SetMessage(exc.Message);
				error.AppendToWhere("CServerUpdate.OnFire()");
				Logger.Add(error.GetMessage());
				HandleSyncError(error);
			}

			return true;
		}

		// This should be deprecated in favor of passing that info when Start() is called
		public bool SetHTTPFileInfo(HTTP_FILE_INFO fileInfo) {
			// Replaces the whole file info object read by the file and folder builders; it returns
			// true in every case. The builders overwrite its fields as they take items from the
			// queues.
			_fileInfo = fileInfo;

			return true;
		}

		/// <summary>
		/// Read by CHECK_USER_ACCOUNT, ADD_USER_ACCOUNT and, when no user id is stored yet,
		/// GET_TEAMS_AND_DEVICES; it returns true in every case.
		/// </summary>
		public bool SetHTTPUserInfo(HTTP_USER_INFO userInfo) {
			_userInfo = userInfo;

			return true;
		}

		/// <summary>
		/// Read by DELETE_TEAM, CHANGE_TEAM_NAME and LEAVE_TEAM_REQUEST, both when building the
		/// request and when handling the reply; it returns true in every case.
		/// </summary>
		public bool SetHTTPTeamInfo(HTTP_TEAM_INFO teamInfo) {
			_teamInfo = teamInfo;

			return true;
		}

		public bool SetHTTPProxyInfo(HTTP_PROXY_INFO proxyInfo) {
			_proxyInfo = proxyInfo;

			return true;
		}

		// An unshared file might be renamed before the add message is sent to the server.
		// We need to update the name that will and show it in the shares list (unshared files view)
		// Note: We could do it differently on the server, but this still solves the problem
		public bool UnsharedFileRenamed(ulong teamUniqueId, string name, string newName) {
			// Only rename updates keep names that can be retargeted; every other interface reports
			// no match.
			if (Interface != eInterface.RENAME_FILE && Interface != eInterface.RENAME_FOLDER) {
				return false;
			}

			// Is this the primary add that was renamed?
			if (_fileInfo.Filename == name && teamUniqueId == _fileInfo.TeamUniqueId) {
				// The item in _fileInfo has already been sent or is being sent, so a new
				// RenamedItem carrying its id and the new name is queued and will produce one more
				// rename request.
				RenamedItem renamedItem = new RenamedItem();
				renamedItem.Name = newName;
				renamedItem.UniqueId = _fileInfo.UniqueId;
				renamedItem.TeamUniqueId = _fileInfo.TeamUniqueId;
				renamedItem.Action = 0; // Not used
				renamedItem.ActionTime = 0;

				RenamedItems.Add(renamedItem);
				return true;
			} else {
				// We are looking for the additional renames that were added to this ServerUpdate query
				foreach(RenamedItem renamedItem in RenamedItems) {
					// A queued item not yet sent is changed in place, so only its final name
					// reaches the server. Only the first item with a matching name and team is
					// changed.
					if (renamedItem.Name == name && teamUniqueId == renamedItem.TeamUniqueId) {
						renamedItem.Name = newName;
						return true;
					}
				}
			}

			return false;
		}
		
		// Returns true if the adding file or folder is part of this sync update.
		// In that case there is no need to start a StartServerUpdate() sync that will
		// incurr an additional query from SyncFolder
		public bool IsAddItem(ulong teamUniqueId, string name, string sharePath) {
			// Tells the caller whether this update already covers the named item. For ADD_FOLDER
			// and ADD_FILE it compares with the current _fileInfo item only.
			switch (Interface) {
				case eInterface.ADD_FOLDER:
				case eInterface.ADD_FILE:
					return _fileInfo.Filename == name && _fileInfo.TeamUniqueId == teamUniqueId;
				case eInterface.ADD_FILES:
					// Files holds full paths, so the relative name is joined to the share path
					// before comparing; this check does not look at the team id. For example, a
					// share path ending in "Share\" and the name "a.txt" match a queued
					// "...Share\a.txt".
					string batchName = sharePath + name;
					foreach (string filename in Files) {
						if (batchName == filename) {
							return true;
						}
					}
					// Files already moved into the batch are matched by their relative Filename
					// and team instead.
					foreach (KeyValuePair<ulong, File> pair in BatchFiles) {
						if (pair.Value.Filename == name && pair.Value.TeamUniqueId == teamUniqueId) {
							return true;
						}
					}
					break;
				default:
					return false;
			}

			return false;
		}

		// To support incremental filenames when adding a folder, we need to store the renamed filename
		// This allow us to over the renamed file on the server when dealing with the add response
		public void RenameOnResponse(ulong teamUniqueId, string newName) {
			// Only one pending rename is kept, and a later call overwrites it. A successful
			// ADD_FOLDER response turns it into a RENAME_FOLDER update once the folder has a
			// server id.
			_renamedItem.TeamUniqueId = teamUniqueId;
			_renamedItem.Name = newName;
		}

		/// <summary>
		/// Applies the reply to local state for the current Interface. Queue-driven branches end by
		/// calling Start while their queue has items, or set Complete when no caller is waiting. A
		/// missing Status or Version attribute makes int.Parse or long.Parse throw, and that error
		/// goes to HandleSyncError through the catch blocks.
		/// </summary>
		public void ProcessResponse(XmlElement response) {
			try {
				switch (Interface) {
					case eInterface.ADD_FILE: {
							// Status 1 means success and any other value means failure, in this
							// branch as in the others.
							int status = int.Parse(response.GetAttribute("Status"));
							if (status == 1) { // Successful
								// Copying version, date and checksum into the Local fields records
								// the file as matching what the server now holds.
								_file.Version = int.Parse(response.GetAttribute("Version"));
								_file.LocalVersion = _file.Version;
								_file.LocalModifiedDate = _file.ModifiedDate;
								_file.LocalCheckSum = _file.CheckSum;

								//Set UniqueId and NewShared
								_fileManager.OnNewFileCreated(_file, ulong.Parse(response.GetAttribute("NewUniqueId")));
							}
							else { // Failed
								// A refused add removes the local record of the file.
								_file.Delete(true);

								// Outside a synchronous call the failure is only logged, and the
								// object completes if nothing is queued. Inside one, the server's
								// Error code becomes the last error, which makes
								// PerformSyncOperation return false.
								if (!_inSyncOperation) {
									if (Files.Count == 0) {
										this.Complete = true;
									}

									Logger.Add("Server failed to add file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
								}
								else {
									_eventManager.SetLastError((P2PError)int.Parse(response.GetAttribute("Error")));
								}
							}

							// The shell is told the item changed whether or not the add succeeded,
							// so overlays and icons refresh.
							Utilities.SHChangeNotifyIfExists(WinAPI.HChangeNotifyEventID.SHCNE_UPDATEITEM,
								WinAPI.HChangeNotifyFlags.SHCNF_PATHW,
								_file.GetFullPathName(), null);

							// If the file vanished during the round trip, a removal is queued
							// through the team's FolderChange so the new server record is deleted
							// as well.
							if (status == 1 && System.IO.File.Exists(_file.GetFullPathName()) == false) {
								Logger.DebugOutput("Just updated server for new file " + _file.GetFullPathName() + " but it no longer exists.  Sending delete for it.");
								FolderChange folderChange = _eventManager.GetFolderChange(_file.TeamUniqueId);
								if (folderChange != null) {
									folderChange.AddModifiedItem(_file.Filename, FileNotifyAction.FILE_ACTION_REMOVED, true);
								}
							}

							// Cleared so that the next CreateAddFileRequest takes its file from
							// the Files queue.
							_file = null;
							if (Files.Count > 0) {
								Start();
							}
							else if (!_inSyncOperation) {
								this.Complete = true;
							}
							break;
						}
					case eInterface.ADD_FILES: {
							ProcessAddFilesResponse(response);
							break;
						}
					case eInterface.ADD_FOLDER: {
							int status = int.Parse(response.GetAttribute("Status"));
							if (status == 1) { // Successful
								// The folder record is looked up by the new server id, or a new
								// one is created when none exists. Its name and team come from the
								// request that was sent.
								Folder folder = _fileManager.GetFolder(ulong.Parse(response.GetAttribute("UniqueId")));
								if (folder == null) {
									folder = new Folder(_eventManager, _fileManager);
								}
								folder.UniqueId = ulong.Parse(response.GetAttribute("UniqueId"));
								folder.Name = _fileInfo.Filename;
								folder.TeamUniqueId = _fileInfo.TeamUniqueId;

								Team team = _eventManager.WorkspaceManager.GetTeam(_fileInfo.TeamUniqueId);
								if (team != null) {
									folder.SharePath = team.SharePath;
								}

								// The short path is computed from the full path, which needs
								// SharePath set just above.
								folder.ShortPath = Utilities.GetShortFilename(folder.FullPath());
								_fileManager.UpdateFolderIndex(folder);

								folder.Save();

								// Check to see if we tried to rename this folder before this got a unique id
								if (!string.IsNullOrEmpty(_renamedItem.Name)) {
									// Go ahead and start a folder renaming sync
									RenamedItemArray renamedItems = new RenamedItemArray();
									// The id is set before queuing so the rename request targets
									// the folder that now exists on the server.
									_renamedItem.UniqueId = folder.UniqueId;
									renamedItems.Add(_renamedItem);
									_fileManager.StartMultipleServerUpdate(renamedItems, eInterface.RENAME_FOLDER, _teamUniqueId, 0);
								}

								// A folder deleted locally while the add was in flight is reported
								// as removed, so the server copy is deleted too.
								if (System.IO.Directory.Exists(folder.FullPath()) == false) {
									Logger.Add("Just updated server for new folder " + _fileInfo.Filename + " but it no longer exists.  Sending delete for it.");
									FolderChange folderChange = _eventManager.GetFolderChange(folder.TeamUniqueId);
									if (folderChange != null) {
										folderChange.AddModifiedItem(_fileInfo.Filename, FileNotifyAction.FILE_ACTION_REMOVED, true);
									}
								}
							} else { // Failed
								if (!_inSyncOperation) {
									if (Files.Count == 0) {
										this.Complete = true;
									}

									Logger.Add("Server failed to add folder " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
								} else {
									// In a synchronous call the rest of the queue is dropped. The
									// Files.Count == 0 check after the switch can then release the
									// waiting caller.
									Files.Clear();
									_eventManager.SetLastError((P2PError)int.Parse(response.GetAttribute("Error")));
								}
							}

							if (Files.Count > 0) {
								Start();
							} else if (!_inSyncOperation) {
								this.Complete = true;
							}
							break;
						}
					case eInterface.DELETE_FOLDER: {
							long status = long.Parse(response.GetAttribute("Status"));
							if (status == 1) { // Successful
								// The local folder record is deleted only when the server
								// confirms; on failure it is kept.
								Folder folder = _fileManager.GetFolder(_fileInfo.UniqueId);
								if (folder != null) {
									folder.Delete();
								}
							} else { // Failed
								if (!_inSyncOperation) {
									if (Files.Count == 0) {
										this.Complete = true;
									}

									Logger.Add("Server failed to delete folder " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
								} else {
									_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));
								}
							}

							if (Files.Count > 0) {
								Start();
							}
							else if (!_inSyncOperation) {
								this.Complete = true;
							}
							break;
						}
					case eInterface.UPDATE_FILE: {
							long status = long.Parse(response.GetAttribute("Status"));
							// A file lookup by id fills _file when the request was prepared
							// without one.
							if (_file == null) {
								_fileManager.GetFile(out _file, _fileInfo.UniqueId);
							}
							// Cleared for both outcomes so the file is no longer marked as being
							// updated. OnDisconnect clears it too if the reply never comes.
							_file.UpdateInProgress = false;

							if (status == 1) { // Successful
							} else { // Failed
								// Outside a synchronous call a failed update completes the object,
								// keeps a conflict backup of the local file and leaves the switch.
								// The paths still queued are not started by this object.
								if (!_inSyncOperation) {
									this.Complete = true;
									Logger.Add("Server failed to update file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
									_file.BackupDueToConflict();
									break;
								} else {
									_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));
								}
							}

							// The file is marked stored on the server only when the request asked
							// for storage.
							if (_storingFiles) {
								_file.SyncStore = true;
							}

							// The server's Version is handed to the file. A false result puts the
							// path back at the end of Files, so another update is sent for it.
							if (!_file.HandlePostServerUpdate(int.Parse(response.GetAttribute("Version")))) {
								Files.AddLast(_file.GetFullPathName());
							}

							if (Files.Count > 0) {
								Start();
							} else if (!_inSyncOperation) {
								this.Complete = true;
							}
							break;
						}
					case eInterface.CHECK_OUT_IN: {
							long status = long.Parse(response.GetAttribute("Status"));
							// Outside a synchronous call a failure only logs and completes. In a
							// synchronous call the error is recorded and the local record is
							// changed below as well.
							if (status != 1) { // Failed
								if (!_inSyncOperation) {
									this.Complete = true;
									if (_fileInfo.CheckOut) {
										Logger.Add("Server failed to check out file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
									} else {
										Logger.Add("Server failed to check in file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
									}
									break;
								} else {
									_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));
								}
							}

							File file;
							_fileManager.GetFile(out file, _fileInfo.UniqueId);
							// Check-out records the current user as holder and makes the file
							// writable on disk. Check-in clears the holder and takes the new
							// Version from the server and the modified date from the request.
							if (_fileInfo.CheckOut) {
								file.CheckOutUserUniqueId = _eventManager.Settings.UserUniqueId;

								// Change the permissions of the file on disk to be read-write
								Utilities.SetReadOnly(file.GetFullPathName(), false);

							} else {
								file.CheckOutUserUniqueId = 0;
								file.Version = int.Parse(response.GetAttribute("Version"));
								file.LocalVersion = file.Version;
								file.ModifiedDate = _fileInfo.ModifiedDate;
							}

							file.Save();
							// The shell notification refreshes the item's display after its lock
							// state changed.
							Utilities.SHChangeNotifyIfExists(WinAPI.HChangeNotifyEventID.SHCNE_UPDATEITEM,
								WinAPI.HChangeNotifyFlags.SHCNF_PATHW,
								file.GetFullPathName(), null);
							break;
						}
					case eInterface.DELETE_FILE: {
							long status = long.Parse(response.GetAttribute("Status"));
							if (status != 1) { // Failed
								if (!_inSyncOperation) {
									// A failure outside a synchronous call keeps the local record.
									// With no ids left it ends here, without completing; else the
									// next id is sent.
									if (FileUniqueIds.Count == 0) {
										Logger.Add("ServerUpdate.DELETE_FILE - Server failed to delete file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
										return;
									}
									Start();
									return;
								} else {
									_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));
								}
							}

							// The file that was sent is reused when present, otherwise it is found
							// by id. Its local record is deleted if it exists.
							bool found = false;
							if (_file == null) {
								if (_fileManager.GetFile(out _file, _fileInfo.UniqueId)) {
									found = true;
								}
							} else {
								found = true;
							}
							if (found) {
								_file.Delete(true);
							}
							// Cleared so that CreateDeleteFileRequest looks up the next id instead
							// of reusing this file.
							_file = null;

							if (FileUniqueIds.Count > 0) {
								Start();
							} else if (!_inSyncOperation) {
								this.Complete = true;
							}
							break;
						}
					case eInterface.DELETE_FILES: {
							// ErrorFiles holds the ids the server did not delete, each written as
							// 16 hex digits with no separator, the same form the request uses. For
							// example, "000000000000002A0000000000000010" yields 42 and 16.
							string errorList = response.GetAttribute("ErrorFiles");
							List<ulong> fileErrorList = new List<ulong>();
							// Consumes 16 characters per step, so the string length is expected to
							// be a multiple of 16.
							while (errorList.Length > 0) {
								string fileId16 = errorList.Substring(0, 16);
								UInt64 fileId = Convert.ToUInt64(fileId16, 16);
								fileErrorList.Add(fileId);
								errorList = errorList.Substring(16);
							}

							// Except gives the sent ids minus the failed ones, without duplicates;
							// only those local records are deleted.
							var validList = FilesToDelete.Except(fileErrorList);
							foreach (ulong fileId in validList) {
								File file;
								if (_fileManager.GetFile(out file, fileId)) {
									file.Delete(true);
								}
							}

							// Emptied so that the next batch starts with a clean list.
							FilesToDelete.Clear();

							if (FileUniqueIds.Count > 0) {
								Start();
							} else if (!_inSyncOperation) {
								this.Complete = true;
							}
							break;
						}
					case eInterface.RENAME_FILE: {
							long status = long.Parse(response.GetAttribute("Status"));
							File file;
							// _fileInfo holds the item just sent, because CreateRenameFileRequest
							// copies each RenamedItem into it.
							if (_fileManager.GetFile(out file, _fileInfo.UniqueId)) {
								if (status == 1) { // Successful
									// The local record takes the name the server accepted, along
									// with a new short name for that path.
									file.Filename = _fileInfo.Filename;
									file.ShortFilename = Utilities.GetShortFilename(file.GetFullPathName());

									// If the file is already marked as InSync, then that means we are getting this response AFTER we have sent 
									// an updated update on this file. There can be a problem here because we don't know if they
									// are in the correct order, as such, we don't really know if either this renaming, or the following
									// file update succeeded.  For now, we rely on the server to state whether or not UPDATE_FILE and
									// RENAME_FILE happens in the correct order.
									if (file.SyncStatus == FileSyncStatus.InSync &&
										file.LocalModifiedDate != file.GetLocalModifiedDateFromDisk() &&
										IOFile.GetExtension(file.Filename) != ".xls") {// Except for Excel files
										// This should never happen ... but we should handle it.  

										Logger.DebugOutput("Just renamed file on server, but it was updated in meantime, sending update");
										FolderChange folderChange = _eventManager.GetFolderChange(file.TeamUniqueId);
										if (folderChange != null) {
											folderChange.AddModifiedItem(file.Filename, FileNotifyAction.FILE_ACTION_MODIFIED, true);
										}
									} // ENDIF InSync

									// If the file on disk still has a different local name, one
									// more rename is queued with that name. The Start call at the
									// end of this case sends it.
									if (file.Filename != file.LocalFilename && System.IO.File.Exists(file.TeamSharePath + file.LocalFilename))
									{
										// This should also NEVER happen, but it can for some strange reason - possible bug in LastHandledFilename
										// If the file was renamed again in the meanwhile, need to send another rename
										Logger.DebugOutput("Just renamed file on server, but it was renamed again, sending another rename");
										RenamedItem renamedItem = new RenamedItem();
										renamedItem.UniqueId = file.UniqueId;
										renamedItem.Name = file.LocalFilename;
										renamedItem.TeamUniqueId = file.TeamUniqueId;
										RenamedItems.Add(renamedItem);
									} // ENDIF local/filename

									file.Save();
								} else { // Failed
									// Outside a synchronous call the file is marked as needing
									// sync and the error is thrown. The catch below logs it, and
									// the Start at the end of this case is skipped, so the queued
									// renames wait.
									if (!_inSyncOperation) {
										file.SyncStatus = FileSyncStatus.SyncRequired;
										file.Save();

										CError error = new CError("ServerUpdate.RENAME_FILE", "Server failed to rename file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
										throw error;
									} else {
										_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));
										// Roll back the change
										if (!string.IsNullOrEmpty(lastRename.newName) && !string.IsNullOrEmpty(lastRename.oldName))
										{
											// The local rename is undone only when
											// RememberRenamedItem could record both paths; it
											// blanks them when the team or file was not found.
											IOFile.Rename(lastRename.newName, lastRename.oldName, 0, false);
											Logger.DebugOutput("Rolled back file name from " + lastRename.newName + " to " + lastRename.oldName + " due to failed rename");
										}
									}
								}
							}

							if (RenamedItems.Count > 0) {
								Start();
							} else if (!_inSyncOperation) {
								this.Complete = true;
							}
							break;
						}
					case eInterface.RENAME_FOLDER: {
							// Outside a synchronous call a failure completes and throws. In a
							// synchronous call the error is recorded and the local folder below is
							// still given the requested name.
							long status = long.Parse(response.GetAttribute("Status"));
							if (status == 1) { // Successful
							} else { // Failed
								if (!_inSyncOperation) {
									this.Complete = true;
									CError error = new CError("ServerUpdate.RENAME_FOLDER", "Server failed to rename or move folder " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
									throw error;
								} else {
									_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));
								}
							}

							// The folder is looked up by the id of the item just sent and given
							// the name that was requested.
							Folder folder = _fileManager.GetFolder(_fileInfo.UniqueId);
							if (folder != null) {
								folder.Rename(_fileInfo.Filename);
							}

							if (RenamedItems.Count > 0) {
								Start();
							} else if (!_inSyncOperation) {
								this.Complete = true;
							}

							break;
						}
					case eInterface.ADD_USER_ACCOUNT: {
							int status = int.Parse(response.GetAttribute("Status"));
							if (status == 1) { // Successful
								// The new account id and message counter are saved as options and
								// also put into the in-memory settings, so later requests use them
								// at once.
								ulong uniqueId = ulong.Parse(response.GetAttribute("UniqueId"));
								ulong nextMessageUniqueId = ulong.Parse(response.GetAttribute("NextMessageUniqueId"));

								_eventManager.Settings.SetOption("NextMessageUniqueId", nextMessageUniqueId);
								_eventManager.Settings.SetOption("UserUniqueId", uniqueId);
								_eventManager.Settings.SetOption("DeviceName", _userInfo.Device);
								_eventManager.Settings.SetOption("UserName", _userInfo.Name);
								_eventManager.Settings.SetOption("Email", _userInfo.Email);
								// TrialFinish is stored as milliseconds: DateTime ticks are
								// 100-nanosecond units, so the tick count 30 days from now is
								// divided by TicksPerMillisecond (10000).
								DateTime endDate = (DateTime.Now + TimeSpan.FromDays(30));
								_eventManager.Settings.SetOption("TrialFinish", (ulong)endDate.Ticks/TimeSpan.TicksPerMillisecond);

								_eventManager.Settings.UserUniqueId = uniqueId;
								_eventManager.Settings.DeviceName = _userInfo.Device;
								_eventManager.Settings.UserName = _userInfo.Name;
								_eventManager.Settings.Email = _userInfo.Email;

								// Log forwarding to the event manager is turned on only for emails
								// containing the domain in this check, and only while the
								// DontSendLogs option is 0.
								if (_eventManager.Settings.Email.Contains("@vendor.example") && GetSettings().GetOptionInt("DontSendLogs") == 0) {
									Logger.NewLogCallback += _eventManager.OnNewLog;
								}

								// Create local peer
								PeerEntity peer = new PeerEntity();
								// The local peer is built from the settings just saved, plus the
								// device name and IP address.
								peer.UniqueId = _eventManager.Settings.UserUniqueId;
								peer.Email = _eventManager.Settings.Email;
								peer.Username = _eventManager.Settings.UserName;
								peer.IPAddress1 = GetLocalIPAddress(1); 
								peer.Device = _userInfo.Device;
								_eventManager.WorkspaceManager.CreateLocalPeer(peer);

								//Now create TCP server
								_eventManager.CreateServerConnection();
							} else { // Failed
								_eventManager.SetLastError((P2PError)int.Parse(response.GetAttribute("Error")));
							}
							break;
						}
					case eInterface.GET_TEAMS_AND_DEVICES: {
							long status = long.Parse(response.GetAttribute("Status"));
							if (status != 1) { // Failed
								_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));
							} else {
								// The caller's document reference is swapped for the response's
								// own document; nothing is copied into the caller's object.
								if (_xmlResponseDoc != null) {
									XmlDocument doc = response.OwnerDocument;
									if (doc != null) {
										_xmlResponseDoc = doc;
									}
								}
							}
							break;
						}
					case eInterface.CHECK_USER_ACCOUNT: {
							// Only failure is acted on; on success the last error stays as
							// PerformSyncOperation set it.
							long status = long.Parse(response.GetAttribute("Status"));
							if (status != 1) { // Failed
								_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));	
							}
							break;
						}
					case eInterface.CHANGE_TEAM_NAME: {
							long status = long.Parse(response.GetAttribute("Status"));
							if (status == 1) { // Successful
								// On success the local team takes the new name, is saved, and the
								// GUI gets a TeamChanged event.
								Team team = _eventManager.WorkspaceManager.GetTeam(_teamInfo.UniqueId);
								if (team != null) {
									team.Name = _teamInfo.Name;
									team.Save();
									team.UpdateGUI(EventType.TeamChanged);
								}
							} else { // Failed
								_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));
							}
							break;
						}
					case eInterface.DELETE_TEAM: {
							long status = long.Parse(response.GetAttribute("Status"));
							if (status == 1) { // Successful
								// On success the local team is deleted and the GUI is told with
								// TeamDeleted.
								Team team = _eventManager.WorkspaceManager.GetTeam(_teamInfo.UniqueId);
								if (team != null) {
									team.Delete();
									team.UpdateGUI(EventType.TeamDeleted);
								}
							} else { // Failed
								_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));
							}
							break;
						}
					case eInterface.LEAVE_TEAM_REQUEST: {
							long status = long.Parse(response.GetAttribute("Status"));
							if (status == 1) { // Successful
								Team team = _eventManager.WorkspaceManager.GetTeam(_teamInfo.UniqueId);
								if (team != null) {
									Peer peer;
									// The GUI is told that the local user's peer left the team
									// before the team is deleted, while team.UniqueId can still be
									// read.
									if (_eventManager.WorkspaceManager.GetPeer(out peer, GetSettings().UserUniqueId)) {
										peer.UpdateGUI(EventType.PeerDeleted, team.UniqueId);
									}

									team.Delete();
								}
							} else { // Failed
								_eventManager.SetLastError((P2PError)long.Parse(response.GetAttribute("Error")));
							}
							break;
						}
					case eInterface.DELETE_NOTSHARED: {
							long status = long.Parse(response.GetAttribute("Status"));
							Query query = new Query();
							// The NotShared row for the item's id is deleted, and the
							// ignored-object list is reloaded so it matches the table.
							string sCommand = "Delete From NotShared Where UniqueId = " + _fileInfo.UniqueId;
							query.Execute(sCommand);
							_eventManager.IgnoredObjects.LoadNotSharedObjects();
							break;
						}
					case eInterface.FILES_SYNCED: {
							long status = long.Parse(response.GetAttribute("Status"));
							// A status of 0 is only logged; the ids sent are cleared locally in
							// either case.
							if (status == 0) {
								Logger.Add("Server return 0 for FILES_SYNCED command");
							}
							foreach (ulong uniqueId in _processedObjects) {
								File file;
								if (_fileManager.GetFile(out file, uniqueId)) {
									// The stored-bytes counter is lowered by each file's size and
									// held at zero. For example, a counter of 500 and a size of
									// 150 give 350, while a counter of 100 and a size of 150 give
									// 0.
									if (_eventManager.Server.BytesStoredOnServer < file.FileSize) { // Something bad happened
										_eventManager.Server.BytesStoredOnServer = 0;
									}
									else {
										_eventManager.Server.BytesStoredOnServer -= file.FileSize;
									}
									file.Stored = false;
									file.Save();
								}
							}

							if (FileUniqueIds.Count > 0) {
								Start();
							} else if (!_inSyncOperation) {
								this.Complete = true;
							}

							break;
						}
				}

				// The waiting caller is released once Files is empty. For interfaces that never
				// fill Files this is true after every reply.
				if (_inSyncOperation && Files.Count == 0) {
					_syncEvent.Set();
				}

				switch (Interface) {
					case eInterface.ADD_FILE:
					case eInterface.UPDATE_FILE:
					case eInterface.DELETE_FILE:
					case eInterface.DELETE_FILES:
					case eInterface.ADD_FILES:
						// FileManager is told about the finished group once the object is
						// Complete, then GroupId is zeroed so the call is not repeated.
						if (GroupId != 0 && this.Complete) {
							_fileManager.OnServerUpdateFinished(GroupId);
							GroupId = 0;
						}
						break;
				}
			} catch (CError error) {
				// Same handling as in OnFire: errors with a Win32 code are rethrown, and others
				// are logged and routed to HandleSyncError.
				if (error.GetWin32ExceptionCode() != 0) {
					error.AppendToWhere("ServerUpdate.ProcessResponse()");
					throw error;
				}
				error.AppendToWhere("ServerUpdate.ProcessResponse()");
				Logger.Add(error.GetMessage());
				Logger.Add(error.GetWhere());
				HandleSyncError(error);
			} catch (Exception exc) {
				CError error = new CError();
				error.SetMessage(exc.Message);
				error.AppendToWhere("ServerUpdate.ProcessResponse()");
				Logger.Add(error.GetMessage());
				HandleSyncError(error);
			}
		}

		public bool ConnectToServer() {
			// Connecting needs a server address first; without one it returns false and nothing is
			// attempted.
			if (_eventManager.CreateServerAddress()) {
				Index = ConnectionManager.Instance.GetNextConnectionIndex();
				// The proxy is forced only when the ProxyServerForced option is exactly "1".
				DoProxyConnect = _eventManager.Settings.GetOption("ProxyServerForced") == "1" ? true : false;
				return ServerConnect(new Connection.Callback());
			} else {
				return false;
			}
		}

		public override void OnDisconnect() {
			// Outside a synchronous call a dropped connection just completes the object.
			if (!_inSyncOperation) {
				this.Complete = true;
			} else if (_syncEvent != null && !_syncEvent.WaitOne(0)) {
				_eventManager.SetLastError(P2PError.ServerTransactionDisconnected);
				_syncEvent.Set();
			}

			// Unlock file when connection is broken
			if (Interface == eInterface.UPDATE_FILE && _file != null) {
				// Clears the in-progress mark that the UPDATE_FILE response would otherwise have
				// cleared.
				_file.UpdateInProgress = false;
			}
		}

		/// <summary>
		/// Server-side disconnects take the same path as connection disconnects.
		/// </summary>
		public void OnServerDisconnect() {
			OnDisconnect();
		}

		/// <summary>
		/// Blocks the caller until the update signals or the wait ends. It returns true only if the
		/// last error is still Success afterwards. The wait time is given in the units that
		/// Utilities.LormevioWait uses.
		/// </summary>
		public bool PerformSyncOperation(bool checkIfConnected = true, int waitTime = 0) {
			//Operation is synchronous
			if (checkIfConnected && !_eventManager.IsConnected()) {
				_eventManager.SetLastError(P2PError.ServerNotConnected);
				return false;
			}

			// Must be set before the work is posted so the branches taken during the call follow
			// the synchronous paths.
			_inSyncOperation = true;
			_eventManager.SetLastError(P2PError.Success);

			// For example, some of the HTTP interfaces (i.e. AddUserAccount)
			// must happen on the main thread.
			_syncEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
			// StartMainThreadWork is found by name through reflection, so renaming that method
			// makes GetMethod return null.
			System.Reflection.MethodBase method = typeof(ServerUpdate).GetMethod("StartMainThreadWork");
			CompletionPacket cPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall, method, this);
			_eventManager.AsyncCallInThread(cPacket);

			// In some cases we don't want to use the global max method wait variable
			if (waitTime == 0) {
				// A waitTime of 0 means the MaxMethodWait setting is used.
				waitTime = GetSettings().MaxMethodWait;
			}

			// A false result from the wait is treated as a timeout and recorded as ServerTimeout.
			if (!Utilities.LormevioWait(_syncEvent, waitTime, _eventManager.GuiWorkerComm.ProcessWindowsMessagesDuringSyncOperation)) {
				_eventManager.SetLastError(P2PError.ServerTimeout);
			}

			// Cleared after the wait, so a reply arriving later follows the non-synchronous paths.
			_inSyncOperation = false;

			// Check for error
			if (_eventManager.GetLastError() != P2PError.Success) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs on the main thread when PerformSyncOperation posts it. It either sends over the
		/// existing server connection or opens a separate connection whose OnFire builds the
		/// request.
		/// </summary>
		public override void StartMainThreadWork() {
			try {
				switch(Interface){
					// Account requests go over a fresh connection of their own. If connecting
					// fails, a waiting caller is released at once instead of waiting for the
					// timeout.
					case eInterface.CHECK_USER_ACCOUNT: // It is the only request available before user account
					case eInterface.ADD_USER_ACCOUNT:
						// The object is handed to the event manager before connecting so its
						// OnFire and OnDisconnect can run for the new connection.
						_eventManager.PushBack(this);
						if (!ConnectToServer()) {
							if (_syncEvent != null) {
								if (_inSyncOperation) {
									_syncEvent.Set();
								}
							}
						}
						break;
					case eInterface.DELETE_TEAM: // Use the encrypted channel but without an open P2P channel ...
					case eInterface.GET_TEAMS_AND_DEVICES:
					case eInterface.ADD_FOLDER: // ... to support auto-updater
					case eInterface.LEAVE_TEAM_REQUEST:
						// These reuse the server session when one exists and otherwise open their
						// own connection.
						if (_eventManager.IsConnected()) {
							Start();
						} else {
							_eventManager.PushBack(this);
							if (!ConnectToServer()) {
								if (_syncEvent != null) {
									if (_inSyncOperation) {
										_syncEvent.Set();
									}
								}
							}
						}
						break;
					// Every other interface sends over the existing server connection right away.
					default:
						Start();
						break;
				}
			} catch (CError error) {
				if (error.GetWin32ExceptionCode() != 0) {
					error.AppendToWhere("ServerUpdate.StartMainThreadWork()");
					throw error;
				}
				error.AppendToWhere("ServerUpdate.StartMainThreadWork()");
				Logger.Add(error.GetMessage());
				Logger.Add(error.GetWhere());
				HandleSyncError(error);
			} catch (Exception exc) {
				Logger.Add(exc.Message);
				Logger.Add(exc.StackTrace);
				CError error = new CError("ServerUpdate.StartMainThreadWork", 0);
				HandleSyncError(error);
			}
		}

		/// <summary>
		/// Reports whether PerformSyncOperation is currently waiting on this object.
		/// </summary>
		public bool InSyncOperation() {
			return _inSyncOperation;
		}

		/// <summary>
		/// Gives the name of the interface. Values not listed, such as GET_TEAMS_AND_DEVICES or
		/// CHECK_USER_ACCOUNT, give "Unknown Interface", unlike Interface.ToString().
		/// </summary>
		public string InterfaceName() {
			switch (Interface) {
				case eInterface.ADD_FILE: return "ADD_FILE";
				case eInterface.ADD_FILES: return "ADD_FILES";
				case eInterface.ADD_FOLDER: return "ADD_FOLDER";
				case eInterface.UPDATE_FILE: return "UPDATE_FILE";
				case eInterface.CHECK_OUT_IN: return "CHECK_OUT_IN";
				case eInterface.DELETE_FILE: return "DELETE_FILE";
				case eInterface.DELETE_FILES: return "DELETE_FILES";
				case eInterface.RENAME_FILE: return "RENAME_FILE";
				case eInterface.RENAME_FOLDER: return "RENAME_FOLDER";
				case eInterface.DELETE_FOLDER: return "DELETE_FOLDER";
				case eInterface.ADD_USER_ACCOUNT: return "ADD_USER_ACCOUNT";
				case eInterface.LEAVE_TEAM_REQUEST: return "LEAVE_TEAM_REQUEST";
				case eInterface.DELETE_NOTSHARED: return "DELETE_NOTSHARED";
			}
			return "Unknown Interface";
		}

		// Called by SEND_GET_TEAMS_AND_DEVICES_REQUEST_CALLBACK for management studio functionality
		public void SetXmlResponseDoc(XmlDocument doc) {
			// For the GET_TEAMS_AND_DEVICES reply to be kept, this must be non-null before the
			// reply arrives.
			_xmlResponseDoc = doc;
		}

		public void Stop(ulong teamUniqueId) {
			// Only updates for the given team are touched. Clearing the queue means the next reply
			// completes instead of sending more; a request already in flight is not recalled, and
			// queues of other interfaces are left as they are.
			if (teamUniqueId == _teamUniqueId) {
				switch (Interface) {
					case eInterface.DELETE_FOLDER:
					case eInterface.ADD_FOLDER:
					case eInterface.ADD_FILES:
					case eInterface.ADD_FILE:
						Files.Clear();
						break;
					case eInterface.DELETE_FILE:
						FileUniqueIds.Clear();
						break;
				}
			}
		}

		// Checks to see if the specified name was detected as changed in the current queue
		// Tuple.Item1 is whether we found the item, and Tuple.Item2 is the item uniqueId
		public Tuple<bool, ulong> GetRenamedItemInQueueUniqueId(ulong teamUniqueId, string name) {
			// On a match Item1 is true only for RENAME_FILE, so a RENAME_FOLDER match returns
			// false together with the id in Item2.
			if (Interface != eInterface.RENAME_FILE && Interface != eInterface.RENAME_FOLDER) {
				return new Tuple<bool,ulong>(false, (ulong)0);
			}

			if (_fileInfo.Filename == name && teamUniqueId == _fileInfo.TeamUniqueId) {
				return new Tuple<bool, ulong>(Interface == eInterface.RENAME_FILE, _fileInfo.UniqueId);
			} else {
				foreach (RenamedItem renamedItem in RenamedItems) {
					if (renamedItem.Name == name && teamUniqueId == renamedItem.TeamUniqueId) {
						return new Tuple<bool, ulong>(Interface == eInterface.RENAME_FILE, renamedItem.UniqueId);
					}
				}
			}

			return new Tuple<bool, ulong>(false, (ulong)0);
		}

		// Looks for the specifc uniqueId to see if it is part of this ServerUpdate's queue
		public bool HasRenamedItemInQueue(ulong uniqueId) {
			if (Interface != eInterface.RENAME_FILE && Interface != eInterface.RENAME_FOLDER) {
				return false;
			}

			// _fileInfo.UniqueId is the item most recently taken for sending, so it is checked
			// before the queued items.
			if (_fileInfo.UniqueId == uniqueId) {
				return true;
			} else {
				foreach (RenamedItem renamedItem in RenamedItems) {
					if (renamedItem.UniqueId == uniqueId) {
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Handles an AddFiles reply. On overall failure every file in the batch is logged and its
		/// local record deleted. Otherwise each FILE entry is matched to the batch by SubRequestId
		/// and finished or deleted on its own.
		/// </summary>
		private void ProcessAddFilesResponse(XmlElement response) {
			long status = long.Parse(response.GetAttribute("Status"));
			if (status != 1) { // Failed
				foreach(KeyValuePair<ulong, File> pair in BatchFiles) {
					File file = pair.Value;
					Logger.Add("Server failed to add file " + file.Filename + ". " + response.GetAttribute("Message"));
					file.Delete(true);
				}
			} else {
				// The file list arrives compressed and encoded, the reverse of CompressEncode in
				// CreateAddFilesWithChecksums.
				string responseString = Utilities.DecodeDecompress(response.GetAttribute("Files"));
				Logger.DebugOutput("AddFiles response:\n" + responseString);
				
				XmlDocument fileListDoc = new XmlDocument();
				// The FILE entries have no common root, so they are wrapped in XML tags to form
				// one document.
				fileListDoc.LoadXml("<XML>"+responseString+"</XML>");
				XmlElement fileXml = Utilities.GetXmlFirstChild(fileListDoc.DocumentElement, "FILE");
				if (fileXml == null) {
					Logger.Add("invalid AddFiles response xml element.", true);
				}
				// Walks the sibling FILE elements in order.
				for (;fileXml != null; fileXml = (XmlElement)fileXml.NextSibling) {
					ulong subRequestId = ulong.Parse(fileXml.GetAttribute("SubRequestId"));
					// Entries with an id that is not in the batch are logged and skipped.
					if (!BatchFiles.ContainsKey(subRequestId)) {
						Logger.Add("didn't find file in AddFiles response: " + subRequestId, true);
						continue;
					}
					File file = BatchFiles[subRequestId];
					long fileStatus = long.Parse(fileXml.GetAttribute("Status"));
					if (fileStatus != 1) { // Failed
						Logger.Add("Server failed to add file " + file.Filename + ". " + fileXml.GetAttribute("Message"));
						file.Delete(true);
					} else {
						// The local name is set to the current name, and the version, date and
						// checksum are copied into the Local fields, so the file counts as in step
						// with the server.
						file.AddInProgress = false;
						file.Version = int.Parse(fileXml.GetAttribute("Version"));
						file.LocalVersion = file.Version;
						file.LocalModifiedDate = file.ModifiedDate;
						file.LocalCheckSum = file.CheckSum;
						// SyncStore follows the batch-wide flag sent in the request.
						file.SyncStore = _storingFiles;
						file.LocalFilename = file.Filename;

						//Set UniqueId and NewShared
						ulong newUniqueId = ulong.Parse(fileXml.GetAttribute("NewUniqueId"));
						// The file's UniqueId changes here to the server's id, which is why the
						// batch was keyed by the old id.
						_fileManager.OnNewFileCreated(file, newUniqueId);

						if (System.IO.File.Exists(file.GetFullPathName()) == false) {
							Logger.DebugOutput("Just updated server for new file " + file.GetFullPathName() + " but it no longer exists.  Sending delete for it.");
							FolderChange folderChange = _eventManager.GetFolderChange(file.TeamUniqueId);
							if (folderChange != null) {
								folderChange.AddModifiedItem(file.Filename, FileNotifyAction.FILE_ACTION_REMOVED, true);
							}
						} else if (file.ModifiedDate != file.GetLocalModifiedDateFromDisk()) {
							// A file that changed on disk since it was batched is queued as
							// modified, so an update follows the add.
							Logger.DebugOutput("Just updated server for new file " + file.GetFullPathName() + " but it was updated.  Sending update for it");
							FolderChange folderChange = _eventManager.GetFolderChange(file.TeamUniqueId);
							if (folderChange != null) {
								folderChange.AddModifiedItem(file.Filename, FileNotifyAction.FILE_ACTION_MODIFIED, true);
							}
						}
					}
				}
			}
			
			// Complete is set here when Files is empty, whether or not a caller is waiting.
			if (Files.Count == 0) {
				this.Complete = true;
			}

			// Cleared before Start so the next CreateAddFilesRequest can test for an empty batch.
			BatchFiles.Clear();

			if (Files.Count > 0) {
				Start();
			}
			else if (!_inSyncOperation) {
				this.Complete = true;
			}
		}

		/// <summary>
		/// Outside a synchronous call it does nothing. Inside one it maps the error code to the
		/// last error and releases the waiting caller.
		/// </summary>
		private void HandleSyncError(CError error) {
			if (_inSyncOperation) {
				int errorCode = error.GetError();
				_eventManager.SetLastError((P2PError)errorCode);
				_syncEvent.Set();
			}
		}

		private void Execute() {
		}

		/// <summary>
		/// Takes the next path from Files and sends an AddFile for it. When Files is empty it falls
		/// back to the file passed to Start or looked up by _fileInfo.Filename.
		/// </summary>
		private bool CreateAddFileRequest(XmlElement request) {
			request.SetAttribute("Command", "AddFile");
			if (Files.Count > 0) {
				// Paths that OnNewFileDetected rejects are dropped from the front. For example,
				// with Files holding paths a and b, where a is rejected and b accepted, a is
				// removed, _file becomes b, and b is removed below.
				while (Files.Count > 0 && (_fileManager.OnNewFileDetected(out _file, Files.First.Value) == false)) {
					Files.RemoveFirst();
					if (Files.Count == 0) {
						this.Complete = true;
						return false;
					}
				}

				// The add is not sent if no file object came back, and the object completes.
				if (_file == null) {
					this.Complete = true;
					return false;
				}

				if (Files.Count > 0) {
					Files.RemoveFirst();
				}

				_fileInfo.Filename = _file.Filename;
				_fileInfo.ModifiedDate = _file.ModifiedDate;
				_fileInfo.CheckSum = _file.CheckSum;
				_fileInfo.FileSize = _file.FileSize;
				_fileInfo.TeamUniqueId = _file.TeamUniqueId;
				_fileInfo.UniqueId = 0;
			}

			// This lookup is by relative filename and is used only when no queued path supplied
			// the file.
			if (_file == null) {
				_fileManager.GetFile(out _file, _fileInfo.Filename);
			}

			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
			request.SetAttribute("Filename", _file.Filename);
			request.SetAttribute("ModifiedDate", _fileInfo.ModifiedDate);
			// A new file is always sent with version "0".
			request.SetAttribute("Version", "0");
			request.SetAttribute("FileSize", _fileInfo.FileSize.ToString());
			request.SetAttribute("CheckSum", _fileInfo.CheckSum);
			request.SetAttribute("TeamUniqueId", _fileInfo.TeamUniqueId.ToString());
			
			return true;
		}

		private bool CreateAddFolderRequest(XmlElement request) {
			request.SetAttribute("Command", "AddFolder");
			if (Files.Count > 0) {
				// Paths that are no longer directories are skipped; when none is left, nothing is
				// sent and the object completes.
				while (Files.Count > 0 && !Directory.Exists(Files.First.Value)) {
					Files.RemoveFirst();
					if (Files.Count == 0) {
						this.Complete = true;
						return false;
					}
				}

				if (Files.Count == 0) {
					this.Complete = true;
					return false;
				}

				// The trailing separator is removed for the name and added back for the team
				// lookup.
				string folderPath = Utilities.RemoveLastSlash(Files.First.Value);
				Team team = _eventManager.WorkspaceManager.GetTeamFromPath(folderPath + Utilities.DirectorySeparator);
				if (team != null) {
					// The name sent is relative to the share. If SharePath is "C:\S\" and the
					// folder is "C:\S\docs", it becomes "docs".
					_fileInfo.Filename = folderPath.Substring(team.SharePath.Length);
					_fileInfo.TeamUniqueId = team.UniqueId;
					_fileInfo.UniqueId = 0;

					if (Files.Count > 0) {
						Files.RemoveFirst();
					}
				} else {
					this.Complete = true;
					return false;
				}
			}

			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
			// Forward slashes are sent as backslashes, as in the other path-carrying requests.
			request.SetAttribute("Folder", _fileInfo.Filename.Replace('/', '\\'));
			request.SetAttribute("TeamUniqueId", _fileInfo.TeamUniqueId.ToString());

			return true;
		}

		private bool CreateDeleteFolderRequest(XmlElement request) {
			request.SetAttribute("Command", "DeleteFolder");
			if (Files.Count > 0) {
				string folderPath = Files.First.Value;
				// The name is taken relative to this object's team rather than looked up by path,
				// so every queued path must lie under _team.SharePath.
				_fileInfo.Filename = folderPath.Substring(_team.SharePath.Length);
				Folder folder = _fileManager.GetFolder(_team.SharePath + _fileInfo.Filename);
				_fileInfo.TeamUniqueId = _team.UniqueId;
				_fileInfo.UniqueId = 0;

				// When no local folder record is found, the request carries UniqueId 0.
				if (folder != null) {
					_fileInfo.UniqueId = folder.UniqueId;
				}

				if (Files.Count > 0) {
					Files.RemoveFirst();
				}
			}

			// The directory still existing is logged, but the delete is sent anyway.
			if (Directory.Exists(_team.SharePath + _fileInfo.Filename)) {
				Logger.Add("Sent delete message for a directory that exists; possibly a bug?");
			}

			request.SetAttribute("UniqueId", _fileInfo.UniqueId.ToString());
			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
			request.SetAttribute("Filename", _fileInfo.Filename.Replace('/', '\\'));
			request.SetAttribute("TeamUniqueId", _fileInfo.TeamUniqueId.ToString());

			return true;
		}
		
		private bool CreateUpdateFileRequest(XmlElement request) {
			if (Files.Count > 0) {
				// Paths with no local file record are dropped until one is found or the queue is
				// empty.
				while (_fileManager.GetFile(out _file, Files.First.Value) == false) {
					Files.RemoveFirst();
					if (Files.Count == 0) {
						this.Complete = true;
						return false;
					}
				}

				if (_file == null) {
					this.Complete = true;
					return false;
				}

				// Files whose HandlePreServerUpdate returns false are skipped the same way, with
				// each skip moving on to the next path.
				while (_file == null || !_file.HandlePreServerUpdate()) {
					Files.RemoveFirst();
					if (Files.Count == 0) {
						this.Complete = true;
						return false;
					}
					_fileManager.GetFile(out _file, Files.First.Value);
				}

				if (Files.Count > 0) {
					Files.RemoveFirst();
				}

				if (_file == null) {
					this.Complete = true;
					return false;
				}

				// Store the information of each file to pass to HTTP
				_fileInfo.Filename = _file.Filename;
				// The request carries the local version, date and checksum, while the size is read
				// from the file on disk.
				_fileInfo.ModifiedDate = _file.LocalModifiedDate;
				_fileInfo.CheckSum = _file.LocalCheckSum;
				_fileInfo.FileSize = IOFile.GetSize(_file.GetFullPathName());
				_fileInfo.TeamUniqueId = _file.TeamUniqueId;
				_fileInfo.UniqueId = _file.UniqueId;
				_fileInfo.Version = _file.LocalVersion;
				_fileInfo.DiffFileSize = 0;
			}

			if (_file == null) {
				_fileManager.GetFile(out _file, _fileInfo.Filename);
			}
			request.SetAttribute("Command", "UpdateFile");

			// A few conditions determine if the server should store this file or not
			_storingFiles = _eventManager.WorkspaceManager.ShouldStoreFile(_teamUniqueId) && _fileInfo.CheckSum != _file.CheckSum && _fileInfo.FileSize < 52428800L;

			// _storingFiles, set just above, is true only when the team should store files, the
			// checksum being sent differs from the file's current CheckSum, and the size is below
			// 52428800 bytes.
			request.SetAttribute("SyncStore", _storingFiles ? "1" : "0");
			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
			request.SetAttribute("FileUniqueId", _fileInfo.UniqueId.ToString());
			request.SetAttribute("ModifiedDate", _fileInfo.ModifiedDate);
			request.SetAttribute("Version", _fileInfo.Version.ToString());
			request.SetAttribute("FileSize", _fileInfo.FileSize.ToString());
			request.SetAttribute("DiffFileSize", _fileInfo.DiffFileSize.ToString());
			request.SetAttribute("CheckSum", _fileInfo.CheckSum);
			// The team id comes from this object's team rather than from _fileInfo.
			request.SetAttribute("TeamUniqueId", _team.UniqueId.ToString());
			
			return true;
		}

		private bool CreateDeleteFileRequest(XmlElement request) {
			if (FileUniqueIds.Count > 0) {
				// Taking a new id clears _file so the file is looked up by that id.
				_file = null;
				_fileInfo.UniqueId = FileUniqueIds.First.Value;
				FileUniqueIds.RemoveFirst();
			}

			if (_file == null) {
				_fileManager.GetFile(out _file, _fileInfo.UniqueId);
			}

			// A file checked out by another user is not deleted: the holder is logged when known
			// and false is returned. The id has already been removed from the queue.
			if (_file.CheckOutUserUniqueId != 0 && _file.CheckOutUserUniqueId != GetSettings().UserUniqueId) {
				// No commands allowed if file is checked out by a user other than me
				Peer checkOutPeer;
				if (_eventManager.WorkspaceManager.GetPeer(out checkOutPeer, _file.CheckOutUserUniqueId)) {
					string error = "Unable to delete '" + IOFile.GetNameOnly(_file.Filename) + "' because it is checked out by " + checkOutPeer.UsernameAndDevice();
					Logger.Add(error);
				}
				return false;
			}

			request.SetAttribute("Command", "DeleteFile");
			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
			request.SetAttribute("FileUniqueId", _file.UniqueId.ToString());
			request.SetAttribute("TeamUniqueId", _file.TeamUniqueId.ToString());
			request.SetAttribute("Version", _file.Version.ToString());
			
			return true;
		}

		// This command only deletes files.
		// To delete folders, do a request to CHECK_FOR_UPDATES, then a request to DELETE_FOLDER on
		// whatever folders are still on the server. (The call to CHECK_FOR_UPDATES will delete any
		// files in those folders).
		private bool CreateDeleteFilesRequest(XmlElement request) {
			// Sends up to 90 ids from FileUniqueIds as one string, each written with "X16" as 16
			// upper-case hex digits; for example, id 42 becomes "000000000000002A". Ids whose file
			// is checked out by another user, or that have no local record, are not sent and stay
			// in the queue.
			request.SetAttribute("Command", "DeleteFiles");
			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
			request.SetAttribute("TeamUniqueId", _teamUniqueId.ToString());

			StringBuilder fileList = new StringBuilder();
			uint count = 0;
			List<ulong> deletedIds = new List<ulong>();
			FilesToDelete.Clear(); // If a request is already sent it was overwritten by another one
			// Only ids that are accepted count toward the limit of 90.
			foreach (ulong id in FileUniqueIds) {
				File file;
				if (_fileManager.GetFile(out file, id)) {
					if (file.CheckOutUserUniqueId != 0 && file.CheckOutUserUniqueId != GetSettings().UserUniqueId) {
						// No commands allowed if file is checked out by a user other than me
						Peer checkOutPeer;
						if (_eventManager.WorkspaceManager.GetPeer(out checkOutPeer, file.CheckOutUserUniqueId))
						{
							string error = "Unable to delete '" + IOFile.GetNameOnly(file.Filename) + "' because it is checked out by " + checkOutPeer.UsernameAndDevice();
							Logger.Add(error);
						}
					} else {
						fileList.Append(id.ToString("X16"));
						FilesToDelete.Add(id);
						deletedIds.Add(id);

						count++;
						if (count >= 90) {
							break;
						}
					}
				}
			}

			// Remove the deleted files from the queue
			foreach (ulong id in deletedIds) {
				FileUniqueIds.Remove(id);
			}

			string files = fileList.ToString();
			request.SetAttribute("Files", files);
			// An empty list returns false, so Start sends nothing.
			return files.Length > 0;
		}

		// This command only sets files as unstored
		// This is called from P2p methods, and can be called by the user from the right click menu
		private bool CreateFilesSyncedRequest(XmlElement request) {
			// Sends the first ids in FileUniqueIds, at most 90, in the same 16-hex-digit form as
			// DeleteFiles. They are remembered in _processedObjects for the reply.
			request.SetAttribute("Command", "FilesSynced");
			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());

			StringBuilder fileList = new StringBuilder();
			uint count = 0;
			_processedObjects.Clear();
			foreach (ulong id in FileUniqueIds) {
				_processedObjects.Add(id);
				fileList.Append(id.ToString("X16"));

				count++;
				if (count >= 90) {
					break;
				}
			}

			// The ids just sent were at the front of the queue, so removing count entries from the
			// front drops exactly those.
			for (uint i = 0; i < count; i++) {
				FileUniqueIds.RemoveFirst();
			}

			string files = fileList.ToString();
			request.SetAttribute("Files", files);
			return files.Length > 0;
		}

		private bool CreateCheckOutInRequest(XmlElement request) {
			// Check-in also carries the date, size and checksum of the local copy; check-out needs
			// only the id and version.
			if (_fileInfo.CheckOut) {
				request.SetAttribute("Command", "CheckOutFile");
			} else {
				request.SetAttribute("Command", "CheckInFile");
				request.SetAttribute("ModifiedDate", _fileInfo.ModifiedDate);
				request.SetAttribute("FileSize", _fileInfo.FileSize.ToString());
				request.SetAttribute("CheckSum", _fileInfo.CheckSum);
			}

			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
			request.SetAttribute("FileUniqueId", _fileInfo.UniqueId.ToString());
			request.SetAttribute("Version", _fileInfo.Version.ToString());
			request.SetAttribute("TeamUniqueId", _team.UniqueId.ToString());

			return true;
		}

		/// <summary>
		/// Builds a SyncNotify command from the id and version in _fileInfo, and returns true.
		/// </summary>
		private bool CreateSyncNotifyRequest(XmlElement request) {
			request.SetAttribute("Command", "SyncNotify");
			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
			request.SetAttribute("FileUniqueId", _fileInfo.UniqueId.ToString());
			request.SetAttribute("Version", _fileInfo.Version.ToString());

			return true;
		}
		
		// This command will rename the file in the database.
		// If file didn't exist on the server (this could happen if the file was renamed before it was added
		// to the server), it won't send anything on the server back
		private bool CreateRenameFileRequest(XmlElement request) {
			// Sends the first queued rename or, if the queue is empty, the item in _fileInfo when
			// its id is nonzero. It returns false when neither exists. The rollback paths are
			// recorded before the request goes out.
			request.SetAttribute("Command", "RenameFile");
			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
			request.SetAttribute("TeamUniqueId", _team.UniqueId.ToString());

			if (RenamedItems.Count > 0) {
				RenamedItem renamedItem = RenamedItems[0];
				_fileInfo.UniqueId = renamedItem.UniqueId;
				_fileInfo.Filename = renamedItem.Name;
				_fileInfo.TeamUniqueId = renamedItem.TeamUniqueId;
				
				request.SetAttribute("FileUniqueId", renamedItem.UniqueId.ToString());
				request.SetAttribute("Filename", renamedItem.Name.Replace('/', '\\'));
				// Called before the item leaves the queue; it reads the file's current
				// LocalFilename as the old path.
				RememberRenamedItem(renamedItem.TeamUniqueId, renamedItem.UniqueId, renamedItem.Name);

				RenamedItems.RemoveAt(0);
				File file;
				// The file found under the new name in this team is flagged with
				// RenameDestinationDontDelete.
				if (_fileManager.GetFile(out file, _fileInfo.Filename, _teamUniqueId)) {
					file.RenameDestinationDontDelete = true;
				}
				return true;
			}

			// With nothing queued, the item already in _fileInfo is sent again if it has an id.
			if (_fileInfo.UniqueId != 0) {
				request.SetAttribute("FileUniqueId", _fileInfo.UniqueId.ToString());
				request.SetAttribute("Filename", _fileInfo.Filename.Replace('/', '\\'));
				RememberRenamedItem(_fileInfo.TeamUniqueId, _fileInfo.UniqueId, _fileInfo.Filename);

				File file;
				if (_fileManager.GetFile(out file, _fileInfo.Filename, _teamUniqueId)) {
					file.RenameDestinationDontDelete = true;
				}
				return true;
			}

			return false;
		}

		private bool CreateRenameFolderRequest(XmlElement request) { 
			request.SetAttribute("Command", "RenameFolder");
			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());

			// Same order as the file rename: queued items first, then the item in _fileInfo, else
			// nothing is sent. Unlike the file rename, each folder request carries its own team
			// id.
			if (RenamedItems.Count > 0) {
				RenamedItem renamedItem = RenamedItems[0];
				_fileInfo.UniqueId = renamedItem.UniqueId;
				_fileInfo.Filename = renamedItem.Name;
				_fileInfo.TeamUniqueId = renamedItem.TeamUniqueId;

				request.SetAttribute("UniqueId", renamedItem.UniqueId.ToString());
				request.SetAttribute("Filename", renamedItem.Name.Replace('/', '\\'));
				request.SetAttribute("TeamUniqueId", renamedItem.TeamUniqueId.ToString());
				RememberRenamedItem(renamedItem.TeamUniqueId, renamedItem.UniqueId, renamedItem.Name);

				RenamedItems.RemoveAt(0);	// Note: Remove(renameItem) and RemoveAt(0) use IList.IndexOf() to try to find the index of the object.
											// *** This uses the <object>.Equals() operator, which we have overridden in RenamedItem

				return true;
			} else if (_fileInfo.UniqueId != 0) {
				request.SetAttribute("UniqueId", _fileInfo.UniqueId.ToString());
				request.SetAttribute("Filename", _fileInfo.Filename.Replace('/', '\\'));
				request.SetAttribute("TeamUniqueId", _fileInfo.TeamUniqueId.ToString());
				RememberRenamedItem(_fileInfo.TeamUniqueId, _fileInfo.UniqueId, _fileInfo.Filename);

				return true;
			}

			return false;
		}
		
		/// <summary>
		/// Builds the AddUser request with account, device and client details.
		/// </summary>
		private bool CreateAddUserRequest(XmlElement request) {
			request.SetAttribute("Command", "AddUser");
			request.SetAttribute("Email", _userInfo.Email);
			request.SetAttribute("Name", _userInfo.Name);
			request.SetAttribute("Password", _userInfo.Password);
			request.SetAttribute("Device", _userInfo.Device);
			request.SetAttribute("ClientVersion", Utilities.GetSyncVersion());
			request.SetAttribute("MacAddress", Utilities.GetMacAddress());
			request.SetAttribute("ExistingUser", _userInfo.Existing ? "1" : "0");
			request.SetAttribute("DeletePrevious", _userInfo.DeletePrevious ? "1" : "0");
			request.SetAttribute("GuiLanguage", Utilities.GetGuiLanguage());
			request.SetAttribute("Version", Utilities.GetSyncP2PVersion());
			request.SetAttribute("Computer", Utilities.GetDeviceName());

			// Generate key pair
			Encryptor encryptor = new Encryptor();
			// A key pair is generated in the account folder, and only the public key is sent.
			encryptor.GenerateKeyPair(_eventManager.AccountFolder);
			request.SetAttribute("PublicKey", encryptor.PublicKeyString);

			// Handle NextMessageUniqueId
			string errorMessage = string.Empty;
			 // Settings are reloaded from the account folder. Any error text goes into
			 // errorMessage, which is not checked here.
			 _eventManager.Settings.Load(_eventManager.AccountFolder, ref errorMessage);
			// Zeroing the id makes SendXmlRequest send with the server public key and the default
			// key. The reply then stores the new id.
			_eventManager.Settings.UserUniqueId = 0;

			return true;
		}

		private bool CreateGetTeamsRequest(XmlElement request) {
			request.SetAttribute("Command", "GetTeamsAndDevices");
			// A stored account is identified by id and email; before an account exists, email and
			// password from _userInfo are sent instead.
			if (GetSettings().UserUniqueId != 0) {
				request.SetAttribute("UserUniqueId", GetSettings().UserUniqueId.ToString());
				request.SetAttribute("Email", GetSettings().Email);
			} else {
				request.SetAttribute("Password", _userInfo.Password);
				request.SetAttribute("Email", _userInfo.Email);
			}

			return true;
		}

		/// <summary>
		/// Moves up to 50 accepted paths from Files into BatchFiles and asks the checksum thread to
		/// hash them. Sending happens in CreateAddFilesWithChecksums. With 120 accepted paths, for
		/// example, the first 50 are sent and 70 stay queued for the following requests.
		/// </summary>
		private bool CreateAddFilesRequest() {
			const int maxBatchSize = 50;
			for (int i = 0; i < maxBatchSize; ++i) {
				if (Files.Count == 0) {
					break;
				}
				File file = null;
				// Rejected paths are dropped; they do not count toward the 50.
				while (Files.Count > 0 && (_fileManager.OnNewFileDetected(out file, Files.First.Value, true) == false)) {
					Files.RemoveFirst();
					if (Files.Count == 0) {
						break;
					}
				}
				if (file != null) {
					// The key is the UniqueId the file has before the server assigns one; it is
					// sent as SubRequestId and used to match the reply.
					BatchFiles[file.UniqueId] = file;
				}
				if (Files.Count == 0) {
					break;
				}
				Files.RemoveFirst();
			}

			// If no file was accepted, nothing is sent and the object completes.
			if (BatchFiles.Count == 0) {
				this.Complete = true;
				return false;
			}

			List<File> filesList= new List<File>();
			foreach (KeyValuePair<ulong, File> pair in BatchFiles) {
				filesList.Add(pair.Value);
			}

			// Checksums are computed on the checksum thread, and CreateAddFilesWithChecksums is
			// called back with the files and their checksums in the same order.
			_eventManager.ChecksumThread.RequestChecksums(filesList, CreateAddFilesWithChecksums);
			return true;
		}

		public void CreateAddFilesWithChecksums(List< File> files, List<string> checksums) {
			// When called on another thread, the method posts itself with the same arguments
			// through CallInThread and returns, so the request is built on the event manager's
			// thread.
			if (_eventManager.PerformIocpCrossThreadCall()) {
				CompletionPacket command = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, files, checksums);
				_eventManager.CallInThread(command);
				return;
			}

			// An empty callback sends nothing.
			if (files == null || files.Count == 0) {
				return;
			}

			XmlDocument doc = new XmlDocument();
			XmlElement request = doc.CreateElement("REQUEST");
			doc.AppendChild(request);
			request.SetAttribute("Command", "AddFiles");
			// Storage starts from the team policy and is turned off for the whole batch if any
			// file is larger than 52428800 bytes.
			_storingFiles = _eventManager.WorkspaceManager.ShouldStoreFile(_teamUniqueId);
			XmlDocument listDoc = new XmlDocument();
			XmlElement fileList = listDoc.CreateElement("FILES");
			listDoc.AppendChild(fileList);

			for (int i = 0; i < files.Count; ++i) {
				File file = files[i];
				// checksums[i] belongs to files[i]; the checksum is written to the file before it
				// is put into the request.
				file.CheckSum = checksums[i];
				XmlElement fileRequest = listDoc.CreateElement("FILE");
				fileList.AppendChild(fileRequest);
				// The current UniqueId goes out as SubRequestId, matching the BatchFiles key.
				fileRequest.SetAttribute("SubRequestId", file.UniqueId.ToString());
				fileRequest.SetAttribute("Filename", file.Filename.Replace('/', '\\'));
				fileRequest.SetAttribute("ModifiedDate", file.ModifiedDate);
				fileRequest.SetAttribute("FileSize", file.FileSize.ToString());
				fileRequest.SetAttribute("CheckSum", file.CheckSum);
				fileRequest.SetAttribute("TeamUniqueId", file.TeamUniqueId.ToString());
				fileRequest.SetAttribute("CreatorPeerUniqueId", file.CreatorPeerUniqueId.ToString());

				if (file.FileSize > 52428800L) {
					_storingFiles = false;
				}
			}
			Logger.DebugOutput("AddFiles request:\n" + listDoc.InnerXml);

			request.SetAttribute("SyncStore", _storingFiles ? "1" : "0");
			// The list is compressed and encoded into a single attribute. ProcessAddFilesResponse
			// reverses this on the list that comes back.
			request.SetAttribute("Files", Utilities.CompressEncode(listDoc.InnerXml));
			CreateAndSendXmlRequest(request);
		}

		private void CreateAndSendXmlRequest(XmlElement request) {
			// Account requests and requests sent without a server session carry no RequestId.
			if (_eventManager.IsConnected() && Interface != eInterface.ADD_USER_ACCOUNT && Interface != eInterface.CHECK_USER_ACCOUNT) {
				// Only add request id to xml when the method is synchronous
				ulong requestId = _eventManager.Server.RegisterServerUpdate(this);
				// The id comes from registering this object with the server connection.
				request.SetAttribute("RequestId", requestId.ToString());
			}

			// The document's InnerXml is wrapped in XML tags, giving the XML root holding one
			// REQUEST element; OnFire looks for the same closing tag in replies.
			string xml = "<XML>";
			xml += request.OwnerDocument.InnerXml;
			xml += "</XML>";

			SendXmlRequest(xml);

			// Set after sending, so OnFire begins treating incoming data as the reply.
			_state = eState.RECEIVE_RESPONSE;
		}

		private void SendXmlRequest(string request) {
			// Most requests are logged as is. Requests that can carry a password are parsed again
			// and logged with the Password attribute removed.
			if (Interface != eInterface.ADD_USER_ACCOUNT && Interface != eInterface.CHECK_USER_ACCOUNT && Interface != eInterface.GET_TEAMS_AND_DEVICES) {
				Logger.DebugOutput(request);
			} else {
				try {
					XmlDocument xml = new XmlDocument();
					xml.LoadXml(request);
					var requestElement = Utilities.GetXmlFirstChild(xml.DocumentElement, "REQUEST");
					if (requestElement != null) {
						// Only the parsed copy used for logging loses the attribute; the bytes
						// sent still contain it.
						requestElement.RemoveAttribute("Password");
					}
					Logger.DebugOutput(xml.InnerXml);
				} catch {
					// Do nothing; might not be valid XML if encrypting
				}
			}
			byte[] bytes = Encoding.UTF8.GetBytes(request);

			// The transport depends on the interface and on whether a server session is open.
			switch (Interface) {
				case eInterface.CHECK_USER_ACCOUNT:
					OverlapSend(bytes, _eventManager.Settings.ServerPublicKey, true, true, _eventManager.Settings.DefaultKey, 0, true);
					break;
				case eInterface.GET_TEAMS_AND_DEVICES:
				case eInterface.ADD_USER_ACCOUNT: {
						// Before an account exists, the request is sent with the server public key
						// and the default key. With a session it goes over the session; otherwise
						// it uses OverlapSend without the default key.
						if (GetSettings().UserUniqueId == 0) {
							Send(bytes, _eventManager.Settings.ServerPublicKey, true, true, _eventManager.Settings.DefaultKey);
						} else if (_eventManager.IsConnected()) {
							_eventManager.Server.Send(bytes);
						} else {
							OverlapSend(bytes, _eventManager.Settings.ServerPublicKey, true, true, null, 0, true);
						}
						break;
					}
				// Team removal can go over the open session or, when none is open, over
				// OverlapSend with the server public key.
				case eInterface.DELETE_TEAM: // Can be done without a P2P session to use HTTP for automatic share deletion
				case eInterface.LEAVE_TEAM_REQUEST:
					if (_eventManager.IsConnected()) {
						_eventManager.Server.Send(bytes);
					}
					else {
						OverlapSend(bytes, _eventManager.Settings.ServerPublicKey, true, true, null, 0, true);
					}
					break;
				// Every other interface needs the open server session.
				default:
					_eventManager.Server.Send(bytes);
					break;
			}
		}
		
		private void RememberRenamedItem(ulong teamUniqueId, ulong fileUniqueId, string newName) {
			Team team = _eventManager.WorkspaceManager.GetTeam(teamUniqueId);
			if (team != null) {
				// Paths are built from the team's share path plus the relative names: the
				// requested new name and the file's LocalFilename as the old name.
				lastRename.newName = team.SharePath + newName;
				File file;
				if (_fileManager.GetFile(out file, fileUniqueId)) {
					lastRename.oldName = team.SharePath + file.LocalFilename;
				}
				else {
					// A missing file or team leaves an empty path, and the rollback in RENAME_FILE
					// skips empty paths.
					lastRename.oldName = String.Empty;
				}
			} else {
				lastRename.newName = String.Empty;
				lastRename.oldName = String.Empty;
			}
		}

		/// <summary>
		/// Both fields are null until RememberRenamedItem first runs; the rollback check uses
		/// IsNullOrEmpty, so null and empty are handled alike.
		/// </summary>
		public struct LastRenamedItem
		{
			/// <summary>
			/// Full path of the item before the rename, built from the file's LocalFilename.
			/// </summary>
			public string oldName;
			public string newName;
		}
	}
}
