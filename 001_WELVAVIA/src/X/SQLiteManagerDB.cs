/*
 * Wraps one sqlite-net SQLiteConnection and turns its exceptions into return values: failed
 * commands give 0, default or null. The SQLite result code of the last command is kept in Errno.
 * Command and query methods run under a private lock, so two threads never use the connection
 * through them at once. The transaction methods call the connection without that lock. Open must
 * succeed before any command, because the command methods use the connection without an open
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mono.Data.Sqlite;
using SQLite;

namespace WELVAVIA.X
{
    public class SQLiteManagerDB
    {
        #region private data members

        /* The database connection*/
        SQLiteConnection _dbConn;

        /// <summary>
        /// Set by ExecuteSQL and ExecuteScalar: OK after success, or the SQLite code after a
        /// SQLiteException. GetList and GetListID leave it unchanged.
        /// </summary>
        public SQLite3.Result Errno { get; private set; }

        public int BusyTimeoutMs { get; set; }

        private System.Object _lock = new System.Object();

        #endregion


        #region constructor and destructor

        public SQLiteManagerDB()
        {
        }

        ~SQLiteManagerDB()
        {
            Close();
        }
        #endregion
        #region public methods
        public void Open(string dbFile)
        {
            try
            {
                // Calling Open again keeps the existing connection, even when dbFile names a
                // different file.
                if (IsOpen())
                {
                    return;
                }
                // FullMutex makes SQLite serialize access to this connection internally, and
                // Create makes the file when it is missing.
                _dbConn = new SQLite.SQLiteConnection(new SQLite.SQLiteConnectionString(dbFile, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true, null));
                // synchronous = FULL makes SQLite sync to disk at each commit, trading write speed
                // for durability.
                ExecuteSQL("PRAGMA synchronous = FULL");
            }
            catch (Exception exc)
            {
                Logger.Add("Cannot open .db: " + exc.Message);
                // A null field makes IsOpen false, which is how callers detect the failure.
                _dbConn = null;
            }
        }

        public bool IsOpen()
        {
            return _dbConn != null;
        }

        /// <summary>
        /// Close the database. It is important to close the database before
        /// disposing of other objects. Failure to do so will result in a
        /// GC ApplicationException.
        /// </summary>
        public void Close()
        {
            // A second call finds the field null and does nothing, so the finalizer can run after
            // an explicit Close.
            if (_dbConn != null)
            {
                _dbConn.Close();
                _dbConn.Dispose();
                _dbConn = null;
            }
        }

        public bool TableExists(string table)
        {
            string cmd = string.Format("select count(*) from sqlite_master where type='table' and name='{0}'", table?.Replace("'", "''"));
            return ExecScalar(cmd) > 0;
        }

        public int ExecuteSQL(string sql)
        {
            lock (_lock)
            {
                try
                {
                    Errno = 0;
                    var command = _dbConn.CreateCommand(sql);
                    // Returns the number of rows changed, for example 1 for a single-row INSERT or
                    // UPDATE, which SaveSetting and InsertEntry compare against.
                    return command.ExecuteNonQuery();
                }
                catch (SQLiteException e)
                {
                    Errno = e.Result;
                    return 0;
                }
            }
        }

        /// <summary>
        /// Execute the scalar.
        /// </summary>
        /// <param name="sql">SQL.</param>
        public int ExecScalar(string sql)
        {
            return ExecuteScalar<int>(sql);
        }

        public T ExecuteScalar<T>(string sql)
        {
            lock (_lock)
            {
                try
                {
                    Errno = 0;
                    return _dbConn.CreateCommand(sql).ExecuteScalar<T>();
                }
                catch (SQLiteException e)
                {
                    Errno = e.Result;
                    return default;
                }
                catch
                {
                    // A non-SQLite exception also yields default but leaves Errno at OK from the
                    // reset above.
                    return default;
                }
            }
        }

        public IEnumerable<ItemID> GetListID(string sql)
        {
            lock (_lock)
            {
                try
                {
                    return _dbConn.Query<ItemID>(sql);
                }
                catch (SQLiteException e)
                {
                   Logger.Add(e.Message);
                    return null;
                }
            }
        }


        public IEnumerable<T> GetList<T>(string sql) where T : new()
        {
            lock (_lock)
            {
                try
                {
                    return _dbConn.Query<T>(sql);
                }
                catch (SQLiteException e)
                {
                    // Errors are logged and give null rather than an empty list, so callers must
                    // check for null.
                    Logger.Add(e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Get the ROWID of a BEFORE INSERT operation.
        /// Do not use any other operation before the select last_insert_rowid();
        /// </summary>
        /// <returns>The identifier.</returns>
        public long LastRowId()
        {
            // last_insert_rowid is per connection. It reports the last insert made through this
            // object, unless another insert runs in between.
            string sql = "select last_insert_rowid()";
            return ExecuteScalar<long>(sql);
        }

        public void BeginTransation()
        {
            if (!IsOpen())
                return;

            _dbConn.BeginTransaction();

        }
        public void CommitTransaction()
        {
            if (!IsOpen())
                return;

            _dbConn.Commit();
        }
        public void RollbackTransaction()
        {
            if (!IsOpen())
                return;

            _dbConn.Rollback();
        }
        #endregion
    }

}
