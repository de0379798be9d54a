/*
 * Handles role and permission checks for the networks held in the GUI cache, and keeps a peer
 * record that round-trips through XML custom data. RightManagementWrapper finds a network by ID,
 * first in the OL network list and then in the FS list, holding each list's SyncRoot lock while it
 * looks. It then uses the integer value of the network's role as an index into the permission
 * tables of AppManager. SetPeerRole pauses syncing, applies a new role to every peer that shares
 * the target's email, and publishes each changed peer through SNNetworkPeer.WritePeerCustomData.
 * SNNetworkPeer is built either from this peer's own values or by parsing another peer's custom
 * data, and ToXml writes it back in the same attribute layout that ReadNetworkPeerInfo reads.
 */
using System;
using System.Xml;
using System.IO;
using System.Resources;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using SQLite;
using CoreGraphics;
using System.Net.Security;
using AppKit;
using Foundation;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.ComponentModel;
namespace WELVAVIA.Mac
{
    using CID = UInt64;
    using FID = UInt64;

    /// <summary>
    /// Keeps no instance state, so every query reads the GUI cache and the AppManager tables again.
    /// The only shared value is the static administrator cap below.
    /// </summary>
    public class RightManagementWrapper
    {
        /// <summary>
        /// Casts the shared application's delegate to AppDelegate; the cast throws
        /// InvalidCastException if the delegate is of another type.
        /// </summary>
        public static AppDelegate App
        {
            get { return (AppDelegate)NSApplication.SharedApplication.Delegate; }
        }
        /// <summary>
        /// A match in the OL list only decides the answer when its role is known. An OL entry with
        /// the same ID but role Unknown does not end the search, so the FS list is checked next.
        /// For example, an ID found in the OL list as Unknown and in the FS list as User returns
        /// FSPermissions[(int)Role.User].AssignRoleAllowed.
        /// </summary>
        public bool AssignRoleAllowed(string networkID)
        {
            //OL first
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                // The lock is held for the whole loop so that other code locking the same SyncRoot
                // cannot change the list while it is being walked.
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (net.ID == networkID)
                    {
                        if (net.Role != Role.Unknown)
                        {
                            // The enum's integer value is used directly as the array index, so the
                            // order of the permission table must match the numbering of Role.
                            return AppManager.Instance.OLPermissions[(int)net.Role].AssignRoleAllowed;
                        }
                    }
                }
            }
            //FS
            lock (AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.FilesharingNetworks)
                {
                    if (net.ID == networkID)
                    {
                        if (net.Role != Role.Unknown)
                        {
                            return AppManager.Instance.FSPermissions[(int)net.Role].AssignRoleAllowed;
                        }
                    }
                }
            }
            // Reached when the ID is in neither list, or when each matching entry has role
            // Unknown.
            return false;
        }
        /// <summary>
        /// Works like AssignRoleAllowed: an OL match with a known role wins, then the FS list is
        /// checked, and the result is false otherwise.
        /// </summary>
        public bool InviteAllowed(string networkID)
        {
            //OL first
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (net.ID == networkID)
                    {
                        if (net.Role != Role.Unknown)
                        {
                            return AppManager.Instance.OLPermissions[(int)net.Role].InviteAllowed;
                        }
                    }
                }
            }
            //FS
            lock (AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.FilesharingNetworks)
                {
                    if (net.ID == networkID)
                    {
                        if (net.Role != Role.Unknown)
                        {
                            return AppManager.Instance.FSPermissions[(int)net.Role].InviteAllowed;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Works like AssignRoleAllowed, but reads the UninviteAllowed flag of the same permission
        /// entry.
        /// </summary>
        public bool UninviteAllowed(string networkID)
        {
            //OL first
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (net.ID == networkID)
                    {
                        if (net.Role != Role.Unknown)
                        {
                            return AppManager.Instance.OLPermissions[(int)net.Role].UninviteAllowed;
                        }
                    }
                }
            }
            //FS
            lock (AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.FilesharingNetworks)
                {
                    if (net.ID == networkID)
                    {
                        if (net.Role != Role.Unknown)
                        {
                            return AppManager.Instance.FSPermissions[(int)net.Role].UninviteAllowed;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Only OL networks are consulted, so the ID of an FS-only network always yields false
        /// here.
        /// </summary>
        public bool AddFolderAllowed(string networkID)
        {
            //OL first
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (net.ID == networkID)
                    {
                        if (net.Role != Role.Unknown)
                        {
                            return AppManager.Instance.OLPermissions[(int)net.Role].AddFolderAllowed;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Like AddFolderAllowed, this looks only at OL networks, and an FS network ID gives false.
        /// </summary>
        public bool RemoveFolderAllowed(string networkID)
        {
            //OL first
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (net.ID == networkID)
                    {
                        if (net.Role != Role.Unknown)
                        {
                            return AppManager.Instance.OLPermissions[(int)net.Role].RemoveFolderAllowed;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// -1 turns the check off. Any other value caps how many distinct administrator emails
        /// SetPeerRole allows in a network. The field is static, so one value covers every instance
        /// and every network.
        /// </summary>
        static public int maxAdministratorAccount = -1;
        //Return true if successful
        public bool SetPeerRole(string networkID, string peerID, Role role)
        {
            // Syncing is stopped before roles are changed. The finally block restarts it on every
            // exit path, including each early return and the catch.
            AppManager.Instance.StopSyncing();
            try
            {
                //OL first
                OLNetwork olnet = AppManager.Instance.GetOLNetworkByID(networkID);
                // If the OL network exists but its Peers list is null, this branch is skipped and
                // the same ID is then looked up as an FS network.
                if (olnet != null)
                {
                    if (olnet.Peers != null)
                    {
                        SNNetworkPeer peer = olnet.GetPeerById(peerID);
                        if (peer == null)
                        {
                            return false;
                        }
                        // Asking for the role the peer already has counts as failure, so callers
                        // get false when nothing would change.
                        if (peer.Role == role)
                        {
                            return false;
                        }
                        if (role == WELVAVIA.Mac.Role.Administrator)
                        {
                            // The count comes from the GUI cache, not from olnet.Peers. Example:
                            // with a cap of 2 and two distinct administrator emails, 2 + 1 > 2, so
                            // the message is shown and the change is refused. With one
                            // administrator email, 1 + 1 = 2 is allowed.
                            if (RightManagementWrapper.maxAdministratorAccount != -1)
                            {
                                if (GetNumberOfAdministratorAccounts(networkID) + 1 > RightManagementWrapper.maxAdministratorAccount)
                                {
                                    AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleOLMaxAdministratorExceeded"), null, false, null, null, null);
                                    return false;
                                }
                            }
                            bool all = false;
                            // The result counts the devices of the target's user, matched by
                            // email, whose license allows admin. Zero refuses the change. A
                            // nonzero count with all still false only shows a warning, and the
                            // role is still applied below.
                            int numberOfAdminAllowedPeers = GetNumberOfAdminAllowedPeers(networkID, peerID, ref all);
                            if (numberOfAdminAllowedPeers == 0)
                            {
                                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleNoBusinessEdition"),null, false, null , null, null);
                                return false;
                            }
                            else if (all == false)
                            {
                                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleNotAllBusinessEdition"),null, false, null, null, null);
                            }

                        }
                        else
                        {
                            // Any target role other than Administrator, Owner included, requires
                            // that another user still holds Administrator, Owner or
                            // StaticAdministrator. That user must differ from the target in both
                            // peer ID and case-insensitive email. Otherwise the change is refused
                            // so the group keeps a manager.
                            bool bManagerAllowed = false;
                            foreach (SNNetworkPeer p in olnet.Peers)
                            {
                                if ((p.PeerID != peerID) &&
                                    (p.UserEmail.ToLower() != peer.UserEmail.ToLower()))
                                {
                                    if ((p.Role == Role.Administrator) || (p.Role == Role.Owner) || (p.Role == Role.StaticAdministrator))
                                    {
                                        bManagerAllowed = true;
                                    }
                                }
                            }
                            if (bManagerAllowed == false)
                            {
                                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_OLGroupWithoutManager"), null, false, null, null, null);
                                return false;
                            }
                        }
                        // The role is applied per user, not per device: every peer whose email
                        // matches the target's, ignoring case, gets it. Only peers whose role
                        // actually changed are rewritten and published.
                        foreach (SNNetworkPeer p in olnet.Peers)
                        {
                            if (p.UserEmail.ToLower() == peer.UserEmail.ToLower())
                            {
                                if (p.Role != role)
                                {
                                    p.Role = role;

                                    p.WritePeerCustomData(olnet.P2PTeamID, true);
                                }
                            }
                        }
                        return true;
                    }
                }
                //FS second
                FSNetwork fsnet = AppManager.Instance.GetFSNetworkByID(networkID);
                if (fsnet != null)
                {
                    if (fsnet.Peers != null)
                    {
                        SNNetworkPeer peer = fsnet.GetPeerById(peerID);
                        if (peer == null)
                        {
                            return false;
                        }
                        if (peer.Role == role)
                        {
                            return false;
                        }
                        if (role == WELVAVIA.Mac.Role.Administrator)
                        {
                            if (RightManagementWrapper.maxAdministratorAccount != -1)
                            {
                                if (GetNumberOfAdministratorAccounts(networkID) + 1 > RightManagementWrapper.maxAdministratorAccount)
                                {
                                    AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleFSMaxAdministratorExceeded"), null, false, null, null, null);
                                    return false;
                                }
                            }
                            bool all = false;
                            int numberOfAdminAllowedPeers = GetNumberOfAdminAllowedPeers(networkID, peerID, ref all);
                            if (numberOfAdminAllowedPeers == 0)
                            {
                                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleNoBusinessEdition"), null, false, null, null, null);
                                return false;
                            }
                            else if (all == false)
                            {
                                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleNotAllBusinessEdition"), null, false, null, null, null);
                            }
                        }
                        else
                        {
                            bool bManagerAllowed = false;
                            foreach (SNNetworkPeer p in fsnet.Peers)
                            {
                                // As in the OL branch, a peer counts only if it belongs to a
                                // different device and a different user than the target.
                                if ((p.PeerID != peerID) &&
                                    (p.UserEmail.ToLower() != peer.UserEmail.ToLower()))
                                {
                                    // Unlike the OL branch, only Administrator counts as a
                                    // remaining manager here. Owner and StaticAdministrator do
                                    // not.
                                    if( p.Role == Role.Administrator)
                                    {
                                        bManagerAllowed = true;
                                    }
                                }
                            }
                            if (bManagerAllowed == false)
                            {
                                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SyncFolderWithoutManager"), null, false, null, null, null);
                                return false;
                            }
                        }
                        // After every device of the user has been updated and published, the FS
                        // network's P2P user rights for that email are also set to the new role
                        // before the method returns true.
                        foreach (SNNetworkPeer p in fsnet.Peers)
                        {
                            if (p.UserEmail.ToLower() == peer.UserEmail.ToLower())
                            {
                                if (p.Role != role)
                                {
                                    p.Role = role;

                                    p.WritePeerCustomData(fsnet.P2PTeamID, true);
                                }
                            }
                        }
                        //Set p2p user rights
                        fsnet.SetP2PUserRights(peer.UserEmail, role);
                        return true;
                    }
                }

                // Neither network type has this ID with a non-null peer list.
                return false;
            }
            catch (Exception e)
            {
                // Any exception thrown while changing roles is logged with the network, peer and
                // role, and turned into false. The finally block still restarts syncing.
                AppManager.Instance.InfoLog.Write("Error during RightManagementWrapper.SetPeerRole (networkID: " + networkID + " peerID: " + peerID + " role: " + role.ToString() + ") : " + e.ToString(), true);
                return false;
            }
            finally
            {
                AppManager.Instance.StartSyncing();
            }


        }
        /// <summary>
        /// Finds the network in the cache, then the target peer by ID, then counts every peer that
        /// shares the target's email and how many of those have AdminAllowed. Example: a user with
        /// three devices, two of them admin-allowed, gives 2 with all false. Three of three gives 3
        /// with all true.
        /// </summary>
        public int GetNumberOfAdminAllowedPeers(string networkID, string peerID, ref bool all)
        {
            // The ref flag is reset first, so a caller never sees a value left over from an
            // earlier call, even on the early returns.
            all = false;
            GuiCacheNetwork theNetwork = null;
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                // There is no break, so if the ID appears more than once, the last matching entry
                // in the list is used.
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (net.ID == networkID)
                    {
                        theNetwork = net;
                    }
                }
            }
            // The FS list is searched only when no OL entry has this ID.
            if (theNetwork == null)
            {
                //FS
                lock (AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
                {
                    foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.FilesharingNetworks)
                    {
                        if (net.ID == networkID)
                        {
                            theNetwork = net;
                        }
                    }
                }
            }
            if (theNetwork == null)
            {
                AppManager.Instance.InfoLog.Write("Network with " + networkID + " not found!", true);
                // A missing network returns 0, which SetPeerRole treats the same as no
                // admin-allowed device and refuses the change.
                return 0;
            }
            GuiCacheNetworkPeer theTargetPeer = null;
            // This scan of theNetwork.Peers runs without a lock. Here too the last peer with a
            // matching ID wins.
            foreach (GuiCacheNetworkPeer peer in theNetwork.Peers)
            {
                if (peer.PeerID == peerID)
                {
                    theTargetPeer = peer;
                }
            }
            if (theTargetPeer == null)
            {
                AppManager.Instance.InfoLog.Write("Peer with " + peerID + "not found in network with " + networkID + " !", true);
                return 0;
            }

            int nNbOfAdminAllowedPeers = 0;
            int nTotalMatchingPeers = 0;
            foreach (GuiCacheNetworkPeer peer in theNetwork.Peers)
            {
                if (peer.UserEmail.ToLower() == theTargetPeer.UserEmail.ToLower())
                {
                    nTotalMatchingPeers++;
                    if (peer.AdminAllowed == true)
                    {
                        nNbOfAdminAllowedPeers++;
                    }
                }
            }
            // The target itself matches its own email, so the total is at least 1 here. Equal
            // counts therefore mean every device of that user allows admin.
            if (nTotalMatchingPeers == nNbOfAdminAllowedPeers)
            {
                all = true;
            }

            return nNbOfAdminAllowedPeers;
        }
        /// <summary>
        /// Counts distinct users, not devices, who hold exactly Administrator. Emails are
        /// lower-cased, and Owner and StaticAdministrator are not counted. Example: peers a@x and
        /// A@X as Administrator, b@x as Administrator and c@x as Owner give 2.
        /// </summary>
        public int GetNumberOfAdministratorAccounts(string networkID)
        {
            GuiCacheNetwork theNetwork = null;
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (net.ID == networkID)
                    {
                        theNetwork = net;
                    }
                }
            }
            if (theNetwork == null)
            {
                //FS
                lock (AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
                {
                    foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.FilesharingNetworks)
                    {
                        if (net.ID == networkID)
                        {
                            theNetwork = net;
                        }
                    }
                }
            }
            if (theNetwork == null)
            {
                AppManager.Instance.InfoLog.Write("Network with " + networkID + " not found!", true);
                return 0;
            }

            StringCollection oAdministratorsEmails = new StringCollection();
            foreach (GuiCacheNetworkPeer peer in theNetwork.Peers)
            {
                if ((peer.Role == Role.Administrator) && (oAdministratorsEmails.Contains(peer.UserEmail.ToLower()) == false))
                {
                    oAdministratorsEmails.Add(peer.UserEmail.ToLower());
                }
            }

            return oAdministratorsEmails.Count;
        }
        /// <summary>
        /// The first OL match ends the OL search. The FS list is checked only if the result is
        /// still Unknown, either because the ID was not in the OL list or because the OL entry
        /// itself has role Unknown.
        /// </summary>
        public Role GetOwnPeerRole(string networkID)
        {
            Role theRole = Role.Unknown;
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (net.ID == networkID)
                    {
                        theRole = net.Role;
                        break;
                    }
                }
            }
            if (theRole == Role.Unknown)
            {
                //FS
                lock (AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
                {
                    foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.FilesharingNetworks)
                    {
                        if (net.ID == networkID)
                        {
                            theRole = net.Role;
                            break;
                        }
                    }
                }
            }

            return theRole;
        }
        /// <summary>
        /// On a match, the role is written through the ref argument and the whole OL permission
        /// table is returned, for the caller to index by that role. When there is no match, the
        /// method returns null and leaves role as the caller passed it.
        /// </summary>
        public OLNetworkPermissions[] GetOLNetworkPermissionsAndRole(string networkID, ref Role role)
        {
            //OL 
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (net.ID == networkID)
                    {
                        role = net.Role;
                        return AppManager.Instance.OLPermissions;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// This is the FS counterpart. It only searches the FS list, and it leaves role unchanged
        /// and returns null when the ID is not found.
        /// </summary>
        public FSNetworkPermissions[] GetFSNetworkPermissionsAndRole(string networkID, ref Role role)
        {
            //FS
            lock (AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork net in AppManager.Instance.GUICache.FilesharingNetworks)
                {
                    if (net.ID == networkID)
                    {
                        role = net.Role;
                        return AppManager.Instance.FSPermissions;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns null for Unknown and for any role value of 7 or more, so lookups only touch
        /// indexes below 7 of the FS table.
        /// </summary>
        public FSNetworkPermissions GetFSNetworkPermissions(Role role)
        {
            if (role == Role.Unknown)
            {
                return null;
            }
            if ((int)role >= 7)
            {
                return null;
            }
            return AppManager.Instance.FSPermissions[(int)role];
        }
        /// <summary>
        /// Uses the same guards as the FS version, but indexes the OL permission table.
        /// </summary>
        public OLNetworkPermissions GetOLNetworkPermissions(Role role)
        {
            if (role == Role.Unknown)
            {
                return null;
            }
            if ((int)role >= 7)
            {
                return null;
            }
            return AppManager.Instance.OLPermissions[(int)role];
        }
        /// <summary>
        /// Maps each named role to its localized display text. Unknown and any value not listed
        /// fall to the empty string.
        /// </summary>
        public string GetRoleAsString(Role role)
        {
            switch (role)
            {
                case Role.Administrator:
                    return L8n.LocalizedString("Key_Administrator");
                case Role.SuperUser:
                    return L8n.LocalizedString("Key_SuperUser");
                case Role.User:
                    return L8n.LocalizedString("Key_User");
                case Role.Guest:
                    return L8n.LocalizedString("Key_Guest");
                case Role.Owner:
                    return L8n.LocalizedString("Key_Owner");
                case Role.StaticAdministrator:
                    return L8n.LocalizedString("Key_StaticAdministrator");
                case Role.StaticSuperUser:
                    return L8n.LocalizedString("Key_StaticSuperUser");
                default:
                    return "";
            }

        }
        /// <summary>
        /// Hands the call straight to the current license, which decides which roles can be offered
        /// when inviting.
        /// </summary>
        public object[] GetInvitableRoles()
        {
            return AppManager.Instance.License.GetInvitableRoles();
        }
        /// <summary>
        /// Also handled entirely by the license object, for the roles offered when managing peers.
        /// </summary>
        public object[] GetManageRoles()
        {
            return AppManager.Instance.License.GetManageRoles();
        }

        /// <summary>
        /// Passes through to AppManager, which supplies the pending file-sharing operation that was
        /// not permitted.
        /// </summary>
        public UnpermittedFileOperation GetUnpermittedFSOperation()
        {
            return AppManager.Instance.GetUnpermittedFSOperation();
        }
        /// <summary>
        /// Passes through to AppManager in the same way, for OL operations.
        /// </summary>
        public UnpermittedOutlookOperation GetUnpermittedOLOperation()
        {
            return AppManager.Instance.GetUnpermittedOLOperation();
        }
        /// <summary>
        /// The undo itself is done by AppManager's UnpermittedOperations, and its error ID is
        /// returned unchanged.
        /// </summary>
        public ErrorIO.ID UndoFileOperation(UnpermittedFileOperation operation)
        {
            return AppManager.Instance.UnpermittedOperations.UndoFileOperation(operation);
        }
    }
    //EditionInfo structure
    public struct SNEdition
    {
        /// <summary>
        /// Set first to a default in the constructor, then replaced when a duration and edition
        /// type pair matches one of the branches.
        /// </summary>
        public string ProductID;
        public DurationType DurationType;
        //Name of the edition
        public string Name;
        public int DaysTrialExpiresAfter;
        public int MaxCountOfOLFolders;
        public int MaxCountOfOLPeers;
        public int MaxCountOfOLNetworks;
        public int MaxCountOfFSFolders;
        public int MaxCountOfFSPeers;
        public int MaxCountOfFSNetworks;
        /// <summary>
        /// The constructor always sets this to -1. Nothing shown here changes it.
        /// </summary>
        public int Length;

        public EditionType Type;
        /// <summary>
        /// Copies the limits as given, then picks ProductID from the duration and edition type.
        /// Perpetual has its own table. Every other duration uses the second table, which has no
        /// Free entry. Example: (Free, Perpetual) takes the Free branch, while Free with any other
        /// duration matches nothing and keeps the default set just below.
        /// </summary>
        public SNEdition(EditionType type, DurationType durationType, string editionName, int daysTrialExpiresAfter,
            int maxCountOfOLFolders, int maxCountOfOLPeers, int maxCountOfOLNetworks,
            int maxCountOfFSFolders, int maxCountOfFSPeers, int maxCountOfFSNetworks)
        {
            // A struct constructor must assign every field, so this default is set before the
            // branches that may replace it.
            ProductID = "430";

            DurationType = durationType;
            Name = editionName;
            Type = type;
            DaysTrialExpiresAfter = daysTrialExpiresAfter;
            MaxCountOfOLFolders = maxCountOfOLFolders;
            MaxCountOfOLPeers = maxCountOfOLPeers;
            MaxCountOfOLNetworks = maxCountOfOLNetworks;
            MaxCountOfFSFolders = maxCountOfFSFolders;
            MaxCountOfFSPeers = maxCountOfFSPeers;
            MaxCountOfFSNetworks = maxCountOfFSNetworks;
            Length = -1;
            // The branches are separate if statements rather than else-if, but each one tests a
            // different edition type, so at most one of them runs.
            if (durationType == WELVAVIA.Mac.DurationType.Perpetual)
            {
                if (type == EditionType.Free)
                {
                    ProductID = "0";
                }
                if (type == EditionType.FileSharing)
                {
                    ProductID = "432";
                }
                if (type == EditionType.Manager)
                {
                    ProductID = "431";
                }
                if (type == EditionType.Business)
                {
                    ProductID = "430";
                }
                if (type == EditionType.Personal)
                {
                    ProductID = "434";
                }
            }
            else
            {

                if (type == EditionType.FileSharing)
                {
                    ProductID = "402";
                }
                if (type == EditionType.Personal)
                {
                    ProductID = "434";
                }
                if (type == EditionType.Business)
                {
                    ProductID = "400";
                }
                if (type == EditionType.Manager)
                {
                    ProductID = "404";
                }
            }
        }
    }
    //NetworkPeer class
    public class SNNetworkPeer
    {
        /// <summary>
        /// The identity fields only have getters. They are set only by the constructors and by
        /// ReadNetworkPeerInfo.
        /// </summary>
        private string strUserEmail;
        private string strUserName;
        private string strUserID;
        private string strPeerName;
        private string strPeerID;
        private NetworkPeerRights rights;
        private NetworkPeerLicenseInfo licenseInfo;
        private bool isIntegrated;
        //*********  Not saved  ***********
        private bool onlineState;
        private NetworkPeerStatus status;
        /// <summary>
        /// The peer's ID on the P2P layer. WritePeerCustomData uses it to address this peer's
        /// custom data.
        /// </summary>
        private ulong p2pPeerID;
        //String with the peer version
        private string version = "";
        public static AppDelegate App
        {
            get { return (AppDelegate)NSApplication.SharedApplication.Delegate; }
        }
        public bool IsIntegrated
        {
            get { return isIntegrated; }
        }
        public NetworkPeerStatus Status
        {
            get { return status; }
            set { status = value; }
        }
        public string UserEmail
        {
            get { return strUserEmail; }
        }
        public string UserName
        {
            get { return strUserName; }
        }
        public string UserID
        {
            get { return strUserID; }
        }
        public string PeerName
        {
            get { return strPeerName; }
        }
        public string PeerID
        {
            get { return strPeerID; }
        }
        public NetworkPeerRights Rights
        {
            get { return rights; }
        }
        public NetworkPeerLicenseInfo LicenseInfo
        {
            get { return licenseInfo; }
        }
        /// <summary>
        /// Treats the same three roles as managers that the this-peer constructor uses for
        /// createdByMe.
        /// </summary>
        public bool IsManager
        {
            get
            {
                if (role == Role.Owner || role == Role.Administrator || role == Role.StaticAdministrator)
                {
                    return true;
                }
                return false;
            }
        }
        public ulong P2PPeerID
        {
            get { return p2pPeerID; }
        }
        //*********************************
        public bool OnlineState
        {
            get { return onlineState; }
            set { onlineState = value; }
        }
        public string Version
        {
            get { return version; }
        }
        /// <summary>
        /// True for the record built from this peer's values. For a remote peer it is true only
        /// when that peer reports a non-empty version that VersionIO.EqualOrHigher accepts against
        /// the constructor's threshold. It is false on any error.
        /// </summary>
        bool bResponseWithMessage;
        public bool ResponseWithMessage
        {
            get { return bResponseWithMessage; }
        }
        Role role;
        public Role Role
        {
            get { return role; }
            set { role = value; }
        }
        /// <summary>
        /// Holds the last custom data read or generated. It is updated even when the P2P layer is
        /// not connected and nothing is sent.
        /// </summary>
        string lastCustomData = "";
        public string LastCustomData
        {
            get { return lastCustomData; }
        }
        string strInvitedEmail;
        public string InvitedEmail
        {
            get
            {
                return strInvitedEmail;
            }
        }
        /// <summary>
        /// Leaves every field at its default. version and lastCustomData start empty, and the other
        /// strings are null.
        /// </summary>
        public SNNetworkPeer()
        {
        }
        //Initialize with This Peer values
        public SNNetworkPeer(SNThisPeer peer, Role peerRole, string invitedEmail, ulong peerUniqueID)
        {
            // Copies identity from this peer's own record, so the new entry describes the local
            // device.
            strUserEmail = peer.EmailAddress;
            strUserName = peer.UserName;
            strUserID = peer.UserID;
            strPeerName = peer.PeerName;
            strPeerID = peer.PeerID;
            bool createdByMe = false;
            // The three manager roles mark the rights as created by this peer. Every other role
            // gets rights built with false.
            if (peerRole == Role.Administrator || peerRole == Role.StaticAdministrator || peerRole == Role.Owner)
                createdByMe = true;
            rights = new NetworkPeerRights(createdByMe);
            role = peerRole;
            // licenseInfo stays null when the app has no license information yet.
            if (AppManager.Instance.LicenseInfo != null)
            {
                licenseInfo = new NetworkPeerLicenseInfo(AppManager.Instance.LicenseInfo);
            }
            // A locally built record starts as integrated and Syncing, and replies with a message,
            // since it describes the running app itself.
            isIntegrated = true;
            p2pPeerID = peerUniqueID;
            status = NetworkPeerStatus.Syncing;
            version = "";
            bResponseWithMessage = true;
            strInvitedEmail = invitedEmail;
        }
        //Initialize with values from the Peer object from a different peer
        public SNNetworkPeer(WELVAVIA.X.P2PTeam team, WELVAVIA.X.P2PPeer peer)
        {
            // Builds the record from the custom data that a remote peer stored for the given team.
            XmlDocument doc = new XmlDocument();
            isIntegrated = true;
            p2pPeerID = peer.UniqueId;
            // The raw data is kept in lastCustomData before parsing, so it is available even when
            // the XML turns out to be invalid.
            string peerCustomData = peer.GetCustomData(team.UniqueId);
            lastCustomData = peerCustomData;
            if (peerCustomData != "")
            {
                try
                {
                    doc.LoadXml(peerCustomData);
                    XmlNode node = doc.SelectSingleNode("/NetworkPeerInfo");
                    // ReadNetworkPeerInfo throws when a required attribute is missing or cannot be
                    // parsed. The outer catch logs the data, and fields set before the failure
                    // keep their values.
                    ReadNetworkPeerInfo(node);
                    try
                    {
                        //The peer is supporting multiple users
                        version = peer.Version;
                        if (version != "")
                        {
                            bResponseWithMessage = VersionIO.EqualOrHigher(version,"2.7.3.0");
                        }
                        else
                        {
                            bResponseWithMessage = false;
                        }
                    }
                    catch (Exception peerExc)
                    {
                        AppManager.Instance.InfoLog.Write("Error in reading version of peer: " + peerExc.ToString(),true);
                        version = "";
                        bResponseWithMessage = false;
                    }
                    //Update the License first
                    if ((AppManager.Instance.LicenseInfo != null) && (AppManager.Instance.ThisPeer!=null) && (AppManager.Instance.ThisPeer.PeerID == strPeerID) )
                    {
                        if( (licenseInfo.LicenseKey != AppManager.Instance.LicenseInfo.LicenseKey)
                            ||
                            (licenseInfo.Type != AppManager.Instance.LicenseInfo.CurrentEdition.Type))
                        { 
                            licenseInfo = new NetworkPeerLicenseInfo(AppManager.Instance.LicenseInfo);
                            WritePeerCustomData(team.UniqueId,false);
                        }
                    } 
                }
                catch (Exception e)
                {
                    AppManager.Instance.InfoLog.Write("Bad network peer info: " + peerCustomData + " Error: " + e.ToString(), true);
                }

            }
            else
            {
                // Custom data is empty, so a placeholder is built: status Unknown, empty identity
                // strings and empty peer ID, non-creator rights, no license, and no message
                // replies.
                status = NetworkPeerStatus.Unknown;
                strPeerID = "0";
                strUserEmail = "";
                strUserName = "";
                strUserID = "";
                strPeerName = "";
                strPeerID = "";
                rights = new NetworkPeerRights(false);
                licenseInfo = null;
                version = "";
                bResponseWithMessage = false;
                strInvitedEmail = "";

                AppManager.Instance.InfoLog.WriteTrace("Peer CustomData is empty!", true);
            }
        }
        /// <summary>
        /// userEmail is optional because a failure reading it is swallowed. status, userName,
        /// userID, peerName, peerID and p2pPeerID are required: GetNamedItem returns null for a
        /// missing attribute, and .Value then throws. Enum.Parse and UInt64.Parse throw on text
        /// they cannot parse.
        /// </summary>
        public void ReadNetworkPeerInfo(XmlNode node)
        {
            try
            {
                strUserEmail = ((XmlNamedNodeMap)node.Attributes).GetNamedItem("userEmail").Value.ToString();
            }
            catch
            {
            }
            string strStatus = ((XmlNamedNodeMap)node.Attributes).GetNamedItem("status").Value.ToString();
            status = (NetworkPeerStatus)Enum.Parse(typeof (NetworkPeerStatus), strStatus);


            strUserName = ((XmlNamedNodeMap)node.Attributes).GetNamedItem("userName").Value.ToString();
            strUserID = ((XmlNamedNodeMap)node.Attributes).GetNamedItem("userID").Value.ToString();
            strPeerName = ((XmlNamedNodeMap)node.Attributes).GetNamedItem("peerName").Value.ToString();
            strPeerID = ((XmlNamedNodeMap)node.Attributes).GetNamedItem("peerID").Value.ToString();
            string strP2PPeerID = ((XmlNamedNodeMap)node.Attributes).GetNamedItem("p2pPeerID").Value.ToString();
            p2pPeerID = UInt64.Parse(strP2PPeerID);

            // role is optional. A missing attribute or a name that Enum.Parse does not accept
            // gives Unknown instead of an error.
            XmlNode roleNode = ((XmlNamedNodeMap)node.Attributes).GetNamedItem("role");
            if (roleNode != null)
            {
                try
                {
                    Role = (Role)Enum.Parse(typeof(Role), roleNode.Value);

                }
                catch
                {
                    Role = Role.Unknown;
                }
            }
            else
            {
                Role = Role.Unknown;
            }

            // Data without invitedEmail falls back to the user's email. That email is null if
            // userEmail was also missing.
            XmlNode invitedEmailNode = ((XmlNamedNodeMap)node.Attributes).GetNamedItem("invitedEmail");
            if (invitedEmailNode != null)
            {
                strInvitedEmail = invitedEmailNode.Value;
            }
            else
            {
                strInvitedEmail = strUserEmail;
            }

            // Without a rights element, the earlier rights object is kept as it was.
            XmlNode rightsNode = node.SelectSingleNode("rights");
            if (rightsNode != null)
            {
                rights = new NetworkPeerRights(rightsNode);
            }
            XmlNode licenseNode = node.SelectSingleNode("license");
            licenseInfo = new NetworkPeerLicenseInfo(licenseNode);
            if (strP2PPeerID == "")
            {
                isIntegrated = false;
            }
            else
            {
                isIntegrated = true;
            }
        }
        /// <summary>
        /// Serializes the current state and remembers it in lastCustomData before checking the
        /// connection. It is only sent to the P2P processor, addressed by team and p2pPeerID, when
        /// P2PConnected is true.
        /// </summary>
        public void WritePeerCustomData(ulong teamID, bool showWarning)
        {
            AppManager.Instance.InfoLog.WriteTrace("WritePeerCustomData for NetworkPeer: " + ToString(), false);
            string customData = ToXml();
            lastCustomData = customData;
            if (AppManager.Instance.P2PConnected == false)
            {
                return;
            }
            AppManager.Instance.P2PProcessor.SetPeerCustomData(teamID, p2pPeerID, customData); 
        }

        /// <summary>
        /// Replaces the license, changes the role to match what the new license allows, and always
        /// publishes the result.
        /// </summary>
        public void SetLicense(string creatorEmail,ulong teamID, LicenseInfo info)
        {
            AppManager.Instance.InfoLog.WriteTrace("Set License to NetworkPeer: " + ToString() + " for network: " + teamID.ToString(),false);
            AppManager.Instance.InfoLog.WriteTrace("AdminAllowed: " + info.AdminAllowed.ToString() + "; Current role: " + Role.ToString(),false);
            licenseInfo = new NetworkPeerLicenseInfo(info);

            // The promotion runs before the demotion. Promotion only happens when AdminAllowed is
            // true and demotion only when it is false, so the second step never undoes the first.
            // Example: an Owner with AdminAllowed true becomes Administrator, while an Owner with
            // false stays Owner.
            if ((Role == Role.Owner) || (Role == Role.StaticAdministrator))
            {
                if (info.AdminAllowed == true)
                {
                    Role = Role.Administrator;
                    AppManager.Instance.InfoLog.WriteTrace("Changed role to Administrator!",false);
                }
            }
            // Example: an Administrator whose new license disallows admin becomes Owner if
            // creatorEmail matches the user email, ignoring case. Otherwise, including when
            // creatorEmail is null or empty, the peer becomes SuperUser.
            if ((Role == Role.Administrator) && (info.AdminAllowed == false))
            {
                if ((creatorEmail != null) && (creatorEmail != "") && (creatorEmail.ToLower() == strUserEmail.ToLower()))
                {
                    Role = Role.Owner;
                }
                else
                {
                    Role = Role.SuperUser;
                }
                AppManager.Instance.InfoLog.WriteTrace("Changed role to " + Role.ToString(),false);
            }
            WritePeerCustomData(teamID, true);
        }


       

        //Build one XML branch to save peer info into to CustomData
        public string ToXml()
        {
            try
            {
                // The document gets an XML declaration processing instruction and then one
                // NetworkPeerInfo element. Any exception returns an empty string, which the
                // P2PPeer constructor treats as no custom data.
                XmlDocument doc = new XmlDocument();
                XmlProcessingInstruction pi = doc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                doc.AppendChild(pi);

                AppendToXml(doc);
                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                doc.WriteTo(xw);
                return sw.ToString();
            }
            catch
            {
                AppManager.Instance.InfoLog.Write("Error in creating peer-info", true);
                return "";
            }
        }
        private void AppendToXml(XmlDocument oXMLDoc)
        {
            // The attribute names match the ones ReadNetworkPeerInfo reads, so a written record
            // can be parsed back.
            XmlElement el = oXMLDoc.CreateElement("NetworkPeerInfo");
            el.SetAttribute("status", ((NetworkPeerStatus)status).ToString());
            el.SetAttribute("userEmail", strUserEmail);
            el.SetAttribute("userName", strUserName);
            el.SetAttribute("userID", strUserID);
            el.SetAttribute("peerName", strPeerName);
            el.SetAttribute("peerID", strPeerID);
            string strP2PPeerID = p2pPeerID.ToString();
            el.SetAttribute("p2pPeerID", strP2PPeerID);

            // port, outsideIP and insideIP are always written as "0" and are not read back by
            // ReadNetworkPeerInfo.
            el.SetAttribute("port", "0");
            el.SetAttribute("outsideIP", "0");
            el.SetAttribute("insideIP", "0");

            // The "g" format writes the enum name, which is the form Enum.Parse accepts when the
            // role is read back.
            el.SetAttribute("role", ((Enum)Role).ToString("g"));
            el.SetAttribute("invitedEmail", strInvitedEmail);
            // Rights and license information are added as children of the element before it
            // becomes the document root.
            rights.AppendToXml(el);
            licenseInfo.AppendToXml(el);
            oXMLDoc.AppendChild(el);
        }
    }
}
