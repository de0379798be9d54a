/*
 * Enumerations used by the Mac client for licensing, networks, peers, quotas and roles. Every
 * member has an explicit value, and several use -1 for an unknown or empty state, so integers cast
 * to these types keep their meaning only while these numbers stay fixed.
 */
namespace WELVAVIA.Mac
{
	public enum DurationType
	{
		None = 0,
		Empty = -1,
		Limited = 1,
		Perpetual = 2
	}

	public enum EditionType
	{
		Empty = -1,
		Unknown = 0,
		Special = 1,
		Beta = 2,
		Home = 3,
		Pro = 4,
		Free = 5,
		FileSharing = 6,
		CTEdition = 7,
		ComputerHoyEdition = 8,
		PCActualEdition = 9,
		PCMagazinEdition = 10,
		ExtendedTrial = 11,
		Press = 12,
		ComputerBild = 13,
		ComputerBild0908 = 14,
		WindowsIntern0908 = 15,
		InternetIntern0908 = 16,
		Personal = 17,
		Business = 18,
		Manager = 19,
		CTKollaborationEdition = 20,
		ChipEdition = 21,
		PCPraxis = 22
	}

	public enum LicenseDialogType
	{
		NoDialog = 0,
		LicenseInfoGeneral = 1,
		LicenseLimitsExceeded = 2,
		LicenseLimitsWouldExceeded = 3,
		LicenseTrialFirstStart = 4,
		LicenseTrial = 5,
		LicenseIsExpired = 6
	}

	public enum LicenseExceededReason
	{
		Unknown = 0,
		IsExpired = 1,
		NumberOLNetworks = 2,
		NumberFSNetworks = 3,
		NumberOLPeers = 4,
		NumberFSPeers = 5,
		NumberOLFolders = 6,
		PersonalEditionNotOwnOL = 7,
		PersonalEditionNotOwnFS = 8
	}

	public enum NetworkPeerStatus
	{
		Unknown = -1,
		Syncing = 0,
		Waiting = 1
	}

	public enum NetworkStatus
	{
		Invited = 0,
		DownloadingInitialData = 1,
		ReadyForImport = 2,
		/// <summary>
		/// Ready is the only status that DatabaseIO.GetStatistics counts.
		/// </summary>
		Ready = 3
	}

	public enum NetworkType
	{
		Unknown = -1,
		Integrated = 0,
		/// <summary>
		/// No member has the value 1, so casting 1 gives an unnamed NetworkType.
		/// </summary>
		Filesharing = 2
	}

	public enum OutlookOperation
	{
		Unknown = 0,
		ModifyOperation = 1,
		DeleteOperation = 2,
		AddOperation = 3
	}

	public enum QuotaSizeLimitExceededAction
	{
		MoveFile = 0,
		DeleteFile = 1,
		Unused = 2,
		WarningOnly = 3
	}

	public enum QuotaTask
	{
		Define = 1,
		ValidationRequired = 2,
		ValidationComplete = 3,
		Manage = 4
	}

	public enum Role
	{
		Unknown = -1,
		Administrator = 0,
		SuperUser = 1,
		User = 2,
		Guest = 3,
		StaticAdministrator = 4,
		StaticSuperUser = 5,
		Owner = 6,
		Number = 7
	}
}
