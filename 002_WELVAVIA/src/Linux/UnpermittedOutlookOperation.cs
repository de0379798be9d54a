namespace WELVAVIA.Linux
{
	/// <summary>
	/// A change to an Outlook network item made without the right to. The Linux program has no
	/// Outlook networks, so none is ever queued.
	/// </summary>
	public class UnpermittedOutlookOperation
	{
		public UnpermittedOutlookOperation(OutlookOperation type, string item, ulong teamID)
		{
			Type = type;
			Item = item;
			TeamID = teamID;
		}

		public OutlookOperation Type { get; private set; }
		public string Item { get; private set; }
		public ulong TeamID { get; private set; }
	}
}
