/*
 * Stores messages and their per-peer recipient rows in the Message and MessageRecipient tables. A
 * MessageEntity collects recipients in memory through AddRecipient. Its first Save inserts the
 * message under a caller-given id and then inserts each recipient stamped with that id; later
 * Saves update only the message row. Loading goes through the static RetrieveRecordsWhere and
 * Convert, and Copy moves the first row into the instance and clears the new flag, while
 * LoadRecipients fills the recipient list separately. MessageRecipientEntity is keyed by message
 * id plus peer id, and CMessageEntityNoBody supplies a select text that blanks the body and drops
 * duplicate rows.
 */
namespace WELVAVIA.X
{
	using System;
	using System.Security;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	public class MessageEntity : UniqueIdBase
    {
        public string Message;
        public ulong SenderUniqueId;
        public string CreateDate;
        public string ReceivedDate;
        public bool Stored;
        /// <summary>
        /// Chooses Insert over Update in Save. Copy and a successful Save set it to false; the
        /// constructors and Reset set it to true.
        /// </summary>
        protected bool _new;
        /// <summary>
        /// Written to the database only by the first Save of a new message.
        /// </summary>
        private System.Collections.Generic.List<MessageRecipientEntity> _recipients;
        protected const string baseMessageRetrieve = "Select M.UniqueId, M.Message, M.SenderUniqueId, M.CreateDate, M.ReceivedDate, M.Stored From Message M ";
     
        public MessageEntity()
        {
            this.UniqueId = 0UL;
            this.SenderUniqueId = 0UL;
            this.Stored = false;
            _new = true;
            _recipients = new System.Collections.Generic.List<MessageRecipientEntity>();
        }

        /// <summary>
        /// Copy clears the new flag, so it is set back to true afterwards and Save inserts the copy
        /// as a separate row. Recipients are not copied, so the copy starts with an empty list.
        /// </summary>
        public MessageEntity(MessageEntity messageEntity)
            : this()
        {
            this.Copy(messageEntity);
            this._new = true;            
        }

        ~MessageEntity()
        {
        }

        /// <summary>
        /// Returns the internal list itself, not a copy. Changes the caller makes are seen by
        /// SaveRecipients and Reset.
        /// </summary>
        public void GetRecipients(out System.Collections.Generic.List<MessageRecipientEntity> recipients)
        {
            recipients = _recipients;
        }

        public void AddRecipient(ulong peerUniqueId)
        {
            MessageRecipientEntity e = new MessageRecipientEntity();
            e.PeerUniqueId = peerUniqueId;
            // Records the current UniqueId, which is still 0 on a new message; SaveRecipients
            // overwrites it with the final id on the first Save.
            e.MessageUniqueId = this.UniqueId;
            _recipients.Add(e);
        }

        public void LoadRecipients()
        {
            EntityVector<MessageRecipientEntity> recipients = new EntityVector<MessageRecipientEntity>(); 
            recipients.RetrieveRecordsWhere("Where MR.MessageUniqueId = " + this.UniqueId);
            // The loaded vector replaces the whole list, so recipients added through AddRecipient
            // and not yet saved are dropped.
            _recipients = recipients;
        }

        public bool Retrieve(ulong uniqueId)
        {
            string whereClause = "Where M.UniqueId = '" + uniqueId + "'";
            System.Collections.Generic.List<MessageEntity> list = new System.Collections.Generic.List<MessageEntity>();
            if (RetrieveRecordsWhere(whereClause, list) && (list.Count > 0))
            {
                this.Copy(list[0]);
                return true;
            }
            return false;
        }
       
        /// <summary>
        /// messageUniqueId is used only on the insert path; an update keeps the existing UniqueId.
        /// </summary>
        public bool Save(ulong messageUniqueId = 0)
        {
            string cmd = null;
            if (this._new)
            {
                // The insert overwrites UniqueId with the argument. Save(15) stores message 15 and
                // stamps its recipients with 15, while Save() on a new message stores id 0.
                this.UniqueId = messageUniqueId;
                cmd = "Insert Into Message (UniqueId, Message, SenderUniqueId, CreateDate, ReceivedDate, Stored) Values (" +
                        this.UniqueId + ", '" + Utilities.SqlFix(this.Message) + "', " + this.SenderUniqueId +
                        ", '" + Utilities.SqlFix(this.CreateDate) + "', '" + Utilities.SqlFix(this.ReceivedDate) + "', " +
                        (this.Stored ? "1" : "0") + ")";
            }
            else
            {
                cmd = "Update Message Set Message = '" + Utilities.SqlFix(this.Message) + "', SenderUniqueId = " + this.SenderUniqueId +
                        ", CreateDate = '" + Utilities.SqlFix(this.CreateDate) + "', ReceivedDate = '" + Utilities.SqlFix(this.ReceivedDate) + "', Stored = " +
                        (this.Stored ? "1" : "0") + " Where UniqueId = " + this.UniqueId + "";
            }
            Query query = new Query();
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                return false;
            }
            if (_new)
            {
                // Recipients are inserted only on the first Save and only after the message insert
                // succeeds. The return value reflects the message row alone; recipient Save
                // results do not change it.
                SaveRecipients();
            }
            _new = false;
            return true;
        }

        /// <summary>
        /// Deletes the message row first. If that fails, the method returns false before touching
        /// the recipient rows or resetting the fields.
        /// </summary>
        public bool Delete()
        {
            // Delete from Message
            string cmd = "Delete From Message Where UniqueId = " + this.UniqueId + "";
            Query query = new Query();
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                return false;
            }
            // Delete from MessageRecipient
            cmd = "Delete From MessageRecipient Where MessageUniqueId = " + this.UniqueId + "";
            // Reuses the same Query, so the following check reads the error code of the recipient
            // delete.
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                return false;
            }
            this.Reset();
            return true;
        }
        
        /// <summary>
        /// Clears the recipient list in place. A list handed out earlier by GetRecipients is
        /// emptied too, as long as LoadRecipients has not replaced it since.
        /// </summary>
        public void Reset()
        {
            this.UniqueId = 0UL;
            this.Message = string.Empty;
            this.SenderUniqueId = 0UL;
            this.CreateDate = string.Empty;
            this.ReceivedDate = string.Empty;
            this.Stored = false;                    
            this._recipients.Clear();
            this._new = true;
        }
              
        /// <summary>
        /// Copies the scalar fields and marks the instance as already stored. The recipient list is
        /// left as it was.
        /// </summary>
        public void Copy(MessageEntity src)
        {
            this.UniqueId = src.UniqueId;
            this.Message = src.Message;
            this.SenderUniqueId = src.SenderUniqueId;
            this.CreateDate = src.CreateDate;
            this.ReceivedDate = src.ReceivedDate;
            this.Stored = src.Stored;                  
            this._new = false;
        }

        /// <summary>
        /// The static RetrieveRecordsWhere uses the constant directly, not this method, so an
        /// override or hiding version here does not change what it selects.
        /// </summary>
        public string BaseSqlRetrieve()
        {
            return baseMessageRetrieve;
        }

        private void SaveRecipients()
        {
            foreach(MessageRecipientEntity recipient in this._recipients)
            {
                // Stamping each recipient just before its Save links it to the id the message was
                // finally inserted under.
                recipient.MessageUniqueId = this.UniqueId;
                recipient.Save();
            }
        }

        #region Static Members

        /// <summary>
        /// Rows are appended before the error code is checked. Entities added here come from
        /// Convert and still carry the new flag; Retrieve clears it through Copy.
        /// </summary>
        public static bool RetrieveRecordsWhere(string whereClause, System.Collections.Generic.List<MessageEntity> list)
        {
            Query q = new Query();
            var entities = q.GetList<DataDb.Message>(baseMessageRetrieve + whereClause);

            foreach (var e in entities)
            {
                list.Add(Convert(e));
            }
            if ((q.GetErrno() != SQLite.SQLite3.Result.OK) && (q.GetErrno() != SQLite.SQLite3.Result.Done) && (q.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                Logger.Add("Unable to retrieve messages.",true);
                return false;
            }
            return true;
        }

        #endregion

        #region Conversion

        private static MessageEntity Convert(DataDb.Message src)
        {
            // The DataDb property Message_ holds the Message column.
            return new MessageEntity()
            {
                UniqueId = (ulong)src.UniqueId,
                Message = src.Message_,
                SenderUniqueId = (ulong)src.SenderUniqueId,
                CreateDate = src.CreateDate,
                ReceivedDate = src.ReceivedDate,
                Stored = src.Stored
            };
        }

        #endregion
    }   

    public class MessageRecipientEntity
    {
        public ulong MessageUniqueId;
        public ulong PeerUniqueId;
        public string SendDate;
        public bool SentFlag;
        /// <summary>
        /// Chooses Insert over Update in Save. It is cleared by Copy and by a successful Save, and
        /// set again by Reset.
        /// </summary>
        protected bool _new;
        private const string baseMessageRecipientRetrieve = "Select MR.MessageUniqueId, MR.PeerUniqueId, MR.SendDate, MR.SentFlag From MessageRecipient MR ";

        public MessageRecipientEntity()
        {
            this.MessageUniqueId = 0UL;
            this.PeerUniqueId = 0UL;
            this.SentFlag = false;
            this._new = true;
        }

        ~MessageRecipientEntity()
        {
        }

        public bool Save()
        {
            string cmd = null;
            if (this._new)
            {
                cmd = "Insert Into MessageRecipient (MessageUniqueId, PeerUniqueId, SendDate, SentFlag) Values (" +
                        this.MessageUniqueId + ", " + this.PeerUniqueId + ", '" + Utilities.SqlFix(this.SendDate) + "', " +
                        (this.SentFlag ? "1" : "0") + ")";
            }
            else
            {
                // An update changes only SendDate and SentFlag. Both key columns appear in the
                // Where clause, so the recipient's message and peer cannot be changed this way.
                cmd = "Update MessageRecipient Set SendDate = '" + Utilities.SqlFix(this.SendDate) + "', SentFlag = " +
                        (this.SentFlag ? "1" : "0") + " Where MessageUniqueId = " + this.MessageUniqueId + " And PeerUniqueId = " + this.PeerUniqueId + "";
            }
            Query query = new Query(null);
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                return false;
            }
            this._new = false;
            return true;
        }

        public bool Delete()
        {
            // Deletes the single row for this message and peer pair, then resets the fields only
            // if the delete succeeded.
            string cmd = "Delete From MessageRecipient Where MessageUniqueId = " + this.MessageUniqueId + " And PeerUniqueId = " + this.PeerUniqueId + "";
            Query query = new Query(null);
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                return false;
            }
            this.Reset();
            return true;
        }

        public void Reset()
        {
            this.MessageUniqueId = 0UL;
            this.PeerUniqueId = 0UL;
            this.SendDate = string.Empty;
            this.SentFlag = false;
            this._new = true;
        }

        /// <summary>
        /// Marks the instance as stored, so a later Save updates the existing row.
        /// </summary>
        public void Copy(MessageRecipientEntity src)
        {
            this.MessageUniqueId = src.MessageUniqueId;
            this.PeerUniqueId = src.PeerUniqueId;
            this.SendDate = src.SendDate;
            this.SentFlag = src.SentFlag;            
            this._new = false;
        }

        public string BaseSqlRetrieve()
        {
            return baseMessageRecipientRetrieve;
        }

        public bool Retrieve(ulong messageUniqueId, ulong peerUniqueId)
        {
            // For message 15 and peer 3, the clause is "Where MR.MessageUniqueId = 15 And
            // MR.PeerUniqueId = 3".
            string whereClause = "Where MR.MessageUniqueId = " + messageUniqueId + " And MR.PeerUniqueId = " + peerUniqueId;
            System.Collections.Generic.List<MessageRecipientEntity> list = new System.Collections.Generic.List<MessageRecipientEntity>();
            if (RetrieveRecordsWhere(whereClause, list) && (list.Count > 0))
            {
                this.Copy(list[0]);
                return true;
            }
            return false;
        }

        public static bool RetrieveRecordsWhere(string whereClause, System.Collections.Generic.List<MessageRecipientEntity> list)
        {
            Query q = new Query(null);
            var entities = q.GetList<DataDb.MessageRecipient>(baseMessageRecipientRetrieve + whereClause);

            foreach (var e in entities)
            {
                list.Add(Convert(e));
            }
            if ((q.GetErrno() != SQLite.SQLite3.Result.OK) && (q.GetErrno() != SQLite.SQLite3.Result.Done) && (q.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                Logger.Add("Unable to retrieve messages.", true);
                return false;
            }
            return true;
        }

        #region Conversion

        private static MessageRecipientEntity Convert(DataDb.MessageRecipient src)
        {
            // The result keeps its new flag set; Retrieve clears it through Copy.
            return new MessageRecipientEntity()
            {
                MessageUniqueId = (ulong)src.MessageUniqueId,
                PeerUniqueId = (ulong)src.PeerUniqueId,
                SendDate = src.SendDate,
                SentFlag = src.SentFlag
            };
        }

        #endregion
    }   

    /// <summary>
    /// Differs from MessageEntity only in the select text returned by BaseSqlRetrieve.
    /// </summary>
    public class CMessageEntityNoBody : MessageEntity
    {
        public CMessageEntityNoBody()
        {}

        /// <summary>
        /// Hides the base method with new instead of overriding it. A call through a
        /// MessageEntity-typed reference still gets the base text.
        /// </summary>
        new public string BaseSqlRetrieve()
        {
            string e = MessageEntity.baseMessageRetrieve;
            // An empty string literal takes the place of the body column, so the column count and
            // order stay the same. The result begins "Select Distinct M.UniqueId, '',
            // M.SenderUniqueId".
            e = e.Replace("M.Message,", "'',");
            return e.Replace("Select ", "Select Distinct ");
        }
    }
}
