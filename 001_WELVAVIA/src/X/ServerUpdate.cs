/*
 * Sends one request to the remote server per exchange and applies the reply to the local file,
 * folder, team and account records. Interface picks the request type. Start builds an XML REQUEST
 * through a per-type Create* helper and sends it with CreateAndSendXmlRequest, which switches
 * _state to RECEIVE_RESPONSE. OnFire then polls the decrypted buffer until the closing XML tag
 * arrives and passes the RESPONSE element to ProcessResponse. ProcessResponse updates local state
 * and calls Start again while Files, FileUniqueIds or RenamedItems still hold work, otherwise it
 * sets Complete. PerformSyncOperation runs the same flow on the main thread and blocks on
 * _syncEvent until a response, an error, a disconnect or a timeout releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Threading;

namespace WELVAVIA.X
{
    /// <summary>
    /// this class sends updates to the lormevio server.  It could either be a create or update action.  All modify actions
    /// assume a match is found in the DB by the ulUniqueId
    /// </summary>
    public class ServerUpdate : Connection
    {
        #region HEADERS/DECLARATIONS
        /// <summary>
        /// Chooses which command Start builds and how ProcessResponse reads the reply. The numeric
        /// values are never written into a request here; each case sets its own Command string, and
        /// only the switches in this class read the enum.
        /// </summary>
        public enum eInterface
        {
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
        };

        /// <summary>
        /// SEND_REQUEST lasts until CreateAndSendXmlRequest has sent the request, then
        /// RECEIVE_RESPONSE makes OnFire read the decrypted buffer instead of starting a request.
        /// </summary>
        public enum eState
        {
            SEND_REQUEST = 0,
            RECEIVE_RESPONSE,
        };

        /// <summary>
        /// Holds full disk paths (team share path plus name) recorded by RememberRenamedItem, so a
        /// failed RENAME_FILE inside a sync operation can rename the file on disk back to oldName.
        /// </summary>
        public struct LastRenamedItem
        {
            public string oldName;
            public string newName;
        };

        /// <summary>
        /// Set once by the constructor; every switch in this class branches on it, so one object
        /// only ever sends one kind of command.
        /// </summary>
        public eInterface Interface;
        /// <summary>
        /// Entries are taken from the front by the Create* helpers, one per request (up to 50 for
        /// ADD_FILES). ProcessResponse calls Start again while any remain, and in a sync operation
        /// the wait handle is only set once this list is empty.
        /// </summary>
        public LinkedList<string> Files; // this holds files that need to be sent to the server for this sync operation
        /// <summary>
        /// DELETE_FILE takes one id per request, while DELETE_FILES and FILES_SYNCED take up to 90
        /// per request; the response handlers restart Start while ids remain.
        /// </summary>
        public LinkedList<ulong> FileUniqueIds; // this holds the unique ids of files that need to be sent to the server for this sync operation
        /// <summary>
        /// Keyed by the UniqueId each new file had when the batch was built; that same value is
        /// sent as SubRequestId and echoed back by the server, which is how the reply finds each
        /// file. Cleared after every ADD_FILES response.
        /// </summary>
        public Dictionary<ulong, File> BatchFiles; // this holds the batch files for our ADD_FILES call.  The Key is the unique ID, the value is the file.
        /// <summary>
        /// Ids that went into the last DELETE_FILES request; the response deletes locally every one
        /// of these that the server did not list in ErrorFiles.
        /// </summary>
        public List<ulong> FilesToDelete; // This holds the files to delete for DELETE_FILES call
        public RenamedItemArray RenamedItems; // this holds the renamed items for RENAME_FILE and RENAME_FOLDER calls.  One renamed item is sent per request
        /// <summary>
        /// Pending rename for a folder that is still being added; filled by RenameOnResponse and,
        /// once ADD_FOLDER succeeds, sent as a separate RENAME_FOLDER with the new folder id.
        /// </summary>
        public RenamedItem _renamedItem;
        /// <summary>
        /// Reset to 0 after OnServerUpdateFinished is called, so a group is reported once only.
        /// </summary>
        public int GroupId; // the group of files this update belongs to; reported to the file manager when finished
        /// <summary>
        /// True only while PerformSyncOperation is waiting. It switches failure handling from
        /// logging to SetLastError and makes the response handlers release _syncEvent instead of
        /// setting Complete.
        /// </summary>
        private bool _inSyncOperation;
        private EventWaitHandle _syncEvent; // used for synchronous calls for primarily logging in and out
        /// <summary>
        /// Looked up once in the constructor from teamUniqueId; DELETE_FOLDER uses its share path
        /// and UPDATE_FILE, CHECK_OUT_IN and RENAME_FILE send its UniqueId.
        /// </summary>
        private Team _team;
        private ulong _teamUniqueId;
        /// <summary>
        /// Recomputed for each UPDATE_FILE or ADD_FILES request and sent as SyncStore; on success
        /// the same value is copied to file.SyncStore.
        /// </summary>
        private bool _storingFiles;
        private eState _state;
        /// <summary>
        /// Ids sent in the last FILES_SYNCED request, kept so the response knows which files to
        /// mark as no longer stored.
        /// </summary>
        private List<ulong> _processedObjects;
        /// <summary>
        /// Describes the item being sent. It is filled either through SetHTTPFileInfo before Start
        /// or by the Create* helpers from the front of a queue, and the response handlers read it
        /// back to find the local record.
        /// </summary>
        private HTTP_FILE_INFO _fileInfo;
        private HTTP_USER_INFO _userInfo;
        private HTTP_TEAM_INFO _teamInfo;
        private HTTP_PROXY_INFO _proxyInfo;
        private File _file;
        private ServerUpdate _sharedThisPtr;
        /// <summary>
        /// ProcessResponse stores the GET_TEAMS_AND_DEVICES reply document here only when a
        /// document was set beforehand through SetXmlResponseDoc.
        /// </summary>
        private XmlDocument _xmlResponseDoc;
        private FileManager _fileManager;
        /// <summary>
        /// Written by RememberRenamedItem before every rename request; ProcessResponse reads it to
        /// roll a file name back on disk.
        /// </summary>
        private LastRenamedItem lastRename;
        #endregion
        #region PUBLIC FUNCTIONS
        /// <summary>
        /// Every queue starts empty and the state starts at SEND_REQUEST, so the caller must fill
        /// Files, FileUniqueIds, RenamedItems or the HTTP_* info before Start. The team is resolved
        /// once here and is not refreshed later.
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
        /// Disposes the manual-reset handle that PerformSyncOperation creates; objects never used
        /// synchronously have no handle to release.
        /// </summary>
        ~ServerUpdate()
        {
            if (_syncEvent != null)
            {
                _syncEvent.Dispose();
                _syncEvent = null;
            }
            Logger.DebugOutput("Destructed " + Interface.ToString());
        }
        /// <summary>
        /// Returns false when the chosen helper finds nothing to send, and true once a request was
        /// sent. ADD_FILES returns true before anything is sent, because
        /// CreateAddFilesWithChecksums sends that request after the checksum thread finishes. A
        /// non-null file becomes _file, which the helpers use when their queue is empty.
        /// </summary>
        public bool Start(File file = null, ServerUpdate me = null)
        {
            try
            {
                _sharedThisPtr = me; // keep a reference to the caller

                // Set the current file 
                if (file != null)
                    _file = file;

                // Create the main XML request
                XmlDocument xmlDoc = new XmlDocument();
                // Every request is a single REQUEST element; CreateAndSendXmlRequest later reads
                // its OwnerDocument and wraps it in XML tags.
                XmlElement request = xmlDoc.CreateElement("REQUEST");
                xmlDoc.AppendChild(request);

                // The file and folder cases fill the request through helpers that also pop their
                // queue. The account and team cases build it inline from the _userInfo or
                // _teamInfo stored earlier through the setters.
                switch (Interface)
                {
                    case eInterface.ADD_FILE:
                        if (!CreateAddFileRequest(request))
                            return false;
                        break;

                    // The request is not sent here: CreateAddFilesRequest only hands the batch to
                    // the checksum thread, so control must not fall through to
                    // CreateAndSendXmlRequest below.
                    case eInterface.ADD_FILES:
                        if (!CreateAddFilesRequest())
                            return false;
                        return true;

                    case eInterface.ADD_FOLDER:
                        if (!CreateAddFolderRequest(request))
                            return false;
                        break;

                    case eInterface.DELETE_FOLDER:
                        if (!CreateDeleteFolderRequest(request))
                            return false;
                        break;

                    case eInterface.RENAME_FOLDER:
                        if (!CreateRenameFolderRequest(request))
                            return false;
                        break;

                    case eInterface.UPDATE_FILE:
                        if (!CreateUpdateFileRequest(request))
                            return false;
                        break;

                    // both of these calls can come in with the same ServerUpdate object
                    case eInterface.CHECK_OUT_IN:
                        // CreateCheckOutInRequest picks CheckOutFile or CheckInFile from
                        // _fileInfo.CheckOut, so both directions share this case.
                        if (!CreateCheckOutInRequest(request))
                            return false;
                        break;

                    case eInterface.DELETE_FILE:
                        if (!CreateDeleteFileRequest(request))
                            return false;
                        break;

                    case eInterface.DELETE_FILES:
                        if (!CreateDeleteFilesRequest(request))
                            return false;
                        break;

                    case eInterface.FILES_SYNCED:
                        if (!CreateFilesSyncedRequest(request))
                            return false;
                        break;

                    case eInterface.RENAME_FILE:
                        if (!CreateRenameFileRequest(request))
                            return false;
                        break;

                    case eInterface.ADD_USER_ACCOUNT:
                        if (!CreateAddUserRequest(request))
                            return false;
                        break;

                    case eInterface.GET_TEAMS_AND_DEVICES:
                        if (!CreateGetTeamsRequest(request))
                            return false;
                        break;

                    case eInterface.CHECK_USER_ACCOUNT:
                        // convert the data to an XML request                        
                        request.SetAttribute("Command", "CheckUserAccount");
                        // The password goes into the request as is; SendXmlRequest removes it from
                        // a reparsed copy only for the debug log.
                        request.SetAttribute("Email", _userInfo.Email);
                        request.SetAttribute("Password", _userInfo.Password);
                        request.SetAttribute("ExistingUser", _userInfo.Existing ? "1" : "0");
                        request.SetAttribute("Computer", Utilities.SqlFix(Utilities.GetDeviceName())); // device name = computer name
                        break;

                    case eInterface.DELETE_TEAM:
                        // convert the data to an XML request
                        request.SetAttribute("Command", "DeleteTeam");
                        // The team id comes from _teamInfo, so SetHTTPTeamInfo must be called
                        // before Start for the three team cases.
                        request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
                        request.SetAttribute("TeamUniqueId", _teamInfo.UniqueId.ToString());
                        break;

                    case eInterface.CHANGE_TEAM_NAME:
                        // convert the data to an XML request
                        request.SetAttribute("Command", "ChangeTeamName");
                        request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
                        request.SetAttribute("TeamUniqueId", _teamInfo.UniqueId.ToString());
                        request.SetAttribute("Team", _teamInfo.Name);
                        break;

                    case eInterface.LEAVE_TEAM_REQUEST:
                        // convert the data to an XML request                        
                        request.SetAttribute("Command", "LeaveTeam");
                        request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
                        request.SetAttribute("TeamUniqueId", _teamInfo.UniqueId.ToString());
                        break;
                }

                // Reached by every case that did not return early. It registers a RequestId when
                // connected, sends the request and moves the object to RECEIVE_RESPONSE.
                CreateAndSendXmlRequest(request);

                return true;
            }
            catch (CError e)
            {
                // A CError keeps its original message and only gains this location before it is
                // rethrown.
                e.AppendToWhere("ServerUpdate.Start()");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception becomes a CError carrying the original message, so callers
                // only need to catch CError.
                CError error = new CError();
                error.SetMessage(e.Message);
                error.AppendToWhere("ServerUpdate.Start()");
                throw(error);
            }
        }
        /// <summary>
        /// Called repeatedly by the connection loop. Returning false tells the loop this object is
        /// finished or the reply was unusable. In SEND_REQUEST only the account and team commands
        /// start here, because StartMainThreadWork opened a connection for them and the request can
        /// go out once it is up. A CError with a Win32 code is rethrown; every other error is
        /// logged, passed to HandleSyncError, and the method returns true.
        /// </summary>
        public override bool OnFire()
        {
            try
            {
                // A completed object does no more work and reports false so the loop can drop it.
                if (Complete == true)
                    return false;

                if (_state == eState.SEND_REQUEST)
                {
                    switch (Interface)
                    {
                        case eInterface.ADD_USER_ACCOUNT:
                        case eInterface.LEAVE_TEAM_REQUEST:
                        case eInterface.DELETE_TEAM:
                        case eInterface.GET_TEAMS_AND_DEVICES:
                        case eInterface.CHECK_USER_ACCOUNT:
                            //We already have the connection to the server, so we can safely call Start here
                            Start();
                            break;
                    }
                }
                else if (_state == eState.RECEIVE_RESPONSE)
                {
                    // check if we need to authenticate this connection
                    if (_decrypt.Authentication() == Decrypt.Auth.PASSED)
                    {
                        // Takes the authenticated bytes received so far as UTF-8; the text may
                        // stop before the end of the message or run past it.
                        String response = Encoding.UTF8.GetString(_decrypt.GetBuffer(_decrypt.AuthenticatedMessageSize(), 0));

                        /*
                         * the server might send back too much or too little.  
                         * Check if the messages has finished reading, otherwise keep fired.
                         * if we got the message, but don't know about it, check again (edge-case).
                         */
                        String endTag = "</XML>";
                        // For example, if the buffer holds the reply followed by extra bytes and
                        // "</XML>" starts at index 40, the substring below keeps the first 46
                        // characters.
                        int endTagIndex = response.IndexOf(endTag);

                        // If the end tag has not arrived and the connection is still up, nothing
                        // happens, and a later OnFire call retries with more data in the buffer.
                        if (endTagIndex != -1 || GetConnectionState() == ConnectionState.DISCONNECTED)
                        {
                            // now remove the extra crap from the string
                            String xmlMessage = response.Substring(0, endTagIndex + endTag.Length);

                            // process the response
                            XmlDocument xmlDoc = new XmlDocument();
                            // Malformed XML throws here and is handled by the catch blocks below.
                            xmlDoc.LoadXml(xmlMessage);

                            XmlElement docElement = xmlDoc.DocumentElement;
                            // An empty document is recorded as InvalidServerResponse, and false is
                            // returned without touching any queue.
                            if (docElement == null)
                            {
                                _eventManager.SetLastError(P2PError.InvalidServerResponse);
                                return false;
                            }

                            // The reply is expected as a RESPONSE child under the XML root;
                            // without one the same error is recorded.
                            XmlElement firstElement = Utilities.GetXmlFirstChild(xmlDoc.DocumentElement, "RESPONSE");
                            if (firstElement == null)
                            {
                                _eventManager.SetLastError(P2PError.InvalidServerResponse);
                                return false;
                            }

                            ProcessResponse(firstElement);
                        }
                    }
                }
            }
            catch (CError e)
            {
                // Errors carrying a Win32 code go to the caller; all others are logged here so a
                // bad reply does not stop the event loop.
                if (e.GetWin32ExceptionCode() != 0)
                {
                    e.AppendToWhere("CServerUpdate.OnFire()");
                    throw;
                }

                e.AppendToWhere("CServerUpdate.OnFire()");
                Logger.Add(e.GetMessage(), true);
                Logger.Add(e.GetWhere(), true);
                HandleSyncError(e);
            }
            catch (Exception e)
            {
                CError error = new CError();
                error.SetMessage(e.Message);
                error.AppendToWhere("CServerUpdate.OnFire()");
                Logger.Add(error.GetMessage(), true);
                HandleSyncError(error);
            }

            return true;
        }
        /// <summary>
        /// This setter and the three below only store the value used by the next Start; none checks
        /// its contents and each always returns true.
        /// </summary>
        public bool SetHTTPFileInfo(HTTP_FILE_INFO fileInfo)
        {
            _fileInfo = fileInfo;
            return true;
        }
        public bool SetHTTPUserInfo(HTTP_USER_INFO userInfo)
        {
            _userInfo = userInfo;
            return true;
        }
        public bool SetHTTPTeamInfo(HTTP_TEAM_INFO teamInfo)
        {
            _teamInfo = teamInfo;
            return true;
        }
        public bool SetHTTPProxyInfo(HTTP_PROXY_INFO proxyInfo)
        {
            _proxyInfo = proxyInfo;
            return true;
        }
        /// <summary>
        /// Lets a name change that happens while a rename is queued reach the server. If the item
        /// being sent has the old name, a new RenamedItem with the new name and the same UniqueId
        /// is queued. For example, current item "a.txt" in team 5 and a call (5, "a.txt", "b.txt")
        /// queue id-for-"a.txt" renamed to "b.txt". Otherwise a queued item with the old name is
        /// edited in place. Returns false for other interfaces or when nothing matches.
        /// </summary>
        public bool UnsharedFileRenamed(ulong teamUniqueId, String name, String newName)
        {
            if (Interface != eInterface.RENAME_FILE && Interface != eInterface.RENAME_FOLDER)
                return false;

            if (_fileInfo.Filename == name && teamUniqueId == _fileInfo.TeamUniqueId)
            {
                RenamedItem renamedItem = new RenamedItem();
                renamedItem.Name = newName;
                renamedItem.UniqueId = _fileInfo.UniqueId;
                renamedItem.TeamUniqueId = _fileInfo.TeamUniqueId;
                // A zero action and time mark the queued item as coming from this call rather than
                // from a file-system notification.
                renamedItem.Action = (FileNotifyAction)0;
                renamedItem.ActionTime = 0;

                RenamedItems.Add(renamedItem);
                return true;
            }

            foreach (RenamedItem it in RenamedItems)
            {
                if (it.Name == name && teamUniqueId == it.TeamUniqueId)
                {
                    it.Name = newName;
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Reports whether an add for this item is still pending in this object. ADD_FILES checks
        /// two places: Files holds full paths not yet batched, so sharePath + name is compared
        /// there, while BatchFiles holds files already sent and is compared by team-relative name
        /// and team. For example, sharePath "C:\Share\" and name "docs\a.txt" match a queued
        /// "C:\Share\docs\a.txt".
        /// </summary>
        public bool IsAddItem(ulong teamUniqueId, String name, String sharePath)
        {
            switch (Interface)
            {
                case eInterface.ADD_FILE:
                case eInterface.ADD_FOLDER:
                    return _fileInfo.Filename == name && _fileInfo.TeamUniqueId == teamUniqueId;
                case eInterface.ADD_FILES:
                    String constructedName = sharePath + name;
                    foreach (String fname in Files)
                    {
                        if (constructedName == fname) //Yeah, it is sucky they use the full path to save this
                            return true;
                    }
                    foreach (var file in BatchFiles)
                    {
                        if(file.Value.Filename == name && file.Value.TeamUniqueId == teamUniqueId)
                            return true;
                    }
                    break;
                default:
                    return false;
            }


            return false;
        }
        /// <summary>
        /// Only records the pending name; ProcessResponse sends it as RENAME_FOLDER after a
        /// successful ADD_FOLDER.
        /// </summary>
        public void RenameOnResponse(ulong teamUniqueId, String newName)
        {
            _renamedItem.TeamUniqueId = teamUniqueId;
            _renamedItem.Name = newName;
        }
        /// <summary>
        /// Applies an AddFiles reply. A top-level Status other than 1 deletes every batched file
        /// from the local records. Otherwise each FILE element is matched to BatchFiles by
        /// SubRequestId. A success takes the server version and new id, and the file is then
        /// checked on disk: a missing file queues a removal, a changed modified date queues a
        /// modification. Database writes share one transaction when none is open already.
        /// Afterwards the batch is cleared and the next batch starts while Files still holds paths.
        /// </summary>
        private void ProcessAddFilesResponse(XmlElement response)
        {
            if (Int64.Parse(response.GetAttribute("Status")) != 1)
            {
                /*
                 * delete all the files that were created in the DB
                 * The log statement needs access to the batch files
                 */
                foreach (var item in BatchFiles)
                {
                    File file = item.Value;
                    // The same server Message is logged for every file, because a top-level
                    // failure carries no per-file detail.
                    Logger.Add("Server failed to add file " + file.Filename + ". " + response.GetAttribute("Message"), true);
                    file.Delete(true);
                }
            }
            else
            {
                // this result has been checked for errors before
                String sFiles = Utilities.DecodeDecompress(response.GetAttribute("Files"));
                Logger.DebugOutput("AddFiles response:\n" + sFiles);

                XmlDocument XMLDoc = new XmlDocument();
                // The decoded text is a list of sibling FILE elements with no single root, so it
                // is wrapped before parsing.
                XMLDoc.LoadXml("<XML>" + sFiles + "</XML>");
                XmlElement filesResponse = Utilities.GetXmlFirstChild(XMLDoc.DocumentElement, "FILE");

                // Only logged; with no first FILE element the loop below does not run and the
                // batch is simply cleared.
                if (filesResponse == null)
                {
                    Logger.Add("invalid AddFiles response xml element.", true);
                }

                bool transactionStarted = false;
				try
				{
					// A transaction already open belongs to a caller, so only a transaction begun
					// here is committed or rolled back here.
					if (!Database.Connection.IsInTransaction)
					{
						Database.Connection.BeginTransaction();
						transactionStarted = true;
					}
					// Create a checksum for each file we're waiting for a response of.  If got a successful response take the unique id and assign the checksum
					while (filesResponse != null) //Grab the next response
					{
						// find the file in the batch files list
						ulong subRequestId = ulong.Parse(filesResponse.GetAttribute("SubRequestId"));
						// A SubRequestId that matches no batched file is logged and skipped; the
						// remaining elements are still processed.
						if (!BatchFiles.ContainsKey(subRequestId))
						{
							Logger.Add("didn't find file in AddFiles response: " + subRequestId, true);
						}
						else
						{
							// get the file pointer                         
							File file = BatchFiles[subRequestId];

							// did the server create the file?
							if (Int64.Parse(filesResponse.GetAttribute("Status")) != 1)
							{
								// A per-file failure removes only that file's local record; the
								// other files in the batch carry on.
								Logger.Add("Server failed to add file " + file.Filename + ". " + filesResponse.GetAttribute("Message"), true);
								file.Delete(true);
							}
							else
							{
								// Copying the server version and the sent date, checksum and name
								// into the Local* fields records the file as in sync with what the
								// server now holds.
								file.AddInProgress = false;
								file.Version = Int32.Parse(filesResponse.GetAttribute("Version"));
								file.LocalVersion = file.Version;
								file.LocalModifiedDate = file.ModifiedDate;
								file.LocalCheckSum = file.CheckSum;
								file.SyncStore = _storingFiles;
								file.LocalFilename = file.Filename;

								// Assigns the correct unique id (when tying from dbtest)
								ulong newUniqueId = ulong.Parse(filesResponse.GetAttribute("NewUniqueId"));
								// Hands the file manager the server-assigned id, which replaces
								// the temporary id used as SubRequestId.
								_fileManager.OnNewFileCreated(file, newUniqueId);

								// check if the file was deleted or updated while we were sending the data.
								// If it has not been deleted or updated, it will be updated to the server
								// when we get the filesystem notification
								if (!System.IO.File.Exists(file.GetFullPathName()))
								{
									// The file was removed on disk while the batch was in flight,
									// so a removal is queued to take the new server entry away
									// too.
									Logger.DebugOutput("Just updated server for new file " + file.GetFullPathName() + " but it no longer exists.  Sending delete for it.");
									FolderChange folderChange = _eventManager.GetFolderChange(file.TeamUniqueId);
									if (folderChange != null)
									{
										folderChange.AddModifiedItem(file.Filename, FileNotifyAction.FILE_ACTION_REMOVED);
									}
								}
								// check if file was updated while we were sending the data
								else if (file.ModifiedDate != file.GetLocalModifiedDateFromDisk())
								{
									// The disk date no longer matches the date that was sent, so a
									// modification is queued to upload the newer content.
									Logger.DebugOutput("Just updated server for new file " + file.GetFullPathName() + " but it was updated.  Sending update for it");
									FolderChange folderChange = _eventManager.GetFolderChange(file.TeamUniqueId);
									if (folderChange != null)
									{
										folderChange.AddModifiedItem(file.Filename, FileNotifyAction.FILE_ACTION_MODIFIED);
									}
								}
							}
						}
						// get the next fileResponse
						filesResponse = (XmlElement)filesResponse.NextSibling;
					} // while files
					// Commit only after every FILE element has been handled, so the whole batch
					// lands as one unit.
					if (transactionStarted)
					{
						Database.Connection.Commit();
					}
				}
				catch (Exception)
				{
					// The exception is not rethrown, so after a rollback the method still clears
					// the batch and moves on to the next one.
					if (transactionStarted)
					{
						Database.Connection.Rollback();
					}
				}
            }

            // Complete is set first when no paths remain, so the GroupId report in ProcessResponse
            // sees a finished object even during a sync operation.
            if (Files.Count == 0)
                Complete = true;

            // Cleared before Start so the next batch begins empty and the next reply cannot match
            // ids from this one.
            BatchFiles.Clear();
            if (Files.Count > 0)
                Start();
            else if (!_inSyncOperation)
                Complete = true;
        }
        /// <summary>
        /// Applies one server reply according to Interface. A Status of 1 means success. On failure
        /// outside a sync operation the Message is logged, while inside one the server's Error code
        /// goes to SetLastError. Most cases then call Start for the next queued item or set
        /// Complete. After the switch a sync operation is released once Files is empty, and file
        /// commands report their GroupId once Complete. CError with a Win32 code is rethrown; every
        /// other error is logged and passed to HandleSyncError.
        /// </summary>
        public void ProcessResponse(XmlElement response)
        {
            try
            {
                switch (Interface)
                {
                    case eInterface.ADD_FILE:
                        int statusVal = Int32.Parse(response.GetAttribute("Status"));
                        if (statusVal == 1)
                        {
                            // The local version fields take the server version so the next
                            // comparison sees the file as in sync.
                            _file.Version = Int32.Parse(response.GetAttribute("Version"));
                            _file.LocalVersion = _file.Version;
                            _file.LocalModifiedDate = _file.ModifiedDate;
                            _file.LocalCheckSum = _file.CheckSum;

                            // Assigns the correct unique id (when tying from dbtest)
                            ulong newUniqueId = ulong.Parse(response.GetAttribute("NewUniqueId"));

                            _fileManager.OnNewFileCreated(_file, newUniqueId);
                        }
                        else
                        {
                            // A rejected add removes the local record, so the file is treated as
                            // new again the next time it is detected.
                            _file.Delete(true);

                            if (!_inSyncOperation)
                            {
                                if (Files.Count == 0)
                                    Complete = true;
                                Logger.Add("Server failed to add file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"), true);
                            }
                            else
                            {
                                _eventManager.SetLastError((P2PError)Int32.Parse(response.GetAttribute("Error")));
                            }
                        }

                        // Tells the Windows shell the item changed so its displayed state is
                        // refreshed.
                        Utilities.SHChangeNotifyIfExists(WinAPI.HChangeNotifyEventID.SHCNE_UPDATEITEM,
                            WinAPI.HChangeNotifyFlags.SHCNF_PATHW, _file.GetFullPathName());

                        // Checked only after a successful add, because a rejected file has no
                        // server entry to remove.
                        if (statusVal == 1 && !System.IO.File.Exists(_file.GetFullPathName()))
                        {
                            Logger.DebugOutput("Just updated server for new file " + _file.GetFullPathName() + " but it no longer exists.  Sending delete for it.");
                            FolderChange folderChange = _eventManager.GetFolderChange(_file.TeamUniqueId);
                            if (folderChange != null)
                            {
                                folderChange.AddModifiedItem(_file.Filename, FileNotifyAction.FILE_ACTION_REMOVED);
                            }
                        }

                        // Cleared so the next CreateAddFileRequest cannot reuse this file when its
                        // queue is empty.
                        _file = null;

                        // start the next file if exists
                        if (Files.Count > 0)
                            Start();
                        else if (!_inSyncOperation)
                            Complete = true;

                        break;

                    case eInterface.ADD_FILES:
                        ProcessAddFilesResponse(response);
                        break;

                    // On success a folder with the returned UniqueId is reused or created, filled
                    // from _fileInfo, indexed and saved, then checked on disk. On failure in a
                    // sync operation the remaining Files are dropped so the sync event can be set.
                    case eInterface.ADD_FOLDER:
                        // get the new unique ID for the parent folder and insert the row into the DB
                        if (Int32.Parse(response.GetAttribute("Status")) == 1)
                        {
                            // The server id may already be known locally, and reusing that Folder
                            // object avoids a second object for the same id.
                            Folder newFolder = _fileManager.GetFolder(ulong.Parse(response.GetAttribute("UniqueId")));
                            if (newFolder == null)
                                newFolder = new Folder(_eventManager, _fileManager);

                            newFolder.UniqueId = ulong.Parse(response.GetAttribute("UniqueId"));
                            newFolder.Name = _fileInfo.Filename;
                            newFolder.TeamUniqueId = _fileInfo.TeamUniqueId;
                            Team team = _eventManager.WorkspaceManager.GetTeam(_fileInfo.TeamUniqueId);
                            if (team != null)
                                newFolder.SharePath = team.SharePath;
                            // The short path depends on FullPath, so SharePath has to be set
                            // before this line.
                            newFolder.ShortPath = Utilities.GetShortFilename(newFolder.FullPath());

                            // The folder is indexed under its new id before Save writes it to the
                            // database.
                            _fileManager.UpdateFolderIndex(newFolder);

                            newFolder.Save();

                            // A name recorded through RenameOnResponse means the folder was
                            // renamed while its add was in flight; now that the id is known, the
                            // rename goes out through a separate ServerUpdate started by the file
                            // manager.
                            if (!String.IsNullOrEmpty(_renamedItem.Name))
                            {
                                RenamedItemArray renamedItems = new RenamedItemArray();
                                _renamedItem.UniqueId = newFolder.UniqueId;
                                renamedItems.Add(_renamedItem);
                                _fileManager.StartMultipleServerUpdate(renamedItems, eInterface.RENAME_FOLDER, _teamUniqueId);
                            }

                            if (!System.IO.Directory.Exists(newFolder.FullPath()))
                            {
                                Logger.Add("Just updated server for new folder " + _fileInfo.Filename + " but it no longer exists.  Sending delete for it.", true);
                                FolderChange folderChange = _eventManager.GetFolderChange(newFolder.TeamUniqueId);
                                if (folderChange != null)
                                {
                                    folderChange.AddModifiedItem(_fileInfo.Filename, FileNotifyAction.FILE_ACTION_REMOVED);
                                }
                            }
                        }
                        else
                        {
                            if (!_inSyncOperation)
                            {
                                if (Files.Count == 0)
                                    Complete = true;
                                Logger.Add("Server failed to add folder " + _fileInfo.Filename + ". " + response.GetAttribute("Message"), true);
                            }
                            else
                            {
                                // Dropping the remaining folders ends this operation with the
                                // error, so the generic close below can release the waiter.
                                Files.Clear();
                                _eventManager.SetLastError((P2PError)Int32.Parse(response.GetAttribute("Error")));
                            }
                        }

                        // start the next file if exists
                        if (Files.Count > 0)
                            Start();
                        else if (!_inSyncOperation)
                            Complete = true;

                        break;

                    case eInterface.DELETE_FOLDER:
                        // On success the local Folder record for _fileInfo.UniqueId is deleted if
                        // it exists; on failure the local record stays.
                        if (Int64.Parse(response.GetAttribute("Status")) == 1)
                        {
                            Folder folder = _fileManager.GetFolder(_fileInfo.UniqueId);
                            if (folder != null)
                            {
                                folder.Delete();
                            }
                        }
                        else
                        {
                            if (!_inSyncOperation)
                            {
                                if (Files.Count == 0)
                                    Complete = true;
                                Logger.Add("Server failed to delete folder " + _fileInfo.Filename + ". " + response.GetAttribute("Message"), true);
                            }
                            else
                            {
                                _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                            }
                        }

                        // start the next folder if exists
                        if (Files.Count > 0)
                            Start();
                        else if (!_inSyncOperation)
                            Complete = true;

                        break;

                    case eInterface.UPDATE_FILE:
                        // The status is read first, but UpdateInProgress is cleared whatever the
                        // status, so the file can be picked up again later.
                        long iStatus2 = Int64.Parse(response.GetAttribute("Status"));
                        if (_file == null)
                        {
                            // When Start was not given a file, the record is loaded by the id
                            // stored in _fileInfo.
                            _fileManager.GetFile(out _file, _fileInfo.UniqueId);
                        }
                        _file.UpdateInProgress = false;
                        if (iStatus2 != 1)
                        {
                            if (!_inSyncOperation)
                            {
                                Complete = true;
                                Logger.Add("Server failed to update file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"), true);
                                // A rejected update outside a sync operation backs the local file
                                // up as a conflict, and break skips the remaining Files. Inside a
                                // sync operation the code below still runs HandlePostServerUpdate.
                                _file.BackupDueToConflict();
                                break;
                            }
                            else
                            {
                                _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                            }
                        }

                        // Set only when the request asked the server to store the content.
                        if (_storingFiles)
                            _file.SyncStore = true;

                        // When the file says the post-update step did not settle it, its path is
                        // queued again, and the Start below sends another update for it.
                        if (!_file.HandlePostServerUpdate(Int32.Parse(response.GetAttribute("Version"))))
                            Files.AddLast(_file.GetFullPathName());

                        // update the next item
                        if (Files.Count > 0)
                            Start();
                        else if (!_inSyncOperation)
                            Complete = true;
                        break;

                    case eInterface.CHECK_OUT_IN:
                        {
                            // check for errors from the server
                            long iStatus = Int64.Parse(response.GetAttribute("Status"));
                            if (iStatus != 1)
                            {
                                if (!_inSyncOperation)
                                {
                                    Complete = true;
                                    if (_fileInfo.CheckOut)
                                        Logger.Add("Server failed to check out file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"), true);
                                    else
                                        Logger.Add("Server failed to check in file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"), true);

                                    return;
                                }
                                else
                                {
                                    _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                                }
                            }

                            File file;
                            _fileManager.GetFile(out file, _fileInfo.UniqueId);

                            // Update the DB with the new file attribute
                            if (_fileInfo.CheckOut)
                            {
                                file.CheckOutUserUniqueId = _eventManager.Settings.UserUniqueId;
                                Utilities.SetReadOnly(file.GetFullPathName(), false);
                            }
                            else
                            {
                                // On check-in the owner is cleared and the file takes the server
                                // version and the modified date that was sent.
                                file.CheckOutUserUniqueId = 0;
                                file.Version = Int32.Parse(response.GetAttribute("Version"));
                                file.LocalVersion = file.Version;
                                file.ModifiedDate = _fileInfo.ModifiedDate;
                            }

                            file.Save();

                            // The shell is told the item changed so its displayed state is
                            // refreshed.
                            Utilities.SHChangeNotifyIfExists(WinAPI.HChangeNotifyEventID.SHCNE_UPDATEITEM,
                                WinAPI.HChangeNotifyFlags.SHCNF_PATHW, file.GetFullPathName());
                        }
                        break;

                    case eInterface.DELETE_FILE:
                        {
                            // Inside a sync operation a failure only records the error, and the
                            // local record is still deleted below.
                            if (Int64.Parse(response.GetAttribute("Status")) != 1)
                            {
                                if (!_inSyncOperation)
                                {
                                    if (FileUniqueIds.Count == 0)
                                    {
                                        Logger.Add("ServerUpdate.DELETE_FILE - Server failed to delete file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"), true);
                                        // A failure on the last queued id is logged and stops
                                        // here. Failures that still have ids queued keep the
                                        // local record and go on with the next id.
                                        return;
                                    }
                                    Start();
                                    return;
                                }
                                else
                                {
                                    _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                                }
                            }

                            // A record that cannot be found was already removed locally, so only
                            // the Delete is skipped and the queue still moves on.
                            bool ok = true;
                            if (_file == null)
                            {
                                ok = _fileManager.GetFile(out _file, _fileInfo.UniqueId);
                                if (!ok)
                                {
                                    // file was deleted already just continue
                                }
                                else
                                {
                                    ok = true;
                                }
                            }
                            else
                            {
                                ok = true;
                            }

                            if (ok)
                            {
                                _file.Delete(true);
                            }

                            // Cleared so CreateDeleteFileRequest loads the next record by id.
                            _file = null;

                            // update the next file to be deleted                                
                            if (FileUniqueIds.Count > 0)
                                Start();
                            else if (!_inSyncOperation)
                                Complete = true;
                        }
                        break;

                    case eInterface.DELETE_FILES:
                        {
                            // ErrorFiles uses the same format as the request: ids written as 16
                            // hex digits with no separator. For example,
                            // "00000000000000AB0000000000000010" gives 171 and 16, and an empty
                            // attribute gives no failures.
                            var sErrorFiles = response.GetAttribute("ErrorFiles");
                            var files = new List<ulong>();
                            while (sErrorFiles.Length > 0)
                            {
                                ulong file = Convert.ToUInt64(sErrorFiles.Substring(0, 16), 16);
                                files.Add(file);
                                sErrorFiles = sErrorFiles.Substring(16);
                            }

                            // Except also removes duplicates, so each sent id that the server did
                            // not reject is deleted locally once.
                            foreach (var fileUniqueId in FilesToDelete.Except(files))
                            {
                                File file;
                                if (_fileManager.GetFile(out file, fileUniqueId))
                                {
                                    file.Delete(true);
                                }
                            }
                            // Cleared so the next batch starts empty; ids still in FileUniqueIds
                            // are sent by the Start below.
                            FilesToDelete.Clear();

                            // update the next file to be deleted
                            if (FileUniqueIds.Count > 0)
                                Start();
                            else if (!_inSyncOperation)
                                Complete = true;

                            break;
                        }

                    case eInterface.RENAME_FILE:
                        {
                            // The reply is applied only when the file is still known locally;
                            // either way the next queued rename is started below.
                            long iStatus = Int64.Parse(response.GetAttribute("Status"));
                            File file1;
                            if (_fileManager.GetFile(out file1, _fileInfo.UniqueId))
                            {
                                if (iStatus != 1)
                                {
                                    if (!_inSyncOperation)
                                    {
                                        // Marking the file SyncRequired lets a later sync repair
                                        // the name. The CError thrown next is caught at the end of
                                        // this method, which logs it.
                                        file1.SyncStatus = FileSyncStatus.SyncRequired; // needs to sync with the server
                                        file1.Save();

                                        throw new CError("ServerUpdate.RENAME_FILE", "Server failed to rename file " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
                                    }
                                    else
                                    {
                                        _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                                        if (!String.IsNullOrEmpty(lastRename.newName) && !String.IsNullOrEmpty(lastRename.oldName))
                                        {
                                            // Renames the disk file from the name just requested
                                            // back to the name it had before, using the paths
                                            // saved by RememberRenamedItem.
                                            IOFile.Rename(lastRename.newName, lastRename.oldName, 0, false);
                                            Logger.DebugOutput("Rolled back file name from " + lastRename.newName + " to " + lastRename.oldName + " due to failed rename");
                                        }
                                    }
                                }
                                else
                                {
                                    // The server-confirmed name becomes the record name, and the
                                    // short name is recomputed from the new full path.
                                    file1.Filename = _fileInfo.Filename;
                                    file1.ShortFilename = Utilities.GetShortFilename(file1.GetFullPathName());

                                    // locally changed?
                                    if (file1.SyncStatus == FileSyncStatus.InSync &&
                                        file1.LocalModifiedDate != file1.GetLocalModifiedDateFromDisk() &&
                                        IOFile.GetExtension(file1.Filename) != ".xls")
                                    {
                                        // Content changed on disk since the last sync, so a
                                        // modification is queued; files with the .xls extension
                                        // are excluded from this check.
                                        Logger.DebugOutput("Just renamed file on server, but it was updated in meantime, sending update");
                                        FolderChange folderChange = _eventManager.GetFolderChange(file1.TeamUniqueId);
                                        if (folderChange != null)
                                        {
                                            folderChange.AddModifiedItem(file1.Filename, FileNotifyAction.FILE_ACTION_MODIFIED);
                                        }
                                    }

                                    // locally renamed?
                                    if (file1.Filename != file1.LocalFilename && System.IO.File.Exists(file1.TeamSharePath + file1.LocalFilename))
                                    {
                                        // The disk name moved on again while this rename was in
                                        // flight, so another rename to the current local name is
                                        // queued, and the Start below sends it.
                                        Logger.DebugOutput("Just renamed file on server, but it was renamed again, sending another rename");
                                        RenamedItem renamedItem = new RenamedItem();
                                        renamedItem.UniqueId = file1.UniqueId;
                                        renamedItem.Name = file1.LocalFilename;
                                        renamedItem.TeamUniqueId = file1.TeamUniqueId;
                                        RenamedItems.Add(renamedItem);
                                    }

                                    file1.Save();
                                }
                            }

                            // do we need to update more files?
                            if (RenamedItems.Count > 0)
                                Start();
                            else if (!_inSyncOperation)
                                Complete = true;

                            break;
                        }

                    case eInterface.RENAME_FOLDER:
                        {
                            // Outside a sync operation a failure marks the object complete and
                            // throws, which the catch below logs. Inside one the error is recorded
                            // and the local folder is still renamed.
                            if (Int64.Parse(response.GetAttribute("Status")) != 1)
                            {
                                if (!_inSyncOperation)
                                {
                                    Complete = true;
                                    throw new CError("ServerUpdate.RENAME_FOLDER", "Server failed to rename or move folder " + _fileInfo.Filename + ". " + response.GetAttribute("Message"));
                                }
                                else
                                {
                                    _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                                }
                            }

                            // update the folder tables
                            Folder folder = _fileManager.GetFolder(_fileInfo.UniqueId);
                            // The local folder takes the requested name only when it is still
                            // known.
                            if (folder != null)
                                folder.Rename(_fileInfo.Filename);

                            // do we need to update more folders?
                            if (RenamedItems.Count > 0)
                                Start();
                            else if (!_inSyncOperation)
                                Complete = true;

                            break;
                        }

                    case eInterface.ADD_USER_ACCOUNT:
                        // On success the server's user and message ids and the entered profile are
                        // written to the stored options and to the in-memory settings. A local
                        // peer record and the main server connection are then created.
                        if (Int32.Parse(response.GetAttribute("Status")) == 1)
                        {
                            ulong iUserUniqueId = ulong.Parse(response.GetAttribute("UniqueId"));
                            // Stored so later message exchanges continue from the id the server
                            // handed out.
                            ulong nextMessageUniqueId = ulong.Parse(response.GetAttribute("NextMessageUniqueId"));
                            _eventManager.Settings.SetOption("NextMessageUniqueId", nextMessageUniqueId);
                            _eventManager.Settings.SetOption("UserUniqueId", iUserUniqueId);
                            _eventManager.Settings.SetOption("DeviceName", _userInfo.Device);
                            _eventManager.Settings.SetOption("UserName", _userInfo.Name);
                            _eventManager.Settings.SetOption("Email", _userInfo.Email);

                            // set the default trial finish date for the user
                            DateTime trialFinish = DateTime.Now + TimeSpan.FromDays(30);
                            // DateTime ticks are 100 ns units, so dividing by TicksPerMillisecond
                            // (10000) stores the trial end as milliseconds since year 1; for
                            // example, 10000 ticks become 1.
                            _eventManager.Settings.SetOption("TrialFinish", (ulong)(trialFinish.Ticks / TimeSpan.TicksPerMillisecond));

                            // update the settings cache
                            _eventManager.Settings.UserUniqueId = iUserUniqueId;
                            _eventManager.Settings.DeviceName = _userInfo.Device;
                            _eventManager.Settings.UserName = _userInfo.Name;
                            _eventManager.Settings.Email = _userInfo.Email;

                            if (_eventManager.Settings.Email.Contains("@vendor.example") && GetSettings().GetOptionInt("DontSendLogs") == 0)
                                Logger.NewLogCallback += _eventManager.OnNewLog;

                            // update the peer in the DB
                            PeerEntity localPeer = new PeerEntity();

                            localPeer.UniqueId = _eventManager.Settings.UserUniqueId;
                            localPeer.Email = _eventManager.Settings.Email;
                            localPeer.Username = _eventManager.Settings.UserName;
                            // The first local IP address is stored with the peer record.
                            localPeer.IPAddress1 = GetLocalIPAddress(1);
                            localPeer.Device = _userInfo.Device;

                            _eventManager.WorkspaceManager.CreateLocalPeer(localPeer);
                            // With the new user id saved, the normal server connection can now be
                            // created.
                            _eventManager.CreateServerConnection();
                        }
                        else
                        {
                            _eventManager.SetLastError((P2PError)Int32.Parse(response.GetAttribute("Error")));
                        }
                        break;

                    case eInterface.GET_TEAMS_AND_DEVICES:
                        if (Int64.Parse(response.GetAttribute("Status")) != 1)
                        {
                            _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                        }
                        else
                        {
                            // Return the XML Document back to the CAccountControl object
                            if (_xmlResponseDoc != null)
                            {
                                // Get the owner documents
                                XmlDocument response_root = response.OwnerDocument;
                                if (response_root != null)
                                    _xmlResponseDoc = response_root;
                            }
                        }
                        break;

                    case eInterface.CHECK_USER_ACCOUNT:
                        if (Int64.Parse(response.GetAttribute("Status")) != 1)
                        {
                            _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                        }
                        break;

                    case eInterface.CHANGE_TEAM_NAME:
                        // On success the local team takes the new name, is saved, and the GUI is
                        // told it changed.
                        if (Int64.Parse(response.GetAttribute("Status")) == 1)
                        {
                            Team team = _eventManager.WorkspaceManager.GetTeam(_teamInfo.UniqueId);

                            if (team != null)
                            {
                                team.Name = _teamInfo.Name;
                                team.Save();
                                team.UpdateGUI(EventType.TeamChanged);
                            }
                        }
                        else
                        {
                            _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                        }
                        break;

                    case eInterface.DELETE_TEAM:
                        // The GUI notification is sent after Delete, using the same in-memory team
                        // object.
                        if (Int64.Parse(response.GetAttribute("Status")) == 1)
                        {
                            var team = _eventManager.WorkspaceManager.GetTeam(_teamInfo.UniqueId);

                            if (team != null)
                            {
                                team.Delete();
                                team.UpdateGUI(EventType.TeamDeleted);
                            }
                        }
                        else
                        {
                            _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                        }
                        break;

                    case eInterface.LEAVE_TEAM_REQUEST:
                        // The GUI first hears that the current user's peer left the team, then the
                        // team is deleted locally.
                        if (Int64.Parse(response.GetAttribute("Status")) == 1)
                        {
                            var team = _eventManager.WorkspaceManager.GetTeam(_teamInfo.UniqueId);

                            if (team != null)
                            {
                                Peer peer;
                                if (_eventManager.WorkspaceManager.GetPeer(out peer, GetSettings().UserUniqueId))
                                {
                                    peer.UpdateGUI(EventType.PeerDeleted, team.UniqueId);
                                }

                                team.Delete();
                            }
                        }
                        else
                        {
                            _eventManager.SetLastError((P2PError)Int64.Parse(response.GetAttribute("Error")));
                        }
                        break;

                    case eInterface.DELETE_NOTSHARED:
                        // The NotShared row for _fileInfo.UniqueId is removed, and the
                        // ignored-object list is reloaded so memory matches the table.
                        long iDeleteStatus = Int64.Parse(response.GetAttribute("Status"));

                        // Assign to file DB object
                        var query = new Query(null);
                        var executeString = "Delete From NotShared Where UniqueId = " + _fileInfo.UniqueId.ToString();
                        query.Execute(executeString);

                        _eventManager.IgnoredObjects.LoadNotSharedObjects();
                        break;

                    case eInterface.FILES_SYNCED:
                        // set only the files that this client updated to have stored on the server, but not the
                        // ones other clients instructed to store
                        if (Int64.Parse(response.GetAttribute("Status")) == 0)
                        {
                            // A zero status is only logged; the files that were sent are still
                            // marked below.
                            Logger.Add("Server return 0 for FILES_SYNCED command", true);
                        }

                        bool started = false;
   						try
                        {
                            if (!Database.Connection.IsInTransaction)
                            {
                                Database.Connection.BeginTransaction();
                                started = true;
                            }

                            // Each file sent in this request no longer counts as stored: its size
                            // is taken off BytesStoredOnServer, with a floor of zero. For example,
                            // 500 stored and a 150-byte file leave 350, while 100 stored and a
                            // 150-byte file leave 0.
                            foreach (ulong uniqueId in _processedObjects)
                            {
                                File file;
                                if (_fileManager.GetFile(out file, uniqueId))
                                {
                                    if (_eventManager.Server.BytesStoredOnServer < file.FileSize)
                                        _eventManager.Server.BytesStoredOnServer = 0;
                                    else
                                        _eventManager.Server.BytesStoredOnServer -= file.FileSize;

                                    file.Stored = false;
                                    file.Save();
                                }
                            }
                            // Commit only if this method began the transaction, as in
                            // ProcessAddFilesResponse.
                            if (started)
                            {
                                Database.Connection.Commit();
                            }
                        }
                        catch (Exception)
                        {
                            // Rolled back and not rethrown, so the next batch of ids is still
                            // started.
                            if (started)
                            {
                                Database.Connection.Rollback();
                            }
                        }

                        // start the next file                        
                        if (FileUniqueIds.Count > 0)
                            Start();
                        else if (!_inSyncOperation)
                            Complete = true;

                        break;

                    default:
                        break;
                }

                // Generic Close for Sync Operations
                if (_inSyncOperation)
                    if (Files.Count == 0)
                        _syncEvent.Set();

                // we want to find have files been processed and update the timestamp on server accordingly
                switch (Interface)
                {
                    case eInterface.ADD_FILE:
                    case eInterface.UPDATE_FILE:
                    case eInterface.DELETE_FILE:
                    case eInterface.DELETE_FILES:
                    case eInterface.ADD_FILES:
                        // Reported only once the object is Complete; GroupId then drops to 0 so a
                        // later response cannot report the group again.
                        if (GroupId != 0 && Complete)
                        {
                            _fileManager.OnServerUpdateFinished(GroupId);
                            GroupId = 0;
                        }
                        break;
                }
            }

            catch (CError e)
            {
                // As in OnFire, only Win32 errors reach the caller.
                if (e.GetWin32ExceptionCode() != 0)
                {
                    e.AppendToWhere("ServerUpdate.ProcessResponse()");
                    throw;
                }

                e.AppendToWhere("ServerUpdate.ProcessResponse()");
                Logger.Add(e.GetMessage(), true);
                Logger.Add(e.GetWhere(), true);
                HandleSyncError(e);
            }
            catch (Exception e)
            {
                CError error = new CError();
                error.SetMessage(e.Message);
                error.AppendToWhere("ServerUpdate.ProcessResponse()");
                Logger.Add(error.GetMessage(), true);
                HandleSyncError(error);
            }
        }

        // synchronous calls from user actions
        public bool ConnectToServer()
        {
            // Returns false without connecting when no server address can be built. Each
            // connection gets a fresh index, and the proxy is forced when the ProxyServerForced
            // option is "1".
            if (_eventManager.CreateServerAddress())
            {
                Index = ConnectionManager.Instance.GetNextConnectionIndex();
                DoProxyConnect = ((_eventManager.Settings.GetOption("ProxyServerForced") == "1") ? true : false);
                return ServerConnect(new Connection.Callback());
            }

            return false;
        }
        /// <summary>
        /// Outside a sync operation a disconnect only marks this object as complete.
        /// </summary>
        public override void OnDisconnect()
        {
            // check if cancel is requested
            if (!_inSyncOperation) // sendUpdate session never started
            {
                // No caller is waiting, so finishing the object is enough.
                Complete = true;
            }
            else if (!_syncEvent.WaitOne(0))
            {
                // WaitOne(0) only tests the handle without blocking. A waiter not yet released
                // gets ServerTransactionDisconnected so it does not wait for the full timeout.
                _eventManager.SetLastError(P2PError.ServerTransactionDisconnected);
                _syncEvent.Set();
            }

            // the connection is lost, so we probably didn't store in Updatefile's UpdateInprogress
            if (Interface == eInterface.UPDATE_FILE)
            {
                // The update was interrupted, so the flag is cleared to let the file be sent
                // again.
                if (_file != null)
                {
                    _file.UpdateInProgress = false;
                }
            }
        }
        public void OnServerDisconnect()
        {
            OnDisconnect();
        }
        /// <summary>
        /// Runs this object's work on the main thread and blocks until it reports back. The
        /// connection check can be skipped for commands that open their own connection. The last
        /// error is reset to Success, a fresh manual-reset handle is created, and
        /// StartMainThreadWork is queued. The wait lasts waitTime milliseconds, or MaxMethodWait
        /// when 0, while window messages keep being processed. Returns true only if no step changed
        /// the last error.
        /// </summary>
        public bool PerformSyncOperation(bool checkIfConnected = true, /*milliseconds*/int waitTime = 0)
        {
            if (checkIfConnected && !_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return false;
            }

            _inSyncOperation = true;
            _eventManager.SetLastError(P2PError.Success);

            _syncEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

            // Found by name through reflection; renaming StartMainThreadWork makes GetMethod
            // return null.
            MethodBase method = typeof(ServerUpdate).GetMethod("StartMainThreadWork");
            CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, method, this);
            _eventManager.AsyncCallInThread(packet);


            // waited too long and no response, should be some error
            if (waitTime == 0)
                waitTime = GetSettings().MaxMethodWait;

            if (!Utilities.LormevioWait(_syncEvent, waitTime, _eventManager.GuiWorkerComm.ProcessWindowsMessagesDuringSyncOperation))
            {
                // A timeout overwrites the last error, so the method returns false even if a reply
                // arrives later.
                _eventManager.SetLastError(P2PError.ServerTimeout);
            }

            // Cleared after the wait, so a reply that arrives late takes the non-synchronous
            // paths.
            _inSyncOperation = false;

            return (_eventManager.GetLastError() == P2PError.Success);
        }

        /// <summary>
        /// Runs on the main thread. The account commands always register themselves and open their
        /// own connection. Team commands, GET_TEAMS_AND_DEVICES and ADD_FOLDER send at once when
        /// the event manager is connected, and open their own connection otherwise. Everything else
        /// starts at once. A failed connect releases a synchronous waiter without waiting for the
        /// timeout.
        /// </summary>
        public override void StartMainThreadWork()
        {
            try
            {
                switch (Interface)
                {
                    case eInterface.ADD_USER_ACCOUNT:
                    case eInterface.CHECK_USER_ACCOUNT:
                        // Registered before connecting so the event manager can drive this object
                        // once the connection exists.
                        _eventManager.PushBack(this);
                        if (!ConnectToServer())
                            if (_syncEvent != null && _inSyncOperation)
                                _syncEvent.Set();
                        break;
                    case eInterface.LEAVE_TEAM_REQUEST:
                    case eInterface.DELETE_TEAM:
                    case eInterface.GET_TEAMS_AND_DEVICES:
                    case eInterface.ADD_FOLDER:
                        if (_eventManager.IsConnected())
                        {
                            Start();
                        }
                        else
                        {
                            _eventManager.PushBack(this);
                            if (!ConnectToServer())
                                if (_syncEvent != null && _inSyncOperation)
                                    _syncEvent.Set();
                        }
                        break;
                    default:
                        Start();
                        break;
                }
            }
            catch (CError e)
            {
                if (e.GetWin32ExceptionCode() != 0)
                {
                    e.AppendToWhere("ServerUpdate.StartMainThreadWork()");
                    throw;
                }
                e.AppendToWhere("ServerUpdate.StartMainThreadWork()");
                Logger.Add(e.GetMessage(), true);
                Logger.Add(e.GetWhere(), true);
                HandleSyncError(e);
            }
            catch (Exception e)
            {
                Logger.Add(e.Message, true);
                Logger.Add(e.StackTrace, true);

                // Other exceptions are logged with their stack trace and passed on as a CError
                // with code 0.
                CError error = new CError("ServerUpdate.StartMainThreadWork", 0);
                HandleSyncError(error);
            }
        }

        public bool InSyncOperation()
        {
            return _inSyncOperation;
        }
        /// <summary>
        /// Interfaces without a case here, such as GET_TEAMS_AND_DEVICES or FILES_SYNCED, report
        /// "Unknown Interface".
        /// </summary>
        public String InterfaceName()
        {
            switch (Interface)
            {
                case eInterface.ADD_FILE:
                    return "ADD_FILE";
                case eInterface.ADD_FILES:
                    return "ADD_FILES";
                case eInterface.ADD_FOLDER:
                    return "ADD_FOLDER";
                case eInterface.UPDATE_FILE:
                    return "UPDATE_FILE";
                case eInterface.CHECK_OUT_IN:
                    return "CHECK_OUT_IN";
                case eInterface.DELETE_FILE:
                    return "DELETE_FILE";
                case eInterface.DELETE_FILES:
                    return "DELETE_FILES";
                case eInterface.RENAME_FILE:
                    return "RENAME_FILE";
                case eInterface.RENAME_FOLDER:
                    return "RENAME_FOLDER";
                case eInterface.DELETE_FOLDER:
                    return "DELETE_FOLDER";
                case eInterface.ADD_USER_ACCOUNT:
                    return "ADD_USER_ACCOUNT";
                case eInterface.LEAVE_TEAM_REQUEST:
                    return "LEAVE_TEAM_REQUEST";
                case eInterface.DELETE_NOTSHARED:
                    return "DELETE_NOTSHARED";
                default:
                    return "Unknown Interface";
            }
        }
        public void SetXmlResponseDoc(XmlDocument doc) { _xmlResponseDoc = doc; }
        /// <summary>
        /// Only affects an object working for the given team. Emptying its queue means no further
        /// request goes out after the reply now pending, which is still processed.
        /// </summary>
        public void Stop(ulong teamUniqueId)
        {
            // if this is the command to clear then do it
            if (teamUniqueId == _teamUniqueId)
            {
                switch (Interface)
                {
                    case eInterface.DELETE_FILE:
                        // clear all files
                        FileUniqueIds.Clear();
                        break;
                    case eInterface.DELETE_FOLDER:
                    case eInterface.ADD_FILE:
                    case eInterface.ADD_FOLDER:
                    case eInterface.ADD_FILES:
                        Files.Clear();
                        break;
                }
            }
        }
        /// <summary>
        /// Looks for a pending rename with this name in the item being sent and then in the queue.
        /// Item2 is the matching UniqueId. Item1 is true only when this object renames files, so a
        /// folder match returns (false, id) and no match returns (false, 0).
        /// </summary>
        public Tuple<bool, ulong> GetRenamedItemInQueueUniqueId(ulong teamUniqueId, String name)
        {
            if (Interface != eInterface.RENAME_FILE && Interface != eInterface.RENAME_FOLDER)
                return new Tuple<bool, ulong>(false, 0);

            if (_fileInfo.Filename == name && teamUniqueId == _fileInfo.TeamUniqueId)
                return new Tuple<bool, ulong>(Interface == eInterface.RENAME_FILE, _fileInfo.UniqueId);

            foreach (RenamedItem it in RenamedItems)
            {
                if (it.Name == name && teamUniqueId == it.TeamUniqueId)
                    return new Tuple<bool, ulong>(Interface == eInterface.RENAME_FILE, it.UniqueId);
            }

            return new Tuple<bool, ulong>(false, 0);
        }
        // for renaming/deleting/updating, we need to make sure the command for that file exists in our queue
        public bool HasRenamedItemInQueue(ulong uniqueId)
        {
            // Matches by id against the item being sent and every queued rename.
            if (Interface != eInterface.RENAME_FILE && Interface != eInterface.RENAME_FOLDER)
                return false;

            if (_fileInfo.UniqueId == uniqueId)
                return true;

            foreach (RenamedItem it in RenamedItems)
            {
                if (it.UniqueId == uniqueId)
                    return true;
            }

            return false;
        }
        #endregion
        #region PRIVATE FUNCTIONS
        /// <summary>
        /// Does nothing outside a sync operation, where the caller's logging is the only handling.
        /// Inside one the error code becomes the last error and the waiting PerformSyncOperation is
        /// released.
        /// </summary>
        private void HandleSyncError(CError error)
        {
            // if in sync operation, send the result back
            if (_inSyncOperation)
            {
                int iExceptionCode = error.GetError();
                _eventManager.SetLastError((P2PError)iExceptionCode);
                _syncEvent.Set();
            }
        }
        private void Execute()
        {
        }

        /// <summary>
        /// Takes the next path from Files, dropping every path OnNewFileDetected rejects. The
        /// method marks the object complete and returns false if none is left. With an empty queue
        /// it sends the file given to Start, or the one named in _fileInfo. A new file is always
        /// sent as version 0.
        /// </summary>
        private bool CreateAddFileRequest(XmlElement request)
        {
            request.SetAttribute("Command", "AddFile");
            if (Files.Count > 0)
            { // find a valid file entry
                while (Files.Count > 0 && !_fileManager.OnNewFileDetected(out _file, Files.First.Value))
                {
                    Files.RemoveFirst();
                    if (Files.Count == 0)
                    {
                        Complete = true;
                        return false;
                    }
                }
                if (_file == null)
                {
                    Complete = true;
                    return false;
                }

                // Only the accepted path is removed here; the rejected ones were removed inside
                // the loop.
                if (Files.Count > 0)
                    Files.RemoveFirst();

                // The file object is kept around so it can be updated once we get the response from the server.
                _fileInfo.Filename = _file.Filename;
                _fileInfo.ModifiedDate = _file.ModifiedDate;
                _fileInfo.CheckSum = _file.CheckSum;
                _fileInfo.FileSize = _file.FileSize;
                _fileInfo.TeamUniqueId = _file.TeamUniqueId;
                _fileInfo.UniqueId = 0; // no unique id for new file
            }

            // Loaded by name when neither Start nor the queue supplied a file object.
            if (_file == null)
                _fileManager.GetFile(out _file, _fileInfo.Filename);

            request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
            request.SetAttribute("Filename", _file.Filename);
            request.SetAttribute("ModifiedDate", _fileInfo.ModifiedDate);
            request.SetAttribute("Version", "0");
            request.SetAttribute("FileSize", _fileInfo.FileSize.ToString());
            request.SetAttribute("CheckSum", _fileInfo.CheckSum);
            request.SetAttribute("TeamUniqueId", _fileInfo.TeamUniqueId.ToString());
            return true;
        }
        /// <summary>
        /// Takes the next path that still exists as a directory, dropping any that do not. The path
        /// is turned into a name relative to its team's share path. For example, share "C:\Share\"
        /// and path "C:\Share\docs\" give "docs". A path with no team ends the object and sends
        /// nothing.
        /// </summary>
        private bool CreateAddFolderRequest(XmlElement request)
        {
            request.SetAttribute("Command", "AddFolder");
            if (Files.Count > 0)
            { // find a valid file entry
                while (Files.Count > 0 && !System.IO.Directory.Exists(Files.First.Value))
                {
                    Files.RemoveFirst();
                    if (Files.Count == 0)
                    {
                        Complete = true;
                        return false;
                    }
                }
                if (Files.Count == 0)
                {
                    Complete = true;
                    return false;
                }

                String folderPath = Utilities.RemoveLastSlash(Files.First.Value);
                // The separator is added back after trimming so the path matches a share path that
                // ends in one.
                Team team = _eventManager.WorkspaceManager.GetTeamFromPath(folderPath + Utilities.DirectorySeparator);
                if (team != null)
                {
                    _fileInfo.Filename = folderPath.Substring(team.SharePath.Length);
                    _fileInfo.TeamUniqueId = team.UniqueId;
                    _fileInfo.UniqueId = 0; // no unique id for new file

                    if (Files.Count > 0)
                        Files.RemoveFirst();
                }
                else
                {
                    Complete = true;
                    return false;
                }
            }

            request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
            // Forward slashes are sent as backslashes, as in the other file and folder requests.
            request.SetAttribute("Folder", _fileInfo.Filename.Replace('/', '\\'));
            request.SetAttribute("TeamUniqueId", _fileInfo.TeamUniqueId.ToString());

            return true;
        }
        /// <summary>
        /// Takes the next queued path and makes it relative to this object's team share path. The
        /// folder's UniqueId is looked up locally, and 0 is sent when no local folder is known.
        /// With an empty queue the name and id already in _fileInfo are sent.
        /// </summary>
        private bool CreateDeleteFolderRequest(XmlElement request)
        {
            request.SetAttribute("Command", "DeleteFolder");
            if (Files.Count > 0)
            { // find a valid file entry
                // grab the file of the list
                String path = Files.First.Value;
                _fileInfo.Filename = path.Substring(_team.SharePath.Length);

                Folder folder = _fileManager.GetFolder(_team.SharePath + _fileInfo.Filename);

                _fileInfo.TeamUniqueId = _team.UniqueId;
                _fileInfo.UniqueId = 0; // no unique id for new file
                if (folder != null)
                    _fileInfo.UniqueId = folder.UniqueId;

                if (Files.Count > 0)
                    Files.RemoveFirst();
            }

            // The request is still sent; the check only logs when a folder being deleted is still
            // on disk.
            if (System.IO.Directory.Exists(_team.SharePath + _fileInfo.Filename))
            {
                Logger.Add("Sent delete message for a directory that exists; possibly a bug?", true);
            }

            request.SetAttribute("UniqueId", _fileInfo.UniqueId.ToString());
            request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
            request.SetAttribute("Filename", _fileInfo.Filename.Replace('/', '\\'));
            request.SetAttribute("TeamUniqueId", _fileInfo.TeamUniqueId.ToString());

            return true;
        }
        /// <summary>
        /// Takes the next path that the file manager knows and lets the file prepare itself with
        /// HandlePreServerUpdate. The request carries the last synced date, checksum and version
        /// together with the size read from disk now. With an empty queue the file from Start or
        /// _fileInfo is used.
        /// </summary>
        private bool CreateUpdateFileRequest(XmlElement request)
        {
            if (Files.Count > 0)
            { // find a valid file entry
                while (!_fileManager.GetFile(out _file, Files.First.Value))
                {
                    Files.RemoveFirst();
                    if (Files.Count == 0)
                    {
                        Complete = true;
                        return false;
                    }
                }
                if (_file == null)
                {
                    Complete = true;
                    return false;
                }

                while (!_file.HandlePreServerUpdate())
                {
                    Files.RemoveFirst();
                    if (Files.Count == 0)
                    {
                        Complete = true;
                        return false;
                    }
                }

                if (Files.Count > 0)
                    Files.RemoveFirst();

                if (_file == null)
                {
                    Complete = true;
                    return false;
                }

                _fileInfo.Filename = _file.Filename;
                _fileInfo.ModifiedDate = _file.LocalModifiedDate;
                _fileInfo.CheckSum = _file.LocalCheckSum;
                // The size is read from disk at request time, not taken from the record.
                _fileInfo.FileSize = IOFile.GetSize(_file.GetFullPathName());
                _fileInfo.TeamUniqueId = _file.TeamUniqueId;
                _fileInfo.UniqueId = _file.UniqueId; // unique identify to update the db
                _fileInfo.Version = _file.LocalVersion;
                _fileInfo.DiffFileSize = 0;
            }

            if (_file == null)
                _fileManager.GetFile(out _file, _fileInfo.Filename);

            request.SetAttribute("Command", "UpdateFile");
            // Content is stored on the server only when the team stores files, the content changed
            // since the last sync and the size is under 52428800 bytes. For example, 10000000
            // bytes with a changed checksum send "1", and 60000000 bytes send "0".
            _storingFiles = _eventManager.WorkspaceManager.ShouldStoreFile(_teamUniqueId) && _fileInfo.CheckSum != _file.CheckSum && _fileInfo.FileSize < 52428800L;
            request.SetAttribute("SyncStore", _storingFiles ? "1" : "0");
            request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
            request.SetAttribute("FileUniqueId", _fileInfo.UniqueId.ToString());
            request.SetAttribute("ModifiedDate", _fileInfo.ModifiedDate);
            request.SetAttribute("Version", _fileInfo.Version.ToString());
            request.SetAttribute("FileSize", _fileInfo.FileSize.ToString());
            request.SetAttribute("DiffFileSize", _fileInfo.DiffFileSize.ToString());
            request.SetAttribute("CheckSum", _fileInfo.CheckSum);
            // The team id comes from the object's team, not from _fileInfo.
            request.SetAttribute("TeamUniqueId", _team.UniqueId.ToString());
            return true;
        }
        /// <summary>
        /// Pops the next queued id and clears _file so the record is loaded by that id. With an
        /// empty queue the id already in _fileInfo is used. A file checked out by another user is
        /// not sent: the refusal is logged when that peer is known, and false makes Start return
        /// without a request.
        /// </summary>
        private bool CreateDeleteFileRequest(XmlElement request)
        {
            if (FileUniqueIds.Count > 0)
            {
                _file = null;
                _fileInfo.UniqueId = FileUniqueIds.First.Value;
                FileUniqueIds.RemoveFirst();
            }

            if (_file == null)
                _fileManager.GetFile(out _file, _fileInfo.UniqueId);

            if (_file.CheckOutUserUniqueId != 0 && _file.CheckOutUserUniqueId != GetSettings().UserUniqueId)
            {
                Peer peer;
                if (_eventManager.WorkspaceManager.GetPeer(out peer, _file.CheckOutUserUniqueId))
                {
                    Logger.Add("Unable to delete '" + IOFile.GetNameOnly(_file.Filename) + "' because it is checked out by " + peer.UsernameAndDevice(), true);
                }
                return false;
            }

            request.SetAttribute("Command", "DeleteFile");
            request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
            request.SetAttribute("FileUniqueId", _file.UniqueId.ToString());
            request.SetAttribute("TeamUniqueId", _file.TeamUniqueId.ToString());
            // The local version is sent with the delete.
            request.SetAttribute("Version", _file.Version.ToString());
            return true;
        }
		/// <summary>
		/// Builds one batch of up to 90 ids, each as 16 uppercase hex digits; for example 255 is
		/// written as "00000000000000FF". Files checked out by another user and ids the file
		/// manager does not know are left out. Returns false when the batch is empty, so Start
		/// sends nothing.
		/// </summary>
		private bool CreateDeleteFilesRequest(XmlElement request)
		{
			request.SetAttribute("Command", "DeleteFiles");
			request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
			request.SetAttribute("TeamUniqueId", _teamUniqueId.ToString());

            var stringBuilder = new StringBuilder();
            UInt64 count = 0;
            FilesToDelete.Clear();

            var processedUIDs = new List<ulong>();
            foreach (ulong fileUniqueId in FileUniqueIds)
            {
                File file;
                if (_fileManager.GetFile(out file, fileUniqueId))
                {
                    if (file.CheckOutUserUniqueId != 0 && file.CheckOutUserUniqueId != GetSettings().UserUniqueId)
                    {
                        Peer peer;
                        if (_eventManager.WorkspaceManager.GetPeer(out peer, file.CheckOutUserUniqueId))
                        {
                            Logger.Add("Unable to delete '" + IOFile.GetNameOnly(file.Filename) + "' because it is checked out by " + peer.UsernameAndDevice(), true);
                        }
                        continue;
                    }

                    stringBuilder.Append(fileUniqueId.ToString("X16"));
                    FilesToDelete.Add(fileUniqueId);
                    processedUIDs.Add(fileUniqueId);
                    count += 1;
                    // The cap keeps the Files attribute at 90 times 16, that is 1440 characters at
                    // most.
                    if (count >= 90)
                        break;
                }
            }
            // Only ids that went into the request are removed. Removal happens after the loop
            // because changing a LinkedList while enumerating it throws.
            foreach (var processedUID in processedUIDs)
            {
                FileUniqueIds.Remove(processedUID);
            }

            var files = stringBuilder.ToString();

            request.SetAttribute("Files", files);

            return !String.IsNullOrEmpty(files);
        }
        /// <summary>
        /// Sends up to 90 queued ids in the same 16-hex-digit format as DeleteFiles and records
        /// them in _processedObjects for the reply. For example, 95 queued ids go out as 90 now and
        /// 5 on the next Start. Returns false when nothing was queued.
        /// </summary>
        private bool CreateFilesSyncedRequest(XmlElement request)
        {
            request.SetAttribute("Command", "FilesSynced");
            request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());

            var stringBuilder = new StringBuilder();
            UInt64 count = 0;
            _processedObjects.Clear();
            foreach(ulong fileUniqueId in FileUniqueIds)
            {
                _processedObjects.Add(fileUniqueId);
                stringBuilder.Append(fileUniqueId.ToString("X16"));
                count += 1;
                if (count >= 90)
                    break;
            }
            // Only the ids sent here are removed. Ids past the 90th stay queued and are sent by a
            // later Start().
            for (UInt64 i = 0; i < count; i++)
                FileUniqueIds.RemoveFirst();

            var files = stringBuilder.ToString();

            request.SetAttribute("Files", files);
            return files != string.Empty;
        }
        private bool CreateCheckOutInRequest(XmlElement request)
        {
            // Check-out needs only the id and version, while check-in also sends the content's
            // date, size and checksum.
            if (_fileInfo.CheckOut)
            {
                request.SetAttribute("Command", "CheckOutFile");
            }
            else
            {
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
        private bool CreateSyncNotifyRequest(XmlElement request)
        {
            request.SetAttribute("Command", "SyncNotify");
            request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
            request.SetAttribute("FileUniqueId", _fileInfo.UniqueId.ToString());
            request.SetAttribute("Version", _fileInfo.Version.ToString());
            return true;
        }
        /// <summary>
        /// Prefers the front of RenamedItems and copies it into _fileInfo so the reply handler can
        /// find the file by id. With no queued item the rename already in _fileInfo is sent if it
        /// has an id; otherwise false is returned. Before the item leaves the queue its paths are
        /// saved for rollback, and the local file now holding the target name is flagged
        /// RenameDestinationDontDelete.
        /// </summary>
        private bool CreateRenameFileRequest(XmlElement request)
        {
            request.SetAttribute("Command", "RenameFile");
            request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());
            request.SetAttribute("TeamUniqueId", _team.UniqueId.ToString());

            if (RenamedItems.Count > 0)
            {
                RenamedItem renamedItem = RenamedItems[0];
                _fileInfo.UniqueId = renamedItem.UniqueId;
                _fileInfo.Filename = renamedItem.Name;
                _fileInfo.TeamUniqueId = renamedItem.TeamUniqueId;

                request.SetAttribute("FileUniqueId", renamedItem.UniqueId.ToString());
                request.SetAttribute("Filename", renamedItem.Name.Replace('/', '\\'));

                // Must run before the item is removed and before any reply, because it reads the
                // record's current local name as the rollback name.
                RememberRenamedItem(renamedItem.TeamUniqueId, renamedItem.UniqueId, renamedItem.Name);

                RenamedItems.RemoveAt(0);

                File file;
                if (_fileManager.GetFile(out file, _fileInfo.Filename, _teamUniqueId))
                {
                    file.RenameDestinationDontDelete = true;
                }

                return true;
            }

            if (_fileInfo.UniqueId != 0)
            {
                request.SetAttribute("FileUniqueId", _fileInfo.UniqueId.ToString());
                request.SetAttribute("Filename", _fileInfo.Filename.Replace('/', '\\'));

                RememberRenamedItem(_fileInfo.TeamUniqueId, _fileInfo.UniqueId, _fileInfo.Filename);

                File file;
                if (_fileManager.GetFile(out file, _fileInfo.Filename, _teamUniqueId))
                {
                    file.RenameDestinationDontDelete = true;
                }

                return true;
            }

            return false;
        }
        /// <summary>
        /// Same choice as CreateRenameFileRequest between the queue front and _fileInfo, but
        /// folders also send their own team id and no destination flag is set.
        /// </summary>
        private bool CreateRenameFolderRequest(XmlElement request)
        {
            request.SetAttribute("Command", "RenameFolder");
            request.SetAttribute("UserUniqueId", _eventManager.Settings.UserUniqueId.ToString());

            if (RenamedItems.Count > 0)
            {
                RenamedItem renamedItem = RenamedItems[0];
                _fileInfo.UniqueId = renamedItem.UniqueId;
                _fileInfo.Filename = renamedItem.Name;
                _fileInfo.TeamUniqueId = renamedItem.TeamUniqueId;

                request.SetAttribute("UniqueId", renamedItem.UniqueId.ToString());
                request.SetAttribute("Filename", renamedItem.Name.Replace('/', '\\'));
                request.SetAttribute("TeamUniqueId", renamedItem.TeamUniqueId.ToString());

                RememberRenamedItem(renamedItem.TeamUniqueId, renamedItem.UniqueId, renamedItem.Name);

                RenamedItems.RemoveAt(0);

                return true;
            }

            if (_fileInfo.UniqueId != 0)
            {
                request.SetAttribute("UniqueId", _fileInfo.UniqueId.ToString());
                request.SetAttribute("Filename", _fileInfo.Filename.Replace('/', '\\'));
                request.SetAttribute("TeamUniqueId", _fileInfo.TeamUniqueId.ToString());

                RememberRenamedItem(_fileInfo.TeamUniqueId, _fileInfo.UniqueId, _fileInfo.Filename);

                return true;
            }

            return false;
        }
        /// <summary>
        /// Builds a registration request from _userInfo together with client version, machine and
        /// language details. A new key pair is created and its public key sent. Settings are then
        /// reloaded from the account folder and UserUniqueId reset to 0, so SendXmlRequest picks
        /// the not-logged-in transport and the reply can store the new id.
        /// </summary>
        [Obsolete]
        private bool CreateAddUserRequest(XmlElement request)
        {
            // convert the data to an XML request
            request.SetAttribute("Command", "AddUser");
            request.SetAttribute("Email", _userInfo.Email);
            request.SetAttribute("Name", Utilities.SqlFix(_userInfo.Name));
            request.SetAttribute("Password", _userInfo.Password);
            request.SetAttribute("Device", Utilities.SqlFix(_userInfo.Device));
            request.SetAttribute("ClientVersion", Utilities.GetSyncVersion());
            request.SetAttribute("MacAddress", Utilities.GetMacAddress());
            request.SetAttribute("ExistingUser", _userInfo.Existing ? "1" : "0");
            request.SetAttribute("DeletePrevious", _userInfo.DeletePrevious ? "1" : "0");
            request.SetAttribute("GuiLanguage", Utilities.GetGuiLanguage());
            request.SetAttribute("Version", Utilities.GetSyncP2PVersion());
            request.SetAttribute("Computer", Utilities.GetDeviceName());

            Encryptor enc = new Encryptor();
            enc.GenerateKeyPair(_eventManager.AccountFolder);
            request.SetAttribute("PublicKey", enc.PublicKeyString);

            // Clear any previous settings (if any previous account existed), create a fresh settings
            String sError = "";
            _eventManager.Settings.Load(_eventManager.AccountFolder, ref sError);
            _eventManager.Settings.UserUniqueId = 0;

            return true;
        }
        /// <summary>
        /// A logged-in user is identified by stored id and email, otherwise by the email and
        /// password set through SetHTTPUserInfo.
        /// </summary>
        private bool CreateGetTeamsRequest(XmlElement request)
        {
            request.SetAttribute("Command", "GetTeamsAndDevices");

            if (GetSettings().UserUniqueId != 0)
            {
                request.SetAttribute("UserUniqueId", GetSettings().UserUniqueId.ToString());
                request.SetAttribute("Email", GetSettings().Email);
            }
            else
            {
                request.SetAttribute("Password", _userInfo.Password);
                request.SetAttribute("Email", _userInfo.Email);
            }

            return true;
        }
        /// <summary>
        /// Collects up to 50 new files from the front of Files into BatchFiles, dropping every path
        /// OnNewFileDetected rejects. An empty batch marks the object complete and returns false.
        /// Otherwise the files go to the checksum thread, which calls CreateAddFilesWithChecksums
        /// when done, so this method sends nothing itself.
        /// </summary>
        private bool CreateAddFilesRequest()
        {
            for (int i = 0; i < 50; i++)
            {
                if (Files.Count == 0)
                {
                    break;
                }

                File file = null;
                while (Files.Count != 0 && !_fileManager.OnNewFileDetected(out file, Files.First.Value, true))
                {
                    Files.RemoveFirst();
                    if (Files.Count == 0)
                        break;
                }
                if (file != null)
                {
                    // Keyed by the file's current UniqueId, which becomes the SubRequestId; two
                    // files with the same id keep only the last one.
                    BatchFiles[file.UniqueId] = file;
                }

                if (Files.Count == 0)
                    break;

                // get the next file in the list
                Files.RemoveFirst();
            }

            if (BatchFiles.Count == 0)
            {
                Complete = true;
                return false;
            }

            // start a read thread to read the file data and compute a checksum value
            List<File> files = new List<File>();
            foreach (KeyValuePair<ulong, File> item in BatchFiles)
            {
                files.Add(item.Value);
            }

            // The callback receives the checksums in the same order as the list passed here.
            _eventManager.ChecksumThread.RequestChecksums(files, CreateAddFilesWithChecksums);

            return true;
        }
        /// <summary>
        /// Runs as the checksum callback. When called off the main thread it reposts itself there
        /// through CallInThread with the same arguments and returns. It then writes one FILE
        /// element per file, taking checksums[i] for files[i], so both lists must have the same
        /// length and order. The FILES document is compressed and encoded into the Files attribute
        /// and sent.
        /// </summary>
        public void CreateAddFilesWithChecksums(List<File> files, List<String> checksums)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                // save the variables on the stack into an object to pass into the thread
                CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, files, checksums);

                _eventManager.CallInThread(packet);
                return;
            }

            if (files == null || files.Count == 0)
                return;

            XmlDocument xmlDoc = new XmlDocument();
            XmlElement request = xmlDoc.CreateElement("REQUEST");
            xmlDoc.AppendChild(request);

            request.SetAttribute("Command", "AddFiles");
            // Storing starts from the team setting and is switched off for the whole batch when
            // any file is larger than 52428800 bytes.
            _storingFiles = _eventManager.WorkspaceManager.ShouldStoreFile(_teamUniqueId);
            XmlDocument XMLDoc2 = new XmlDocument();
            XmlElement newNode = XMLDoc2.CreateElement("FILES");
            XMLDoc2.AppendChild(newNode);

            for (int i = 0; i < files.Count; i++)
            {
                File file = files[i];
                file.CheckSum = checksums[i];

                XmlElement fileElement = XMLDoc2.CreateElement("FILE");
                newNode.AppendChild(fileElement);

                // The file's current UniqueId is echoed back by the server, and
                // ProcessAddFilesResponse uses it to find the entry in BatchFiles.
                fileElement.SetAttribute("SubRequestId", file.UniqueId.ToString());
                fileElement.SetAttribute("Filename", file.Filename.Replace('/', '\\'));
                fileElement.SetAttribute("ModifiedDate", file.ModifiedDate);
                fileElement.SetAttribute("FileSize", file.FileSize.ToString());
                fileElement.SetAttribute("CheckSum", file.CheckSum);
                fileElement.SetAttribute("TeamUniqueId", file.TeamUniqueId.ToString());
                fileElement.SetAttribute("CreatorPeerUniqueId", file.CreatorPeerUniqueId.ToString());

                if (file.FileSize > 52428800L)
                    _storingFiles = false;
            }
            Logger.DebugOutput("AddFiles request:\n" + XMLDoc2.InnerXml);
            request.SetAttribute("SyncStore", _storingFiles ? "1" : "0");
            request.SetAttribute("Files", Utilities.CompressEncode(XMLDoc2.InnerXml));

            CreateAndSendXmlRequest(request);
        }
        /// <summary>
        /// Registers the object with the server connection when connected, which gives the
        /// RequestId. The account commands skip this because they run on their own connection. The
        /// request is wrapped in the XML tags whose closing tag OnFire waits for, then sent, and
        /// only afterwards does the state change to RECEIVE_RESPONSE.
        /// </summary>
        private void CreateAndSendXmlRequest(XmlElement request)
        {
            // not needed on login/registration
            if (_eventManager.IsConnected() && Interface != eInterface.ADD_USER_ACCOUNT && Interface != eInterface.CHECK_USER_ACCOUNT)
            {
                // encrypt with the key used on the server
                ulong requestId = _eventManager.Server.RegisterServerUpdate(this);
                request.SetAttribute("RequestId", requestId.ToString());
            }

            // add tags to the XML message
            string xmlTransaction = "<XML>";
            // InnerXml of the owner document holds the whole REQUEST element.
            xmlTransaction += request.OwnerDocument.InnerXml;
            xmlTransaction += "</XML>";

            SendXmlRequest(xmlTransaction);

            // now wait for a response from the server
            _state = eState.RECEIVE_RESPONSE;
        }
        /// <summary>
        /// Logs the request, and for the three commands that can carry a password logs a reparsed
        /// copy without that attribute. Any failure while building that copy is ignored so it
        /// cannot stop the send. The bytes are then sent over the transport the command and login
        /// state call for.
        /// </summary>
        private void SendXmlRequest(String request)
        {
            if (Interface != eInterface.ADD_USER_ACCOUNT && Interface != eInterface.CHECK_USER_ACCOUNT && Interface != eInterface.GET_TEAMS_AND_DEVICES)
            {
                Logger.DebugOutput(request);
            }
            else
            {
                try
                {
                    // discard the password when sending email
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(request);
                    XmlElement element1 = Utilities.GetXmlFirstChild(doc.DocumentElement, "REQUEST");
                    if (element1 != null)
                        element1.RemoveAttribute("Password");
                    Logger.DebugOutput(doc.InnerXml);
                }
                catch { }
            }

            // Sent as UTF-8 bytes so non-Latin names survive the trip.
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(request); // utf8 encoding for high-char sets (chinese/japanese/etc)

            switch (Interface)
            {
                // if during CHECK_USER_ACCOUNT we get a connection error, write it back to the account control                         
                case eInterface.CHECK_USER_ACCOUNT:
                    // send it with the checkaccount delegate so we can display incorrect password
                    OverlapSend(utf8Bytes, _eventManager.Settings.ServerPublicKey, true, true, _eventManager.Settings.DefaultKey, 0, true);
                    break;

                case eInterface.ADD_USER_ACCOUNT:
                case eInterface.GET_TEAMS_AND_DEVICES:
                    // not logged in, or we are logged in but it is a connection issue that cause the get team list request
                    if (GetSettings().UserUniqueId == 0)
                        Send(utf8Bytes, _eventManager.Settings.ServerPublicKey, true, true, _eventManager.Settings.DefaultKey, false);
                    else if (_eventManager.IsConnected())
                        _eventManager.Server.Send(utf8Bytes, encrypt: true, zip: false, key: null, authenticate: false);
                    else // overlap sends with overlap recv handles key exchange from client to server, but  encrypted with old server key                  
                        OverlapSend(utf8Bytes, _eventManager.Settings.ServerPublicKey, true, true, null, 0, true);

                    break;

                case eInterface.LEAVE_TEAM_REQUEST:
                case eInterface.DELETE_TEAM:

                    // we are logged in, but it is a connection issue that cause the delete team or leave team
                    if (_eventManager.IsConnected())
                        _eventManager.Server.Send(utf8Bytes, encrypt: true, zip: false, key: null, authenticate: false);
                    else // overlap sends with overlap recv handles key exchange from client to server, but  encrypted with old server key                  
                        OverlapSend(utf8Bytes, _eventManager.Settings.ServerPublicKey, true, true, null, 0, true);

                    break;

                default:
                    // Every file and folder command goes over the shared server connection, so the
                    // client has to be connected.
                    _eventManager.Server.Send(utf8Bytes, encrypt: true, zip: false, key: null, authenticate: false);
                    break;
            }
        }
        /// <summary>
        /// Saves the full paths a failed rename would restore. For example, share "C:\Share\", new
        /// name "b.txt" and a local name "a.txt" give newName "C:\Share\b.txt" and oldName
        /// "C:\Share\a.txt". An unknown file or team leaves one or both empty, and the rollback in
        /// ProcessResponse then does nothing.
        /// </summary>
        private void RememberRenamedItem(ulong teamUniqueId, ulong fileUniqueId, String newName)
        {
            // Check if the Item is renamed again and request failed
            // Rollback to OldName in such a case
            Team team = _eventManager.WorkspaceManager.GetTeam(teamUniqueId);
            if (team != null)
            {
                lastRename.newName = team.SharePath + newName;
                File file;
                if (_fileManager.GetFile(out file, fileUniqueId))
                {
                    lastRename.oldName = team.SharePath + file.LocalFilename;
                }
                else
                {
                    lastRename.oldName = "";
                }
            }
            else
            {
                lastRename.newName = "";
                lastRename.oldName = "";
            }
        }
        #endregion
    }

}
