/*
 * Runs SQL on the shared static Database connection, with every call serialized through one lock
 * that all instances share. Execute stores the affected-row count and the last insert row id, and
 * its errors are caught and kept as a result code for GetErrno or GetError. If the connection is
 * down, the constructor reconnects first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SQLite;
using Mono.Data.Sqlite;

namespace WELVAVIA.X
{
	public class Query
	{
		/// <summary>
		/// Static, so a single lock serializes queries from every Query instance.
		/// </summary>
		private static object _lock = new object();
		private SQLite3.Result _errno;
		private int _rowsAffected;
		private long _lastInsertId;

		// Constructors
		public
		Query(Database database = null)
		{
			_rowsAffected = 0;
			// The connection is checked only here; later calls do not check it again.
			if ( !Database.Connected() )
			{
				Database.Reconnect();
			}
		}

		~Query()
		{
		}

		public bool
		Execute(string sql)
		{
			lock ( _lock )
			{
				try
				{
					// Reset so that a success clears an error left by an earlier call on this
					// instance.
					_errno = 0;
					var cmd = Database.Connection.CreateCommand(sql);
					_rowsAffected = cmd.ExecuteNonQuery();
					// Read under the same lock, so another thread's insert cannot come between.
					_lastInsertId = SQLite3.LastInsertRowid(Database.Connection.Handle);
					return true;
				}
				catch ( SQLiteException ex )
				{
					_errno = ex.Result;
					return false;
				}
			}
		}

		public T
		ExecuteScalar<T>(string sql)
		{
			lock ( _lock )
			{
				try
				{
					_errno = 0;
					var cmd = Database.Connection.CreateCommand(sql);
					return cmd.ExecuteScalar<T>();
				}
				catch ( SQLiteException ex )
				{
					_errno = ex.Result;
					return default(T);
				}
				catch
				{
					return default(T);
				}
			}
		}

		public T
		LastInsertID<T>()
		{
			// The row id of this instance's last Execute; 0 when nothing was inserted yet.
			return (T)Convert.ChangeType(_lastInsertId, typeof(T));
		}

		public IEnumerable<ItemID>
		GetListID(String sql)
		{
			lock ( _lock )
			{
				try
				{
					return Database.Connection.Query<ItemID>(sql);
				}
				catch ( SQLiteException ex )
				{
					Logger.Add(ex.Message);
					return null;
				}
			}
		}

		public IEnumerable<T>
		GetList<T>(String sql) where T : new()
		{
			lock ( _lock )
			{
				try
				{
					var res = Database.Connection.Query<T>(sql);
					return res;
				}
				catch ( SQLiteException ex )
				{
					Logger.Add(ex.Message);
					return null;
				}
			}
		}

		public SQLite3.Result
		GetErrno()
		{
			// Set only by Execute and ExecuteScalar, and 0 after their success.
			return _errno;
		}

		public string GetError()
		{
			return _errno.ToString();
		}

		public int RowsAffected
		{
			get
			{
				return _rowsAffected;
			}
		}
	}
}
