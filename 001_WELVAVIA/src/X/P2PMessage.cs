/*
 * Exposes stored messages to callers. P2PMessage reads fields from an attached MessageEntity, and
 * P2PMessageCollection builds one wrapper per entity. The P2P object is passed along so that
 * recipients can later resolve their peers.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class P2PMessage
    {
        private MessageEntity _message = null;
        private P2P _p2p = null;

        public UInt64 UniqueId
        {
            get { return _message.UniqueId; }
        }

        public UInt64 SenderUniqueId
        {
            get { return _message.SenderUniqueId; }
        }

        public DateTime CreateDate
        {
            // Parsed with DateTime.Parse on every read, using the current culture; text it cannot
            // read throws FormatException. ReceivedDate behaves the same way.
            get { return DateTime.Parse(_message.CreateDate); }
        }

        public DateTime ReceivedDate
        {
            get { return DateTime.Parse(_message.ReceivedDate); }
        }

        public String Body
        {
            get { return _message.Message; }
            set { _message.Message = value; }
        }

        public P2PMessageRecipientCollection Recipients
        {
            // Builds a new collection on each access from the entity's current recipients, so one
            // added through AddRecipient appears on the next read. Each recipient gets the P2P
            // reference for peer lookup.
            get
            {
                List<MessageRecipientEntity> entities;
                _message.GetRecipients(out entities);

                var recipients = new P2PMessageRecipientCollection();
                recipients.FillCollection(entities, _p2p);
                return recipients;
            }
        }

        public P2PMessage()
        {
        }

        public void Attach(MessageEntity message, P2P p2p)
        {
            _message = message;
            _p2p = p2p;
        }

        public void GetMessage(out MessageEntity message)
        {
            message = new MessageEntity();
            message = _message;
        }

        public void AddRecipient(UInt64 peerId)
        {
            _message.AddRecipient(peerId);
        }
    }

    public class P2PMessageCollection : List<P2PMessage>
    {
        public P2PMessageCollection()
        {
        }

        ~P2PMessageCollection()
        {
            ReleaseMessages();
        }

        /// <summary>
        /// Appends without clearing first, so filling twice with two entities yields four items.
        /// </summary>
        public void FillCollection(List<MessageEntity> messages, P2P p2p)
        {
            foreach (var entity in messages)
            {
                var message = new P2PMessage();
                message.Attach(entity, p2p);
                this.Add(message);
            }
        }

        public void ReleaseMessages()
        {
            this.Clear();
        }
    }
}
