/*
 * Stores chat messages in the Message table and their per-peer delivery rows in MessageRecipient,
 * keeping a recipient list in memory alongside each message. A new message is inserted under an id
 * passed to Save, and only that first insert also saves the queued recipients, each stamped with
 * the message id. Loading goes through RetrieveRecordsWhere and Convert; Retrieve copies the first
 * hit into this instance, and LoadRecipients fetches recipient rows separately. Delete removes the
 * message row first and then its recipient rows.
 */
using System;
using System.Collections.Generic;
using Foundation;
using AppKit;
using SQLite;

namespace WELVAVIA.X
{
    public class MessageEntity : UniqueIdBase
    {
        public string Message;
        public UInt64 SenderUniqueId;
        public string CreateDate;
        public string ReceivedDate;
        public Boolean Stored;

        /// <summary>
        /// True while the message has not been written; Copy and Convert clear it, while the copy
        /// constructor and Reset set it.
        /// </summary>
        protected Boolean _new;
        /// <summary>
        /// GetRecipients hands out this same list, so callers see and make changes in place;
        /// LoadRecipients swaps in a different list.
        /// </summary>
        List<MessageRecipientEntity> _recipients;

        /// <summary>
        /// Ends in a space so the where clause can follow directly.
        /// </summary>
        protected const string baseMessageRetrieve = "Select M.UniqueId, M.Message, M.SenderUniqueId, M.CreateDate, M.ReceivedDate, M.Stored From Message M ";

        public MessageEntity()
            : base()
        {
            UniqueId = 0;
            SenderUniqueId = 0;
            Message = "";
            CreateDate = ReceivedDate = "";
            Stored = false;

            _recipients = new List<MessageRecipientEntity>();
            _new = true;
        }
        /// <summary>
        /// Takes the source's fields but not its recipients, then marks itself new, so saving
        /// inserts a separate row under whatever id is passed to Save.
        /// </summary>
        public MessageEntity(MessageEntity messageEntity)
            : base()
        {
            _recipients = new List<MessageRecipientEntity>();
            Copy(messageEntity);

            _new = true;
        }
        ~MessageEntity()
        {
        }

        public void GetRecipients(out List<MessageRecipientEntity> recipients)
        {
            recipients = _recipients;
        }
        /// <summary>
        /// The message id stamped here is whatever UniqueId holds now, 0 for a message built by the
        /// default constructor; SaveRecipients overwrites it with the saved id.
        /// </summary>
        public void AddRecipient(UInt64 peerUniqueId)
        {
            var recip = new MessageRecipientEntity();
            recip.PeerUniqueId = peerUniqueId;
            recip.MessageUniqueId = UniqueId;

            _recipients.Add(recip);
        }
        /// <summary>
        /// Replaces the in-memory list with rows whose MessageUniqueId equals this message's id;
        /// recipients added but not yet saved are dropped.
        /// </summary>
        public void LoadRecipients()
        {
            var recipEnt = new EntityVector<MessageRecipientEntity>();
            recipEnt.RetrieveRecordsWhere("Where MR.MessageUniqueId = " + UniqueId.ToString());

            _recipients = recipEnt;
        }

        /// <summary>
        /// Returns false and leaves the fields unchanged when no row matches or the query fails.
        /// </summary>
        public Boolean Retrieve(UInt64 uniqueId)
        {
            String sql = "Where M.UniqueId = '" + uniqueId.ToString() + "'";

            var messages = new List<MessageEntity>();
            if (RetrieveRecordsWhere(sql, messages) && messages.Count > 0)
            {
                Copy(messages[0]);

                return true;
            }

            return false;
        }

        /// <summary>
        /// On insert the stored id is messageUniqueId, default 0, so the caller supplies the id; on
        /// update the argument is ignored and the existing UniqueId selects the row.
        /// </summary>
        public Boolean Save(UInt64 messageUniqueId = 0)
        {
            String Sql = "";
            if (_new)
            {
                UniqueId = messageUniqueId;
                Sql = "Insert Into Message (UniqueId, Message, SenderUniqueId, CreateDate, ReceivedDate, Stored) Values (" + 
                    UniqueId.ToString() + ", " +
                    "'" + Utilities.SqlFix(Message) + "', " + 
                    SenderUniqueId.ToString() + ", " + 
                    "'" + Utilities.SqlFix(CreateDate) + "', " + 
                    "'" + Utilities.SqlFix(ReceivedDate) + "', " + 
                    (Stored == true ? "1" : "0") + ")";
            }
            else
                Sql = "Update Message Set Message = '" + Utilities.SqlFix(Message) + "'" +
                        ", SenderUniqueId = " + SenderUniqueId.ToString() +
                        ", CreateDate = '" + Utilities.SqlFix(CreateDate) + "'" +
                        ", ReceivedDate = '" + Utilities.SqlFix(ReceivedDate) + "'" +
                        ", Stored = " + (Stored == true ? "1" : "0") + 
                      " Where UniqueId = " + UniqueId.ToString();

            var sqlcmd = new Query();
            sqlcmd.Execute(Sql);
            if (sqlcmd.GetErrno() != SQLite.SQLite3.Result.OK
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Row
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Done)
                return false;

            // Recipients are written only on the first insert; later saves of the message leave
            // recipient rows alone.
            if (_new)
                SaveRecipients();
            _new = false;

            return true;
        }
        /// <summary>
        /// If removing the message row fails, the recipient rows are not touched and the fields are
        /// kept; Reset runs only after both deletes succeed.
        /// </summary>
        public Boolean Delete()
        {
            String Sql = "Delete From Message" +
                         " Where UniqueId = " + UniqueId.ToString();

            var sqlcmd = new Query();
            sqlcmd.Execute(Sql);
            if (sqlcmd.GetErrno() != SQLite.SQLite3.Result.OK
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Row
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Done)
                return false;

            Sql = "Delete From MessageRecipient" +
                  " Where MessageUniqueId = " + UniqueId.ToString();
            sqlcmd.Execute(Sql);
            if (sqlcmd.GetErrno() != SQLite.SQLite3.Result.OK
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Row
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Done)
                return false;

            Reset();

            return true;
        }
        public void Reset()
        {
            UniqueId = 0;
            this.Message = "";
            SenderUniqueId = 0;
            CreateDate = "";
            ReceivedDate = "";
            Stored = false;

            _recipients.Clear();
            _new = true;
        }

        /// <summary>
        /// Sets _new to false so a later Save updates the row the source came from; the recipient
        /// list is not copied.
        /// </summary>
        public void Copy(MessageEntity src)
        {
            UniqueId = src.UniqueId;
            this.Message = src.Message;
            SenderUniqueId = src.SenderUniqueId;
            CreateDate = src.CreateDate;
            ReceivedDate = src.ReceivedDate;
            Stored = src.Stored;

            _new = false;
        }

        public String BaseSqlRetrieve()
        {
            return baseMessageRetrieve;
        }

        void SaveRecipients()
        {
            foreach (MessageRecipientEntity recip in _recipients)
            {
                recip.MessageUniqueId = UniqueId;
                recip.Save();
            }
        }
        /// <summary>
        /// Appends to the caller's list without clearing it; rows already added stay there when the
        /// status check then returns false.
        /// </summary>
        public static Boolean RetrieveRecordsWhere(String whereClause, List<MessageEntity> list)
        {
            var query = new Query();
            var messageDataDbs = query.GetList<DataDb.Message>(baseMessageRetrieve + whereClause);
            foreach (DataDb.Message message in messageDataDbs)
                list.Add(Convert(message));

            if (query.GetErrno() != SQLite3.Result.OK && query.GetErrno() != SQLite3.Result.Row && query.GetErrno() != SQLite3.Result.Done)
            {
                Logger.Add("Unable to retrieve messages.", true);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Reads the body from Message_ and marks the result as already stored.
        /// </summary>
        static MessageEntity Convert(DataDb.Message src)
        {
            return new MessageEntity
            {
                UniqueId = (ulong)src.UniqueId,
                Message = src.Message_,
                SenderUniqueId = (ulong)src.SenderUniqueId,
                CreateDate = src.CreateDate,
                ReceivedDate = src.ReceivedDate,
                Stored = src.Stored,
                _new = false
            };
        }
    }
}
