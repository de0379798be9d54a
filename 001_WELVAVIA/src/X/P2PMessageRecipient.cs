/*
 * Wraps MessageRecipientEntity records for reading and groups them in a list filled from entities.
 * Each item keeps the P2P object it was attached with.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class P2PMessageRecipient
    {
        private MessageRecipientEntity _recipient = null;
        private P2P _p2p = null;

        public P2PMessageRecipient()
        {
        }

        public void Attach(MessageRecipientEntity recipient, P2P p2p)
        {
            _recipient = recipient;
            _p2p = p2p;
        }

        public UInt64 MessageUniqueId
        {
            get { return _recipient.MessageUniqueId; }
        }

        public P2PPeer Peer
        {
            // Resolved through P2P.GetPeer on every read rather than stored, so it reflects the
            // peer list at that moment. NotifyThread treats a null from GetPeer as an unknown
            // peer.
            get
            {
                return _p2p.GetPeer(_recipient.PeerUniqueId);
            }
        }

        public DateTime SendDate
        {
            get { return DateTime.Parse(_recipient.SendDate); }
        }

        public Boolean Sent
        {
            get { return _recipient.SentFlag; }
        }

    }

    public class P2PMessageRecipientCollection : List<P2PMessageRecipient>
    {
        public P2PMessageRecipientCollection()
        {
        }

        ~P2PMessageRecipientCollection()
        {
            ReleaseMessageRecipients();
        }

        /// <summary>
        /// Appends one attached wrapper per entity and leaves existing items in place.
        /// </summary>
        public void FillCollection(List<MessageRecipientEntity> peers, P2P p2p)
        {
            foreach (var entity in peers)
            {
                var recipient = new P2PMessageRecipient();
                recipient.Attach(entity, p2p);
                this.Add(recipient);
            }
        }

        public void ReleaseMessageRecipients()
        {
            this.Clear();
        }

    }
}
