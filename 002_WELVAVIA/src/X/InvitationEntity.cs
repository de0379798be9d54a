/*
 * Maps one Invitation table row, keyed by TeamUniqueId together with RecipientEmail, to an
 * in-memory entity and back. Retrieve builds a where clause, RetrieveWhere passes it to the static
 * RetrieveRecordsWhere, which maps each DataDb.Invitation row through Convert, and Copy moves the
 * first result into the calling instance. The New flag decides whether Save inserts or updates.
 * Save clears New on success and Convert clears it for loaded rows, while the constructor and
 * Reset set it back. Save, Delete and Exists each build a SQL string and run it on a fresh Query.
 */
namespace WELVAVIA.X
{
    using System;
    using System.Data;

    public class InvitationEntity
    {
        /// <summary>
        /// None of the SQL built here reads or writes this field, and neither Copy nor Reset
        /// touches it.
        /// </summary>
        public ulong UniqueId;
        public string HostName;
        public ulong TeamUniqueId;
        public string TeamName;
        public string RecipientEmail;
        public string TeamCustomData;
        public string InviteId;
        public string EmailTeamName;
        public string CustomData;
        public UserRights Rights;
        public long SizeLimit;
        public long SizeUsed;
        public long SizeWarningPercent;
        public OverSizeAction SizeLimitAction;
        public InvitationType Type;
        /// <summary>
        /// True makes Save insert a new row; false makes Save update the row matching TeamUniqueId
        /// and RecipientEmail.
        /// </summary>
        public bool New;
        /// <summary>
        /// Names the thirteen columns that are read back. The same text is written out literally in
        /// BaseSqlRetrieve and RetrieveRecordsWhere, so a column change has to be made in all three
        /// places.
        /// </summary>
        private const string baseInvitationRetrieve = "Select I.TeamUniqueId, I.TeamName, I.HostName, I.RecipientEmail, I.Type, I.TeamCustomData, I.InviteId, I.CustomData, I.SizeLimit, I.SizeUsed, I.SizeWarningPercent, I.SizeLimitAction, I.Rights From Invitation I ";

        public InvitationEntity()
        {
            this.New = true;
            // A fresh entity counts as a received invitation until the caller sets Type.
            this.Type = InvitationType.InvitationTypeReceived;
        }

        ~InvitationEntity()
        {
        }

        /// <summary>
        /// Copies every stored column plus New, but not UniqueId. After RetrieveWhere, the instance
        /// therefore takes New as false from the loaded row, and a later Save updates.
        /// </summary>
        public void Copy(InvitationEntity src)
        {
            this.HostName = src.HostName;
            this.TeamUniqueId = src.TeamUniqueId;
            this.TeamName = src.TeamName;
            this.TeamCustomData = src.TeamCustomData;
            this.RecipientEmail = src.RecipientEmail;
            this.Type = src.Type;
            this.InviteId = src.InviteId;
            this.CustomData = src.CustomData;
            this.Rights = src.Rights;
            this.SizeLimit = src.SizeLimit;
            this.SizeUsed = src.SizeUsed;
            this.SizeWarningPercent = src.SizeWarningPercent;
            this.SizeLimitAction = src.SizeLimitAction;
            this.New = src.New;
        }

        /// <summary>
        /// Callers append a where clause that starts with "Where". The trailing space keeps the
        /// alias and the clause apart.
        /// </summary>
        public static string BaseSqlRetrieve()
        {
            return "Select I.TeamUniqueId, I.TeamName, I.HostName, I.RecipientEmail, I.Type, I.TeamCustomData, I.InviteId, I.CustomData, I.SizeLimit, I.SizeUsed, I.SizeWarningPercent, I.SizeLimitAction, I.Rights From Invitation I ";
        }

        public bool Retrieve(ulong teamUniqueId, string recipientName)
        {
            // For team 7 and recipient "a@b", the clause is "Where I.TeamUniqueId = 7 And
            // I.RecipientEmail = 'a@b'", with the recipient passed through Utilities.SqlFix before
            // quoting. Returns false when no row matches or the query fails.
            return this.RetrieveWhere("Where I.TeamUniqueId = " + teamUniqueId + " And I.RecipientEmail = '" + Utilities.SqlFix(recipientName) + "'");
        }

        /// <summary>
        /// Sets the key fields back to their defaults, along with Rights ReadOnly and
        /// SizeLimitAction WarnOnly, and sets New to true so the next Save inserts. CustomData and
        /// UniqueId keep their values.
        /// </summary>
        public void Reset()
        {
            this.HostName = string.Empty;
            this.TeamUniqueId = 0UL;
            this.TeamName = string.Empty;
            this.TeamCustomData = string.Empty;
            this.RecipientEmail = string.Empty;
            this.Type = InvitationType.InvitationTypeReceived;
            this.InviteId = string.Empty;
            this.Rights = UserRights.ReadOnly;
            this.SizeLimit = 0L;
            this.SizeUsed = 0L;
            this.SizeWarningPercent = 0L;
            this.SizeLimitAction = OverSizeAction.WarnOnly;
            this.New = true;
        }

        /// <summary>
        /// Returns false without writing when New is set and a row for this team and recipient
        /// already exists; an entity that is not New takes the Update branch below.
        /// </summary>
        public virtual bool Save()
        {
            if (this.New && this.Exists())
            {
                return false;
            }
            string cmd = null;
            if (this.New)
            {
                // Rights is written here and selected by the retrieve column list, so an entity
                // read back through Convert gets the stored rights.
                cmd = "Insert Into Invitation (TeamUniqueId, TeamName, HostName, RecipientEmail, Type, TeamCustomData, InviteId, CustomData, SizeLimit, SizeUsed, SizeWarningPercent, SizeLimitAction, Rights) Values (" + this.TeamUniqueId + ", '" + Utilities.SqlFix(this.TeamName) + "', '" + Utilities.SqlFix(this.HostName) + "', '" + Utilities.SqlFix(this.RecipientEmail) + "', " + ((int) this.Type) + ", '" + Utilities.SqlFix(this.TeamCustomData) + "', '" + Utilities.SqlFix(this.InviteId) + "', '" + Utilities.SqlFix(this.CustomData) + "', " + this.SizeLimit + ", " + this.SizeUsed + ", " + this.SizeWarningPercent + ", " + ((int) this.SizeLimitAction) + ", " + ((int) this.Rights) + ")";
            }
            else
            {
                // TeamUniqueId and RecipientEmail appear only in the Where clause. Changing either
                // before Save therefore targets a different row, or none, instead of renaming the
                // current one.
                cmd = "Update Invitation Set TeamName = '" + Utilities.SqlFix(this.TeamName) + "', HostName = '" + Utilities.SqlFix(this.HostName) + "', Type = " + ((int) this.Type) + ", TeamCustomData = '" + Utilities.SqlFix(this.TeamCustomData) + "', InviteId = '" + Utilities.SqlFix(this.InviteId) + "', CustomData = '" + Utilities.SqlFix(this.CustomData) + "', SizeLimit = " + this.SizeLimit + ", SizeUsed = " + this.SizeUsed + ", SizeWarningPercent = " + this.SizeWarningPercent + ", SizeLimitAction = " + ((int) this.SizeLimitAction) + ", Rights = " + ((int) this.Rights) + " Where TeamUniqueId = " + this.TeamUniqueId + " And RecipientEmail = '" + Utilities.SqlFix(this.RecipientEmail) + "'";
            }
            Query query = new Query(null);
            query.Execute(cmd);
            // A constraint failure returns false and leaves New unchanged. Any result other than
            // OK, Done or Row throws CError with the query's error text.
            if (query.GetErrno() == SQLite.SQLite3.Result.Constraint)
            {
                return false;
            }
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                throw new CError("InvitationEntity.Save()", query.GetError());
            }
            // New is cleared only after a successful write, so the next Save on this instance
            // takes the Update branch.
            this.New = false;
            return true;
        }

        /// <summary>
        /// Deletes by TeamUniqueId and RecipientEmail and throws CError on a database error. It
        /// returns true even when no row matched. With resetToo false, every field, including New,
        /// keeps its value.
        /// </summary>
        public virtual bool Delete(bool resetToo = true)
        {
            string cmd = "Delete From Invitation Where TeamUniqueId = " + this.TeamUniqueId + " And RecipientEmail = '" + Utilities.SqlFix(this.RecipientEmail) + "'";
            Query query = new Query(null);
            query.Execute(cmd);
            if (((query.GetErrno() != SQLite.SQLite3.Result.OK) && (query.GetErrno() != SQLite.SQLite3.Result.Done)) && (query.GetErrno() != SQLite.SQLite3.Result.Row))
            {
                throw new CError("InvitationEntity.Save()", query.GetError());
            }
            if (resetToo)
            {
                this.Reset();
            }
            return true;
        }

        public bool Exists()
        {
            string cmd = "Select Count(TeamUniqueId) From Invitation Where TeamUniqueId = " + this.TeamUniqueId + " And RecipientEmail = '" + Utilities.SqlFix(this.RecipientEmail) + "'";
            // Save depends on this count to refuse a second insert of the same team and recipient
            // pair.
            int count = new Query(null).ExecuteScalar<int>(cmd);
            return (count > 0);
        }

        private bool RetrieveWhere(string whereClause)
        {
            System.Collections.Generic.List<InvitationEntity> list = new System.Collections.Generic.List<InvitationEntity>();
            // Goes through the same static loader as list queries, then keeps only the first row.
            bool r = RetrieveRecordsWhere(whereClause, list);
            if (r && (list.Count > 0))
            {
                this.Copy(list[0]);
                return true;
            }
            return false;
        }

        public static bool RetrieveRecordsWhere(string whereClause, System.Collections.Generic.List<InvitationEntity> list)
        {
            Query q = new Query();
            // Rows are appended to the caller's list before the error code is checked. The caller
            // supplies the Where keyword inside whereClause.
            var entities = q.GetList<DataDb.Invitation>("Select I.TeamUniqueId, I.TeamName, I.HostName, I.RecipientEmail, I.Type, I.TeamCustomData, I.InviteId, I.CustomData, I.SizeLimit, I.SizeUsed, I.SizeWarningPercent, I.SizeLimitAction, I.Rights From Invitation I " + whereClause);

            foreach(var e in entities)
            {
                list.Add(Convert(e));
            }
            if ((q.GetErrno() != SQLite.SQLite3.Result.OK) && (q.GetErrno() != SQLite.SQLite3.Result.Done) && (q.GetErrno() != SQLite.SQLite3.Result.Row))
            {            
                Logger.Add("Unable to retrieve invitation.",true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// New is set to false here, and Copy passes that value on, so a retrieved
        /// invitation saved again takes the Update path.
        /// </summary>
        private static InvitationEntity Convert(DataDb.Invitation src)
        {
            // Integer columns are cast straight to the enums. Stored values must therefore use the
            // same numbering that Save wrote with its (int) casts.
            return new InvitationEntity()
            {
                HostName = src.HostName,
                TeamUniqueId = (ulong)src.TeamUniqueId,
                TeamName = src.TeamName,
                TeamCustomData = src.TeamCustomData,
                RecipientEmail = src.RecipientEmail,
                Type = (InvitationType)src.Type,
                InviteId = src.InviteId,
                CustomData = src.CustomData,
                Rights = (UserRights)src.Rights,
                SizeLimit = src.SizeLimit,
                SizeUsed = src.SizeUsed,
                SizeWarningPercent = src.SizeWarningPercent,
                SizeLimitAction = (OverSizeAction)src.SizeLimitAction,
                New = false
            };
        }
    }
}
