/*
 * Holds the state of one network as public fields: status, the P2P team and its id, this peer, the
 * peer and private-folder lists, and the name, id and path strings. The lists start empty and the
 * strings start as empty strings, so callers can read them before anything is loaded.
 */
using System.Collections;
using WELVAVIA.X;

namespace WELVAVIA.Mac{
    public class OLNetwork
	{
		public NetworkStatus  Status;
		public P2PTeam P2PTeam;
		public ulong P2PTeamID;
		public bool Loaded;
		public SNNetworkPeer ThisPeer;
		public ArrayList Peers=new ArrayList();
		
		public string NetworkName="";
		public string NetworkID="";
		public ArrayList PrivateFolders=new ArrayList();
		public string FileSharingPath="";
		public string P2PTeamName="";
		public string PrivateNetworkFile="";



        
		/// <summary>
		/// Create empty network
		/// </summary>
		public OLNetwork()
		{
            
            
		}

		public OLNetwork(P2PInvitation invitation)
		{
        
		}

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

        public bool DeleteOrLeave(bool delete,bool reinvite)
        {
       
        return false;
        }

		public void TeamDeleted()
		{

		}
	}
}
