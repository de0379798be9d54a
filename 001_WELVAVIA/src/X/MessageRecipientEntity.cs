/*
 * Persists one delivery record per message and peer in the MessageRecipient table, identified by
 * the pair MessageUniqueId and PeerUniqueId. Save inserts while the record is new and afterwards
 * updates only SendDate and SentFlag for that pair; Delete removes the pair's row and clears the
 * fields. Retrieve loads one pair through RetrieveRecordsWhere and Copy.
 */
using System;
using System.Collections.Generic;
using Foundation;
using AppKit;
using SQLite;

namespace WELVAVIA.X
{
    public class MessageRecipientEntity
    {
        public UInt64 MessageUniqueId;
        public UInt64 PeerUniqueId;
        public String SendDate;
        public Boolean SentFlag;

        /// <summary>
        /// Makes Save choose Insert over Update; a successful Save or a Copy clears it.
        /// </summary>
        protected Boolean _new;

        /// <summary>
        /// Ends in a space so a where clause can be appended directly, and selects exactly the four
        /// columns Convert reads.
        /// </summary>
        const string baseMessageRecipientRetrieve = "Select MR.MessageUniqueId, MR.PeerUniqueId, MR.SendDate, MR.SentFlag From MessageRecipient MR ";

        public MessageRecipientEntity()
            : base()
        {
            MessageUniqueId = 0;
            PeerUniqueId = 0;
            SentFlag = false;

            _new = true;
        }
        ~MessageRecipientEntity()
        {
        }

        /// <summary>
        /// The update leaves both ids unchanged because they locate the row; a failed write returns
        /// false and keeps the record new.
        /// </summary>
        public Boolean Save()
        {
            String Sql = "";
            if (_new)
                Sql = "Insert Into MessageRecipient (MessageUniqueId, PeerUniqueId, SendDate, SentFlag) Values (" + 
                    MessageUniqueId.ToString() + ", " +
                    PeerUniqueId.ToString() + ", " +
                    "'" + Utilities.SqlFix(SendDate) + "', " +
                    (SentFlag == true ? "1" : "0") + ")";
            else
                Sql = "Update MessageRecipient Set SendDate = '" + Utilities.SqlFix(SendDate) + "'" +
                        ", SentFlag = " + (SentFlag == true ? "1" : "0") +
                      " Where MessageUniqueId = " + MessageUniqueId.ToString() +
                        " And PeerUniqueId = " + PeerUniqueId.ToString();

            var sqlcmd = new Query();
            sqlcmd.Execute(Sql);
            if (sqlcmd.GetErrno() != SQLite.SQLite3.Result.OK
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Row
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Done)
                return false;

            _new = false;

            return true;
        }
        /// <summary>
        /// Reset runs only when the delete succeeds, so on failure the ids stay set and a retry
        /// targets the same row.
        /// </summary>
        public Boolean Delete()
        {
            String Sql = "Delete From MessageRecipient" +
                     " Where MessageUniqueId = " + MessageUniqueId.ToString() +
                        " And PeerUniqueId = " + PeerUniqueId.ToString();

            var sqlcmd = new Query();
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
            MessageUniqueId = 0;
            PeerUniqueId = 0;
            SendDate = "";
            SentFlag = false;

            _new = true;
        }

        /// <summary>
        /// Marks the target as stored, so its next Save updates the row for the copied pair.
        /// </summary>
        public void Copy(MessageRecipientEntity src)
        {
            MessageUniqueId = src.MessageUniqueId;
            PeerUniqueId = src.PeerUniqueId;
            SendDate = src.SendDate;
            SentFlag = src.SentFlag;

            _new = false;
        }

        public String BaseSqlRetrieve()
        {
            return baseMessageRecipientRetrieve;
        }
        /// <summary>
        /// Returns false and leaves the fields unchanged when the pair has no row or the query
        /// fails.
        /// </summary>
        public Boolean Retrieve(UInt64 messageUniqueId, UInt64 peerUniqueId)
        {
            String sql = "Where MR.MessageUniqueId = " + messageUniqueId.ToString() + " And MR.PeerUniqueId = " + peerUniqueId.ToString();

            var recips = new List<MessageRecipientEntity>();
            if (RetrieveRecordsWhere(sql, recips) && recips.Count > 0)
            {
                Copy(recips[0]);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Appends to the caller's list without clearing it; rows already added stay there even
        /// when the status check then returns false.
        /// </summary>
        public static Boolean RetrieveRecordsWhere(String whereClause, List<MessageRecipientEntity> list)
        {
            var query = new Query();
            var messageRecipientDataDbs = query.GetList<DataDb.MessageRecipient>(baseMessageRecipientRetrieve + whereClause);
            foreach (DataDb.MessageRecipient message in messageRecipientDataDbs)
                list.Add(Convert(message));

            if (query.GetErrno() != SQLite3.Result.OK && query.GetErrno() != SQLite3.Result.Row && query.GetErrno() != SQLite3.Result.Done)
            {
                Logger.Add("Unable to retrieve messages.", true);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Copies the four stored columns; the result keeps _new true from the constructor until
        /// Copy moves it into a retrieving instance.
        /// </summary>
        static MessageRecipientEntity Convert(DataDb.MessageRecipient src)
        {
            return new MessageRecipientEntity
            {
                MessageUniqueId = (ulong)src.MessageUniqueId,
                PeerUniqueId = (ulong)src.PeerUniqueId,
                SendDate = src.SendDate,
                SentFlag = src.SentFlag
            };
        }
    }
}
