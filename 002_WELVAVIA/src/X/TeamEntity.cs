/*
 * Loads, saves and deletes rows of the SQLite Team table through a mutable entity whose fields
 * mirror the columns. Every lookup builds a clause, runs it through RetrieveRecordsWhere after the
 * shared select text, turns each row into an entity with Convert, and copies the first match into
 * this instance. Copy marks the instance as neither new nor writable, so Save and Delete do
 * nothing until a caller clears ReadOnlyCopy. Save inserts or updates depending on New. Delete
 * also removes the team's dependent rows and any peers left without a team.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using SQLite;

namespace WELVAVIA.X
{
	public class TeamEntity
	{
		public ulong UniqueId;
		public string Name;
		public string SharePath;
		public string CustomData;
		/// <summary>
		/// Stored as an integer column; Convert treats only the value 1 as true.
		/// </summary>
		public bool CustomDataUpdatePending;
		/// <summary>
		/// Also decides ConnectionType when a row is loaded: true gives the watch-folder type,
		/// false the file-sharing type.
		/// </summary>
		public bool WatchFolder;
		public UserRights Rights;
        public long TotalSize;
        public long SizeLimit;
        public long SizeWarning;
        public long SizeWarningPercent;
        public OverSizeAction SizeLimitAction;
		public TeamConnectionType ConnectionType;
		/// <summary>
		/// While true, Save returns false and Delete returns without touching the database; Copy
		/// and Reset both set it back to true.
		/// </summary>
		public bool ReadOnlyCopy;
		//--------------------
		public bool New;
        /// <summary>
        /// Ends with a space so a Where or Join clause can be appended directly. TotalSize is not
        /// selected, and ConnectionType is not a column here.
        /// </summary>
        private const string baseTeamRetrieve = "Select T.UniqueId, T.Name, T.SharePath, T.CustomData, T.CustomDataUpdatePending, " +
                    "T.WatchFolder, T.Rights, T.SizeLimit, T.SizeWarning, T.SizeWarningPercent, T.SizeLimitAction " +
                    "From Team T ";
		//--------------------

		public TeamEntity()
		{
			UniqueId = 0;
			New = true;
			CustomDataUpdatePending = false;
			Rights = UserRights.ReadOnly;
			ConnectionType = TeamConnectionType.TeamConnectionTypeFilesharing;
			ReadOnlyCopy = true;
            TotalSize = 0;
            SizeWarningPercent = 0;
            SizeWarning = 0;
            SizeLimit = 0;
            SizeLimitAction = OverSizeAction.WarnOnly;
		}

		~TeamEntity()
		{
		}

		public bool Retrieve(String name)
		{
			// Matches the name exactly, as passed through Utilities.SqlFix.
			return RetrieveWhere("Where T.Name = '" + Utilities.SqlFix(name) + "'");
		}

		public bool Retrieve(ulong uniqueId)
		{
			return RetrieveWhere("Where UniqueId = " + uniqueId);
		}

        /// <summary>
        /// Appends to the caller's list without clearing it, and rows already read stay in the list
        /// even when false is returned. OK, Done and Row all count as success; any other result
        /// code is logged and gives false.
        /// </summary>
        public static bool RetrieveRecordsWhere(string whereClause, List<TeamEntity> list)
        {
            Query query = new Query();

            // The clause follows the alias T, so it may start with a Join as well as a Where.
            IEnumerable<DataDb.Team> teams = query.GetList<DataDb.Team>(baseTeamRetrieve + whereClause);
            foreach (DataDb.Team team in teams)
            {
                list.Add(Convert(team));
            }
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
            {
                Logger.Add("Unable to retrieve team.", true, false);
                return false;
            }
            else
            {
                return true;
            }
        }

		public void Copy(TeamEntity src)
		{
			UniqueId = src.UniqueId;
			Name = src.Name;
			SharePath = src.SharePath;
			CustomData = src.CustomData;
			WatchFolder = src.WatchFolder;
			Rights = src.Rights;
			CustomDataUpdatePending = src.CustomDataUpdatePending;
			ConnectionType = src.ConnectionType;
            TotalSize = src.TotalSize;
            SizeWarning = src.SizeWarning;
            SizeLimit = src.SizeLimit;
            SizeWarningPercent = src.SizeWarningPercent;
            SizeLimitAction = src.SizeLimitAction;
			New = false;
			ReadOnlyCopy = true;
		}

		/// <summary>
		/// Finds the team that owns a File row, comparing file names without regard to case.
		/// </summary>
		public bool RetrieveByFile(String fileName)
		{
			return RetrieveWhere("Join File F On F.TeamUniqueId = T.UniqueId Where Upper(F.Filename) = Upper('" + Utilities.SqlFix(fileName) + "')");
		}

		/// <summary>
		/// Finds a team whose share path, plus a separator, is a case-insensitive prefix of the
		/// file name. With SharePath "C:\Share" and separator "\", the length is 8+1=9, and
		/// "C:\SHARE\" equals the first 9 characters of "C:\SHARE\A.TXT".
		/// </summary>
		public bool RetrieveIfInPath(String fileName)
		{
			return RetrieveWhere("Where Upper(T.SharePath) || '" + Utilities.DirectorySeparator
            + "' = substr(Upper('" + Utilities.SqlFix(fileName) + "'), 1, (Length(T.SharePath)+1))");
		}

		public string BaseSqlRetrieve()
		{
			return baseTeamRetrieve;
		}

		public virtual bool Save()
		{
			string sql;
			if (ReadOnlyCopy)
			{
				return false;
			}

			// After a successful insert, New is cleared below, so a second Save on the same
			// instance becomes an Update keyed on UniqueId.
			if (New)
            {
                sql = "Insert Into Team (UniqueId, Name, SharePath, CustomData, CustomDataUpdatePending, WatchFolder, Rights, SizeLimit, SizeWarning, SizeWarningPercent, SizeLimitAction) Values (" +
                    UniqueId + ", " +
                    "'" + Utilities.SqlFix(Name) + "', " +
                    "'" + Utilities.SqlFix(SharePath) + "', " +
                    "'" + Utilities.SqlFix(CustomData) + "', " +
                    (CustomDataUpdatePending ? 1 : 0) + ", " +
                    (WatchFolder ? 1 : 0) + ", " +
                    ((int) Rights) + ", " + SizeLimit + ", " + SizeWarning + ", " + SizeWarningPercent + ", " + ((int) SizeLimitAction) + ")";
			}
            else
			{
                sql = "Update Team Set " +
                    "UniqueId = " + UniqueId + ", " +
                    "Name = '" + Utilities.SqlFix(Name) + "', " +
                    "SharePath = '" + Utilities.SqlFix(SharePath) + "', " +
                    "CustomData = '" + Utilities.SqlFix(CustomData) + "', " +
                    "CustomDataUpdatePending = " + (CustomDataUpdatePending ? 1 : 0) + ", " +
                    "WatchFolder = " + (WatchFolder ? 1 : 0) + ", " +
                    "Rights = " + ((int) Rights) + ", " +
                    "SizeLimit = " + SizeLimit + ", " + "SizeWarning = " + SizeWarning + ", " +
                    "SizeWarningPercent = " + SizeWarningPercent + ", " + "SizeLimitAction = " + ((int) SizeLimitAction) +                  
                    " Where UniqueId = " + UniqueId;
			}
            Query query = new Query();
            query.Execute(sql);
            // A failed statement throws CError with the query's error text. New then stays
            // unchanged, so a retry repeats the same kind of statement.
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
			{
                CError err = new CError("TeamEntity.Save()", query.GetError());
				throw err;
            }
			
			New = false;
			return true;
		}

		public virtual void Delete()
		{
			string sql="";
			if (ReadOnlyCopy)
			{
				return;
			}
			// The Team row goes first, then each table keyed by TeamUniqueId. Any failing step
			// throws and stops the remaining steps.
			sql = "Delete From Team Where UniqueId = " + UniqueId;
            Query query = new Query();
            query.Execute(sql);
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
			{
                CError err = new CError("TeamEntity.Delete()", query.GetError());
				throw err;
			}

			sql = "Delete From ProblemFile Where TeamUniqueId = " + UniqueId;
            query.Execute(sql);
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
			{
                CError err = new CError("TeamEntity.Delete()", query.GetError());
				throw err;
			}

			sql = "Delete From File Where TeamUniqueId = " + UniqueId;
            query.Execute(sql);
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
			{
                CError err = new CError("TeamEntity.Delete()", query.GetError());
				throw err;
			}

			sql = "Delete From Folder Where TeamUniqueId = " + UniqueId;
            query.Execute(sql);
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
			{
				CError err = new CError("TeamEntity.Delete()", query.GetError());
				throw err;
			}

			sql = "Delete From Ignore Where TeamUniqueId = " + UniqueId;
            query.Execute(sql);
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
			{
                CError err = new CError("TeamEntity.Delete()", query.GetError());
				throw err;
			}

			sql = "Delete From NotShared Where TeamUniqueId = " + UniqueId;
            query.Execute(sql);
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
			{
                CError err = new CError("TeamEntity.Delete()", query.GetError());
				throw err;
			}

            // Read before the peer cleanup below so that this user's own Peer row can be excluded
            // from it.
            long ourPeerUniqueId = query.ExecuteScalar<long>("Select Value From Options Where Name = 'UserUniqueId'");

			sql = "Delete From TeamPeer Where TeamUniqueId = " + UniqueId;
            query.Execute(sql);
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
			{
                CError err = new CError("TeamEntity.Delete()", query.GetError());
                throw err;
			}

			sql = "Delete From Invitation Where TeamUniqueId = " + UniqueId;
            query.Execute(sql);
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
			{
				CError err = new CError("TeamEntity.Delete()", query.GetError());
				throw err;
			}

			// Remove any peers that are no longer associated with a team,
            // except our own peer entry.
            sql = "Delete From Peer Where UniqueId Not In (Select PeerUniqueId From TeamPeer) And UniqueId <> " + ourPeerUniqueId;
            query.Execute(sql);
            if ((query.GetErrno() != SQLite3.Result.OK) && (query.GetErrno() != SQLite3.Result.Done) && (query.GetErrno() != SQLite3.Result.Row))
			{
				CError err = new CError("TeamEntity.Delete()", query.GetError());
				throw err;
			}

			// Leaves the instance as a fresh, read-only entity with UniqueId 0.
			Reset();
		}

		public void Reset()
		{
			UniqueId = 0;
			Name = "";
			SharePath = "";
			CustomData = "";
			WatchFolder = false;
			CustomDataUpdatePending = false;
			Rights = UserRights.ReadOnly;
			ConnectionType = TeamConnectionType.TeamConnectionTypeFilesharing;
			New = true;
			ReadOnlyCopy = true;
            TotalSize = 0;
            SizeWarning = 0;
            SizeLimit = 0;
            SizeWarningPercent = 0;
            SizeLimitAction = OverSizeAction.WarnOnly;
		}

		/// <summary>
		/// Replaces the first three characters of the path, for example "E:\Team" with newDrive
		/// "F:\" becomes "F:\Team". The change reaches the database only if ReadOnlyCopy is false;
		/// otherwise Save returns false and only this object changes.
		/// </summary>
		public void UpdateRemovableDriveSharePath(String newDrive)
		{
			SharePath = newDrive + SharePath.Substring(3);
			Save();
		}

		//---------------------
		// PRIVATE METHODS:
		//---------------------

		private static TeamEntity Convert(DataDb.Team src)
        {
            TeamEntity retVal = new TeamEntity();

            retVal.UniqueId = (ulong) src.UniqueId;
            retVal.Name = src.Name;
            retVal.SharePath = src.SharePath;
            retVal.CustomData = src.CustomData;
            retVal.CustomDataUpdatePending = src.CustomDataUpdatePending == 1;
            retVal.WatchFolder = src.WatchFolder;
            retVal.Rights = ((UserRights) src.Rights);
            retVal.SizeLimit = src.SizeLimit;
            retVal.SizeWarning = src.SizeWarning;
            retVal.SizeWarningPercent = src.SizeWarningPercent;
            retVal.SizeLimitAction = ((OverSizeAction) src.SizeLimitAction);
            retVal.ConnectionType = retVal.WatchFolder ? TeamConnectionType.TeamConnectionTypeWatchFolder : TeamConnectionType.TeamConnectionTypeFilesharing;
            // A loaded row already exists, so a later Save updates it instead of inserting.
            retVal.New = false;

            return retVal;
		}

		/// <summary>
		/// Uses only the first matching row and returns false when there is none or the query
		/// failed. On false, this instance is left unchanged.
		/// </summary>
		private bool RetrieveWhere(string whereClause)
        {
            List<TeamEntity> list = new List<TeamEntity>();
            bool result = RetrieveRecordsWhere(whereClause, list);

            if (result && list.Count > 0)
            {
                Copy(list[0]);
                return true;
            }
            return false;
        }
	}
}
