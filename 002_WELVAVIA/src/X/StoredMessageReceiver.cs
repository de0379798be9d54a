/*
 * Fetches stored messages through the shared receive state machine, gathering each decoded body in
 * memory, parsing it into the message and handing it to the message manager.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;


namespace WELVAVIA.X
{
    internal class StoredMessageReceiver : StoredObjectReceiver<MessageEntity, MemoryStream>
    {
        private MessageManager _messageManager;

        public StoredMessageReceiver(ConnectionManager connectionManager, MessageManager messageManager, ulong localPeerUniqueId, string privateKey)
            : base(connectionManager, localPeerUniqueId, privateKey)
        {
            _messageManager = messageManager;
        }

        ~StoredMessageReceiver()
        {
        }

        public override string GetServerCommandName()
        {
            return "GetMessage";
        }

        public override bool GetDestinationStream(out MemoryStream messageBodyStream, MessageEntity message)
        {
            messageBodyStream = new MemoryStream();
            return true;
        }

        /// <summary>
        /// Clearing Stored makes ShouldDownload skip this message on later attempts.
        /// </summary>
        public override void OnServerError(MessageEntity message)
        {
            if (message != null)
            {
                message.Stored = false;

                Logger.DebugOutput("Error getting message " + message.UniqueId + " from server");
            }
        }

        /// <summary>
        /// Messages no longer flagged Stored are dropped from the queue by GetNextObject.
        /// </summary>
        public override bool ShouldDownload(MessageEntity message)
        {
            return message.Stored ? true : false;
        }

        /// <summary>
        /// The body is decoded as UTF-8; its first 19 characters become CreateDate and the rest
        /// Message, so a shorter body throws inside UnpackStoredObject's try and ends in
        /// OnServerError.
        /// </summary>
        public override void OnReceiveObject(MemoryStream messageBodyStream, MessageEntity message)
        {
            string body = ASCIIEncoding.UTF8.GetString(messageBodyStream.ToArray());
            message.CreateDate = body.Substring(000, 19);
            message.Message = body.Substring(019);
            message.ReceivedDate = Utilities.DateToString(DateTime.UtcNow);
            message.Stored = false;
            message.Save(0);

            _messageManager.OnMessageReceived(message);
        }
    }
}
