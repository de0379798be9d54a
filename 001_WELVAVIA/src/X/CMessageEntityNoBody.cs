/*
 * Builds a message query that returns an empty string in place of the body column and drops
 * duplicate result rows.
 */
using System;
using Foundation;
using AppKit;
using SQLite;

namespace WELVAVIA.X
{
	public class CMessageEntityNoBody : MessageEntity
    {
        public new string BaseSqlRetrieve()
        {
            string sql = baseMessageRetrieve;
            sql = sql.Replace("M.Message,", "'',");

            return sql.Replace("Select ", "Select Distinct ");
        }
    }
}
