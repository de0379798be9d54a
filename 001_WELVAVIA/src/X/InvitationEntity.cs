/*
 * Persists team invitations in the Invitation table of an SQLite database, loading them through a
 * shared select plus a caller-supplied where clause and writing them with hand-built Insert,
 * Update and Delete statements. A stored row is identified by the pair TeamUniqueId and
 * RecipientEmail: Exists, the Update branch of Save, Delete and Retrieve all match on that pair.
 * Loading goes from RetrieveRecordsWhere through Convert into a list, and the single-record
 * Retrieve then copies the first element into this instance. Text values pass through
 * Utilities.SqlFix before being quoted, and enums are stored as their int values.
 */
using System;
using System.Collections.Generic;
using Foundation;
using AppKit;
using SQLite;

namespace WELVAVIA.X
{
    public class InvitationEntity
    {
        public ulong UniqueId;
        public string HostName;
        public ulong TeamUniqueId;
        public string TeamName;
        public string RecipientEmail;
        public string TeamCustomData;
        public string InviteId;
        public string EmailTeamName;
        public string CustomData;
        /// <summary>
        /// Stored as an int and cast back in Convert, like Type and SizeLimitAction.
        /// </summary>
        public UserRights Rights;

        public long SizeLimit;
        public long SizeUsed;
        public long SizeWarningPercent;
        public OverSizeAction SizeLimitAction;

        public InvitationType Type;

        /// <summary>
        /// True until a Save succeeds; it makes Save choose Insert over Update and turns on the
        /// duplicate check.
        /// </summary>
        public bool New;

        /// <summary>
        /// A fresh invitation starts as an unsaved received invitation; every other field keeps its
        /// type default.
        /// </summary>
        public InvitationEntity()
            : base()
        {
            New = true;
            Type = InvitationType.InvitationTypeReceived;
        }

        ~InvitationEntity()
        {
        }

        /// <summary>
        /// Copies every field the select loads, plus New, so the target takes over whether the
        /// source still counts as unsaved; UniqueId and EmailTeamName keep their current values.
        /// </summary>
        public void Copy(InvitationEntity src)
        {
            HostName = src.HostName;
            TeamUniqueId = src.TeamUniqueId;
            TeamName = src.TeamName;
            TeamCustomData = src.TeamCustomData;
            RecipientEmail = src.RecipientEmail;
            Type = src.Type;
            InviteId = src.InviteId;
            CustomData = src.CustomData;
            Rights = src.Rights;
            SizeLimit = src.SizeLimit;
            SizeUsed = src.SizeUsed;
            SizeWarningPercent = src.SizeWarningPercent;
            SizeLimitAction = src.SizeLimitAction;
            New = src.New;
        }
        public static string BaseSqlRetrieve()
        {
            return baseInvitationRetrieve;
        }
        /// <summary>
        /// Rights is in this select list, so loaded invitations carry the stored Rights value
        /// that Save writes.
        /// </summary>
        const string baseInvitationRetrieve = "Select I.TeamUniqueId, I.TeamName, I.HostName, I.RecipientEmail, I.Type, I.TeamCustomData, I.InviteId, I.CustomData, I.SizeLimit, I.SizeUsed, I.SizeWarningPercent, I.SizeLimitAction, I.Rights From Invitation I ";
        /// <summary>
        /// Loads the first invitation for this team and recipient into this instance; returns false
        /// when none matches or the query fails, leaving the fields unchanged.
        /// </summary>
        public bool Retrieve(UInt64 teamUniqueId, String recipientName)
        {
            return RetrieveWhere("Where I.TeamUniqueId = " + teamUniqueId.ToString() +
                                 " And I.RecipientEmail = '" + Utilities.SqlFix(recipientName) + "'");

        }

        /// <summary>
        /// Puts the instance back into the unsaved state with empty text, read-only rights and a
        /// warn-only size action; UniqueId, EmailTeamName and CustomData keep their values.
        /// </summary>
        public void Reset()
        {
            HostName = "";
            TeamUniqueId = 0;
            TeamName = "";
            TeamCustomData = "";
            RecipientEmail = "";
            Type = InvitationType.InvitationTypeReceived;
            InviteId = "";
            Rights = UserRights.ReadOnly;
            SizeLimit = 0;
            SizeUsed = 0;
            SizeWarningPercent = 0;
            SizeLimitAction = OverSizeAction.WarnOnly;
            New = true;
        }

        /// <summary>
        /// Returns false without writing when a new invitation would duplicate a row with this
        /// team id and recipient email; otherwise inserts or updates.
        /// </summary>
        public virtual Boolean Save()
        {
            if (New && Exists())
                return false;

            // The Update matches on TeamUniqueId and RecipientEmail and never sets them, so
            // changing either field before saving targets a different row.
            String Sql;
            if (New)
                Sql = "Insert Into Invitation (TeamUniqueId, TeamName, HostName, RecipientEmail, Type, TeamCustomData, InviteId, CustomData, SizeLimit, SizeUsed, SizeWarningPercent, SizeLimitAction, Rights) Values (" +
                    TeamUniqueId.ToString() + ", " +
                    "'" + Utilities.SqlFix(TeamName) + "', " +
                    "'" + Utilities.SqlFix(HostName) + "', " +
                    "'" + Utilities.SqlFix(RecipientEmail) + "', " +
                    ((int)Type).ToString() + ", " +
                    "'" + Utilities.SqlFix(TeamCustomData) + "', " +
                    "'" + Utilities.SqlFix(InviteId) + "', " +
                    "'" + Utilities.SqlFix(CustomData) + "', " + 
                    SizeLimit.ToString() + ", " + 
                    SizeUsed.ToString() + ", " + 
                    SizeWarningPercent.ToString() + ", " + 
                    ((int)SizeLimitAction).ToString() + ", " +
                    ((int)Rights).ToString() + ")";
            else
                Sql = "Update Invitation Set TeamName = '" + Utilities.SqlFix(TeamName) +
                                           "', HostName = '" + Utilities.SqlFix(HostName) +
                                           "', Type = " + ((int)Type).ToString() +
                                           ", TeamCustomData = '" + Utilities.SqlFix(TeamCustomData) + 
                                           "', InviteId = '" + Utilities.SqlFix(InviteId) +
                                           "', CustomData = '" + Utilities.SqlFix(CustomData) +
                                           "', SizeLimit = " + SizeLimit.ToString() +
                                           ", SizeUsed = " + SizeUsed.ToString() + 
                                           ", SizeWarningPercent = " + SizeWarningPercent.ToString() + 
                                           ", SizeLimitAction = " + ((int)SizeLimitAction).ToString() +
                                           ", Rights = " + ((int)Rights).ToString() +
                      " Where TeamUniqueId = " + TeamUniqueId.ToString() + 
                      " And RecipientEmail = '" + Utilities.SqlFix(RecipientEmail) + "'";

            var sqlcmd = new Query();
            sqlcmd.Execute(Sql);
            // A constraint violation is reported as false rather than an exception; any result
            // other than OK, Row or Done throws CError with the query's error text.
            if (sqlcmd.GetErrno() == SQLite.SQLite3.Result.Constraint)
                return false;
            if (sqlcmd.GetErrno() != SQLite.SQLite3.Result.OK
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Row
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Done)
                throw new CError("InvitationEntity.Save()", sqlcmd.GetError());

            // The instance switches to update mode only after a write succeeds, so a later Save
            // issues Update.
            New = false;

            return true;
        }
        /// <summary>
        /// Removes the row for this team and recipient; with resetToo true the fields then return
        /// to an unsaved state. Errors throw CError instead of returning false, so whenever the
        /// method returns, it returns true.
        /// </summary>
        public virtual Boolean Delete(Boolean resetToo = true)
        {
            String Sql = "Delete From Invitation" +
                         " Where TeamUniqueId = " + TeamUniqueId.ToString() +
                         " And RecipientEmail = '" + Utilities.SqlFix(RecipientEmail) + "'";

            var sqlcmd = new Query();
            sqlcmd.Execute(Sql);
            if (sqlcmd.GetErrno() != SQLite.SQLite3.Result.OK
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Row
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Done)
                throw new CError("InvitationEntity.Save()", sqlcmd.GetError());

            if (resetToo)
                Reset();

            return true;
        }
        /// <summary>
        /// Counts rows with this team id and recipient email; any count above zero means the pair
        /// is already stored.
        /// </summary>
        public Boolean Exists()
        {
            var cmd = new Query();
            var nExists = cmd.ExecuteScalar<int>("Select Count(TeamUniqueId) From Invitation" +
                                                 " Where TeamUniqueId = " + TeamUniqueId.ToString() +
                                                 " And RecipientEmail = '" + Utilities.SqlFix(RecipientEmail) + "'");

            return nExists > 0;
        }

        /// <summary>
        /// Fills this instance from the first matching row and ignores later ones, so the where
        /// clause should pin down a single team and recipient.
        /// </summary>
        Boolean RetrieveWhere(String whereClause)
        {
            var invites = new List<InvitationEntity>();
            if (RetrieveRecordsWhere(whereClause, invites) && invites.Count > 0)
            {
                Copy(invites[0]);

                return true;
            }

            return false;
        }
        /// <summary>
        /// Appends converted rows to the caller's list without clearing it first; the where clause
        /// follows the select directly, which ends in a space. Rows already added stay in the list
        /// when the status check afterwards returns false and logs the failure.
        /// </summary>
        public static Boolean RetrieveRecordsWhere(String whereClause, List<InvitationEntity> list)
        {
            var query = new Query();
            var invitationDataDbs = query.GetList<DataDb.Invitation>(baseInvitationRetrieve + whereClause);
            foreach (DataDb.Invitation invite in invitationDataDbs)
                list.Add(Convert(invite));

            if (query.GetErrno() != SQLite3.Result.OK && query.GetErrno() != SQLite3.Result.Row && query.GetErrno() != SQLite3.Result.Done)
            {
                Logger.Add("Unable to retrieve invitation.", true);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Maps one database row to an entity, casting the stored team id to ulong and the stored
        /// ints back to their enums; New stays as the constructor set it.
        /// </summary>
        static InvitationEntity Convert(DataDb.Invitation src)
        {
            return new InvitationEntity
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
                SizeLimitAction = (OverSizeAction)src.SizeLimitAction
            };
        }
    }
}
