/*
 * Represents a team row: name, share path, custom data, rights and size limits, found by name, id,
 * a file in the team, or a path inside the share. Every lookup passes through RetrieveWhere and
 * RetrieveRecordsWhere, which append a clause to the shared base select and copy the first
 * converted row into this instance. ReadOnlyCopy guards writes: the constructor, Copy and Reset
 * set it true, so Save and Delete do nothing until a caller clears it. Delete removes the team and
 * the rows keyed by its id in other tables, inside its own transaction when none is open, then
 * removes peers left on no team except the local user.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace WELVAVIA.X
{
	public class TeamEntity
	{
		public
		ulong UniqueId;
		public
		String Name;
		public
		String SharePath;
		public
		String CustomData;
		public
		bool CustomDataUpdatePending;
		public
		bool WatchFolder;
		public
		UserRights Rights;
		/// <summary>
		/// Not part of the select or the saves; it lives only in memory and Copy carries it over.
		/// </summary>
		public
		long TotalSize;
		public
		long SizeLimit;
		public
		long SizeWarning;
		public
		long SizeWarningPercent;
		public
		OverSizeAction SizeLimitAction;
		/// <summary>
		/// Not a stored column; Convert derives it from WatchFolder.
		/// </summary>
		public
		TeamConnectionType ConnectionType;
		/// <summary>
		/// While true, Save returns false and Delete returns without touching the database.
		/// </summary>
		public
		bool ReadOnlyCopy;
		/// <summary>
		/// True until loaded or saved; picks Insert or Update in Save.
		/// </summary>
		public
		bool New;

		private
		const string baseTeamRetrieve = "Select T.UniqueId, T.Name, T.SharePath, T.CustomData, T.CustomDataUpdatePending, T.WatchFolder, T.Rights, T.SizeLimit, T.SizeWarning, T.SizeWarningPercent, T.SizeLimitAction From Team T ";

		// Constructors
		public
		TeamEntity()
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

		public bool
		Retrieve(String name)
		{
			return RetrieveWhere("Where T.Name = '" + Utilities.SqlFix(name) + "'");
		}

		public bool
		Retrieve(ulong uniqueId)
		{
			return RetrieveWhere("Where UniqueId = " + uniqueId);
		}

		public
		static bool RetrieveRecordsWhere(String whereClause, List<TeamEntity> list)
		{
			Query q;

			q = new Query();
			foreach ( DataDb.Team t in q.GetList<DataDb.Team>(baseTeamRetrieve + whereClause) )
			{
				// Rows are appended to the caller's list without clearing it.
				list.Add(Convert(t));
			}
			if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
			{
				Logger.Add("Unable to retrieve team.");
				return false;
			}

			return true;
		}

		public void
		Copy(TeamEntity src)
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

		public
		bool RetrieveByFile(String fileName)
		{
			// The clause starts with a join, which lands between "From Team T" and the Where; both
			// sides are upper-cased, so "doc.TXT" matches a stored "Doc.txt".
			return RetrieveWhere("Join File F On F.TeamUniqueId = T.UniqueId Where Upper(F.Filename) = '" + Utilities.SqlFix(fileName).ToUpper() + "'");
		}

		public bool
		RetrieveIfInPath(String fileName)
		{
			// Matches the team whose share path plus a separator is a prefix of the file name,
			// ignoring case: SharePath "C:\Share" is 8 long, so the first 9 characters of
			// "C:\Share\doc.txt" give "C:\SHARE\" and match, while "C:\ShareX\a" gives "C:\SHAREX"
			// and does not.
			return RetrieveWhere("Where Upper(T.SharePath) || '" + Utilities.DirectorySeparator + "' = substr('" + Utilities.SqlFix(fileName).ToUpper() + "', 1, (Length(T.SharePath)+1))");
		}

		public String
		BaseSqlRetrieve()
		{
			return baseTeamRetrieve;
		}

		public
		virtual bool Save()
		{
			String query;
			Query q;

			// Checked before any query is built, so a loaded copy cannot be written until
			// ReadOnlyCopy is cleared.
			if ( ReadOnlyCopy )
			{
				return false;
			}
			if ( New )
			{
				// The insert writes UniqueId explicitly, so it must be set before a new team is
				// saved.
				query = "Insert Into Team (UniqueId, Name, SharePath, CustomData, CustomDataUpdatePending, WatchFolder, Rights, SizeLimit, SizeWarning, SizeWarningPercent, SizeLimitAction) Values (" + UniqueId + ", '" + Utilities.SqlFix(Name) + "', '" + Utilities.SqlFix(SharePath) + "', '" + Utilities.SqlFix(CustomData) + "', " + (CustomDataUpdatePending ? 1 : 0) + ", " + (WatchFolder ? 1 : 0) + ", " + (int)Rights + ", " + SizeLimit + ", " + SizeWarning + ", " + SizeWarningPercent + ", " + (int)SizeLimitAction + ")";
			}
			else
			{
				query = "Update Team Set UniqueId = " + UniqueId + ", Name = '" + Utilities.SqlFix(Name) + "', SharePath = '" + Utilities.SqlFix(SharePath) + "', CustomData = '" + Utilities.SqlFix(CustomData) + "', CustomDataUpdatePending = " + (CustomDataUpdatePending ? 1 : 0) + ", WatchFolder = " + (WatchFolder ? 1 : 0) + ", Rights = " + (int)Rights + ", SizeLimit = " + SizeLimit + ", SizeWarning = " + SizeWarning + ", SizeWarningPercent = " + SizeWarningPercent + ", SizeLimitAction = " + (int)SizeLimitAction + " Where UniqueId = " + UniqueId;
			}
			q = new Query();
			q.Execute(query);
			if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
			{
				// Unlike the other entities, a failed save throws CError instead of returning
				// false.
				throw new CError("TeamEntity.Save()", q.GetError());
			}
			New = false;
			return true;
		}

		public
		virtual void Delete()
		{
			String query;
			Query q;
			bool doTransaction;
			long myPeerUniqueId;

			if ( ReadOnlyCopy )
			{
				return;
			}
			doTransaction = false;
			try
			{
				// A transaction is opened only when none is active; inside a caller's transaction,
				// commit and rollback are left to the caller.
				if ( !Database.Connection.IsInTransaction )
				{
					Database.Connection.BeginTransaction();
					doTransaction = true;
				}
				query = "Delete From Team Where UniqueId = " + UniqueId;
				q = new Query();
				q.Execute(query);
				if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
				{
					throw new CError("TeamEntity.Delete()", q.GetError());
				}
				// The dependent tables are cleared one by one with the same Query, and any failure
				// throws to the catch below.
				query = "Delete From ProblemFile Where TeamUniqueId = " + UniqueId;
				q.Execute(query);
				if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
				{
					throw new CError("TeamEntity.Delete()", q.GetError());
				}
				query = "Delete From File Where TeamUniqueId = " + UniqueId;
				q.Execute(query);
				if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
				{
					throw new CError("TeamEntity.Delete()", q.GetError());
				}
				query = "Delete From Folder Where TeamUniqueId = " + UniqueId;
				q.Execute(query);
				if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
				{
					throw new CError("TeamEntity.Delete()", q.GetError());
				}
				query = "Delete From Ignore Where TeamUniqueId = " + UniqueId;
				q.Execute(query);
				if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
				{
					throw new CError("TeamEntity.Delete()", q.GetError());
				}
				query = "Delete From NotShared Where TeamUniqueId = " + UniqueId;
				q.Execute(query);
				if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
				{
					throw new CError("TeamEntity.Delete()", q.GetError());
				}
				// The local user's peer id is read before pruning so that the peer cleanup below
				// never removes it.
				myPeerUniqueId = q.ExecuteScalar<long>("Select Value From Options Where Name = 'UserUniqueId'");
				query = "Delete From TeamPeer Where TeamUniqueId = " + UniqueId;
				q.Execute(query);
				if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
				{
					throw new CError("TeamEntity.Delete()", q.GetError());
				}
				query = "Delete From Invitation Where TeamUniqueId = " + UniqueId;
				q.Execute(query);
				if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
				{
					throw new CError("TeamEntity.Delete()", q.GetError());
				}
				// Remove from db if not on any teams
				query = "Delete From Peer Where UniqueId Not In (Select PeerUniqueId From TeamPeer) And UniqueId <> " + myPeerUniqueId;
				q.Execute(query);
				if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
				{
					throw new CError("TeamEntity.Delete()", q.GetError());
				}
				if ( doTransaction )
				{
					Database.Connection.Commit();
				}
			}
			catch ( Exception )
			{
				// Exceptions are not rethrown; a rollback happens only when this method opened the
				// transaction, and Reset below runs in either case.
				if ( doTransaction )
				{
					Database.Connection.Rollback();
				}
			}
			// Clears the fields and sets New and ReadOnlyCopy back to true.
			Reset();
		}

		public
		void Reset()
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

		public
		void UpdateRemovableDriveSharePath(String newDrive)
		{
			// Replaces the first three characters of the path with the new drive: "E:\Team" with
			// "F:\" becomes "F:\Team"; a path shorter than three characters throws. Save then
			// writes it only if ReadOnlyCopy was cleared.
			SharePath = newDrive + SharePath.Substring(3);
			Save();
		}

		private static TeamEntity Convert(DataDb.Team src)
		{
			var team = new TeamEntity {
				UniqueId = (ulong)src.UniqueId,
				Name = src.Name,
				SharePath = src.SharePath,
				CustomData = src.CustomData,
				CustomDataUpdatePending = (src.CustomDataUpdatePending == 1),
				WatchFolder = src.WatchFolder,
				Rights = (UserRights)src.Rights,
				SizeLimit = src.SizeLimit,
				SizeWarning = src.SizeWarning,
				SizeWarningPercent = src.SizeWarningPercent,
				SizeLimitAction = (OverSizeAction)src.SizeLimitAction
			};
			// WatchFolder true means file sharing and false means FTP.
			team.ConnectionType = team.WatchFolder ? TeamConnectionType.TeamConnectionTypeFilesharing : TeamConnectionType.TeamConnectionTypeFTP;
			return team;
		}

		private bool
		RetrieveWhere(String whereClause)
		{
			List<TeamEntity> list;

			list = new List<TeamEntity>();
			// Only the first matching row is copied into this instance.
			if ( RetrieveRecordsWhere(whereClause, list) && (list.Count > 0) )
			{
				Copy(list[0]);
				return true;
			}
			return false;
		}
	}
}
