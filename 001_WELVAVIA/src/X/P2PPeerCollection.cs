/*
 * Holds a list of P2PPeer wrappers. FillCollection attaches one wrapper to each Peer value in the
 * dictionary, ignores the keys, and appends without clearing. ReleasePeers and the finalizer only
 * empty the list.
 */
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class P2PPeerCollection : List<P2PPeer>
    {
        public P2PPeerCollection()
        {
        }

        ~P2PPeerCollection()
        {
            this.ReleasePeers();
        }

        public void FillCollection(Dictionary<ulong, Peer> peers)
        {
            foreach (KeyValuePair<ulong, Peer> teamPeer in peers)
            {
                P2PPeer p2pPeer = new P2PPeer();
                p2pPeer.Attach(teamPeer.Value);
                this.Add(p2pPeer);
            }
        }

        public void ReleasePeers()
        {
            this.Clear();
        }
    }
}
