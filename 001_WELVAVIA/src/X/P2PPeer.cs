/*
 * Gives a view over a Peer that exposes its fields as properties, mostly read-only, and converts a
 * few of them. Online becomes a bool, Username and Device become one display string, and the
 * peer's internal connection state becomes the public PeerConnectionType. Attach sets the wrapped
 * peer. Until then it is null, and only GetCustomData and SetCustomData check for that.
 */
using System;

namespace WELVAVIA.X
{
    public class P2PPeer
    {
        private Peer _peer;
        /// <summary>
        /// Returns the wrapped Peer object itself, so changes made through it reach the same peer.
        /// </summary>
        public Peer Peer
        {
            get
            {
                return this._peer;
            }
        }

        public ulong UniqueId
        {
            get 
            {
                return this._peer.UniqueId;
            }
        }

        public string Email
        {
            get
            {
                return this._peer.Email;
            }
        }

        public string Name
        {
            get
            {
                return this._peer.Username;
            }
        }

        public string Device
        {
            get
            {
                return this._peer.Device;
            }
        }

        public string NameAndDevice
        {
            get
            {
                // For example, Username "user" and Device "laptop" give "user (laptop)".
                return this._peer.Username + " (" + this._peer.Device + ")";
            }
        }

        public bool Online
        {
            get
            {
                // True only when the stored value is exactly 1; 0 or any other number reads as
                // offline.
                return this._peer.Online == 1;
            }
        }

        public string IPAddress
        {
            get
            {
                return this._peer.IPAddress;
            }
        }

        public string IPAddress1
        {
            get
            {
                return this._peer.IPAddress1;
            }
        }

        public string IPAddress2
        {
            get
            {
                return this._peer.IPAddress2;
            }
        }

        public string IPAddress3
        {
            get
            {
                return this._peer.IPAddress3;
            }
        }

        public string CustomData
        {
            get
            {
                return this._peer.CustomData;
            }
            set
            {
                this._peer.CustomData = value;
            }
        }

        public string Version
        {
            get
            {
                return this._peer.Version;
            }
        }

        public string LastOnline
        {
            get
            {
                return this._peer.LastOnline;
            }
        }

        public P2PPeer()
        {
            this._peer = null;
        }

        public void Attach(Peer peer)
        {
            this._peer = peer;
        }

        public string GetCustomData(ulong teamUid)
        {
            if (this._peer != null)
            {
                return this._peer.GetCustomData(teamUid);
            }
            // With no peer attached this returns an empty string and runs no query.
            return string.Empty;
        }

        public bool SetCustomData(ulong teamUid, string customData)
        {
            // Returns true when no peer is attached, or when UpdateCustomData returns without
            // throwing whatever its bool result. Only an exception gives false, so a server-side
            // failure reported by that method is not seen here.
            bool updated = false;
            try
            {
                if (this._peer != null)
                {
                    this._peer.UpdateCustomData(teamUid, customData);
                }
                updated = true;
            }
            catch
            {
                updated = false;
            }
            return updated;
        }

        public PeerConnectionType ConnectionType
        {
            get
            {
                // Unknown, in-progress and any unlisted state all map to InProgress. A peer that
                // cannot connect directly maps to Proxy.
                switch (this._peer.CanConnectTo)
                {
                    case Peer.PeerConnectionType.DC_UNKNOWN:
                        return PeerConnectionType.InProgress;
                    case Peer.PeerConnectionType.DC_CANT_CONNECT:
                        return PeerConnectionType.Proxy;
                    case Peer.PeerConnectionType.DC_DIRECT_CONNECT:
                        return PeerConnectionType.Direct;
                    case Peer.PeerConnectionType.DC_STUNT_CONNECT:
                        return PeerConnectionType.Stunt;
                    case Peer.PeerConnectionType.DC_IN_PROGRESS:
                        return PeerConnectionType.InProgress;
                    default:
                        return PeerConnectionType.InProgress;
                }
            }
        }
    }
}
