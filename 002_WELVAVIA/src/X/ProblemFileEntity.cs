/*
 * Maps rows of the ProblemFile table, joined to Team for the team name, onto an in-memory entity
 * and writes it back. Each retrieval builds a where clause and hands it to RetrieveRecordsWhere,
 * which runs the base select through Query, converts each DataDb row, and lets RetrieveWhere copy
 * the first match into this instance. Save first looks for an existing row with the same file and
 * problem (and, for rename conflicts, the same local filename), so a new entity can turn into an
 * update. The New flag then chooses between insert and update. Every database call uses a fresh
 * Query whose error code is checked after it runs.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using static WELVAVIA.X.DataDb;
using SQLite;

namespace WELVAVIA.X
{
	public class ProblemFileEntity
	{
		#region Public Fields

		public ulong UniqueId;
		public ulong FileUniqueId;
		public string Filename;
		public string LocalFilename;
		public string LocalFolder;
		public string InsertDate;
		/// <summary>
		/// Stored and compared as its integer value.
		/// </summary>
		public ProblemOperation Problem;
		public ulong TeamUniqueId;

		// Not Stored in Table
		public bool New;
		public string Team;
		
		#endregion

		#region Private Fields


        /// <summary>
        /// Ends with a space so a clause can be appended directly; callers must supply the leading
        /// "Where".
        /// </summary>
        private const string baseProblemFileRetrieve =
            "Select PF.UniqueId, PF.FileUniqueId, PF.TeamUniqueId, PF.Problem, PF.Filename, PF.LocalFilename, PF.LocalFolder, " +
            "PF.InsertDate, T.Name Team From ProblemFile PF " +
			"Left Join Team T On T.UniqueId = PF.TeamUniqueId ";

		#endregion

		public ProblemFileEntity()
		{
			// Stays true until Copy or a successful Save, and it decides whether Save inserts or
			// updates.
			New = true;
			Problem = ProblemOperation.NoProblem;
			UniqueId = 0;
			FileUniqueId = 0;
			TeamUniqueId = 0;
		}
		
		~ProblemFileEntity()
		{
		}

		public void Copy(ProblemFileEntity src)
		{
			this.UniqueId = src.UniqueId;
			this.FileUniqueId = src.FileUniqueId;
			this.Problem = src.Problem;
			this.Filename = src.Filename;
			this.LocalFilename = src.LocalFilename;
			this.LocalFolder = src.LocalFolder;
			this.InsertDate = src.InsertDate;
			this.TeamUniqueId = src.TeamUniqueId;
			this.Team = src.Team;
			// A copied entity came from a stored row, so a later Save updates it by UniqueId.
			this.New = false;
		}

		public bool Retrieve(ulong uniqueId)
		{
			return RetrieveWhere("Where PF.UniqueId = " + uniqueId);
		}
		
		public bool Retrieve(string filename)
		{
			// The filename is quoted and passed through SqlFix before it is embedded in the
			// clause.
			return RetrieveWhere("Where PF.Filename = '" + Utilities.SqlFix(filename) +"'");
		}
		
		public bool RetrieveWhere(string whereClause)
		{
            List<ProblemFileEntity> list = new List<ProblemFileEntity>();
			// Only the first matching row is kept; with no match this instance is left unchanged
			// and false is returned.
			if (RetrieveRecordsWhere(whereClause, list) && list.Count > 0)
			{
                this.Copy(list[0]);
				return true;
			}
			return false;
		}

		public bool RetrieveByFile(ulong fileUniqueId)
		{
			return RetrieveWhere("Where PF.FileUniqueId = " + fileUniqueId);
		}
		
		public virtual bool Save()
		{
			string sql = string.Empty;

			Query query = new Query();
			
			// The duplicate check runs only when a file is set. For example, file 7 with
			// ConflictRename and LocalFilename "a.txt" matches only a row with all three values,
			// while other problems ignore the local filename.
			if (this.New && (this.FileUniqueId != 0))
			{
				sql = "Select UniqueId From ProblemFile Where FileUniqueId = " + this.FileUniqueId + " And Problem = " + (int)this.Problem;
				if (this.Problem == ProblemOperation.ConflictRename)
				{
					sql += " And LocalFilename = '"+Utilities.SqlFix(this.LocalFilename) + "'";
				}
				// ExecuteScalar yields 0 both when no row matches and on error, so either case
				// leaves the entity new.
				long id = query.ExecuteScalar<long>(sql);

				if (id != 0)
				{
					this.UniqueId = (ulong)id;
					this.New = false;
				}
			}
			
			if (this.New)
			{
				// The insert writes every stored column, FileUniqueId included.
				sql = "Insert Into ProblemFile " +
					"(FileUniqueId, TeamUniqueId, Filename, Problem, LocalFilename, LocalFolder, InsertDate) " +
					"Values (" + 
					this.FileUniqueId + ", " +
					this.TeamUniqueId + ", " +
					"'" + Utilities.SqlFix(this.Filename) + "', " +
					((Int32)this.Problem) + ", " +
					"'" + Utilities.SqlFix(this.LocalFilename) + "', " +
					"'" + Utilities.SqlFix(this.LocalFolder) + "', " +
					"'" + Utilities.SqlFix(this.InsertDate) + "')";
			}
			else
			{
				sql = "Update ProblemFile Set " + 
					"FileUniqueId = " + this.FileUniqueId + ", " +
					"TeamUniqueId = " + this.TeamUniqueId + ", " +
					"Filename = '" + Utilities.SqlFix(this.Filename) + "', " +
					"Problem = " + ((Int32)this.Problem) + ", " + 
					"LocalFilename = '" + Utilities.SqlFix(this.LocalFilename) + "', " +
					"LocalFolder = '" + Utilities.SqlFix(this.LocalFolder) + "', " +
					"InsertDate = '" + Utilities.SqlFix(this.InsertDate) + "' " +
					"Where UniqueId = " +  this.UniqueId;
			}
		
			query.Execute(sql);
			
			// OK, Done and Row count as success; any other code returns false with New unchanged.
			if (query.GetErrno() != SQLite3.Result.OK && query.GetErrno() != SQLite3.Result.Done && query.GetErrno() != SQLite3.Result.Row)
			{
				return false;
			}
			if (this.New)
			{
				// The new row id, as Execute read it under the lock of the insert.
				this.UniqueId = (ulong)query.LastInsertID<long>();
				
				// The team name is looked up only after an insert; an update keeps the current
				// Team value.
				TeamEntity e = new TeamEntity();
				e.Retrieve(this.TeamUniqueId);
				this.Team = e.Name;
			}
			this.New = false;
			return true;
		}
		
		public virtual bool Delete()
		{
			// The row must also match InsertDate; if it has a different date, nothing is deleted,
			// yet no error code is set, so true is still returned.
			string sql = "Delete From ProblemFile Where UniqueId = " + this.UniqueId + " And InsertDate = " + "'" + Utilities.SqlFix(this.InsertDate) + "'";		
			Query query = new Query();
			query.Execute(sql);
			if (query.GetErrno() != SQLite3.Result.OK && query.GetErrno() != SQLite3.Result.Done && query.GetErrno() != SQLite3.Result.Row)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// New is left as it is.
		/// </summary>
		public void Reset()
		{
			this.UniqueId = 0;
			this.FileUniqueId = 0;
			this.Problem = ProblemOperation.NoProblem;
			this.Filename = string.Empty;
			this.LocalFilename = string.Empty;
			this.LocalFolder = string.Empty;
			this.InsertDate = string.Empty;
			this.TeamUniqueId = 0;
			this.Team = string.Empty;
		}

		/// <summary>
		/// Runs the same lookup as Save's duplicate check, but without requiring a nonzero
		/// FileUniqueId and without changing the entity.
		/// </summary>
		public bool Exists()
		{
			string sql = "Select UniqueId From ProblemFile Where FileUniqueId = " + this.FileUniqueId + " And Problem = " + (int)this.Problem;
			if (this.Problem == ProblemOperation.ConflictRename)
			{
				sql += " And LocalFilename = '"+Utilities.SqlFix(this.LocalFilename) + "'";
			}			
			Query query = new Query();
			
			int id = query.ExecuteScalar<int>(sql);
			if (id == 0)
			{
				return false;
			}
			return true;
		}

		public static string BaseSqlRetrieve()
		{
            return baseProblemFileRetrieve;
		}
		
		/// <summary>
		/// Rows are appended to the caller's list, which is not cleared first; false is returned
		/// and logged only when the error code is not OK, Done or Row.
		/// </summary>
		public static bool RetrieveRecordsWhere(string whereClause, List<ProblemFileEntity> list)
		{
			Query query = new Query();
			IEnumerable<DataDb.ProblemFileEntity> result = query.GetList<DataDb.ProblemFileEntity>(baseProblemFileRetrieve + whereClause);
			if (result != null)
			{
				foreach (DataDb.ProblemFileEntity item in result)
				{
					list.Add(Convert(item));
				}
			}
            
            if ((query.GetErrno() != SQLite3.Result.OK) &&
				( query.GetErrno() != SQLite3.Result.Done) &&
				( query.GetErrno() != SQLite3.Result.Row))
			{
				Logger.Add("Unable to retrieve problem files.", true, false);
				return false;
			}
			return true;
		}

        /// <summary>
        /// Casts the row's numeric columns to ulong and the stored integer back to
        /// ProblemOperation.
        /// </summary>
        private static ProblemFileEntity Convert(DataDb.ProblemFileEntity src)
		{
			ProblemFileEntity entity =  new ProblemFileEntity()
			{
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
			return entity;
		}
	}
}
