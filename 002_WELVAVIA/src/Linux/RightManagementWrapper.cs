using System;
using System.Collections.Specialized;
using System.ComponentModel;
using WELVAVIA.X;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// This class is for right management
	/// </summary>
	public class RightManagementWrapper 
	{
		public static int maxAdministratorAccount = -1;

        public RightManagementWrapper()
		{
		}

		/// <summary>
		/// Checks if Peer is allowed to change team Rights or Roles for other peers
		/// </summary>
		/// <param name="networkID">teamID in which the peer will be checked</param>
		/// <returns></returns>
		public bool AssignRoleAllowed( string networkID ) 
		{
            // Outlook teams are searched before file-sharing teams, so an ID present in both lists
            // takes its permission from OLPermissions. A team whose own role is Unknown is skipped
            // rather than used to index the permission table.
            lock(AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach(GuiCacheNetwork network in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if(network.ID == networkID && network.Role != Role.Unknown)
                        return AppManager.Instance.OLPermissions[ (int)network.Role ].AssignRoleAllowed;										
                }
            }

            lock(AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
            {
                foreach(GuiCacheNetwork network in AppManager.Instance.GUICache.FilesharingNetworks)
                {
                    if(network.ID == networkID && network.Role != Role.Unknown)
                        return AppManager.Instance.FSPermissions[ (int)network.Role ].AssignRoleAllowed;										
                }
            }
		
			// No matching team, or only matches with an Unknown role, means the action is denied.
			return false;
		}

		/// <summary>
		/// Checks if Peer is allowed to invite new peer to current team
		/// </summary>
		/// <param name="networkID">teamID in which the peer will be checked</param>
		/// <returns></returns>
		public bool InviteAllowed( string networkID ) 
		{
            // Same lookup order as AssignRoleAllowed: the Outlook entry wins over a file-sharing
            // entry with the same ID.
            lock(AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach(GuiCacheNetwork network in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if(network.ID == networkID && network.Role != Role.Unknown)
                        return AppManager.Instance.OLPermissions[ (int)network.Role ].InviteAllowed;										
                }
            }
            lock(AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
            {
                foreach(GuiCacheNetwork network in AppManager.Instance.GUICache.FilesharingNetworks)
                {
                    if(network.ID == networkID && network.Role != Role.Unknown)
                        return AppManager.Instance.FSPermissions[ (int)network.Role ].InviteAllowed;										
                }
            }
			// Unknown team or Unknown role denies the invite.
			return false;
		}

		/// <summary>
		/// Checks if Peer is allowed to remove another peer from current team (to delete it from whole mesh)
		/// </summary>
		/// <param name="networkID">teamID in which the peer will be checked</param>
		/// <returns></returns>
		public bool UninviteAllowed( string networkID ) 
		{
            // Same lookup order as AssignRoleAllowed: the Outlook entry wins over a file-sharing
            // entry with the same ID.
            lock(AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach(GuiCacheNetwork network in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if(network.ID == networkID && network.Role != Role.Unknown)
                        return AppManager.Instance.OLPermissions[ (int)network.Role ].UninviteAllowed;										
                }
            }
            lock(AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
            {
                foreach(GuiCacheNetwork network in AppManager.Instance.GUICache.FilesharingNetworks)
                {
                    if(network.ID == networkID && network.Role != Role.Unknown)
                        return AppManager.Instance.FSPermissions[ (int)network.Role ].UninviteAllowed;										
                }
            }
			return false;
		}

        /// <summary>
        /// Checks if Peer is allowed to add a new sync folder to a team (only for OL networks)
        /// </summary>
        /// <param name="networkID">The team id in which the peer will be checked</param>
        /// <returns>True if the peer is allowed to add a project folder, false if the peer is not allowed to add a project folder.</returns>
        public bool AddFolderAllowed(string networkID)
        {
            // Only Outlook teams are consulted, so a file-sharing team ID always yields false.
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork network in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (network.ID == networkID && network.Role != Role.Unknown)
                        return AppManager.Instance.OLPermissions[(int)network.Role].AddFolderAllowed;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if Peer is allowed to remove a sync folder from a team (only for OL networks)
        /// </summary>
        /// <param name="networkID">The team id in which the peer will be checked</param>
        /// <returns>True if the peer is allowed to remove a project folder, false if the peer is not allowed to remove a project folder.</returns>
        public bool RemoveFolderAllowed(string networkID)
        {
            // Only Outlook teams are consulted, so a file-sharing team ID always yields false.
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork network in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (network.ID == networkID && network.Role != Role.Unknown)
                        return AppManager.Instance.OLPermissions[(int)network.Role].RemoveFolderAllowed;
                }
            }

            return false;
        }

		/// <summary>
		/// Sets Role for coresponding network peer by setting corresponding rights
		/// </summary>
		/// <param name="networkID">teamID in which peer will be affected</param>
		/// <param name="peerID">peerID to which the role should be set</param>
		/// <param name="role">New peer role</param>
		/// <returns>False when peer is not found, when role is the same or when there is not enought Business Licenses to set Business Role</returns>
		public bool SetPeerRole(string networkID, string peerID, Role role)
		{
			//Stop Syncing because permission change, will require analysis
			AppManager.Instance.StopSyncing(); 

			// Every return path below, including the exception path, passes through the finally
			// block, so syncing is restarted however the method exits.
			try 
			{
				/// Check if is Outlook Network are active
				OLNetwork olNetwork = AppManager.Instance.GetOLNetworkByID( networkID );
				// The Outlook team is tried first; the file-sharing branch runs only when no
				// Outlook team with this ID has a peer list.
				if ( olNetwork != null && olNetwork.Peers != null ) 
				{
					SNNetworkPeer peer = olNetwork.GetPeerById( peerID );
					if ( peer == null || peer.Role == role ) 
					{
						/// Peer not found or role is the same, no need to change something
						return false;
					}

					// Promotion to Administrator has two gates: the configured ceiling on distinct
					// administrator emails, then at least one of the user's peers being
					// admin-allowed.
					if ( role == Role.Administrator ) 
					{
						int numberOfUsersWithAdmin = 0;
						// A value of -1 switches the administrator ceiling off. For example, with
						// a limit of 3 and 3 distinct admin emails, 3 + 1 > 3 refuses the
						// promotion.
						if( maxAdministratorAccount != -1 )
						{
							numberOfUsersWithAdmin = GetNumberOfAdministratorAccounts( networkID );
							if ( numberOfUsersWithAdmin + 1 > maxAdministratorAccount ) 
							{
								/// More Administrators than allowed
								AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleOLMaxAdministratorExceeded"), null, false, null);
								return false;
							}
						}
							
						bool all = false;
						// This reuses the same variable, but here it holds the count of the user's
						// peers that are admin-allowed, not the count of administrators.
						numberOfUsersWithAdmin = GetNumberOfAdminAllowedPeers(networkID, peerID, ref all );
						if ( numberOfUsersWithAdmin == 0 ) 
						{
							AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleNoBusinessEdition"), null, false, null);
							return false;
						}

						// Only some of the user's peers are admin-allowed. The user is warned, but
						// the promotion still goes ahead.
						if ( all == false ) 
						{
							/// Some users don't have Business Licenses; 
							AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleNotAllBusinessEdition"), null, false, null);
						}
					}

					// Any role other than Administrator is refused unless another email already
					// holds Administrator, Owner or StaticAdministrator. This applies even when
					// the target was not a manager before.
					if ( role != Role.Administrator ) 
					{
						bool noLongerGroupManager = true;
						foreach ( SNNetworkPeer networkPeer in olNetwork.Peers ) 
						{
							// Other peers with the same email count as the same person, so they
							// cannot keep the team managed on their own.
							if(networkPeer.PeerID != peerID && networkPeer.UserEmail.ToLower() != peer.UserEmail.ToLower())
							{
								if ( networkPeer.Role == Role.Administrator || networkPeer.Role == Role.Owner || networkPeer.Role == Role.StaticAdministrator )
								{
									noLongerGroupManager = false;
								}
							}

						}
						
						if ( noLongerGroupManager ) 
						{
							AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_OLGroupWithoutManager"), null, false, null);
							return false;
						}
					}
					
					// The new role is applied to every peer that shares the user's email, compared
					// case-insensitively. Each changed peer's XML is published to the mesh at
					// once.
					foreach ( SNNetworkPeer networkPeer in olNetwork.Peers ) 
					{
						if(networkPeer.UserEmail.ToLower() == peer.UserEmail.ToLower() && networkPeer.Role != role)
						{
							networkPeer.Role = role;
							networkPeer.WritePeerCustomData( olNetwork.P2PTeamID, true );
						}
					}
					return true;
				}

				FSNetwork fsNetwork = AppManager.Instance.GetFSNetworkByID( networkID );
				if ( fsNetwork != null && fsNetwork.Peers != null ) 
				{
					SNNetworkPeer peer = fsNetwork.GetPeerById( peerID );
					if ( peer == null || peer.Role == role ) 
					{
						/// Peer not found or role is the same, no need to change something
						return false;
					}

					if ( role == Role.Administrator ) 
					{
						// Same administrator ceiling as the Outlook branch; -1 switches it off.
						int numberOfUsersWithAdmin = 0;
						if( maxAdministratorAccount != -1 )
						{
							numberOfUsersWithAdmin = GetNumberOfAdministratorAccounts( networkID );
							if ( numberOfUsersWithAdmin + 1 > maxAdministratorAccount ) 
							{
								AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleFSMaxAdministratorExceeded"), null, false, null);
								return false;
							}

						}
							
						bool all = false;
						numberOfUsersWithAdmin = GetNumberOfAdminAllowedPeers(networkID, peerID, ref all );
						if ( numberOfUsersWithAdmin == 0 ) 
						{
							AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleNoBusinessEdition"), null, false, null);
							return false;
						}

						if ( all == false ) 
						{
							/// Some users don't have Business Licenses; 
							AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SetRoleNotAllBusinessEdition"), null, false, null);
						}
					}

					// In file-sharing teams only an Administrator counts as a remaining manager.
					// Owner and StaticAdministrator do not count, unlike in the Outlook branch.
					if ( role != Role.Administrator ) 
					{
						bool noLongerFolderManager = true;
						foreach ( SNNetworkPeer networkPeer in fsNetwork.Peers ) 
						{
							if(networkPeer.PeerID != peerID && networkPeer.UserEmail.ToLower() != peer.UserEmail.ToLower())
							{
								if ( networkPeer.Role == Role.Administrator )
								{
									noLongerFolderManager = false;
								}
							}
						}

						if ( noLongerFolderManager ) 
						{
							AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SyncFolderWithoutManager"), null, false, null);
							return false;
						}
					}
					
					foreach ( SNNetworkPeer networkPeer in fsNetwork.Peers ) 
					{
						if(networkPeer.UserEmail.ToLower() == peer.UserEmail.ToLower() && networkPeer.Role != role)
						{
							networkPeer.Role = role;
							networkPeer.WritePeerCustomData( fsNetwork.P2PTeamID, true );
						}
					}
				
					// set sharing role
					fsNetwork.SetP2PUserRights( peer.UserEmail, role );
					return true;
				}					
				return false;
			}
			catch ( Exception ex) 
			{
				// Any failure is logged and reported as false. Peers updated before the failure
				// keep their new role.
				AppManager.Instance.InfoLog.Write("Error during RightManagementWrapper.SetPeerRole (networkID: " + 
					networkID + " peerID: " + peerID + " role: " + role.ToString() + ") : " + ex.ToString(), true );
				return false;
			}
			finally 
			{
				AppManager.Instance.StartSyncing();
			}
		}

		/// <summary>
		/// Get number of Peers with the same email that are allowed to have admin role 
		/// so in case one peer with certain email gets admin role, the other peers with same email address will have rights upgraded
		/// </summary>
		/// <param name="networkID">Peer network</param>
		/// <param name="peerID">User</param>
		/// <param name="all">Returns bool if all peers are allowed to have admin role</param>
		/// <returns>Number of peers with admin role for user w</returns>
		public int GetNumberOfAdminAllowedPeers( string networkID, string peerID, ref bool all ) 
		{
			// The out flag is reset first, so every early return of 0 leaves it false.
			all = false;
			GuiCacheNetwork network = null;
            // This loop has no break, so if several cached teams share the ID, the last one wins.
            // The Outlook list is still preferred over the file-sharing list.
            lock(AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach(GuiCacheNetwork outlookNetwork in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if ( outlookNetwork.ID == networkID ) 
                    {
                        network = outlookNetwork;
                    }
                }
            }

            if ( network == null ) 
            {
                lock(AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
                {
                    foreach(GuiCacheNetwork fsNetwork in AppManager.Instance.GUICache.FilesharingNetworks)
                    {
                        if ( fsNetwork.ID == networkID ) 
                        {
                            network = fsNetwork;
                        }
                    }
                }
            }
				
			if ( network == null ) 
			{
				AppManager.Instance.InfoLog.Write( "Network with " + networkID + " not found!", true );
				return 0;
			}

			GuiCacheNetworkPeer guiCachePeer = null;
			// The peer list is read outside any lock.
			foreach ( GuiCacheNetworkPeer networkPeer in network.Peers ) 
			{
				if ( networkPeer.PeerID == peerID ) 
				{
					guiCachePeer = networkPeer;
				}
			}

			if ( guiCachePeer == null ) 
			{
				AppManager.Instance.InfoLog.Write( "Peer with "+ peerID + "not found in network with " + networkID + " !", true );
				return 0;
			}

			int numberOfAdminAllowedPeers = 0;
			int	numberOfPeersWithUserEmail = 0;

			foreach ( GuiCacheNetworkPeer networkPeer in network.Peers ) 
			{
				// Peers are grouped by email case-insensitively. For example, 3 peers with one
				// email, 2 of them admin-allowed, returns 2 with all left false.
				if ( networkPeer.UserEmail.ToLower() == guiCachePeer.UserEmail.ToLower() ) 
				{	
					numberOfPeersWithUserEmail ++;
					if ( networkPeer.AdminAllowed ) 
					{
						numberOfAdminAllowedPeers++;
					}
				}
			}

			// all is true only when every peer of that email is admin-allowed.
			if ( numberOfPeersWithUserEmail == numberOfAdminAllowedPeers ) 
			{
				all = true;
			}
			return numberOfAdminAllowedPeers;
		}

		/// <summary>
		/// Method returns number of users that have manager 
		/// </summary>
		/// <param name="networkID"></param>
		/// <returns>Number of users with admin role</returns>
		public int GetNumberOfAdministratorAccounts( string networkID ) 
		{
			GuiCacheNetwork network = null;
            lock(AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach(GuiCacheNetwork outlookNetwork in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if ( outlookNetwork.ID == networkID ) 
                    {
                        network = outlookNetwork;
                    }
                }
            }

            if ( network == null ) 
            {
                lock(AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
                {
                    foreach(GuiCacheNetwork fsNetwork in AppManager.Instance.GUICache.FilesharingNetworks)
                    {
                        if ( fsNetwork.ID == networkID ) 
                        {
                            network = fsNetwork;
                        }
                    }
                }
            }
				
			if ( network == null ) 
			{
				AppManager.Instance.InfoLog.Write( "Network with " + networkID + " not found!", true );
				return 0;
			}

			// Administrators are counted by distinct lowercased email, so one person with several
			// peers counts once.
			StringCollection peersWithAdmin = new StringCollection();

			foreach ( GuiCacheNetworkPeer networkPeer in network.Peers ) 
			{
				if ( networkPeer.Role == Role.Administrator && !peersWithAdmin.Contains( networkPeer.UserEmail.ToLower() ) ) 
				{
					peersWithAdmin.Add( networkPeer.UserEmail.ToLower() );
				}
			}

			return peersWithAdmin.Count;
		}

		/// <summary>
		/// Gets current peers role in selected network
		/// </summary>
		/// <param name="networkID">Network id</param>
		/// <returns>Role of peer in selected network, Unknown if team doesn't exist</returns>
		public Role GetOwnPeerRole(string networkID)
		{
            Role role = Role.Unknown;

            // An Unknown role found in the Outlook list lets the search fall through to the
            // file-sharing list.
            lock(AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach(GuiCacheNetwork network in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if(network.ID == networkID)
                    {
                        role = network.Role;
                        break;
                    }
                }
            }

            if(role == Role.Unknown)
            {
                lock(AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
                {
                    foreach(GuiCacheNetwork network in AppManager.Instance.GUICache.FilesharingNetworks)
                    {
                        if(network.ID == networkID)
                        {
                            role = network.Role;
                            break;
                        }
                    }
                }
            }

			return role;
		}

		/// <summary>
		/// Gets all permissions for OL Network and peers current role 
		/// </summary>
		/// <param name="role">Current peer role</param>
		/// <param name="networkID">Olnetwork id</param>
		/// <returns>All permissions as OLNetworkPermissions structure</returns>
		public OLNetworkPermissions[ ] GetOLNetworkPermissionsAndRole(string networkID, ref Role role )
		{
            lock (AppManager.Instance.GUICache.OutlookNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork network in AppManager.Instance.GUICache.OutlookNetworks)
                {
                    if (network.ID == networkID)
                    {
                        role = network.Role;
                        // The whole shared table is returned, not a copy. The caller indexes it
                        // with the role returned through the ref parameter.
                        return AppManager.Instance.OLPermissions;
                    }
                }
            }

			// When the team is not found, role is left unchanged.
			return null;
		}

		/// <summary>
		/// Gets all permissions for FS Network and peers current role 
		/// </summary>
		/// <param name="role">Current peer role</param>
		/// <param name="networkID">FileSharing network id</param>
		/// <returns>All permissions as FileSharingNetworkPermissions structure</returns>
		public FSNetworkPermissions[ ] GetFSNetworkPermissionsAndRole(string networkID, ref Role role )
		{
            lock (AppManager.Instance.GUICache.FilesharingNetworks.SyncRoot)
            {
                foreach (GuiCacheNetwork network in AppManager.Instance.GUICache.FilesharingNetworks)
                {
                    if (network.ID == networkID)
                    {
                        role = network.Role;
                        return AppManager.Instance.FSPermissions;
                    }
                }
            }

			return null;
		}

		/// <summary>
		/// Get all permissions for Filesharing network for certain role
		/// </summary>
		/// <param name="role">Role</param>
		/// <returns>All permissions as FileSharingNetworkPermissions structure</returns>
		public FSNetworkPermissions GetFSNetworkPermissions(Role role)
		{
            // Roles numbered 7 or higher are rejected before indexing, which keeps the index
            // inside the 7-entry range this check assumes.
            if (role == Role.Unknown || (int)role >= 7)
                return null;

            return AppManager.Instance.FSPermissions[(int)role];
		}

		/// <summary>
		/// Get all permissions for Outlook network for certain role
		/// </summary>
		/// <param name="role">Role</param>
		/// <returns>All permissions as OLNetworkPermissions structure</returns>
		public OLNetworkPermissions GetOLNetworkPermissions(Role role)
		{
            if (role == Role.Unknown || (int)role >= 7)
                return null;

            return AppManager.Instance.OLPermissions[(int)role];
		}

        /// <summary>
        /// Gets a role as a user readable string in the current chosen language of the client.
        /// </summary>
        /// <param name="role">The enum of type Role that should be returned as a string.</param>
        /// <returns>A string representing the role that was selected</returns>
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
                    // Unknown and any unlisted role map to an empty string.
                    return string.Empty;
            }
        }

        /// <summary>
        /// Get enabled roles that can be invited in filesyncing
        /// </summary>
        /// <returns>All allowed invitation rights</returns>
        public object[] GetInvitableRoles()
        {
            return AppManager.Instance.License.GetInvitableRoles();
        }

        /// <summary>
        /// Get enabled roles that can be changed in filesyncing
        /// </summary>
        /// <returns>All allowed right managements</returns>
        public object[] GetManageRoles()
        {
            return AppManager.Instance.License.GetManageRoles();
        }

        /// <summary>
        /// Ask AppManager if there is an unpermitted file operation
        /// </summary>
        /// <returns></returns>
        public UnpermittedFileOperation GetUnpermittedFSOperation()
        {
            return AppManager.Instance.GetUnpermittedFSOperation();
        }

        /// <summary>
        /// Ask AppManager if there is an unpermitted Outlook operation
        /// </summary>
        /// <returns></returns>
        public UnpermittedOutlookOperation GetUnpermittedOLOperation()
        {
            return AppManager.Instance.GetUnpermittedOLOperation();
        }

		/// <summary>
		/// Lets the user/program kann revert a Unpermitted file operation
		/// </summary>
		/// <returns></returns>
		public ErrorIO.ID UndoFileOperation(UnpermittedFileOperation operation)
		{
			return AppManager.Instance.UnpermittedOperations.UndoFileOperation(operation);
		}


    } //class RightManagementWrapper
} //namespace WELVAVIA.Linux
