using System.Collections;
using Mono.Unix;

using WELVAVIA.X;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Network object whose operations return fixed results: JoinIntegrated always true,
	/// GetPeerById always null, and the other bool methods always false.
	/// </summary>
	public class OLNetwork
	{
        #region variables

        public NetworkStatus Status;
        public bool Loaded;

        // Network infos
        public string NetworkName = string.Empty;
        public string NetworkID = string.Empty;
        public ArrayList Peers = new ArrayList();				// Attention : never use this list inside a foreach loop !!! 
							                                    // Any remove will cause an exception  
        public P2PTeam P2PTeam;								// P2PTeam-object specific to this network
        public ulong P2PTeamID;								// Numeric Id of the team - used for control methods
        public string P2PTeamName = string.Empty;					// P2PTeam name specific to this network
        public SNNetworkPeer ThisPeer;

        public ArrayList PrivateFolders = new ArrayList();
        public string PrivateNetworkFile = string.Empty;
        public string FileSharingPath = string.Empty;

        #endregion

        #region constructors

        /// <summary>
        /// default constructor
        /// </summary>
        public OLNetwork()
        {

        }

        /// <summary>
        /// The invitation is not read, so all fields keep their defaults.
        /// </summary>
        public OLNetwork(WELVAVIA.X.P2PInvitation invitation)
        {

        }

        #endregion

        #region methods

        public bool JoinIntegrated()
        {
            return true;
        }

        public void Remove()
        {

        }

        public SNNetworkPeer GetPeerById(string peerId)
        {
            return null;
        }

        public bool LoadNetworkInfoFromTeam()
        {
            return false;
        }

        public void UpdateFoldersInPNF(ArrayList folderIDsToRemove)
        {

        }

        public bool DeclineInvitation()
        {
            return false;
        }

        public void RemovePeer(SNNetworkPeer peer)
        {

        }
    
        public void RemoveUser(SNNetworkPeer peer)
        {

        }

        public bool DeleteOrLeave(bool delete, bool reinvite)
        {
            return false;
        }

        public void TeamDeleted()
        {
        }
        #endregion
	}
}
