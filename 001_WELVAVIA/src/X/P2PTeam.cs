/*
 * Gives a view over a Team together with the P2P object it came from. Most members forward
 * straight to the team, so Attach must have run first. Peers, Files, MarkRead, MarkUnread and
 * GetRights check for a missing team and fall back to null, false or ReadOnly. Peers and Files
 * build a fresh wrapper collection from a copy of the team's data on every read. The size-warning
 * setters convert the caller's percent into the stored form.
 */
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class P2PTeam
    {
        private Team _team;
        /// <summary>
        /// Used only by MarkRead, MarkUnread and GetRights; the other members use the team alone.
        /// </summary>
        private P2P _p2p;

        public P2PTeam()
        {
        }

        public void Attach(Team team, P2P p2p)
        {
            this._team = team;
            this._p2p = p2p;
        }

        public string Name
        {
            get
            {
                return this._team.Name;
            }
        }

        public string Folder
        {
            get
            {
                return this._team.SharePath;
            }
        }

        public string CustomData
        {
            get
            {
                return this._team.CustomData;
            }
        }

        public ulong UniqueId
        {
            get
            {
                return this._team.UniqueId;
            }
        }

        public bool Unread
        {
            get
            {
                return this._team.Unread();
            }
        }

        public bool WatchFolder
        {
            get
            {
                return this._team.WatchFolder;
            }
            set
            {
                this._team.SetWatchFolder(value);
            }
        }

        public P2PPeerCollection Peers
        {
            get
            {
                if (this._team == null)
                {
                    return null;
                }
                // Each read fills a new P2PPeerCollection from GetCopyOfPeers, so every access
                // builds new wrappers.
                Dictionary<ulong, Peer> peers;
                this._team.GetCopyOfPeers(out peers);
                P2PPeerCollection p2pPeers = new P2PPeerCollection();
                p2pPeers.FillCollection(peers);
                return p2pPeers;
            }
        }

        public P2PFileCollection Files
        {
            get
            {
                if (this._team == null)
                {
                    return null;
                }
                // Works like Peers: each read builds a new P2PFileCollection from GetCopyOfFiles.
                List<File> files;
                this._team.GetCopyOfFiles(out files);
                P2PFileCollection p2pFiles = new P2PFileCollection();
                p2pFiles.FillCollection(files);
                return p2pFiles;
            }
        }

        public bool InviteUser(string email, string emailTemplate, string emailTeamName, string customData, UserRights rights)
        {
            // The team's method takes rights before customData, the reverse of this method's
            // parameter order.
            return this._team.InviteUser(email, emailTemplate, emailTeamName, rights, customData);
        }

        public bool SetCustomData(string customData)
        {
            return this._team.UpdateCustomData(customData, true);
        }

        public bool RemoveUser(string email)
        {
            return this._team.RemoveUser(email);
        }

        public bool ChangeName(string newName)
        {
            return this._team.ChangeName(newName);
        }

        public bool Delete()
        {
            return this._team.DeleteFromServer();
        }

        public bool ChangeFolder(string newFolder)
        {
            return this._team.ChangeFolder(newFolder, true);
        }

        public bool InitFolder(string folder)
        {
            return this._team.InitFolder(folder);
        }

        public bool LeaveTeam()
        {
            return this._team.LeaveTeam();
        }

        public bool Rescan()
        {
            return this._team.Rescan();
        }

        public bool RemovePeer(ulong peerId)
        {
            return this._team.RemovePeer(peerId);
        }

        public bool MarkRead()
        {
            // Returns false without calling MarkRead when either the team or the P2P object is
            // missing.
            return this._team != null && this._p2p != null && this._p2p.MarkRead(this._team);
        }

        public bool MarkUnread()
        {
            return this._team != null && this._p2p != null && this._p2p.MarkUnread(this._team);
        }

        public bool SetRights(string email, UserRights newRights)
        {
            return this._team.SetRights(email, newRights);
        }

        public UserRights GetRights(ulong peerId)
        {
            if (this._team != null && this._p2p != null)
            {
                Peer peer;
                // Rights come from the workspace manager's copy of the peer, read for this team's
                // id.
                this._p2p.WorkspaceManager.GetPeerCopy(out peer, peerId);
                return peer.GetRights(this._team.UniqueId);
            }
            else
            {
                // With no team or no P2P object, the answer falls back to ReadOnly.
                return UserRights.ReadOnly;
            }
        }

        public long GetNetworkSize()
        {
            return this._team.GetNetworkSize();
        }

        public long GetNetworkSizeLimit()
        {
            return this._team.GetNetworkSizeLimit();
        }

        public long GetNetworkSizeWarning()
        {
            return this._team.GetNetworkSizeWarning();
        }

        public long GetNetworkSizeWarningPercent()
        {
            return this._team.GetNetworkSizeWarningPercent();
        }

        public bool SetNetworkSizeLimit(long size)
        {
            return this._team.ChangeSizeLimit(size, true);
        }

        public bool SetNetworkSizeWarning(long size)
        {
            // The second argument is false here and true in SetNetworkSizeWarningPercent; these
            // are the two ways the warning is set.
            return this._team.ChangeSizeWarning(size, false, true);
        }

        public bool SetNetworkSizeWarningPercent(long size)
        {
            // A percent above 100, or zero, becomes 100 and so stores 0. Otherwise 100 minus the
            // percent is stored: 80 stores 20, and P2PInvitation.SizeWarningPercent turns stored
            // 20 back into 80. A negative percent passes through, so -5 stores 105, which that
            // getter reports as 0.
            if (size > 100 || size == 0)
            {
                size = 100;
            }
            return this._team.ChangeSizeWarning(100 - size, true, true);
        }

        public bool IsNetworkSizeWarningPercent()
        {
            return this._team.GetNetworkSizeWarningIsPercentage();
        }

        public OverSizeAction GetOverSizeLimitAction()
        {
            return this._team.GetNetworkSizeLimitAction();
        }

        public bool SetOverSizeLimitAction(OverSizeAction action)
        {
            // Values at or past Unknown fall back to WarnOnly before they reach the team.
            if (action >= OverSizeAction.Unknown)
            {
                action = OverSizeAction.WarnOnly;
            }
            return this._team.ChangeOverSizeAction(action, true);
        }

        public bool TestNetworkIntegrity()
        {
            return this._team.TestNetworkIntegrity();
        }
    }
}
