/*
 * Exposes peers to callers through thin wrappers. P2PPeer holds one Peer, set by Attach, and
 * forwards its properties to it, turning Online and the connection state into simpler public
 * values. Most properties dereference the peer directly and so throw before Attach; GetCustomData
 * and SetCustomData check for null first. P2PPeerCollection turns a dictionary of peers into a
 * list with one wrapper per entry, in the dictionary's enumeration order.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class P2PPeer
    {
        Peer _peer;

        public P2PPeer()
        {
            // A wrapper stays empty until Attach supplies a peer.
            _peer = null;
        }

        public Peer Peer
        {
            get { return _peer; }
        }

        public ulong UniqueId
        {
            get { return _peer.UniqueId; }
        }

        public string Email
        {
            get { return _peer.Email; }
        }

        public string Name
        {
            get { return _peer.Username; }
        }

        public string Device
        {
            get { return _peer.Device; }
        }

        public bool Online
        {
            // Only a stored value of exactly 1 counts as online; 0 or any other number reads as
            // offline.
            get { return _peer.Online == 1 ? true : false; }
        }

        public string IPAddress
        {
            get { return _peer.IPAddress; }
        }

        public string IPAddress1
        {
            get { return _peer.IPAddress1; }
        }

        public string IPAddress2
        {
            get { return _peer.IPAddress2; }
        }

        public string IPAddress3
        {
            get { return _peer.IPAddress3; }
        }

        public string CustomData
        {
            get { return _peer.CustomData; }
            set { _peer.CustomData = value; }
        }

        public string Version
        {
            get { return _peer.Version; }
        }

        public string LastOnline
        {
            get { return _peer.LastOnline; }
        }

        public void Attach(Peer peer)
        {
            _peer = peer;
        }

        public string GetCustomData(ulong teamUid)
        {
            if (null != _peer)
                return _peer.GetCustomData(teamUid);

            // With no attached peer, an empty string is returned instead of throwing.
            return String.Empty;
        }

        public bool SetCustomData(ulong teamUid, string customData)
        {
            // Returns true whenever no exception escapes, including when no peer is attached and
            // nothing was sent. Any exception from the update is caught and reported as false.
            bool result = false;
            try
            {
                if (null != _peer)
                    _peer.UpdateCustomData(teamUid, customData);

                result = true;
            }
            catch
            {
                result = false;
            }

            return result;
        }

        public PeerConnectionType ConnectionType
        {
            get
            {
                // DC_UNKNOWN and DC_IN_PROGRESS both fall to the default and read as InProgress.
                switch (_peer.CanConnectTo)
                {
                    case Peer.PeerConnectionType.DC_DIRECT_CONNECT:
                        return PeerConnectionType.Direct;
                    case Peer.PeerConnectionType.DC_STUNT_CONNECT:
                        return PeerConnectionType.Stunt;
                    case Peer.PeerConnectionType.DC_CANT_CONNECT:
                        return PeerConnectionType.Proxy;
                    default:
                        return PeerConnectionType.InProgress;
                }
            }
        }
    }

    public class P2PPeerCollection : List<P2PPeer>
    {
        public P2PPeerCollection()
            : base()
        {
        }

        ~P2PPeerCollection()
        {
            // The finalizer only empties the list; the wrapped Peer objects themselves are left
            // alone.
            ReleasePeers();
        }

        public void FillCollection(Dictionary<ulong, Peer> peers)
        {
            // Wrappers are appended, never replaced, so filling the same collection twice yields
            // duplicate entries.
            foreach (KeyValuePair<ulong, Peer> kp in peers)
            {
                P2PPeer peer = new P2PPeer();
                peer.Attach(kp.Value);
                this.Add(peer);
            }
        }

        public void ReleasePeers()
        {
            // Clears the wrappers only; the Peer objects they pointed to are untouched.
            this.Clear();
        }
    }
}
