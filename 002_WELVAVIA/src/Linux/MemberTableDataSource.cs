using System.Collections.Generic;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Rows of the member list of one sync folder, filled by AppManager.UpdateMemberList.
	/// </summary>
	public class MemberTableDataSource
	{
		public List<GuiCacheNetworkPeer> Items = new List<GuiCacheNetworkPeer>();
	}
}
