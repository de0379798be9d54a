/*
 * Defines numeric error codes and turns each into a user-facing message. The enum holds two
 * explicitly numbered blocks, 0 to 21 and 100 to 134. GetErrorTxt switches on a code to pick a
 * resource key, which L8n.LocalizedString resolves into text. Several codes have no case of their
 * own and share the generic Key_Error message through the default branch.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using BytesRoad.Net.Sockets;
using Colony;

namespace WELVAVIA.Mac
{
    /// <summary>
    /// Holds only the enum and a static lookup; the private constructor keeps it from being
    /// instantiated.
    /// </summary>
    public sealed class ErrorIO
    {
        /// <summary>
        /// Every member has an explicit value, so reordering or inserting members does not shift
        /// existing codes; the integer form of a code stays the same only while these numbers are
        /// left unchanged.
        /// </summary>
        public enum ID
        {
            /// <summary>
            /// Zero is the success code; GetErrorTxt gives it a completion message rather than an
            /// error text.
            /// </summary>
            OK = 0,
            UsernameExists = 1,
            UnknownUser = 2,
            TeamExists = 3,
            InvalidTeam = 4,
            InvalidFile = 5,
            FileExists = 6,
            UserAlreadyInvited = 7,
            UserNotInvited = 8,
            UserAlreadyOnTeam = 9,
            InvalidLogon = 10,
            InvalidCharacters = 11,
            InvalidServerResponse = 12,
            ServerTimeout = 13,
            ServerReturnedUnknownError = 14,
            ServerTransactionDisconnected = 15,
            InvalidParameter = 16,
            ServerNotConnected = 17,
            ObjectNotRetrieved = 18,
            FileLocked = 19,
            ServerAlreadyConnected = 20,
            ServerAlreadyDisconnected = 21,
            
            /// <summary>
            /// A second block starts at 100, leaving 22 to 99 unused; a value in that gap, or any
            /// other undeclared number cast to ID, reaches the default branch of GetErrorTxt.
            /// </summary>
            InvalidUserName = 100,
            InvalidComputerName = 101,
            InvalidPassword = 102,
            InvalidNetworkName = 103,
            OLGroupNameExists = 104,
            SFolderNameExists = 105,
            ExceedNumberOfAllowedFolders = 106,
            ExceedNumberOfNetworks = 107,
            ExceedNumberOfPeers = 108,
            DefaultFSPathExists = 109,
            InvalidEmailAddress = 110,
            EmailAddressesNotEqual = 111,
            AccountAlreadyExists = 112,
            ServerNotAvailable = 113,
            AccountNotExists = 114,
            ComputerNameAlreadyExists = 115,
            PathNotExists = 116,
            NotSelectablePath = 117,
            NoRightsForAction = 118,
            LicenseActivationInvalidKey = 119,
            FolderAlreadyWatched = 120,
            InvalidLocalPort = 121,
            InvalidAccount = 122,
            InvalidAccountInfo = 123,
            FailedToRegister = 124,
            LicenseKeyLocked = 125,
            LicenseWrongProduct = 126,
            InvitationFailed = 127,
            CommonError = 128,
            InvalidFSPath = 129,
            NoConnection = 130,
            NotEmptyFolder = 131,
            FileLockedInUse = 132,
            DefinedFSPathExists = 133,
            LicenseDifferentProduct = 134,
        }

        private ErrorIO()
        {
        }

        /// <summary>
        /// Maps a code to a localization key and returns the resolved string; what happens for a
        /// key with no translation is decided inside L8n.LocalizedString.
        /// </summary>
        public static String GetErrorTxt(ID id)
        {
            switch(id)
            {
                // The codes from 0 to 21 mostly use keys with a Key_SyncP2P prefix; OK uses
                // Key_OperationCompleted instead.
                case ID.OK:
                    return L8n.LocalizedString("Key_OperationCompleted");
                // This key carries an extra Error segment that the other SyncP2P keys lack, so it
                // must be spelled exactly like this wherever the string is defined.
                case ID.UsernameExists:
                    return L8n.LocalizedString("Key_SyncP2PErrorUsernameExists");
                case ID.UnknownUser:
                    return L8n.LocalizedString("Key_SyncP2PUnknownUser");
                case ID.TeamExists:
                    return L8n.LocalizedString("Key_SyncP2PTeamExists");
                case ID.InvalidTeam:
                    return L8n.LocalizedString("Key_SyncP2PInvalidTeam");
                case ID.InvalidFile:
                    return L8n.LocalizedString("Key_SyncP2PInvalidFile");
                case ID.FileExists:
                    return L8n.LocalizedString("Key_SyncP2PFileExists");
                case ID.UserAlreadyInvited:
                    return L8n.LocalizedString("Key_SyncP2PUserAlreadyInvited");
                case ID.UserNotInvited:
                    return L8n.LocalizedString("Key_SyncP2PUserNotInvited");
                case ID.UserAlreadyOnTeam:
                    return L8n.LocalizedString("Key_SyncP2PUserAlreadyOnTeam");
                case ID.InvalidLogon:
                    return L8n.LocalizedString("Key_SyncP2PInvalidLogon");
                case ID.InvalidCharacters:
                    return L8n.LocalizedString("Key_SyncP2PInvalidCharacters");
                case ID.InvalidServerResponse:
                    return L8n.LocalizedString("Key_SyncP2PInvalidServerResponse");
                case ID.ServerTimeout:
                    return L8n.LocalizedString("Key_SyncP2PServerTimeout");
                case ID.ServerReturnedUnknownError:
                    return L8n.LocalizedString("Key_SyncP2PServerReturnedUnknownError");
                case ID.ServerTransactionDisconnected:
                    return L8n.LocalizedString("Key_SyncP2PServerTransactionDisconnected");
                case ID.InvalidParameter:
                    return L8n.LocalizedString("Key_SyncP2PInvalidParameter");
                case ID.ServerNotConnected:
                    return L8n.LocalizedString("Key_SyncP2PServerNotConnected");
                case ID.ObjectNotRetrieved:
                    return L8n.LocalizedString("Key_SyncP2PObjectNotRetrieved");
                case ID.FileLocked:
                    return L8n.LocalizedString("Key_SyncP2PFileLocked");
                case ID.ServerAlreadyConnected:
                    return L8n.LocalizedString("Key_SyncP2PServerAlreadyConnected");
                case ID.ServerAlreadyDisconnected:
                    return L8n.LocalizedString("Key_SyncP2PServerAlreadyDisconnected");
                // From here the keys drop the SyncP2P prefix, and the cases no longer follow
                // numeric order: InvalidEmailAddress (110) is handled before InvalidUserName
                // (100).
                case ID.InvalidEmailAddress:
                    return L8n.LocalizedString("Key_InvalidEmailAddress");
                case ID.InvalidUserName:
                    return L8n.LocalizedString("Key_InvalidUserName");
                case ID.InvalidComputerName:
                    return L8n.LocalizedString("Key_InvalidComputerName");
                case ID.InvalidPassword:
                    return L8n.LocalizedString("Key_InvalidPassword");
                case ID.InvalidNetworkName:
                    return L8n.LocalizedString("Key_InvalidNetworkName");
                case ID.OLGroupNameExists:
                    return L8n.LocalizedString("Key_OLGroupNameExists");
                case ID.SFolderNameExists:
                    return L8n.LocalizedString("Key_SFolderNameExists");
                // Key names do not always repeat the member name: this one uses the singular
                // Key_EmailAddressNotEqual, and AccountNotExists maps to Key_AccountDoesNotExist.
                case ID.EmailAddressesNotEqual:
                    return L8n.LocalizedString("Key_EmailAddressNotEqual");
                case ID.AccountAlreadyExists:
                    return L8n.LocalizedString("Key_AccountAlreadyExists");
                case ID.ServerNotAvailable:
                    return L8n.LocalizedString("Key_ServerNotAvailable");
                case ID.AccountNotExists:
                    return L8n.LocalizedString("Key_AccountDoesNotExist");
                case ID.ComputerNameAlreadyExists:
                    return L8n.LocalizedString("Key_ComputerNameAlreadyExists");
                case ID.PathNotExists:
                    return L8n.LocalizedString("Key_PathNotExists");
                // NotSelectablePath borrows the Key_InvalidFSPath message, while InvalidFSPath
                // (129) itself has no case and gets the generic text.
                case ID.NotSelectablePath:
                    return L8n.LocalizedString("Key_InvalidFSPath");
                case ID.LicenseActivationInvalidKey:
                    return L8n.LocalizedString("Key_LicenseActivationInvalidKey");
                // LicenseKeyLocked and LicenseWrongProduct have their own messages; the related
                // LicenseDifferentProduct (134) does not.
                case ID.LicenseKeyLocked:
                    return L8n.LocalizedString("Key_LicenseKeyLocked");
                case ID.LicenseWrongProduct: 
                    return L8n.LocalizedString("Key_LicenseWrongProduct");
                case ID.FolderAlreadyWatched:
                    return L8n.LocalizedString("Key_FolderAlreadyWatched");
                case ID.InvalidLocalPort:
                    return L8n.LocalizedString("Key_InvalidLocalPort");
                // NotEmptyFolder maps to Key_FolderNotEmpty, with the words in the reverse order
                // from the member name.
                case ID.NotEmptyFolder:
                    return L8n.LocalizedString("Key_FolderNotEmpty");
                case ID.FileLockedInUse:
                    return L8n.LocalizedString("Key_FileLockedInUse");
                // Reached by ExceedNumberOfAllowedFolders, ExceedNumberOfNetworks,
                // ExceedNumberOfPeers, DefaultFSPathExists, NoRightsForAction, InvalidAccount,
                // InvalidAccountInfo, FailedToRegister, InvitationFailed, CommonError,
                // InvalidFSPath, NoConnection, DefinedFSPathExists and LicenseDifferentProduct, as
                // well as by any undeclared value; adding a case above gives one of them its own
                // message.
                default:
                    return L8n.LocalizedString("Key_Error");
            }

        }
    }
}
