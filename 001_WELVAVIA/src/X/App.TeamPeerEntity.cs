/*
 * Holds a team and peer link's rights and custom data, and Save writes those two values back to
 * the existing TeamPeer row for that pair; it never inserts and returns no result.
 */
using System;

namespace WELVAVIA.X
{
	public class TeamPeer
	{
		public
		ulong TeamUniqueId;
		public
		ulong PeerUniqueId;
		public
		UserRights Rights;
		public
		String CustomData;

		// Constructors
		public
		TeamPeer()
		{
		}

		~TeamPeer()
		{
		}

		public void
		Save()
		{
			String query;
			Query q;

			query = "Update TeamPeer Set CustomData = '" + Utilities.SqlFix(CustomData) + "', Rights = " + (int)Rights + " Where TeamUniqueId = " + TeamUniqueId + " And PeerUniqueId = " + PeerUniqueId;
			q = new Query();
			q.Execute(query);
		}
	}
}
