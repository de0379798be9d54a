/*
 * Maps rows of the ProblemFile table, joined to Team for the team name, to an in-memory record and
 * writes it back with SQL built as text through the Query helper. Every lookup goes through
 * RetrieveRecordsWhere, which appends a where clause to the shared base select and converts each
 * DataDb row; RetrieveWhere then copies the first match into this instance. The New flag decides
 * whether Save inserts or updates, and Copy or a successful Save clears it. Before inserting, Save
 * looks for a row with the same file, problem and, for rename conflicts, local filename, and
 * reuses its key instead.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace WELVAVIA.X
{
	public class ProblemFileEntity
	{
		public
		ulong UniqueId;
		public
		ulong FileUniqueId;
		public
		String Filename;
		public
		String LocalFilename;
		public
		String LocalFolder;
		public
		String InsertDate;
		public
		ProblemOperation Problem;
		public
		ulong TeamUniqueId;
		/// <summary>
		/// True until the record is loaded or saved; Save inserts while it is true and updates by
		/// UniqueId once it is false.
		/// </summary>
		public
		bool New;
		public
		String Team;


		/// <summary>
		/// Callers append their own clause to this text, so it must begin with "Where" (or a join)
		/// and may use the PF and T aliases.
		/// </summary>
		private const string baseProblemFileRetrieve =
			"Select PF.UniqueId, PF.FileUniqueId, PF.TeamUniqueId, PF.Problem, PF.Filename, PF.LocalFilename, PF.LocalFolder, PF.InsertDate, T.Name Team From ProblemFile PF Left Join Team T On T.UniqueId = PF.TeamUniqueId ";

		// Constructors
		public
		ProblemFileEntity()
		{
			New = true;
			Problem = ProblemOperation.NoProblem;
			UniqueId = 0;
			FileUniqueId = 0;
			TeamUniqueId = 0;
		}

		~ProblemFileEntity()
		{
		}

		public void
		Copy(ProblemFileEntity src)
		{
			UniqueId = src.UniqueId;
			FileUniqueId = src.FileUniqueId;
			Problem = src.Problem;
			Filename = src.Filename;
			LocalFilename = src.LocalFilename;
			LocalFolder = src.LocalFolder;
			InsertDate = src.InsertDate;
			TeamUniqueId = src.TeamUniqueId;
			Team = src.Team;
			// Marks the instance as stored, so a following Save updates rather than inserts.
			New = false;
		}

		public bool
		Retrieve(ulong uniqueId)
		{
			return RetrieveWhere("Where PF.UniqueId = " + uniqueId);
		}

		public bool
		Retrieve(String filename)
		{
			return RetrieveWhere("Where PF.Filename = '" + Utilities.SqlFix(filename) + "'");
		}

		public bool
		RetrieveWhere(String whereClause)
		{
			List<ProblemFileEntity>     list;

			list = new List<ProblemFileEntity>();
			// Only the first row is kept when several match; with no Order By, which row comes
			// first is left to SQLite.
			if ( RetrieveRecordsWhere(whereClause, list) && (list.Count > 0) )
			{
				Copy(list[0]);
				return true;
			}

			return false;
		}

		public bool
		RetrieveByFile(ulong fileUniqueId)
		{
			return RetrieveWhere("Where PF.FileUniqueId = " + fileUniqueId);
		}


		public virtual bool
		Save()
		{
			String query;
			Query q;
			long ls;

			query = "";
			q = new Query();
			// The lookup runs only for new records tied to a file; a FileUniqueId of 0 always
			// inserts.
			if ( New && (FileUniqueId != 0) )
			{	// Some files may have a problem that will prevent inserting file entry (ie, DiskFull).
				query = "Select UniqueId From ProblemFile Where FileUniqueId = " + FileUniqueId + " And Problem = " + (int)Problem;
				// Several rename conflicts can share a file and problem, so the local filename
				// tells them apart.
				if ( Problem == ProblemOperation.ConflictRename )
				{
					query += " And LocalFilename = '" + Utilities.SqlFix(LocalFilename) + "'";
				}
				ls = q.ExecuteScalar<long>(query);
				// A result of 0 is taken as no existing row; otherwise the record adopts that key
				// and Save updates it.
				if ( ls != 0 )
				{
					UniqueId = (ulong)ls;
					New = false;
				}
			}
			if ( New )
			{
				query = "Insert Into ProblemFile (FileUniqueId, TeamUniqueId, Filename, Problem, LocalFilename, LocalFolder, InsertDate) Values (" + FileUniqueId + ", " + TeamUniqueId + ", '" + Utilities.SqlFix(Filename) + "', " + (int)this.Problem + ", '" + Utilities.SqlFix(LocalFilename) + "', '" + Utilities.SqlFix(LocalFolder) + "', '" + Utilities.SqlFix(InsertDate) + "')";
			}
			else
			{
				query = "Update ProblemFile Set FileUniqueId = " + FileUniqueId + ", TeamUniqueId = " + TeamUniqueId + ", Filename = '" + Utilities.SqlFix(Filename) + "', Problem = " + (int)this.Problem + ", LocalFilename = '" + Utilities.SqlFix(LocalFilename) + "', LocalFolder = '" + Utilities.SqlFix(LocalFolder) + "', InsertDate = '" + Utilities.SqlFix(InsertDate) + "' Where UniqueId = " + UniqueId;
			}
			q.Execute(query);
			// OK, Done and Row all count as success.
			if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
			{
				return false;
			}
			if ( New )
			{
				// The new key is read right after the insert; the team name is then loaded
				// separately because the insert does not return the joined column.
				UniqueId = (ulong)q.LastInsertID<long>();
				TeamEntity team;
				team = new TeamEntity();
				team.Retrieve(TeamUniqueId);
				Team = team.Name;
			}
			New = false;

			return true;
		}

		public virtual bool
		Delete()
		{
			String query;
			Query q;

			// The row must match both key and InsertDate, so a changed InsertDate deletes nothing,
			// and the method still returns true.
			query = "Delete From ProblemFile Where UniqueId = " + UniqueId + " And InsertDate = '" + Utilities.SqlFix(InsertDate) + "'";
			q = new Query();
			q.Execute(query);
			if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// New is not touched, so a reset loaded record still saves as an update.
		/// </summary>
		public void
		Reset()
		{
			UniqueId = 0;
			FileUniqueId = 0;
			Problem = ProblemOperation.NoProblem;
			Filename = "";
			LocalFilename = "";
			LocalFolder = "";
			InsertDate = "";
			TeamUniqueId = 0;
			Team = "";
		}

		public bool
		Exists()
		{
			String query;
			Query q;

			query = "Select UniqueId From ProblemFile Where FileUniqueId = " + FileUniqueId + " And Problem = " + (int)this.Problem;
			if ( Problem == ProblemOperation.ConflictRename )
			{
				query += " And LocalFilename = '" + Utilities.SqlFix(LocalFilename) + "'";
			}
			q = new Query();
			// Uses the same matching rule as the duplicate check in Save.
			return ( q.ExecuteScalar<int>(query) != 0 );
		}

		public static String
		BaseSqlRetrieve()
		{
			return baseProblemFileRetrieve;
		}


		public static bool
		RetrieveRecordsWhere(String whereClause, List<ProblemFileEntity> list)
		{
			Query                        q;

			q = new Query();
			// Rows are appended to the caller's list, which is not cleared first.
			foreach ( DataDb.ProblemFileEntity pf in q.GetList<DataDb.ProblemFileEntity>(baseProblemFileRetrieve + whereClause) )
			{
				list.Add(Convert(pf));
			}
			// The error code is checked after enumeration, so rows already added stay in the list
			// when false is returned.
			if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
			{
				Logger.Add("Unable to retrieve problem files.");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Objects built here keep New true from the constructor; only Copy, as used by
		/// RetrieveWhere, marks a loaded record as stored.
		/// </summary>
		private static ProblemFileEntity Convert(DataDb.ProblemFileEntity src)
		{
			return new ProblemFileEntity {
				UniqueId = (ulong)src.UniqueId,
				FileUniqueId = (ulong)src.FileUniqueId,
				Problem = (ProblemOperation)src.Problem,
				Filename = src.Filename,
				LocalFilename = src.LocalFilename,
				LocalFolder = src.LocalFolder,
				InsertDate = src.InsertDate,
				TeamUniqueId = (ulong)src.TeamUniqueId,
				Team = src.Team
			};
		}
	}
}
