using System.Collections.Generic;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// Rows of the sync folder list, filled by AppManager.UpdateNetworkList.
	/// </summary>
	public class TeamTableDataSource
	{
		public List<GuiCacheNetwork> Items = new List<GuiCacheNetwork>();
	}
}
