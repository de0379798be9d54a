/*
 * Turns a P2PError value, such as one stored through EventManager.SetLastError, into a sentence
 * fit for showing to a user, and separately publishes twelve integer codes. The text comes from
 * one switch that returns a fixed string for each enum member. Nothing is formatted or looked up
 * at run time, so adding a message means adding a case.
 */
namespace WELVAVIA.X
{
    /// <summary>
    /// Numeric codes 0 to 11 alongside a mapping from P2PError to user-facing text.
    /// GetLormevioMessage switches on P2PError, not on these integers.
    /// </summary>
    public class LormevioErrors
    {
        /// <summary>
        /// The values run 0 through 11 in the same order as the first twelve cases of the switch
        /// below, but changing one side does not change the other.
        /// </summary>
        public const int LORMEVIO_SUCCESS = 0;
        public const int USERNAME_EXISTS = 1;
        public const int UNKNOWN_USER = 2;
        public const int TEAM_EXISTS = 3;
        public const int UNKNOWN_TEAM = 4;
        public const int UNKNWON_FILE = 5;
        public const int FILE_EXISTS = 6;
        public const int USER_ALREADY_INVITED = 7;
        public const int USER_NOT_INVITED = 8;
        public const int USER_ALREADY_ON_TEAM = 9;
        public const int INVALID_LOGON = 10;
        public const int INVALID_CHARACTERS = 11;

        /// <summary>
        /// Any P2PError member without its own case falls through to the default text, including
        /// members added to the enum later. Every path returns a string literal, so the method
        /// never returns null.
        /// </summary>
        public static string GetLormevioMessage(P2PError error)
        {
            switch (error)
            {
                // Success is also the value PerformSyncOperation stores before it queues its
                // cross-thread call, so an operation that completes in time maps to this text.
                case P2PError.Success:
                    return "The operation completed successfully.";

                case P2PError.UsernameExists:
                    return "User name already exists.  Please enter a different user name.";

                case P2PError.UnknownUser:
                    return "User does not exist.";

                case P2PError.TeamExists:
                    return "Team name already exists.  Please enter a different team name.";

                // InvalidTeam and InvalidFile carry the messages that sit in the same list
                // positions as the UNKNOWN_TEAM and UNKNWON_FILE constants above.
                case P2PError.InvalidTeam:
                    return "Invalid team.";

                case P2PError.InvalidFile:
                    return "Invalid file.";

                case P2PError.FileExists:
                    return "The file already exists.";

                case P2PError.UserAlreadyInvited:
                    return "User has already been invited to team.";

                case P2PError.UserNotInvited:
                    return "User has not been invited to team.";

                case P2PError.UserAlreadyOnTeam:
                    return "User is already on team.";

                case P2PError.InvalidLogon:
                    return "Invalid username or password.";

                case P2PError.InvalidCharacters:
                    return "Name contains invalid characters.";

                case P2PError.InvalidServerResponse:
                    return "The server returned an invalid response.";

                // PerformSyncOperation stores ServerTimeout when its wait on the main-thread
                // handle expires, so a timed-out synchronous call reports this text.
                case P2PError.ServerTimeout:
                    return "Time-out waiting for a response from the server.";

                case P2PError.ServerReturnedUnknownError:
                    return "The server returned an unknown error code.";

                case P2PError.ServerTransactionDisconnected:
                    return "The connection with the server was disconnected during the transaction.";

                case P2PError.InvalidParameterError:
                    return "Invalid parameter.";

                case P2PError.ServerNotConnected:
                    return "The server is not connected.";

                case P2PError.ObjectNotRetrieved:
                    return "The object's properties have not been retrieved or set.";

                case P2PError.FileLocked:
                    return "The file is locked by another process.";

                case P2PError.ServerAlreadyConnected:
                    return "The server is already connected.";

                case P2PError.ServerAlreadyDisconnected:
                    return "The server is already disconnected.";

                case P2PError.TrialFinished:
                    return "Your trial period has expired.";

                case P2PError.InvalidActivationKey:
                    return "The activation key is invalid.";

                case P2PError.ErrorSendingEmail:
                    return "The server reported an error sending the invitation email.";

                case P2PError.MissingSharedFolder:
                    return "The root shared folder for a monitored workspace does not exist.";

                case P2PError.AlreadyStarted:
                    return "SyncP2P has already been started.";

                case P2PError.NoNetwork:
                    return "There is no available network.";

                case P2PError.LoginAlreadyInProgress:
                    return "Login to Server already in progress.";

                case P2PError.AddressAlreadyDefined:
                    return "";

                case P2PError.InstanceAlreadyRunning:
                    return "SyncP2P instance is already running";

                // A value cast from an integer outside the enum's defined members also lands here.
                default:
                    return "Unknown error occured.";
            }
        }
    }
}
