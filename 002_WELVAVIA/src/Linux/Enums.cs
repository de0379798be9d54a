using WELVAVIA.X;
using Mono.Unix;

namespace WELVAVIA.Linux
{
    public enum LicenseDialogType
    {
        NoDialog = 0,
        LicenseInfoGeneral = 1,
        LicenseLimitsExceeded = 2,
        LicenseLimitsWouldExceeded = 3,
        LicenseTrialFirstStart = 4,
        LicenseTrial = 5,
        LicenseIsExpired = 6,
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
        PersonalEditionNotOwnFS = 8,
    }
    public enum NetworkStatus
    {
        /// <summary>
        /// A network whose state is not known; the license counts leave such networks out.
        /// </summary>
        Unknown = -1,
        Invited = 0,
        DownloadingInitialData = 1,
        ReadyForImport = 2,
        Ready = 3
    }
    public enum DurationType
    {
        /// <summary>
        /// Empty is -1, so it differs from None and stands for a duration that has not been set.
        /// </summary>
        None = 0,
        Empty = -1,
        Limited = 1,
        Perpetual = 2
    }

    public enum EditionType
    {
        /// <summary>
        /// Members after Unknown take their numbers from their position, starting with Special as
        /// 1, so new editions must be appended at the end.
        /// </summary>
        Empty = -1,
        Unknown = 0,
        Special,
        Beta,
        Home,
        Pro,
        Free,
        FileSharing,
        CTEdition,
        ComputerHoyEdition,
        PCActualEdition,
        PCMagazinEdition,
        ExtendedTrial,
        Press,
        ComputerBild,
        ComputerBild0908,
        WindowsIntern0908,
        InternetIntern0908,
        Personal,
        Business,
        Manager,
        CTKollaborationEdition,
        ChipEdition,
        PCPraxis,
        VelvaTroEdition,
        GarreLix
    };
    public enum OnlineStatus
    {
        Online = 0,
        Offline,
        Paused
    };

    public enum QuotaTask
    {
        Define = 1,
        ValidationRequired,
        ValidationComplete,
        Manage
    };


    /// <summary>
    /// These values differ from OverSizeAction, where WarnOnly is 0, so a value must be mapped and
    /// not cast between the two.
    /// </summary>
    public enum QuotaSizeLimitExceededAction
    {
        MoveFile,
        DeleteFile,
        /// <summary>
        /// Unused keeps WarningOnly at 3, so the stored numbers stay in step with the other
        /// platform's code.
        /// </summary>
        Unused,  //kept because the enum used to be this in syncing. This gives a better not happy message to the user and doesn't break all the Windows code
        WarningOnly
    };

    /// <summary>
    /// Role of peer amongst the different teams. This gets reported to clients.
    /// </summary>
    public enum Role
    {
        Unknown = -1,
        Administrator = 0,
        SuperUser,
        User,
        Guest,
        StaticAdministrator,
        StaticSuperUser,
        Owner,
        /// <summary>
        /// Number follows the last real role and equals the count of roles from 0, which is 7.
        /// </summary>
        Number
    }

    /// <summary>
    /// Way of reporting file sync operation to client in a log call
    /// </summary>
    public enum SyncFileOperation
    {
        Unknown = 0,
        ModifyOperation = 1,
        RenameOperation = 2,
        MoveOperation = 3,
        DeleteOperation = 4,
        AddOperation = 5,
        UnsetReadOnlyOperation = 6,
        QuotaSizeWarning = 7,
        QuotaSizeExceeded = 8
    };

    /// <summary>
    /// Operation to perform on an outlook file
    /// </summary>
    public enum OutlookOperation
    {
        Unknown = 0,
        ModifyOperation = 1,
        DeleteOperation = 2,
        AddOperation = 3
    };

    public enum NetworkPeerStatus
    {
        Unknown = -1,
        Syncing,
        Waiting,
    };

    public enum NetworkType
    {
        Unknown = -1,
        Integrated,
        /// <summary>
        /// Filesharing is fixed at 2 and Integrated is 0, so 1 is not used.
        /// </summary>
        Filesharing = 2
    };

    public delegate void SyncFolderAction(GuiCacheNetwork syncFolder);

    public struct LanguageDescription
    {
        public string LanguageCode;
        public string ShortName;
        public string NativeName;
        public string EnglishName;
        public string PicCreateNewPath;
        public string PicUseExistingPath;
    };
}
