/*
 * Holds the rights and custom data of one team–peer link and writes them back to the TeamPeer row
 * matched by both ids. Save only updates an existing row and does not check the query result.
 */
using WELVAVIA.X;
using SQLite;

namespace WELVAVIA.X
{
	public class TeamPeer
	{
		public ulong TeamUniqueId;
		public ulong PeerUniqueId;
		public UserRights Rights;
        public string CustomData;

		//--------------------

		public TeamPeer()
		{
		}

		~TeamPeer()
		{
		}

		public void Save()
        {
            var sql = "Update TeamPeer Set " +
                "CustomData = '" + Utilities.SqlFix(CustomData) + "', " +
                "Rights = " + ((int) Rights) +
                " Where TeamUniqueId = " + TeamUniqueId + " And PeerUniqueId = " + PeerUniqueId;
            Query query = new Query();
            query.Execute(sql);
        }
	}
}
