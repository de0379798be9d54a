/*
 * Loads and stores ServerData rows (address, port and primary flag) with SQL built from a shared
 * base select. Single-record loads take the first row returned and fill this instance, while
 * RetrieveRecordsWhere converts every row into a new instance added to the caller's list. The
 * private _new flag picks insert or update in Save; loading, Copy, Convert and a successful Save
 * clear it, and Reset sets it again.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace WELVAVIA.X
{
	public class ServerDataEntity
	{
		public ulong UniqueId;
		public String Address;
		public String Port;
		public int Primary;
		/// <summary>
		/// Decides between Insert and Update in Save.
		/// </summary>
		private bool _new;
		private Database _db;

		private const string baseServerDataRetrieve =
			"Select SD.UniqueId, SD.Address, SD.Port, SD.PrimaryServer From ServerData SD ";

		// Constructors
		public
		ServerDataEntity()
		{
			UniqueId = 0;
			_new = true;
			_db = null;
		}

		public
		ServerDataEntity(Database db)
		{
			UniqueId = 0;
			_new = true;
			_db = db;
		}

		~ServerDataEntity()
		{
		}

		public bool
		Retrieve(ulong uniqueId)
		{
			return RetrieveWhere("Where SD.UniqueId = '" + uniqueId + "'");
		}

		public bool
		RetrieveWhere(String whereClause)
		{
			DataDb.ServerData _serverData = null;
			Query q;
			IEnumerable<DataDb.ServerData> ssd;

			q = new Query();
			ssd = q.GetList<DataDb.ServerData>(baseServerDataRetrieve + whereClause);
			if ( ssd != null )
			{
				using ( IEnumerator<DataDb.ServerData> ssdr = ssd.GetEnumerator() )
				{
					// The loop returns on the first row, so only that row is used even when the
					// clause matches several.
					while ( ssdr.MoveNext() )
					{
						_serverData = ssdr.Current;
						UniqueId = (ulong)_serverData.UniqueId;
						Address = _serverData.Address;
						Port = _serverData.Port;
						Primary = _serverData.PrimaryServer;
						_new = false;
						return true;
					}
				}
			}

			return false;
		}

		public static
		bool RetrieveRecordsWhere(String whereClause, List<ServerDataEntity> list)
		{
			Query q;

			q = new Query();
			// Rows are appended to the caller's list without clearing it, and they stay there even
			// when the error check below fails.
			foreach ( DataDb.ServerData sd in q.GetList<DataDb.ServerData>(baseServerDataRetrieve + whereClause) )
			{
				list.Add(Convert(sd));
			}
			if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
			{
				Logger.Add("Unable to retrieve server data.");
				return false;
			}

			return true;
		}

		public void
		Copy(ServerDataEntity src)
		{
			UniqueId = src.UniqueId;
			Address = src.Address;
			Port = src.Port;
			Primary = src.Primary;
			_new = false;
		}

		public bool
		Save()
		{
			String query;
			Query q;

			if ( _new )
			{
				// The insert writes UniqueId explicitly, so it has to be set before a new record
				// is saved.
				query = "Insert Into ServerData (UniqueId, Address, Port, PrimaryServer) Values (" + UniqueId + ", '" + Utilities.SqlFix(Address) + "', '" + Utilities.SqlFix(Port) + "', " + Primary + ")";
			}
			else
			{
				query = "Update ServerData Set Address = '" + Utilities.SqlFix(Address) + "', Port = '" + Utilities.SqlFix(Port) + "', PrimaryServer = " + Primary + " Where UniqueId = " + UniqueId;
			}
			q = new Query();
			q.Execute(query);
			if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
			{
				return false;
			}
			_new = false;

			return true;
		}

		public bool
		Delete()
		{
			String query;
			Query q;

			query = "Delete From ServerData Where UniqueId = " + UniqueId;
			q = new Query();
			q.Execute(query);
			if ( q.GetErrno() != SQLite3.Result.OK && q.GetErrno() != SQLite3.Result.Done && q.GetErrno() != SQLite3.Result.Row )
			{
				return false;
			}
			// Deleting a key that is not stored reports failure because no row was affected.
			if ( q.RowsAffected == 0 )
			{
				return false;
			}
			return true;
		}

		public void
		Reset()
		{
			UniqueId = 0;
			Address = "";
			Port = "";
			Primary = 0;
			// Setting _new makes the next Save insert.
			_new = true;
		}

		private
		static ServerDataEntity Convert(DataDb.ServerData serverData)
		{
			// Listed records come back marked as stored, so saving one of them updates its row.
			return new ServerDataEntity {
				UniqueId = (ulong)serverData.UniqueId,
				Address = serverData.Address,
				Port = serverData.Port,
				Primary = serverData.PrimaryServer,
				_new = false
			};
		}

		private
		static String BaseSqlRetrieve()
		{
			return baseServerDataRetrieve;
		}
	}
}
