using System.Collections.Generic;

namespace WELVAVIA.X
{
    /// <summary>
    /// Thin wrapper over a Team; most members call _team without a null check, so they throw until
    /// Attach has run.
    /// </summary>
    public class P2PTeam
    {
        Team _team;
        P2P _p2p;

        public P2PTeam()
        {
        }

        public void Attach(Team team, P2P p2p)
        {
            _team = team;
            _p2p = p2p;
        }

        public string Name
        {
            get { return _team.Name; }
        }

        public string Folder
        {
            get { return _team.SharePath; }
        }

        public string CustomData
        {
            get { return _team.CustomData; }
        }

        public ulong UniqueId
        {
            get { return _team.UniqueId; }
        }

        public bool Unread
        {
            get { return _team.Unread(); }
        }

        public bool WatchFolder
        {
            get { return _team.WatchFolder; }
            set { _team.SetWatchFolder(value); }
        }

        /// <summary>
        /// Builds a new collection from a copy of the team's peers on every read, so changes to the
        /// returned list do not reach the team.
        /// </summary>
        public P2PPeerCollection Peers
        {
            get
            {
                if (null == _team)
                    return null;

                Dictionary<ulong, Peer> peers;
                _team.GetCopyOfPeers(out peers);

                P2PPeerCollection peerCollection = new P2PPeerCollection();
                peerCollection.FillCollection(peers);
                return peerCollection;
            }
        }

        /// <summary>
        /// Like Peers, returns a fresh snapshot each time it is read.
        /// </summary>
        public P2PFileCollection Files
        {
            get
            {
                if (null == _team)
                    return null;

                List<File> files;
                _team.GetCopyOfFiles(out files);

                P2PFileCollection fileCollection = new P2PFileCollection();
                fileCollection.FillCollection(files);
                return fileCollection;
            }
        }

        public bool InviteUser(string email, string emailTemplate, string emailTeamName, string customData, UserRights rights)
        {
            return _team.InviteUser(email, emailTemplate, emailTeamName, rights, customData);
        }

        public bool SetCustomData(string customData)
        {
            return _team.UpdateCustomData(customData, true);
        }

        public bool RemoveUser(string email)
        {
            return _team.RemoveUser(email);
        }

        public bool ChangeName(string newName)
        {
            return _team.ChangeName(newName);
        }

        public bool Delete()
        {
            return _team.DeleteFromServer();
        }

        public bool ChangeFolder(string newFolder)
        {
            return _team.ChangeFolder(newFolder, true);
        }

        public bool InitFolder(string folder)
        {
            return _team.InitFolder(folder);
        }

        public bool LeaveTeam()
        {
            return _team.LeaveTeam();
        }

        public bool Rescan()
        {
            return _team.Rescan();
        }

        public bool RemovePeer(ulong peerId)
        {
            return _team.RemovePeer(peerId);
        }

        public bool MarkRead()
        {
            if (null != _team && null != _p2p)
                return _p2p.MarkRead(_team);

            return false;
        }

        public bool MarkUnread()
        {
            if (null != _team && null != _p2p)
                return _p2p.MarkUnread(_team);

            return false;
        }

        public bool SetRights(string email, UserRights newRights)
        {
            return _team.SetRights(email, newRights);
        }

        public UserRights GetRights(ulong peerId)
        {
            // peerCopy is used without a null check, so an unknown peerId depends on GetPeerCopy
            // handing back an object.
            if (null != _team && null != _p2p)
            {
                Peer peerCopy;
                _p2p.WorkspaceManager.GetPeerCopy(out peerCopy, peerId);
                return peerCopy.GetRights(_team.UniqueId);
            }

            // With no team or engine attached the caller gets the most limited rights.
            return UserRights.ReadOnly;
        }

        /// <SUMMARY>
        /// Returns the total network size.
        /// </SUMMARY>
        public long GetNetworkSize()
        {
            return _team.GetNetworkSize();
        }

        /// <SUMMARY>
        /// Returns the team's storage size limit.
        /// </SUMMARY>
        public long GetNetworkSizeLimit()
        {
            return _team.GetNetworkSizeLimit();
        }

        /// <SUMMARY>
        /// Returns the team's storage size warning threshold.
        /// </SUMMARY>
        public long GetNetworkSizeWarning()
        {
            return _team.GetNetworkSizeWarning();
        }

        /// <SUMMARY>
        /// Returns the team's storage size warning threshold, as a percentage of the storage size limit.
        /// </SUMMARY>
        public long GetNetworkSizeWarningPercent()
        {
            return _team.GetNetworkSizeWarningPercent();
        }

        /// <SUMMARY>
        /// Sets the team's storage size limit.
        /// </SUMMARY>
        public bool SetNetworkSizeLimit(long size)
        {
            return _team.ChangeSizeLimit(size, true);
        }

        /// <SUMMARY>
        /// Sets the team's storage size warning threshold.
        /// </SUMMARY>
        public bool SetNetworkSizeWarning(long size)
        {
            return _team.ChangeSizeWarning(size, false, true);
        }

        /// <SUMMARY>
        /// Sets the team's storage size warning threshold, as a percentage of the team's storage size limit.
        /// Zero or values higher than 100 are treated as 100.
        /// </SUMMARY>
        public bool SetNetworkSizeWarningPercent(long size)
        {
            // The team stores the free share, not the used share: passing 80 stores 20, and 0 or
            // anything over 100 stores 0.
            if (size > 100 || size == 0)
                size = 100;
            return _team.ChangeSizeWarning(100 - size, true, true);
        }

        /// <SUMMARY>
        /// Tells if the team's storage size warning is expressed as a percentage of the team's storage size limit.
        /// </SUMMARY>
        public bool IsNetworkSizeWarningPercent()
        {
            return _team.GetNetworkSizeWarningIsPercentage();
        }

        /// <SUMMARY>
        /// Returns the action taken if the team's storage size limit is exceeded.
        /// </SUMMARY>
        public OverSizeAction GetOverSizeLimitAction()
        {
            return _team.GetNetworkSizeLimitAction();
        }

        /// <SUMMARY>
        /// Sets the action taken if the team's storage size limit is exceeded.
        /// </SUMMARY>
        public bool SetOverSizeLimitAction(OverSizeAction action)
        {
            // Any value from IgnoreOverLimit upward is stored as WarnOnly, so the ignore action
            // can never be set through this wrapper.
            if (action >= OverSizeAction.IgnoreOverLimit)
                action = OverSizeAction.WarnOnly;
            return _team.ChangeOverSizeAction(action, true);
        }

        /// <SUMMARY>
        /// Tests the integrity of the team's network.
        /// </SUMMARY>
        public bool TestNetworkIntegrity()
        {
            return _team.TestNetworkIntegrity();
        }
    }

    public class P2PTeamCollection : List<P2PTeam>
    {
        public P2PTeamCollection()
            : base()
        {
        }

        ~P2PTeamCollection()
        {
            ReleaseTeams();
        }

        /// <summary>
        /// Every wrapper shares the same P2P instance; a null p2p makes MarkRead, MarkUnread and
        /// GetRights fall back to their defaults.
        /// </summary>
        public void FillCollection(Dictionary<ulong, Team> teams, P2P p2p)
        {
            foreach (KeyValuePair<ulong, Team> kp in teams)
            {
                P2PTeam team = new P2PTeam();
                team.Attach(kp.Value, p2p);
                this.Add(team);
            }
        }

        public void ReleaseTeams()
        {
            this.Clear();
        }
    }
}
