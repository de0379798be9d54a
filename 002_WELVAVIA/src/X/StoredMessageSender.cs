using System;

namespace WELVAVIA.X
{
    class StoredMessageSender : StoredObjectSender<StoredMessage, StoredMessageHeader, System.IO.MemoryStream>
    {
        // constructor
        public StoredMessageSender(ConnectionManager connectionManager, UInt64 localPeerUniqueId) : base(connectionManager, localPeerUniqueId)
        {
        }

        // destructor
        ~StoredMessageSender()
        {
        }

        // called by the stored object sender implementations to get the remote command name to send to the server
        public override string GetServerCommandName()
        {
            return "StoreMessage";
        }

        // called by the stored object sender implementations to populate the input stream of the stored object
        // sent to the server
        public override void GetSourceStream(out System.IO.MemoryStream messageStream, StoredMessage storedMessage)
        {
            // The message payload is the creation date followed directly by the text, both as
            // UTF-8 with no separator. The position is left at the end.
            messageStream = new System.IO.MemoryStream();
            byte[] data = System.Text.Encoding.UTF8.GetBytes(storedMessage.Message.CreateDate);
            messageStream.Write(data, 0, data.Length);
            data = System.Text.Encoding.UTF8.GetBytes(storedMessage.Message.Message);
            messageStream.Write(data, 0, data.Length);
        }

        // called by the stored object sender implementations to populate the stored object header sent to the server
        public override void PopulateHeader(ref StoredMessageHeader header, StoredMessage storedMessage)
        {
            header.SendingPeerUniqueId = storedMessage.Message.SenderUniqueId;
            header.MessageUniqueId = storedMessage.Message.UniqueId;
            // NumPeers counts the recipients the data is sealed for. NumRecipients counts every
            // recipient listed on the message, and the two may differ.
            header.NumPeers = (uint)storedMessage.Peers.Count;
            System.Collections.Generic.List<MessageRecipientEntity> recipientList;
            storedMessage.Message.GetRecipients(out recipientList);
            header.NumRecipients = (uint)recipientList.Count;
        }

        protected override bool GetVariableHeaderData(out byte[] data, StoredMessage message)
        {
            System.Collections.Generic.List<MessageRecipientEntity> recipients;
            message.Message.GetRecipients(out recipients);
            System.Collections.Generic.List<UInt64> _recipients = new System.Collections.Generic.List<UInt64>();
            foreach(MessageRecipientEntity recipient in recipients)
            {
                _recipients.Add(recipient.PeerUniqueId);
            }
            // The recipient ids are packed as 8-byte values in the machine's byte order, for
            // example 2 recipients give 16 bytes.
            data = new byte[_recipients.Count * sizeof(UInt64)];
            System.Buffer.BlockCopy(_recipients.ToArray(), 0, data, 0, data.Length);
            return true;
        }

        // called when the message has been successfully stored on the server
        protected override void OnItemStored(StoredMessage message)
        {
            Logger.DebugOutput("Stored message " + message.Message.UniqueId);

            // message is now on the server (is delivered if it was our message)
            message.Message.Stored = true;
            // Saved only after the server confirms, so an interrupted upload never marks the
            // message stored.
            message.Message.Save(0);
        }
    }
}
