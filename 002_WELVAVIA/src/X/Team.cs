/*
 * Holds one team in the local workspace and every operation on it: checking and changing its
 * shared folder, creating, accepting, leaving or deleting it on the server, inviting and removing
 * members, and enforcing size quotas. Methods that touch disk or the database first call
 * PerformIocpCrossThreadCall; when that returns true, they re-dispatch themselves with their own
 * arguments through EventManager.CallInThread. Server work runs through command objects with
 * SynchronousExecute, bounded by Settings.MaxMethodWait, and each outcome is reported through
 * EventManager.SetLastError as well as a bool. GUI refreshes are queued as TeamEvent snapshots and
 * then signalled. Rescan reconciles the shared folder on disk with the database records and starts
 * batched server updates.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Net.Sockets;
using System.Linq;
using FileOperation = WELVAVIA.X.FileOperation;

namespace WELVAVIA.X
{
    /// <summary>
    /// A team is a namespace where singular users or peers are grouped together
    /// </summary>
    public class Team : WELVAVIA.X.TeamEntity
    {
        // The unread files are files which at some point have been modified and not opened by
        // the currently-logged-in user.  In this context, the term "file" refers to versioned 
        // file, which can exist in multiple locations of the disk.
        //
        // Unread may not refer to version, it just means the file is unread.  It is able
        // to be updated.
        //
        // This unread list is only updated by "SendRetreiveFileListToGui", a UIEvent Method 
        // in "FileManager.cs" and by the context menu of the GUI with "MarkUnread" (defined 
        // in "MarkAsRead.cs")

        /// <summary>
        /// File Unique Ids are the key for this Hash Set that keeps track of unread files
        /// </summary>
        private HashSet<ulong> _unreadFiles;

        /// <summary>
        /// Request payload reused by ChangeName, LeaveTeam and DeleteFromServer. Each call
        /// overwrites UniqueId, and ChangeName also Name, before handing it to ServerUpdate, so any
        /// other field keeps what an earlier call left in it.
        /// </summary>
        private HTTP_TEAM_INFO _teamInfo;
        private FileManager _fileManager;

        /// <summary>
        /// Source of the settings, the server connection, the workspace manager, the GUI queue and
        /// the last-error slot that the public methods here report into.
        /// </summary>
        private EventManager _eventManager;
        public Settings GetSettings() { return _eventManager.Settings; }

        public String TeamPeerCustomData = String.Empty;

        /// <summary>
        /// Running sums that wrap around over the team's files. The records sum adds file unique
        /// ids, and the version sum adds each version plus a date-derived term.
        /// RecalculateNetworkChecksums rebuilds both from zero, and TestNetworkIntegrity does that
        /// before comparing.
        /// </summary>
        public ulong FileVersionChecksum;
        public ulong FileRecordsChecksum;

        /// <summary>
        /// Constructor for the Team class
        /// </summary>
        /// <param name="eventManager">Instance of the EventManager class to let the team know what objects have been created for external access server functions</param>
        /// <param name="fileManager">Instance of the FileManager class, thank you for cleaning the file textbox spam</param>
        public Team(EventManager eventManager, FileManager fileManager)
        {
            _eventManager = eventManager;
            _fileManager = fileManager;
            // Both checksums start at zero and stay there until RecalculateNetworkChecksums or the
            // Update*Checksum methods change them.
            FileVersionChecksum = 0;
            FileRecordsChecksum = 0;
            _teamInfo = new HTTP_TEAM_INFO();
            _unreadFiles = new HashSet<ulong>();
        }

        // Deconstructor
        ~Team()
        {
        }

        /// <summary>
        /// The Update GUI method will tell all objects connected to the Team to update their respective GUI widgets, the event type tells the GUI what update to perform
        /// </summary>
        /// <param name="eventType">An EventType value that determines what the GUI should update</param>
        public void UpdateGUI(EventType eventType = EventType.TeamChanged)
        {
            // Queues the event and then wakes the GUI worker. Callers that queue several events at
            // once use AddToGuiCommands directly and notify once, as UpdateGuiForAllTeams does.
            AddToGuiCommands(eventType);
            _eventManager.GuiWorkerComm.NotifySubscriber();
        }

        public void AddToGuiCommands(EventType eventType = EventType.TeamChanged)
        {
            // Builds a self-contained snapshot with the id, name, share path and a full TeamEntity
            // copy. The GUI thread then reads this packet instead of the live Team, whose fields
            // may change after it is queued.
            TeamEvent workerCommand = new TeamEvent();
            workerCommand.Event = eventType;
            workerCommand.TeamUniqueId = this.UniqueId; // skip database query we are going to do in UpdateInstance
            workerCommand.Name = this.Name;
            workerCommand.SharePath = this.SharePath;

            // Copy all values since we don't need to read from the datasbe since we already have them.
            // Queuing up this object in a packet ensures we are not reading from local variables
            // that are being changed elsewhere.
            workerCommand.TeamEntity = new TeamEntity();
            workerCommand.TeamEntity.Copy(this);

            _eventManager.GuiWorkerComm.ToGuiCommands.Enqueue(workerCommand);
        }

        public static void UpdateGuiForAllTeams(EventManager eventManager, bool notify = true)
        {
            Dictionary<ulong, X.Team> teams;
            // Works on a copy of the team dictionary, so the loop does not iterate the workspace's
            // own collection.
            eventManager.WorkspaceManager.GetCopyOfAllTeams(out teams);

            // notify ends up true only if at least one team queued a command, so an empty
            // workspace sends no wake-up.
            notify = false;

            foreach (KeyValuePair<ulong, X.Team> i in teams)
            {
                i.Value.AddToGuiCommands();
                notify = true;
            }

            if (notify)
            {
                eventManager.GuiWorkerComm.NotifySubscriber();
            }
        }

        /// <summary>
        /// Applies the team settings received from the server and saves the team when any of them changed
        /// </summary>
        public void ProcessServerData(XmlElement element)
        {
            // Each attribute is compared with the current value, and only differing ones are
            // assigned. Save persists the team and raises a TeamChanged GUI event, and it runs
            // only when at least one value differed.
            bool changed = false;

            if (this.Name != element.GetAttribute("Name")) { this.Name = element.GetAttribute("Name"); changed = true; }

            // CustomData arrives encoded and compressed, and it is stored here in its decoded
            // form.
            string dataString = Utilities.DecodeDecompress(element.GetAttribute("CustomData"));
            if (this.CustomData != dataString) { this.CustomData = dataString; changed = true; }

            // Int64.Parse throws when an attribute is missing, because GetAttribute then returns
            // an empty string. Values assigned before the throw stay in memory unsaved.
            Int64 sizeLimit = Int64.Parse(element.GetAttribute("SizeLimit"));
            if (this.SizeLimit != sizeLimit) { this.SizeLimit = sizeLimit; changed = true; }

            Int64 sizeWarningPercent = Int64.Parse(element.GetAttribute("SizeWarningPercent"));
            if (this.SizeWarningPercent != sizeWarningPercent) { this.SizeWarningPercent = sizeWarningPercent; changed = true; }

            Int64 sizeWarning = Int64.Parse(element.GetAttribute("SizeWarning"));
            if (this.SizeWarning != sizeWarning) { this.SizeWarning = sizeWarning; changed = true; }

            // The action is stored as a number and cast directly. ChangeOverSizeAction and
            // DoOverSizeLimitAction map values at or above OverSizeAction.Max to WarnOnly.
            OverSizeAction sizeLimitAction = (OverSizeAction)Int64.Parse(element.GetAttribute("SizeLimitAction"));
            if (this.SizeLimitAction != sizeLimitAction) { this.SizeLimitAction = sizeLimitAction; changed = true; }

            if (changed)
            {
                Save();
            }
        }

        /// <summary>
        /// When a user wants to create a team, the create method is what initializes all the team's  features such as name and shared folder
        /// </summary>
        public bool CreateOnServer()
        {
            SharePath.Trim();
            // The checks run in this order: the 127-character length limit, then allowed
            // characters, then the shared folder, which must already exist. The first failure sets
            // the error text and returns false without contacting the server.
            if (Name.Length > 127)
            {
            _eventManager.SetLastError(P2PError.InvalidParameterError, "Team name must not be greater than 127 characters");
                return false;
            }

            if (!Utilities.IsValidName(Name))
            {
                _eventManager.SetLastError(P2PError.InvalidParameterError, "Team name contains invalid characters");
                return false;
            }

            string message = string.Empty;
            if (!CheckSharedFolderPath(SharePath, ref message, true))
            {
                _eventManager.SetLastError(P2PError.InvalidParameterError, message);
                return false;
            }

            // Check if server is connected then just send it to the server the new team, it'll deal with Save / Update GUI / etc
            ServerCommand cmd = ServerCommand.Create<CreateTeamNew, CreateTeamPersistent, Team>(this, _eventManager);

            // Blocks for at most MaxMethodWait. The returned code is stored as the last error
            // whether or not it is Success.
            P2PError err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(err);

            // A newly created watched team is rescanned at once, so files already in the folder go
            // to the server. Rescan fails with ServerNotConnected when offline, which is why the
            // connection is checked here.
            if (err == P2PError.Success && this.WatchFolder && _eventManager.IsConnected())
            {
                this.Rescan();
            }

            return err == P2PError.Success;
        }

        /// <summary>
        /// Returns true when newFolder may become a shared folder; on false, message holds the
        /// reason for the user. The checks run in order: existence (only with checkExists), not
        /// empty, not a drive root, not another team's folder, not a parent of the install
        /// directory, not a parent or subfolder of another team's folder, not a network path, and
        /// not a CD-ROM, RAM or unknown drive. ignoreFolder exempts the team whose SharePath
        /// matches it, ignoring case.
        /// </summary>
        public bool CheckSharedFolderPath(string newFolder, ref string message, bool checkExists, string ignoreFolder = "")
        {
            // FxCop caught this as a possible security vulnerability: we do not want to be calling these functions from anywhere that isn't EventManager's thread
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                // message sits at index 1. When the call runs on the EventManager thread through
                // reflection, the value written to the ref parameter lands back in this array, and
                // the code below copies it out.
                Object[] paramArray = { newFolder, message, checkExists, ignoreFolder };
                var packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, paramArray);
                bool res = (bool)_eventManager.CallInThread(packet);
                message = (string)paramArray[1];
                return res;
            }


            // Existence is read before the empty check. Directory.Exists returns false for an
            // empty string, so with checkExists set, an empty path gets the does-not-exist
            // message.
            bool exists = Directory.Exists(newFolder);
            if (checkExists)
            {
                if (!exists)
                {
                    message = "Folder '" + newFolder + "' does not exist.  Please select a valid folder where files for this team will be saved.";
                    return false;
                }
            }

            // Upper-casing makes every later comparison, both in memory and in SQL, ignore case.
            var upperNewFolder = newFolder.ToUpper();
            
            if (String.IsNullOrEmpty(upperNewFolder))
            {
                message = "Please select a valid folder where files for this team will be saved.";
                return false;
            }

            bool isRootOfDrive = false;

            // DirectoryInfo.Parent is null only for a root such as C:\ or /, and that is how a
            // whole drive is detected.
            var di = new DirectoryInfo(upperNewFolder);

            // Prevent usage of root directory as shared folder path
            if (di.Parent == null)
            {
                isRootOfDrive = true;
            }

            if (isRootOfDrive)
            {
                message = "You cannot share the root of a drive.\r\nPlease choose a different folder where files shared with this team will be saved.";
                return false;
            }

            Query pQ2 = new Query();

            // If the new path is already used as a share path, reject it
            var matches = pQ2.GetList<DataDb.Team>("Select * From Team Where Upper(SharePath) = '" + Utilities.SqlFix(upperNewFolder) + "'");
            // Any exact match on the upper-cased path rejects it, unless that team's SharePath
            // equals ignoreFolder. That exception lets a team re-check its own current folder.
            foreach (DataDb.Team t in matches)
            {
                if (String.IsNullOrEmpty(ignoreFolder) || (!String.IsNullOrEmpty(ignoreFolder) && ignoreFolder.ToUpper() != t.SharePath.ToUpper()))
                {
                    message = "Cannot use the same shared folder for more than one team.\n'" + newFolder + "' is the shared folder for the '" + t.Name + "' team.";
                    return false;
                }
            }

            // If the new path is the parent of the path where welvavia is installed, reject it
            string current_path = Directory.GetCurrentDirectory().ToUpper();
            Logger.DebugOutput("Current directory is " + current_path);

            // A trailing separator is appended so prefix tests match whole folder names: C:\DATA\
            // is a prefix of C:\DATA\APP but not of C:\DATABASE. If the working directory is
            // strictly longer than withSep and starts with it, the candidate contains the install
            // location and is refused.
            string withSep = upperNewFolder;
            if (!withSep.EndsWith(Utilities.DirectorySeparator)) withSep += Utilities.DirectorySeparator;
            if (current_path.Length > withSep.Length)
            {
                if (current_path.Substring(0, withSep.Length) == withSep)
                {
                    message = "You cannot share a folder that is the parent of the folder where WELVAVIA is installed.\r\nPlease choose a different folder where files shared with this team will be saved.";
                    return false;
                }
            }

            // If the new path is the parent of another path that is already used as a share path, reject it
            Query pQ = new Query();
            // Finds teams whose SharePath plus a separator starts with withSep, meaning an
            // existing shared folder at or below the candidate. Example: withSep C:\WORK\ has
            // length 8, and a stored C:\WORK\TEAM1 plus separator starts with those same 8
            // characters, so it matches.
            var matches2 = pQ.GetList<DataDb.Team>("Select * From Team Where Substr(Upper(SharePath || '" + Utilities.DirectorySeparator + "'), 1, " + withSep.Length + ")  = '" + Utilities.SqlFix(withSep) + "'");
            foreach (DataDb.Team t in matches2)
            {
                if (String.IsNullOrEmpty(ignoreFolder) || (!String.IsNullOrEmpty(ignoreFolder) && ignoreFolder.ToUpper() != t.SharePath.ToUpper()))
                {
                    message = "The path '" + newFolder + "' is the parent of the shared folder '" + t.SharePath + "' for team '" + t.Name + "'.\r\nYou cannot share a folder that is the parent of another shared folder.";
                    return false;
                }
            }

            // If the new path is a subfolder of another path that is already used as a share path, reject it
            Query pQ3 = new Query();
            // The reverse test: the candidate's first Length(SharePath plus separator) characters
            // equal an existing SharePath plus separator, so the candidate lies at or below that
            // team's folder. Example: stored C:\WORK and candidate C:\WORK\SUB\ share the prefix
            // C:\WORK\.
            var matches3 = pQ3.GetList<DataDb.Team>("Select * From Team Where Substr(Upper('" + Utilities.SqlFix(withSep) + "'), 1, Length(SharePath || '" + Utilities.DirectorySeparator + "')) = Upper(SharePath || '" + Utilities.DirectorySeparator + "')");
            foreach (DataDb.Team t in matches3)
            {
                if (String.IsNullOrEmpty(ignoreFolder) || (!String.IsNullOrEmpty(ignoreFolder) && ignoreFolder.ToUpper() != t.SharePath.ToUpper()))
                {
                    message = "The path '" + newFolder + "' is a subfolder of the shared folder '" + t.SharePath + "' for team '" + t.Name + "'.\r\nYou cannot share a folder that is a subfolder of another shared folder.";
                    return false;
                }
            }

            // If the selected folder is on a network drive, reject it since network drives are not reliable, especially for a program that will run automatically.
            bool share_webteam = false;

            // Network shares in Linux
            if (Utilities.PathIsUNC(upperNewFolder))
            {
                // share_webteam is false and is not changed in this method, so any UNC path is
                // rejected here.
                if (!share_webteam)
                {
                    message = "You cannot share a network share or folder.\r\nPlease choose a different folder where files shared with this team will be saved.";
                    return false;
                }
            }

            // The drive type of the path's root decides the last checks. Drive types the switch
            // does not list fall through, and the path is accepted.
            string root = Path.GetPathRoot(upperNewFolder);
            var drive = new DriveInfo(root);
            switch (drive.DriveType)
            {
                case DriveType.CDRom:
                    message = "You cannot share a folder on a CD-ROM.\r\nPlease choose a different folder where files shared with this team will be saved.";
                    return false;
                case DriveType.Ram:
                    message = "You cannot share a ram disk.\r\nPlease choose a different folder where files shared with this team will be saved.";
                    return false;
                case DriveType.Unknown:
                case DriveType.NoRootDirectory:
                    // Unknown and NoRootDirectory share this branch and are refused while
                    // share_webteam is false.
                    if (!share_webteam)
                    {
                        message = "You cannot share a folder on the specified type of drive.\r\nPlease choose a different folder where files shared with this team will be saved.";
                        return false;
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Save 
        /// </summary>
        public override bool Save()
        {
            // Re-dispatches to the EventManager thread with no arguments and returns that call's
            // result.
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                Object[] paramArray = { };
                var packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, paramArray);
                return (bool)_eventManager.CallInThread(packet);
            }

            // A team without a server-assigned id cannot be persisted. OnAcceptSuccess, for
            // instance, assigns the id before it calls Save.
            if (this.UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            // New is read before base.Save runs, so the event type reflects the state before this
            // save. The GUI gets TeamAdded or TeamChanged accordingly, and only the TeamAdded case
            // calls OnTeamCreated.
            EventType eventType = ((this.New) ? EventType.TeamAdded : EventType.TeamChanged);

            if (base.Save())
            {
                UpdateGUI(eventType);

                if (eventType == EventType.TeamAdded)
                {
                    _eventManager.WorkspaceManager.OnTeamCreated(this);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the team locally in a fixed order. It stops folder watching, deletes every file
        /// record, detaches the other peers, queues the GUI removal while the fields are still
        /// intact, and drops any received invitation. It then deletes the base record and finally
        /// refreshes the ignore lists, the GUI and the shared-folder status.
        /// </summary>
        public override void Delete()
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                Object[] paramArray = { };
                var packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, paramArray);
                _eventManager.CallInThread(packet);
                return;
            }

            // Stop any watchers on the folder
            _eventManager.RemoveFolderChange(UniqueId);

            List<File> files;
            _fileManager.GetFilesForTeam(out files, this.UniqueId, false);

            foreach (File f in files)
            {
                f.Delete(true);
            }

            List<Peer> peers;
            _eventManager.WorkspaceManager.GetPeers(out peers, this.UniqueId);
            foreach (Peer p in peers)
            {
                // The local peer is skipped, so only other members are detached from this team id.
                if (!p.IsLocalPeer())
                {
                    p.RemoveFromTeam(UniqueId);
                }
            }

            // Queued before base.Delete, so the snapshot copies the team's current name and path.
            // The notify that delivers it comes at the end, after the ignore lists are reloaded.
            AddToGuiCommands(EventType.TeamDeleted);

            _eventManager.WorkspaceManager.DeleteReceivedInvitation(UniqueId);

            // Copied to a local before base.Delete, so OnTeamDeleted receives the id whatever
            // base.Delete does to this object's fields.
            ulong teamUniqueId = UniqueId;

            base.Delete();

            _eventManager.WorkspaceManager.OnTeamDeleted(teamUniqueId);

            // Ignore and not-shared lists are reloaded once the team record is gone, then the GUI
            // is woken for the queued TeamDeleted command.
            _eventManager.IgnoredObjects.LoadIgnoredObjects();
            _eventManager.IgnoredObjects.LoadNotSharedObjects();
            _eventManager.GuiWorkerComm.NotifySubscriber();
            _eventManager.WorkspaceManager.UpdateSharedFolderXmlStatus();
        }

        /// <summary>
        /// Sends the accept or decline decision. A decline skips folder validation and does not
        /// wait for team metadata. Returns true only when the server command reports Success.
        /// </summary>
        public bool AcceptInvitation(bool accept)
        {
            P2PError err;
            string message = string.Empty;
            
            _eventManager.SetLastError(P2PError.Success);

            if (accept)
            {
                // Only an accepted invitation needs a usable, existing shared folder; a decline
                // never checks the disk.
                if (!CheckSharedFolderPath(SharePath, ref message, true))
                {
                    _eventManager.SetLastError(P2PError.InvalidParameterError, message);
                    return false;
                }
            }

            SharePath.Trim();

            // The event is registered with the server object before the command is sent. Metadata
            // that arrives while SynchronousExecute is still blocking will then find a handle to
            // signal.
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            _eventManager.Server.AddTeamMetaDataEventHandle(base.UniqueId, manualEvent);

            // When connected, this uses the persistent server command; otherwise it sends a
            // one-off command carrying the server public key from settings. Both branches log a
            // failure and, on accept, wait up to MaxMethodWait longer for the metadata event. A
            // timeout on that wait does not change the result.
            if (_eventManager.IsConnected())
            {
                AcceptInvitePersistent cmd = new AcceptInvitePersistent(this, _eventManager.Server, _eventManager.WorkspaceManager.LocalPeerUniqueId(), accept);
                err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
                if (err != P2PError.Success)
                {
                    Logger.DebugOutput("AcceptInvitation returned an error: " + err);
                }

                if (accept) // the server only sends us uniqueId if we really accepted
                {
                    manualEvent.WaitOne(_eventManager.Settings.MaxMethodWait);
                }
                _eventManager.SetLastError(err);
            }
            else
            {
                AcceptInviteNew cmd = new AcceptInviteNew(this, GetSettings().ServerPublicKey, _eventManager.WorkspaceManager.LocalPeerUniqueId(), accept);
                err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
                if (err != P2PError.Success)
                {
                    Logger.DebugOutput("AcceptInvitation returned an error: " + err);
                }

                if (accept)
                {
                    manualEvent.WaitOne(_eventManager.Settings.MaxMethodWait);
                }
                _eventManager.SetLastError(err);
            }

            // The event is disposed once either branch is done. The result comes from the
            // command's error code, not from whether the wait was signalled.
            manualEvent.Dispose();
            manualEvent = null;

            return (err == P2PError.Success);
        }

        /// <summary>
        /// This method sends an invitation to the named user to sync this team with them
        /// </summary>
        public bool InviteUser(string email, string emailTemplate, string emailTeamName, UserRights rights, string customData)
        {
            // An invitation can only refer to a team that already has a server id.
            if (UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            var invitation = new Invitation(_eventManager);
            invitation.TeamName = Name;
            invitation.EmailTemplate = emailTeamName;
            invitation.RecipientEmail = email;
            invitation.TeamUniqueId = UniqueId;
            invitation.HostName = GetSettings().UserName;
            invitation.Type = InvitationType.InvitationTypeSent;
            invitation.EmailTemplate = emailTemplate;
            invitation.CustomData = customData;
            invitation.Rights = rights;

            // The team's quota settings and current TotalSize travel with the invitation to the
            // server.
            invitation.SizeLimit = SizeLimit;
            invitation.SizeUsed = TotalSize;
            invitation.SizeWarningPercent = SizeWarningPercent;
            invitation.SizeLimitAction = SizeLimitAction;

            ServerCommand cmd = ServerCommand.Create<InviteUserNew, InviteUserPersistent, Invitation>(invitation, _eventManager);

            P2PError err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(err);

            return (err == P2PError.Success);
        }

        /// <summary>
        /// Unlike invitations, removal needs a live server connection and fails with
        /// ServerNotConnected otherwise. On success, the matching sent invitation is also deleted
        /// locally.
        /// </summary>
        public bool RemoveUser(string email)
        {
            _eventManager.SetLastError(P2PError.Success);

            if (UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return false;
            }

            var cmd = new RemoveUser(UniqueId, _eventManager.Server, email, _eventManager.WorkspaceManager.LocalPeerUniqueId());
            ConnectionManager.Instance.GetNewServerConnection(cmd);

            P2PError err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            _eventManager.SetLastError(err);

            if (err == P2PError.Success)
            {
                _eventManager.WorkspaceManager.DeleteSentInvitation(UniqueId, email);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// When connected, this uses the persistent command; otherwise it uses the one-off command
        /// with the server public key. Both get a new server connection before running
        /// synchronously, and the code is stored as the last error.
        /// </summary>
        public bool RemovePeer(UInt64 peerUniqueId)
        {
            _eventManager.SetLastError(P2PError.Success);

            if (UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            P2PError err;

            if (_eventManager.IsConnected())
            {
                ServerCommand cmd = new RemovePeerPersistent(this, _eventManager.Server, peerUniqueId, _eventManager.WorkspaceManager);
                ConnectionManager.Instance.GetNewServerConnection(cmd);

                err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            }
            else
            {
                ServerCommand cmd = new RemovePeerNew(this, GetSettings().ServerPublicKey, peerUniqueId, _eventManager.WorkspaceManager);
                ConnectionManager.Instance.GetNewServerConnection(cmd);

                err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
            }

            _eventManager.SetLastError(err);
            return (err == P2PError.Success);
        }

        /// <summary>
        /// Sends the rename through a synchronous ServerUpdate. The local Name is not assigned
        /// here, and the return value is PerformSyncOperation's bool, not a P2PError.
        /// </summary>
        public bool ChangeName(string newName)
        {
            if (UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            if (String.IsNullOrEmpty(newName))
            {
                _eventManager.SetLastError(P2PError.InvalidParameterError, "Must specify new team name.");
                return false;
            }

            ServerUpdate se = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.CHANGE_TEAM_NAME, 0);

            _teamInfo.Name = newName;
            _teamInfo.UniqueId = UniqueId;

            se.SetHTTPTeamInfo(_teamInfo);
            bool err = se.PerformSyncOperation(true, 0);

            return (err);
        }

        public bool LeaveTeam()
        {
            if (UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }
            // Only UniqueId is refreshed in the shared _teamInfo. The request goes through
            // ServerUpdate, and the result comes straight from PerformSyncOperation.
            ServerUpdate se = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.LEAVE_TEAM_REQUEST, 0);
            _teamInfo.UniqueId = UniqueId;
            se.SetHTTPTeamInfo(_teamInfo);
            bool err = se.PerformSyncOperation(false, 0);
            return (err);
        }

        public bool DeleteFromServer()
        {
            if (UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            // Same pattern as LeaveTeam with the DELETE_TEAM interface. No local records are
            // removed here; Delete does that.
            ServerUpdate se = new ServerUpdate(_eventManager, _fileManager, ServerUpdate.eInterface.DELETE_TEAM, 0);
            _teamInfo.UniqueId = UniqueId;
            se.SetHTTPTeamInfo(_teamInfo);
            bool err = se.PerformSyncOperation(false, 0);
            return (err);
        }

        /// <summary>
        /// Moves the team to newFolder by copying the current folder, not moving it, and leaves the
        /// old folder in place. The target must not exist unless deleteIfExistsAndIsEmpty is set.
        /// In that case it must exist and be empty, and it is removed before the copy.
        /// </summary>
        public bool ChangeFolder(string newFolder, bool deleteIfExistsAndIsEmpty = false)
        {
            if (UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            if (String.IsNullOrEmpty(newFolder))
            {
                _eventManager.SetLastError(P2PError.InvalidParameterError, "Must specify new folder.");
                return false;
            }

            List<string> lockedDestFiles;
            FileUtilityThread fileUtility = new FileUtilityThread();
            // Refuses when files under the destination are locked, or when the current shared
            // folder is not deletable because another process has a file open.
            fileUtility.GetLockedFilenamesUnderFolder(out lockedDestFiles, newFolder);
            if (lockedDestFiles.Count > 0)
            {
                _eventManager.SetLastError(P2PError.FileLocked, "One or more of the files in the new folder location are locked.");
                return false;
            }

            if (!fileUtility.IsFolderDeletable(SharePath))
            {
                _eventManager.SetLastError(P2PError.FileLocked, "One or more of the files in the current shared folder are open by another application.  Close the file and try again.");
                return false;
            }

            string message = string.Empty;
            // checkExists follows deleteIfExistsAndIsEmpty. When the caller wants an existing
            // empty folder replaced, that folder must exist; otherwise a missing folder is what is
            // expected.
            if (!CheckSharedFolderPath(newFolder, ref message, deleteIfExistsAndIsEmpty))
            {
                _eventManager.SetLastError(P2PError.InvalidParameterError, message);
                return false;
            }

            if (Directory.Exists(newFolder))
            {
                if (deleteIfExistsAndIsEmpty)
                {
                    if (!FileUtility.IsFolderEmpty(newFolder))
                    {
                        _eventManager.SetLastError(P2PError.InvalidParameterError, "Folder is not empty.");
                        return false;
                    }

                    // The empty destination is deleted before the copy. If that fails, the folder
                    // is reported as locked, and nothing else has changed yet.
                    if (!IOFile.Delete(newFolder, true, true))
                    {
                        _eventManager.SetLastError(P2PError.FileLocked, "Folder is locked.");
                        return false;
                    }
                }
                else
                {
                    _eventManager.SetLastError(P2PError.InvalidParameterError, "Folder must not exist.");
                    return false;
                }
            }

            // If we're not waiting for SynchronousExecute to respond and the SharePath doesn't end in on the executing
            // thread the SyncFolderChanges function will just wind up re-creating the folder while we're deleting it
            if (_eventManager.IsInitialized())
            {
                // The watcher on the old folder is removed before any pattern or disk change, so
                // folder-change handling does not act on the folder while it is being copied.
                var syncOperation = new SyncOperation(_eventManager);
                syncOperation.RemoveFolderChange(UniqueId);
            }

            Query pQX = new Query();

            // Rebases ignore patterns from the old path to the new one. Example: SharePath C:\Old
            // has length 6, newFolder is D:\New, and the pattern is C:\Old\a.txt. Substr from
            // position 7 gives \a.txt, so the row becomes D:\New\a.txt. The prefix match ignores
            // case, and Substr keeps at most 256 characters of the tail.
            string s = "Update Ignore Set FilenamePattern = '" + Utilities.SqlFix(newFolder) + "' || Substr(FilenamePattern, "
                        + (SharePath.Length + 1) + ", 256) Where Upper(Substr(FilenamePattern, 1, "
                        + (SharePath.Length) + ")) = '" + Utilities.SqlFix(SharePath).ToUpper() + "' And TeamUniqueId = " + UniqueId;

            bool res = pQX.Execute(s);
            // The same rebase is applied to the NotShared table.
            s = "Update NotShared Set FilenamePattern = '" + Utilities.SqlFix(newFolder) + "' || Substr(FilenamePattern, "
                        + (SharePath.Length + 1) + ", 256) Where Upper(Substr(FilenamePattern, 1, "
                        + (SharePath.Length) + ")) = '" + Utilities.SqlFix(SharePath).ToUpper() + "' And TeamUniqueId = " + UniqueId;
            res = pQX.Execute(s);

            // We are not moving the folder anymore - doing so causes all sorts of problems.
            // Instead we are just going to clone the entire folder.
            if (!IOFile.Copy(SharePath, newFolder, true, false, false))
            {
                // A failed copy is rolled back. The watcher on the old folder is restored, and
                // both pattern tables are rebased from newFolder back to SharePath with the
                // reverse Substr arithmetic. Then the destination folder is recreated and
                // InvalidFile is reported, with SharePath unchanged.
                if (_eventManager.IsInitialized())
                {
                    var syncOperation = new SyncOperation(_eventManager);
                    syncOperation.AddFolderChange(UniqueId, SharePath);
                }

                s = "Update Ignore Set FilenamePattern = '" + Utilities.SqlFix(SharePath) + "' || Substr(FilenamePattern, "
                            + (newFolder.Length + 1) + ", 256) Where Upper(Substr(FilenamePattern, 1, "
                            + (newFolder.Length) + ")) = '" + Utilities.SqlFix(newFolder).ToUpper() + "' And TeamUniqueId = " + UniqueId;
                res = pQX.Execute(s);
                s = "Update NotShared Set FilenamePattern = '" + Utilities.SqlFix(SharePath) + "' || Substr(FilenamePattern, "
                            + (newFolder.Length + 1) + ", 256) Where Upper(Substr(FilenamePattern, 1, "
                            + (newFolder.Length) + ")) = '" + Utilities.SqlFix(newFolder).ToUpper() + "' And TeamUniqueId = " + UniqueId;
                res = pQX.Execute(s);
                // Recreates newFolder, which was deleted above if deleteIfExistsAndIsEmpty was
                // set.
                Directory.CreateDirectory(newFolder + Utilities.DirectorySeparator);
                _eventManager.SetLastError(P2PError.InvalidFile, "Operation failed.");
                return false;
            }

            // SharePath changes only after a successful copy. Save persists it and raises
            // TeamChanged, and then the watcher starts on the new path.
            SharePath = newFolder;
            this.Save();

            // If we're not waiting for SynchronousExecute to respond and the SharePath doesn't end in on the executing
            // thread the SyncFolderChanges function will just wind up re-creating the folder while we're deleting it
            if (_eventManager.IsInitialized())
            {
                var syncOperation = new SyncOperation(_eventManager);
                syncOperation.AddFolderChange(UniqueId, SharePath);
            }

            return true;
        }

        /// <summary>
        /// The InitFolder method initializes a team folder and sets the team to watch a specified folder so that folder is made available for all members of the active team to see all files contained in it
        /// </summary>
        /// <param name="newFolder">The directory that a user specifies as the team sharing folder</param>
        public bool InitFolder(string newFolder)
        {
            // FxCop caught this as a possible security vulnerability: we do not want to be calling these functions from anywhere that isn't EventManager's thread
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                Object[] paramArray = { newFolder };
                var packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, paramArray);
                return (bool)_eventManager.CallInThread(packet);
            }

            // Points the team at an existing folder without copying anything. The patterns are
            // rebased exactly as in ChangeFolder, and SharePath is saved; folder watchers are not
            // touched here.
            if (UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            if (String.IsNullOrEmpty(newFolder))
            {
                _eventManager.SetLastError(P2PError.InvalidParameterError, "Must specify new folder location.");
                return false;
            }

            string message = string.Empty;
            // Validation runs with checkExists false, so any failure here is about placement. The
            // separate existence check below gives its own message.
            if (!CheckSharedFolderPath(newFolder, ref message, false))
            {
                _eventManager.SetLastError(P2PError.InvalidParameterError, message);
                return false;
            }

            if (!Directory.Exists(newFolder))
            {
                _eventManager.SetLastError(P2PError.InvalidParameterError, "Folder does not exist.");
                return false;
            }

            Query pQX = new Query();

            string s = "Update Ignore Set FilenamePattern = '" + Utilities.SqlFix(newFolder) + "' || Substr(FilenamePattern, "
                        + (SharePath.Length + 1) + ", 256) Where Upper(Substr(FilenamePattern, 1, "
                        + (SharePath.Length) + ")) = '" + Utilities.SqlFix(SharePath).ToUpper() + "' And TeamUniqueId = " + UniqueId;

            bool res = pQX.Execute(s);
            s = "Update NotShared Set FilenamePattern = '" + Utilities.SqlFix(newFolder) + "' || Substr(FilenamePattern, "
                        + (SharePath.Length + 1) + ", 256) Where Upper(Substr(FilenamePattern, 1, "
                        + (SharePath.Length) + ")) = '" + Utilities.SqlFix(SharePath).ToUpper() + "' And TeamUniqueId = " + UniqueId;
            res = pQX.Execute(s);

            SharePath = newFolder;
            this.Save();

            return true;
        }

        public bool UpdateCustomData(string customData, bool synchronous = true)
        {
            // The value is written to this instance first. A read-only copy then forwards the call
            // to the live team held by the workspace manager, which repeats the assignment and
            // does the real work; false is returned if no live team exists.
            CustomData = customData;

            if (ReadOnlyCopy)
            {
                var team = _eventManager.WorkspaceManager.GetTeam(UniqueId);
                if (team != null)
                {
                    return team.UpdateCustomData(customData, synchronous);
                }

                return false;
            }

            // When connected, this clears the pending flag and sends UpdateTeam, waiting for the
            // code only when synchronous. An asynchronous send records Success and returns true at
            // once. When offline, it marks the change pending, saves it locally and reports
            // success.
            if (_eventManager.IsConnected())
            {
                var cmd = new UpdateTeam(this, _eventManager.Server, _eventManager.WorkspaceManager.LocalPeerUniqueId());

                P2PError err = P2PError.Success;
                CustomDataUpdatePending = false;
                if (synchronous)
                {
                    err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
                }
                else
                {
                    cmd.Execute();
                }

                _eventManager.SetLastError(err);
                return (err == P2PError.Success);
            }
            else
            {
                CustomDataUpdatePending = true;
                Save();
                _eventManager.SetLastError(P2PError.Success);
                return true;
            }
        }

        /// <summary>
        /// Needs an id and a connection. The command is started with Execute and not awaited, so
        /// true means only that it was sent.
        /// </summary>
        public bool SetRights(string email, UserRights newRights)
        {
            _eventManager.SetLastError(P2PError.Success);

            if (UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return false;
            }

            var cmd = new SetRights<ServerConnection>(UniqueId, _eventManager.Server, email, newRights, _eventManager.WorkspaceManager.LocalPeerUniqueId());

            cmd.Execute();
            return true;
        }

        public bool SetWatchFolder(bool watchFolder)
        {
            // An unchanged value returns before any thread marshalling or save.
            if (watchFolder == WatchFolder)
            {
                return true;
            }

            // FxCop caught this as a possible security vulnerability: we do not want to be calling these functions from anywhere that isn't EventManager's thread
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                Object[] paramArray = { watchFolder };
                var packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, paramArray);
                return (bool)_eventManager.CallInThread(packet);
            }

            // Save and OnTeamTypeChanged run before the watcher is started or stopped, so the
            // workspace manager learns of the new mode first.
            WatchFolder = watchFolder;
            Save();
            _eventManager.WorkspaceManager.OnTeamTypeChanged(this);

            if (watchFolder)
            {
                _eventManager.AddFolderChange(UniqueId, SharePath);
            }
            else
            {
                _eventManager.RemoveFolderChange(UniqueId);
            }

            return true;
        }

        /// <summary>
        /// Returns the peer list to the Team's query
        /// </summary>
        public void GetCopyOfPeers(out Dictionary<ulong, X.Peer> peers)
        {
            this._eventManager.WorkspaceManager.GetCopyOfAllPeers(out peers, UniqueId);
        }

        /// <summary>
        /// Returns the files list to the Team's query
        /// </summary>
        public void GetCopyOfFiles(out List<X.File> files)
        {
            _fileManager.GetFilesForTeam(out files, UniqueId, true);
        }

        /// <summary>
        /// Rescan
        /// </summary>
        public bool Rescan()
        {
            // If we haven't started server requests or have moved this team between write/read, this will fail.
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                Object[] paramArray = { };
                var packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, paramArray);
                return (bool)_eventManager.CallInThread(packet);
            }

            // Every difference found becomes a server update, so a rescan needs a connection and
            // fails with ServerNotConnected without one.
            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return false;
            }

            Logger.DebugOutput("Team.Rescan - start: " + Name);

            Query query = new Query();
            int oldFileCount = query.ExecuteScalar<int>("Select Count(UniqueId) From File Where TeamUniqueId = " + UniqueId);
            List<string> diskFilenames = new List<string>();
            // Lists every file path under SharePath from disk for comparison with the database.
            Utilities.GetFilenamesUnderFolder(ref diskFilenames, SharePath, false, true);

            List<File> files;
            List<string> allDbFilenames;
            List<File> filesToDelete;
            List<string> filesToUpdate;
            // Sorts the database records into update and delete lists, and sets per-file sync
            // status as a side effect (see GetFilesFromDb).
            GetFilesFromDb(out files, out allDbFilenames, out filesToDelete, out filesToUpdate);

            // Stops the server updates already running for this team before the new batches below
            // are computed and started.
            StopServerUpdates();

            List<string> newFiles = new List<string>();
            CalcNewFiles(diskFilenames, allDbFilenames, ref newFiles);

            List<string> newFolders = new List<string>();
            List<string> deleteFolders = new List<string>();
            GetNewAndMissingFolders(ref newFolders, ref deleteFolders);

            // Drops nested folders, and files under deleted folders, so only top-level deletions
            // reach the server.
            RemoveChildren(ref deleteFolders, ref filesToDelete);

            // Restricted users cannot change everything. Updates to files they cannot modify are
            // dropped and raised as illegal changes, and ReadOnly users also lose all new files
            // and folders. Deleting a folder the local peer does not own, or a file it cannot
            // modify, becomes an illegal-change event instead.
            if (Rights == UserRights.ReadOnly || Rights == UserRights.ModifyOwn)
            {
                List<File> temp_files;
                int originalFilesToUpdate = 0;
                // filesToUpdate holds paths, which are turned back into File objects so CanModify
                // can be asked per file. The list is then rebuilt with only the allowed paths.
                _fileManager.GetFiles(out temp_files, filesToUpdate);
                originalFilesToUpdate = filesToUpdate.Count;
                filesToUpdate.Clear();

                foreach (File f in temp_files)
                {
                    if (_eventManager.WorkspaceManager.CanModify(f))
                    {
                        filesToUpdate.Add(f.GetFullPathName());
                    }
                    else
                    {
                        _eventManager.WorkspaceManager.RaiseIllegalChange(f.Filename, FileOperation.ModifyOperation, UniqueId);
                    }
                }

                if (Rights == UserRights.ReadOnly)
                {
                    foreach (string item in newFiles)
                    {
                        // Paths are reported relative to the share, because
                        // Substring(SharePath.Length) drops the share prefix.
                        _eventManager.WorkspaceManager.RaiseIllegalChange(item.Substring(SharePath.Length), FileOperation.AddOperation, UniqueId);
                    }
                    newFiles.Clear();

                    foreach (string item in newFolders)
                    {
                        _eventManager.WorkspaceManager.RaiseIllegalChange(item.Substring(SharePath.Length), FileOperation.AddOperation, UniqueId);
                    }
                    newFolders.Clear();
                }

                // A refused folder deletion is taken out of deleteFolders, and its child files are
                // added to filesToDelete. The next loop checks each of those files with CanModify.
                List<string> toDelete = new List<string>();
                foreach (string item in deleteFolders)
                {
                    Folder f = _fileManager.GetFolder(item);
                    if (f == null) continue;
                    ulong folderUniqueId = f.GetUniqueId();
                    if (!_eventManager.WorkspaceManager.FolderOwnedByLocalPeer(folderUniqueId))
                    {
                        _eventManager.WorkspaceManager.RaiseIllegalChange(item, FileOperation.DeleteOperation, UniqueId);

                        List<File> childFiles;
                        List<ulong> folders = new List<ulong>();
                        folders.Add(folderUniqueId);
                        _fileManager.GetFilesInFolders(out childFiles, folders);
                        foreach (File file in childFiles)
                        {
                            filesToDelete.Add(file);
                        }
                        toDelete.Add(item);
                    }
                }
                // Removal happens after the loop because a list cannot change while it is being
                // enumerated.
                foreach (string item in toDelete)
                {
                    deleteFolders.Remove(item);
                }

                List<File> toBeRemoved = new List<File>();
                foreach (File f in filesToDelete)
                {
                    if (!_eventManager.WorkspaceManager.CanModify(f))
                    {
                        _eventManager.WorkspaceManager.RaiseIllegalChange(f.Filename, FileOperation.DeleteOperation, UniqueId);
                        toBeRemoved.Add(f);
                    }
                }

                // Same reason: the refused files are collected first and removed once enumeration
                // is over.
                foreach (File f in toBeRemoved)
                {
                    filesToDelete.Remove(f);
                }
            }

            // Batches go out in a fixed order: changed files, new files, deleted files by unique
            // id, new folders, then deleted folders. Empty batches are skipped.
            if (filesToUpdate.Count > 0)
            {
                _fileManager.StartMultipleServerUpdate(filesToUpdate, ServerUpdate.eInterface.UPDATE_FILE, UniqueId);
            }

            if (newFiles.Count > 0)
            {
                _fileManager.StartMultipleServerUpdate(newFiles, ServerUpdate.eInterface.ADD_FILES, UniqueId);
            }

            if (filesToDelete.Count > 0)
            {
                List<ulong> uniqueIds = new List<ulong>();
                foreach (File f in filesToDelete)
                {
                    uniqueIds.Add(f.UniqueId);
                }
                _fileManager.StartMultipleServerUpdate(uniqueIds, ServerUpdate.eInterface.DELETE_FILES, UniqueId);
            }

            if (newFolders.Count > 0)
            {
                _fileManager.StartMultipleServerUpdate(newFolders, ServerUpdate.eInterface.ADD_FOLDER, UniqueId);
            }

            if (deleteFolders.Count > 0)
            {
                foreach (string item in deleteFolders)
                {
                    Logger.DebugOutput("Rescan: deleting folder " + item);
                }

                _fileManager.StartMultipleServerUpdate(deleteFolders, ServerUpdate.eInterface.DELETE_FOLDER, UniqueId);
            }

            Logger.DebugOutput("Team.Rescan - end: " + Name);

            return true;
        }

        public FileManager GetFileManager()
        {
            return _fileManager;
        }

        /// <summary>
        /// Updates the registry with the team's share path using a special team query class from the CRegistry file so the team can be opened
        /// </summary>
        public static void UpdateRegistry()
        {
            // Only watched teams are listed, and their paths are written under the registry name
            // SharePaths.
            string s = "select SharePath as Value From Team Where WatchFolder = 1";
            Query pQ = new Query();

            List<string> SharePaths = new List<string>();

            var matches = pQ.GetList<ItemString>(s);

            foreach (ItemString us in matches)
            {
                SharePaths.Add(us.Value);
            }

            CRegistry.PutRegistrySetting(string.Empty, "SharePaths", SharePaths);
        }

        /// <summary>
        /// This method will be called when this team is successfully accepted
        /// </summary>
        public void OnAcceptSuccess(ulong newUniqueId)
        {
            // The id must be set before Save, which refuses an id of zero. VerifyUserRights then
            // aligns Rights with the role in the local peer's custom data.
            UniqueId = newUniqueId;
            Save();
            VerifyUserRights();
        }

        public bool Unread()
        {
            // True while at least one file id is in the unread set.
            return (_unreadFiles.Count != 0);
        }

        public void FileIsRead(ulong fileUniqueId)
        {
            // The GUI is told only when the set goes from non-empty to empty. Removing an absent
            // id, or one of several ids, raises nothing.
            bool unread = _unreadFiles.Count > 0;
            _unreadFiles.Remove(fileUniqueId);

            if (unread && _unreadFiles.Count == 0)
            {
                UpdateGUI(EventType.TeamUnreadChanged);
            }
        }

        public void FileIsUnread(ulong fileUniqueId)
        {
            // Raises TeamUnreadChanged only when the set goes from empty to non-empty. Adding an
            // id that is already present leaves the set unchanged.
            bool old_unread = _unreadFiles.Count > 0;
            _unreadFiles.Add(fileUniqueId);

            if (!old_unread && _unreadFiles.Count > 0)
            {
                UpdateGUI(EventType.TeamUnreadChanged);
            }
        }

        /// <summary>
        /// Sets the read-only attribute of each team file on disk. A file is writable when the
        /// local peer may modify it and nobody, or the local peer itself, has it checked out. It is
        /// read-only when another user holds the checkout or the peer may not modify it.
        /// </summary>
        public void UpdateReadOnlyFiles()
        {
            List<File> files;
            _fileManager.GetFilesForTeam(out files, UniqueId, false);

            foreach (var f in files)
            {
                if (_eventManager.WorkspaceManager.CanModify(f))
                {
                    if (f.CheckOutUserUniqueId != 0)
                    {
                        if (f.CheckOutUserUniqueId == _eventManager.WorkspaceManager.LocalPeerUniqueId())
                        {
                            IOFile.SetReadOnly(f.GetFullPathName(), false);
                        }
                        else
                        {
                            IOFile.SetReadOnly(f.GetFullPathName(), true);
                        }
                    }
                    else
                    {
                        IOFile.SetReadOnly(f.GetFullPathName(), false);
                    }
                }
                else
                {
                    IOFile.SetReadOnly(f.GetFullPathName(), true);
                }
            }
        }

        /// <summary>
        /// Is the change going to take us from within size limit to over size limit?
        /// </summary>
        public bool WillChangeExceedSizeLimit(long size)
        {
            // Only a positive SizeLimit enforces anything. Example: with limit 1000, TotalSize 900
            // and size 150, the remaining 100 is less than 150, so the result is true. A size of
            // 100 leaves exactly zero and returns false.
            if (this.SizeLimit > 0)
            {
                if (size > SizeLimit) return true; // A single file is larger than the limit, not possible on this network
                if (this.TotalSize > SizeLimit) return true; // Network currently over size limit
                if ((this.SizeLimit - this.TotalSize) < size) return true; // If we add this file, we'll be over size limit
            }

            return false;
        }

        /// <summary>
        /// A peer in your network reported us that we have exceeded the defined network size limit, we
        /// are going to do the range the administrator requested us on this case...
        /// </summary>
        public void OperationExceededSizeLimit(string relative_name, FileOperation operation)
        {
            // The configured action runs on the file first, and the size-exceeded event is raised
            // afterwards.
            DoOverSizeLimitAction(relative_name);
            _eventManager.WorkspaceManager.RaiseNetworkSizeExceeded(relative_name, operation, UniqueId);
        }

        /// <summary>
        /// Is the change going to result up the percentage over the limit?
        /// </summary>
        public bool WillChangeExceedSizeWarning(long size)
        {
            // Warnings apply only when a limit is set and either a byte or a percentage threshold
            // is configured. Example: limit 1000 at 80 percent gives 800. With TotalSize 700 and
            // size 150, the room left is 100, so the result is true.
            if (this.SizeLimit > 0) // dont need to watch size warnings if no size limit set...
            {
                if (this.SizeWarning > 0 || this.SizeWarningPercent > 0)
                {
                    long sizeWarning = GetNetworkSizeWarningBytes();

                    // A computed threshold of zero turns the warning off. For example, 1 percent
                    // of a 50-byte limit is 0.5, which truncates to 0.
                    if (sizeWarning == 0)
                        return false;

                    if (size > sizeWarning) return true; // A single file is larger than the limit, not possible: net will always warn
                    if (this.TotalSize > sizeWarning) return true; // Network currently over warning limit
                    if ((sizeWarning - this.TotalSize) < size) return true; // If we add this file, we'll be over warning limit
                }
            }
            return false;
        }

        public void OperationExceededSizeWarning(string relative_name, FileOperation operation)
        {
            _eventManager.WorkspaceManager.RaiseNetworkSizeWarning(relative_name, operation, UniqueId);
        }

        /// <summary>
        /// Rebuilds TotalSize by adding each file's size through UpdateNetworkSize with
        /// recalculating set. An out-of-range step during the rebuild skips that file instead of
        /// starting another rebuild.
        /// </summary>
        public void RecalculateNetworkSize()
        {
            Logger.DebugOutput("Recalculating size of team " + UniqueId);
            TotalSize = 0;

            List<File> files;
            _fileManager.GetFilesForTeam(out files, UniqueId, false);
            foreach (File f in files)
            {
                UpdateNetworkSize(f.FileSize, true);
            }
            Logger.DebugOutput("Size of team is " + TotalSize);
        }

        public void UpdateNetworkSize(long newFileSize, bool recalculating = false)
        {
            // (~newFileSize)+1 is the magnitude of a negative change. Example: with TotalSize 300,
            // a change of -500 would go below zero. It is logged, and outside a recalculation
            // TotalSize is rebuilt from the file records instead.
            if (newFileSize < 0 && TotalSize < (~newFileSize)+1)
            {
                // underflow
                Logger.DebugOutput("ERROR: UpdateNetworkSize would have caused underflow; total = " + TotalSize + ", change = " + newFileSize);
                if (!recalculating)
                {
                    RecalculateNetworkSize();
                }
                return;
            }
            // A positive change that would pass Int64.MaxValue is handled the same way; any other
            // change is simply added.
            if (newFileSize > 0 && newFileSize > (Int64.MaxValue - TotalSize))
            {
                // overflow
                Logger.DebugOutput("ERROR: UpdateNetworkSize would have caused overflow; total = " + TotalSize + ", change = " + newFileSize);
                if (!recalculating)
                {
                    RecalculateNetworkSize();
                }
                return;
            }
            TotalSize += newFileSize;
        }


        public bool ChangeSizeLimit(Int64 newSize, bool synchronous = true)
        {
            // Follows the same pattern as UpdateCustomData. The value is set here, and a read-only
            // copy forwards to the live team. When connected, UpdateTeam is sent; when offline,
            // CustomDataUpdatePending is set and the team is saved.
            SizeLimit = newSize;

            if (ReadOnlyCopy)
            {
                var team = _eventManager.WorkspaceManager.GetTeam(UniqueId);
                if (team != null)
                {
                    return team.ChangeSizeLimit(newSize, synchronous);
                }

                return false;
            }

            if (_eventManager.IsConnected())
            {
                var cmd = new UpdateTeam(this, _eventManager.Server, _eventManager.WorkspaceManager.LocalPeerUniqueId());

                P2PError err = P2PError.Success;
                CustomDataUpdatePending = false;
                if (synchronous)
                {
                    err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
                }
                else
                {
                    cmd.Execute();
                }

                _eventManager.SetLastError(err);
                return (err == P2PError.Success);
            }
            else
            {
                CustomDataUpdatePending = true;
                Save();
                _eventManager.SetLastError(P2PError.Success);
                return true;
            }
        }

        public bool ChangeSizeWarning(Int64 newSize, bool isPercentage, bool synchronous = true)
        {
            // The two warning modes exclude each other: setting one zeroes the other, which is how
            // GetNetworkSizeWarningBytes and GetNetworkSizeWarningIsPercentage tell them apart. A
            // percentage above 100 is stored as 100. The forwarded call passes the original
            // newSize and clamps it again.
            if (isPercentage)
            {
                if (newSize > 100)
                    SizeWarningPercent = 100;
                else
                    SizeWarningPercent = newSize;
                SizeWarning = 0;
            }
            else
            {
                SizeWarning = newSize;
                SizeWarningPercent = 0;
            }

            if (ReadOnlyCopy)
            {
                var team = _eventManager.WorkspaceManager.GetTeam(UniqueId);
                if (team != null)
                {
                    return team.ChangeSizeWarning(newSize, isPercentage, synchronous);
                }

                return false;
            }

            if (_eventManager.IsConnected())
            {
                var cmd = new UpdateTeam(this, _eventManager.Server, _eventManager.WorkspaceManager.LocalPeerUniqueId());

                P2PError err = P2PError.Success;
                CustomDataUpdatePending = false;
                if (synchronous)
                {
                    err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
                }
                else
                {
                    cmd.Execute();
                }

                _eventManager.SetLastError(err);
                return (err == P2PError.Success);
            }
            else
            {
                CustomDataUpdatePending = true;
                Save();
                _eventManager.SetLastError(P2PError.Success);
                return true;
            }
        }

        public bool ChangeOverSizeAction(OverSizeAction newAction, bool synchronous = true)
        {
            // Values at or above OverSizeAction.Max fall back to WarnOnly before being stored or
            // forwarded.
            if ((int)newAction >= (int)OverSizeAction.Max)
            {
                newAction = OverSizeAction.WarnOnly;
            }

            SizeLimitAction = newAction;

            if (ReadOnlyCopy)
            {
                var team = _eventManager.WorkspaceManager.GetTeam(UniqueId);
                if (team != null)
                {
                    return team.ChangeOverSizeAction(newAction, synchronous);
                }

                return false;
            }

            if (_eventManager.IsConnected())
            {
                var cmd = new UpdateTeam(this, _eventManager.Server, _eventManager.WorkspaceManager.LocalPeerUniqueId());

                P2PError err = P2PError.Success;
                CustomDataUpdatePending = false;
                if (synchronous)
                {
                    err = (P2PError)cmd.SynchronousExecute(_eventManager, _eventManager.Settings.MaxMethodWait);
                }
                else
                {
                    cmd.Execute();
                }

                _eventManager.SetLastError(err);
                return (err == P2PError.Success);
            }
            else
            {
                CustomDataUpdatePending = true;
                Save();
                _eventManager.SetLastError(P2PError.Success);
                return true;
            }
        }

        public Int64 GetNetworkSize()
        {
            // On a read-only copy, these getters read from the live team in the workspace manager.
            // When that team is not found, they return 0, or WarnOnly for the action.
            if (ReadOnlyCopy)
            {
                var team = _eventManager.WorkspaceManager.GetTeam(UniqueId);
                if (team != null)
                {
                    return team.GetNetworkSize();
                }

                return 0;
            }

            return TotalSize;
        }

        public Int64 GetNetworkSizeLimit()
        {
            if (ReadOnlyCopy)
            {
                var team = _eventManager.WorkspaceManager.GetTeam(UniqueId);
                if (team != null)
                {
                    return team.GetNetworkSizeLimit();
                }

                return 0;
            }

            return SizeLimit;
        }

        public Int64 GetNetworkSizeWarning()
        {
            if (ReadOnlyCopy)
            {
                var team = _eventManager.WorkspaceManager.GetTeam(UniqueId);
                if (team != null)
                {
                    return team.GetNetworkSizeWarning();
                }

                return 0;
            }

            return SizeWarning;
        }

        public Int64 GetNetworkSizeWarningPercent()
        {
            if (ReadOnlyCopy)
            {
                var team = _eventManager.WorkspaceManager.GetTeam(UniqueId);
                if (team != null)
                {
                    return team.GetNetworkSizeWarningPercent();
                }

                return 0;
            }

            return SizeWarningPercent;
        }

        /// <summary>
        /// An absolute SizeWarning wins over the percentage. A percentage of 100 or more gives the
        /// limit itself; otherwise the limit is scaled and truncated, so 80 percent of 1000 gives
        /// 800 and 33 percent of 10 gives 3. When neither is set, the result is 0. Unlike the
        /// getters above, this reads this instance's fields directly.
        /// </summary>
        public Int64 GetNetworkSizeWarningBytes()
        {
            if (SizeWarning > 0)
            {
                return SizeWarning;
            }

            if (SizeWarningPercent > 0)
            {
                if (SizeWarningPercent == 0) return 0;
                if (SizeWarningPercent >= 100) return SizeLimit;
                return (Int64) (SizeLimit * (((double) SizeWarningPercent)/((double) 100)));
            }

            return 0;
        }

        public OverSizeAction GetNetworkSizeLimitAction()
        {
            if (ReadOnlyCopy)
            {
                var team = _eventManager.WorkspaceManager.GetTeam(UniqueId);
                if (team != null)
                {
                    return team.GetNetworkSizeLimitAction();
                }

                return OverSizeAction.WarnOnly;
            }

            return SizeLimitAction;
        }

        public bool GetNetworkSizeWarningIsPercentage()
        {
            // Also true when neither threshold is set, since only a positive SizeWarning means
            // bytes.
            return (SizeWarning <= 0);
        }

        public void DoOverSizeLimitAction(string filename)
        {
            // A stored action that is out of range is reset to WarnOnly. WarnOnly, like every
            // action except the two below, leaves the file alone.
            if ((int)SizeLimitAction >= (int)OverSizeAction.Max)
            {
                SizeLimitAction = OverSizeAction.WarnOnly;
            }

            switch (SizeLimitAction)
            {
                case OverSizeAction.MoveFile:
                    Logger.DebugOutput("File " + filename + " moved to the recycling bin because it exceeds quota limit.");
                    // filename is relative to the share, so it is appended to SharePath. MoveFile
                    // and DeleteFile call IOFile.Delete with different second arguments.
                    IOFile.Delete(SharePath + filename, false, false);
                    break;

                case OverSizeAction.DeleteFile:
                    Logger.DebugOutput("File " + filename + " deleted because it exceeds quota limit.");
                    IOFile.Delete(SharePath + filename, true, false);
                    break;
            }
        }

        /// <summary>
        /// Reads the local peer's custom data for this team and takes the value of the first role
        /// attribute, then brings Rights into line. Administrative roles map to FullAccess, User to
        /// ModifyOwn and Guest to ReadOnly. A missing peer, missing data or missing attribute
        /// leaves Rights unchanged.
        /// </summary>
        public void VerifyUserRights()
        {
            string customData;
            Peer peer;
            if (_eventManager.WorkspaceManager.GetPeer(out peer, _eventManager.WorkspaceManager.LocalPeerUniqueId()))
            {
                customData = peer.GetCustomData(UniqueId);
            }
            else
            {
                return;
            }

            if (String.IsNullOrEmpty(customData))
            {
                return;
            }

            int idx = customData.IndexOf(" role=\"", StringComparison.Ordinal);
            if (idx == -1)
            {
                return;
            }

            // Seven characters skip the search text itself: a space, role, an equals sign and a
            // quote. Example: for data <m role="User"/>, cutting at the next quote leaves User.
            string resultString = customData.Substring(idx + 7);
            int idx2 = resultString.IndexOf('"');
            if (idx2 == -1)
            {
                return;
            }

            resultString = resultString.Substring(0, idx2);

            if (resultString == "Administrator" || resultString == "SuperUser" || resultString == "Owner" ||
                resultString == "StaticSuperUser" || resultString == "StaticAdministrator")
            {
                if (Rights != UserRights.FullAccess)
                {
                    Logger.Add("Role is " + resultString + " but Rights is " + Rights + ", SyncP2P and SyncService are out of synchronization", true);
                    Logger.DebugOutput("Rights will be set to match SyncService");
                    // The server side is updated through SetRights, and the local Rights is set
                    // right after, whatever that call returns.
                    SetRights(_eventManager.WorkspaceManager.LocalPeerEmail(), UserRights.FullAccess);
                    Rights = UserRights.FullAccess;
                }
            }
            else if (resultString == "User")
            {
                if (Rights != UserRights.ModifyOwn)
                {
                    Logger.Add("Role is " + resultString + " but Rights is " + Rights + ", SyncP2P and SyncService are out of synchronization", true);
                    Logger.DebugOutput("Rights will be set to match SyncService");
                    SetRights(_eventManager.WorkspaceManager.LocalPeerEmail(), UserRights.ModifyOwn);
                    Rights = UserRights.ModifyOwn;
                }
            }
            else if (resultString == "Guest")
            {
                if (Rights != UserRights.ReadOnly)
                {
                    Logger.Add("Role is " + resultString + " but Rights is " + Rights + ", SyncP2P and SyncService are out of synchronization", true);
                    Logger.DebugOutput("Rights will be set to match SyncService");
                    SetRights(_eventManager.WorkspaceManager.LocalPeerEmail(), UserRights.ReadOnly);
                    Rights = UserRights.ReadOnly;
                }
            }
            else
            {
                // An unrecognised role is only logged, and Rights stays as it is.
                Logger.Add("Role is unknown; role = " + resultString + ", rights = " + Rights, true);
            }
        }

        public bool TestNetworkIntegrity()
        {
            // FxCop caught this as a possible security vulnerability: we do not want to be calling these functions from anywhere that isn't EventManager's thread
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                Object[] paramArray = { };
                var packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, MethodBase.GetCurrentMethod(), this, paramArray);
                return (bool)_eventManager.CallInThread(packet);
            }

            // Checksums are rebuilt before the id and connection checks, so they are refreshed
            // even when the method then returns false.
            RecalculateNetworkChecksums();

            _eventManager.SetLastError(P2PError.Success);

            if (UniqueId == 0)
            {
                _eventManager.SetLastError(P2PError.ObjectNotRetrieved);
                return false;
            }

            if (!_eventManager.IsConnected())
            {
                _eventManager.SetLastError(P2PError.ServerNotConnected);
                return false;
            }

            var cmd = new CompareTeamChecksums(UniqueId, _eventManager.Server, _eventManager.WorkspaceManager);
            // The comparison runs through Execute, and NetworkMatches is read after Execute
            // returns.
            cmd.Execute();

            return (cmd.NetworkMatches);
        }

        /// <summary>
        /// Both sums restart at zero and take each file once. The unique id goes into the records
        /// sum, and the version and modified date go into the version sum. ModifiedDate is a string
        /// parsed with DateTime.Parse, which throws if the text is not a recognisable date.
        /// </summary>
        public void RecalculateNetworkChecksums()
        {
            Logger.DebugOutput("Recalculating checksums of team " + UniqueId);
            FileVersionChecksum = 0;
            FileRecordsChecksum = 0;

            List<File> files;
            _fileManager.GetFilesForTeam(out files, UniqueId, false);
            foreach (File f in files)
            {
                UpdateRecordsChecksum(f.GetUniqueId());
                UpdateVersionChecksum(f.Version, DateTime.Parse(f.ModifiedDate));
            }
            Logger.DebugOutput("Record checksum is " + FileRecordsChecksum + ", version checksum is " + FileVersionChecksum);
        }

        public void UpdateRecordsChecksum(ulong fileUniqueIdDifference, bool subtract = false)
        {
            // Subtraction wraps below zero. Example: for checksum 3 minus 5, 5 is greater than 3,
            // so the result is UInt64.MaxValue - 2.
            if (subtract)
            {
                if (fileUniqueIdDifference > FileRecordsChecksum) // < 0
                {
                    FileRecordsChecksum = UInt64.MaxValue - (fileUniqueIdDifference - FileRecordsChecksum);
                }
                else
                {
                    FileRecordsChecksum -= fileUniqueIdDifference;
                }
            }
            else
            {
                // Addition wraps past the top. Example: for checksum UInt64.MaxValue - 2 plus 5,
                // roomLeft is 2, so the result becomes 3.
                ulong roomLeft = (UInt64.MaxValue - FileRecordsChecksum); // will be 0 at ulong.MaxValue, and max at 0
                if (fileUniqueIdDifference > roomLeft)
                {
                    FileRecordsChecksum = (fileUniqueIdDifference - roomLeft);
                }
                else
                {
                    FileRecordsChecksum += fileUniqueIdDifference;
                }
            }
        }

        public void UpdateVersionChecksum(Int64 versionDifference, DateTime updateDateDifference, bool subtractDate = false)
        {
            // The date term is ToFileTime, in 100-nanosecond ticks since 1601, reduced modulo
            // 31536000. It is added, or subtracted when subtractDate is set, together with the
            // version difference.
            Int64 fileTime = updateDateDifference.ToFileTime() % 31536000; // seconds in a year
            Int64 difference = versionDifference + ((subtractDate ? -1 : 1) * fileTime);
            ulong roomLeft = (UInt64.MaxValue - FileVersionChecksum); // will be 0 at ulong.MaxValue, and max at 0
            // A negative total larger than the checksum wraps below zero, and a positive one
            // larger than roomLeft wraps past the top, with the same arithmetic as
            // UpdateRecordsChecksum.
            if (difference < 0 && (ulong)Math.Abs(difference) > FileVersionChecksum)
            {
                FileVersionChecksum = UInt64.MaxValue - ((ulong)Math.Abs(difference) - FileVersionChecksum);
            }
            else if (difference >= 0 && (ulong)difference > roomLeft)
            {
                FileVersionChecksum = ((ulong)difference - roomLeft);
            }
            else
            {
                FileVersionChecksum += (ulong)difference;
            }
        }

        /// <summary>
        /// This method sends an invitation to another team to sync this team with them
        /// </summary>
        public bool InviteOtherTeam()
        {
            return true;
        }

        /// <summary>
        /// Every database file adds its full path to allDbFilenames, ignored files included, so
        /// CalcNewFiles never treats them as new. Each remaining file takes the first matching
        /// case. It may need an upload (if readable), or be missing on disk while marked synced
        /// (delete). It may be outdated and not checked out locally (mark SyncRequired or
        /// NoOnlinePeers); otherwise it is marked synced.
        /// </summary>
        private void GetFilesFromDb(out List<File> files, out List<string> allDbFilenames, out List<File> filesToDelete, out List<string> filesToUpdate)
        {
            allDbFilenames = new List<string>();
            filesToUpdate = new List<string>();
            filesToDelete = new List<File>();

            _fileManager.GetFilesForTeam(out files, UniqueId, false);

            foreach (File f in files)
            {
                allDbFilenames.Add(f.GetFullPathName());

                // An ignored file gets the Ignored status, saved only when the status changes, and
                // takes no further part in the rescan.
                if (_eventManager.IgnoredObjects.IsIgnored(f.GetFullPathName(), UniqueId))
                {
                    if (f.SyncStatus != FileSyncStatus.Ignored)
                    {
                        f.SetSyncStatus(FileSyncStatus.Ignored);
                        f.Save();
                    }
                    continue;
                }

                // This method is (trying to) called only when the client is offline... preferably don't acknowledge those files as "updated".
                if (f.IsUpdateRequired())
                {
                    // A changed but locked file is logged and skipped, and its sync status is left
                    // as it was.
                    if (Utilities.IsFileReadable(f.GetFullPathName()))
                    {
                        Logger.DebugOutput("Rescan: Detected file " + f.Filename + " changed.  Updating server.");
                        filesToUpdate.Add(f.GetFullPathName());
                    }
                    else
                    {
                        Logger.Add("Rescan: Detected file " + f.Filename + " changed, but unable to read because file is locked.", true);
                    }
                }
                else if (!System.IO.File.Exists(f.GetFullPathName()) && f.IsSetToSynced())
                {
                    Logger.DebugOutput("Rescan: deleting " + SharePath + f.Filename);
                    filesToDelete.Add(f);
                }
                else if (!f.IsLatest(false) && f.CheckOutUserUniqueId != _eventManager.WorkspaceManager.LocalPeerUniqueId())
                {
                    // Files already waiting for a sync, or in the middle of one, are left alone.
                    // For the rest, the status depends on whether any peer of the team is online.
                    if ((f.SyncStatus != FileSyncStatus.SyncRequired) && (f.SyncStatus != FileSyncStatus.SyncInProgress))
                    {
                        if (_eventManager.WorkspaceManager.NumOnlinePeers(f.TeamUniqueId) > 0)
                        {
                            f.SetSyncStatus(FileSyncStatus.SyncRequired);
                            f.Save();
                        }
                        else
                        {
                            if (f.SyncStatus != FileSyncStatus.NoOnlinePeers)
                            {
                                f.SetSyncStatus(FileSyncStatus.NoOnlinePeers);
                                f.Save();
                            }
                        }
                    }
                }
                else if (!f.IsSetToSynced())
                {
                    // A file that is present, current and not ignored is marked synced, and saved
                    // only if the flag was not already set.
                    f.SetSynced();
                    f.Save();
                }
            }
        }

        private void StopServerUpdates()
        {
            // Without a server object there is nothing to stop, so the call is logged and returns.
            if (_eventManager.Server == null)
            {
                Logger.DebugOutput("Team.StopServerUpdates called an no server object");
                return;
            }

            // Each ServerUpdate is asked to stop work for this team id only.
            foreach (var pair in _eventManager.Server.ServerUpdates)
            {
                ServerUpdate item = (ServerUpdate) pair.Value;
                item.Stop(UniqueId);
            }
        }

        /// <summary>
        /// Except is a case-sensitive set difference that also drops duplicates from diskFilenames;
        /// for example, disk {a, b, c} against db {b} gives {a, c}. Ignored paths, and paths that
        /// ProblemFile rejects, are then removed. The incoming newFiles value is replaced, not
        /// appended to.
        /// </summary>
        private void CalcNewFiles(List<string> diskFilenames, List<string> allDbFilenames, ref List<string> newFiles)
        {
            // diff returns all items in diskFilenames that are not in allDbFilenames
            newFiles = diskFilenames.Except(allDbFilenames).ToList();

            // RemoveAll returns count of remainder, param returns true/1 to remove it
            newFiles.RemoveAll(item =>
                                _eventManager.IgnoredObjects.IsIgnored(item, UniqueId) ||
                                !ProblemFile.ShouldAddFile(item)
                );
        }

        private void GetNewAndMissingFolders(ref List<string> newFolders, ref List<string> deleteFolders)
        {
            // Get a list of folders on disk
            List<string> diskFolders = new List<string>();

            // SharePath itself is a candidate folder, so a missing share root can appear in
            // deleteFolders and a new one in newFolders.
            diskFolders.Add(SharePath);
            Utilities.GetFoldersUnderFolder(ref diskFolders, SharePath);

            // Get a list of folders in db
            List<string> dbFolders = new List<string>();
            _fileManager.GetFoldersForTeam(ref dbFolders, UniqueId);
            // Duplicate folder names from the database are collapsed before comparing.
            List<string> distinctFolders = dbFolders.Distinct().ToList();
            dbFolders = distinctFolders;

            // orgDiskFolders is the same list object as diskFolders. The RemoveAll below therefore
            // changes both, and deleteFolders is computed against the filtered disk list.
            List<string> orgDiskFolders = diskFolders;

            // A disk folder does not count as new if it is ignored, not shared, rejected by
            // ProblemFile or a symbolic link. The ignore checks are made with a trailing separator
            // appended to the folder path.
            diskFolders.RemoveAll(folder =>
                _eventManager.IgnoredObjects.IsIgnored(folder + Utilities.DirectorySeparator, UniqueId) ||
                _eventManager.IgnoredObjects.IsNotShared(folder + Utilities.DirectorySeparator, UniqueId) ||
                !ProblemFile.ShouldAddFolder(folder) ||
                Utilities.IsFolderASymLink(folder)
            );

            // Get items not on server
            newFolders = diskFolders.Except(dbFolders).ToList();

            // Ignored or not-shared database folders are never proposed for deletion.
            dbFolders.RemoveAll(folder =>
                _eventManager.IgnoredObjects.IsIgnored(folder + Utilities.DirectorySeparator, UniqueId) ||
                _eventManager.IgnoredObjects.IsNotShared(folder + Utilities.DirectorySeparator, UniqueId)
            );

            // Get items that are not on disk
            deleteFolders = dbFolders.Except(orgDiskFolders).ToList();

            // Sometimes there is a bug where PROBLEM lines get added to the db but the
            // files actually exist on disk - are we missing files on disk again?
            List<string> toRemove = new List<string>();
            // Folders that still exist on disk are taken out of the delete list and logged, so
            // only folders absent from disk are deleted on the server.
            foreach (string item in deleteFolders)
            {
                if (Directory.Exists(item))
                {
                    Logger.Add("Team.GetNewAndMissingFolders: algorithm found an existing folder to delete " + item, true);
                    toRemove.Add(item);
                }
            }
            foreach (string item in toRemove)
            {
                deleteFolders.Remove(item);
            }
        }

        private void RemoveChildren(ref List<string> deleteFolders, ref List<File> filesToDelete)
        {
            // If we are to delete any folders that are parents to another folder in the delete list then for
            // server/dos performance reasons we should only delete the parent and let the server cascade that
            // delete to all child folders.
            List<string> deleteFoldersCopy = new List<string>(deleteFolders);
            // Iterates a copy because deleteFolders shrinks inside the loop. The length test stops
            // a folder from being removed by comparison with itself.
            foreach (string one in deleteFoldersCopy)
            {
                deleteFolders.RemoveAll(tem => (tem.Length > one.Length) && (one + Utilities.DirectorySeparator == tem.Substring(0, one.Length + 1)));
            }

            // Now we do the same for the files. We need to do it only after removing the child folders
            // or we'll actually remove the extra folders from the folder deletion list and end up deleting
            // the wrong files (yikes).
            foreach (string deleteFolder in deleteFolders)
            {
                // Example: with deleteFolders {C:\S\a, C:\S\a\b}, the second starts with C:\S\a
                // plus a separator and is longer, so the loop above removes it. Here, any file
                // under C:\S\a\ is dropped from filesToDelete, because deleting the parent folder
                // covers it.
                filesToDelete.RemoveAll(file => (file.GetFullPathName().Length > deleteFolder.Length) && (deleteFolder + Utilities.DirectorySeparator == file.GetFullPathName().Substring(0, deleteFolder.Length + 1)));
            }
        }
    }
}
