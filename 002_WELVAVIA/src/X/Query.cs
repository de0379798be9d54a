/*
 * Runs SQL on the shared Database connection, serialising every call on one static lock, and keeps
 * the outcome of its last call: error code, rows affected and last insert row id. Constructing a
 * Query reconnects if the connection is down. Execute and ExecuteScalar reset the error code to OK
 * and record the SQLite result code when a SQLiteException is thrown, while the list methods log
 * the exception and return null. ItemID and ItemString give single-value row shapes for list
 * queries.
 */
using System.Collections.Generic;
using SQLite;

namespace WELVAVIA.X
{
	public class Query
	{
		#region Private Fields
		
		private SQLite3.Result _errno;
		private int _rowsAffected;
		private long _lastInsertId;
		/// <summary>
		/// Static, so every instance on every thread shares one lock around the single connection.
		/// </summary>
		private static object _lock = new object();
			
		#endregion

		public Query(Database database = null)
		{
			_rowsAffected = 0;
			if (!Database.Connected())
			{
				Database.Reconnect();
			}
		}

		~Query()
		{
		}

		public bool Execute(string sql)
		{
			lock(_lock)
            {
                try
                {
					_errno = SQLite.SQLite3.Result.OK;
					SQLiteCommand command = new SQLiteCommand(Database.Connection);
					command.CommandText = sql;
					_rowsAffected = command.ExecuteNonQuery();
					// Read under the same lock, so another thread's insert cannot come between.
					_lastInsertId = SQLite3.LastInsertRowid(Database.Connection.Handle);
					return true;
				}
				catch (SQLiteException ex)
				{
					_errno = ex.Result;
					return false;
				}
			}
		}
		
		/// <summary>
		/// Exceptions other than SQLiteException also return default(T) but leave the error code at
		/// OK.
		/// </summary>
		public T ExecuteScalar<T>(string sql)
		{
			lock(_lock)
            {
                try
                {
					_errno = SQLite.SQLite3.Result.OK;
					SQLiteCommand command = new SQLiteCommand(Database.Connection);
					command.CommandText = sql;
					return command.ExecuteScalar<T>();
				}
				catch (SQLiteException ex)
				{
					_errno = ex.Result;
					return default (T);
				}
				catch
				{
					return default (T);
				}
			}
		}
        
		public T LastInsertID<T>()
		{
			// The row id of this instance's last Execute; 0 when nothing was inserted yet.
			return (T)System.Convert.ChangeType(_lastInsertId, typeof(T));
		}
        
		public IEnumerable<ItemID> GetListID(string sql)
		{
			lock(_lock)
            {
                try
                {
					return Database.Connection.Query<ItemID>(sql);
				}
				catch (SQLiteException ex)
				{
					Logger.Add(ex.Message, true, false);
					return null;
				}
			}
		}

		public IEnumerable<T> GetList<T>(string sql) where T : new()
		{
			lock(_lock)
            {
                try
                {
					return Database.Connection.Query<T>(sql);
				}
				catch (SQLiteException ex)
				{
					Logger.Add(ex.Message, true, false);
					return null;
				}
			}
		}
        
		public SQLite3.Result GetErrno()
		{
			return _errno;
		}

		public string GetError()
		{
			return _errno.ToString();
		}

		/// <summary>
		/// Set only by Execute; it stays 0 until Execute succeeds.
		/// </summary>
		public int RowsAffected
		{
			get
			{
				return _rowsAffected;
			}
		}
	}

	/// <summary>
	/// Query maps result columns to properties by name, so the SQL should select a column named
	/// Value.
	/// </summary>
	public class ItemID
	{
		public ItemID()
		{
		}
		public long Value
		{
			get;
			set;
		}
	}

	public class ItemString
	{
		public ItemString()
		{
		}
		public string Value
		{
			get;
			set;
		}
	}
}
