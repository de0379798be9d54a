/*
 * Result codes for peer and server operations; Success is 0, so a default value reads as success,
 * and the rest cover accounts, teams, files, invitations, server state, licensing, network and
 * startup conflicts.
 */
namespace WELVAVIA.X
{
    public enum P2PError
    {
        Success,
        UsernameExists,
        UnknownUser,
        TeamExists,
        InvalidTeam,
        InvalidFile,
        FileExists,
        UserAlreadyInvited,
        UserNotInvited,
        UserAlreadyOnTeam,
        InvalidLogon,
        InvalidCharacters,
        InvalidServerResponse,
        ServerTimeout,
        ServerReturnedUnknownError,
        ServerTransactionDisconnected,
        InvalidParameterError,
        ServerNotConnected,
        ObjectNotRetrieved,
        FileLocked,
        ServerAlreadyConnected,
        ServerAlreadyDisconnected,
        TrialFinished,
        InvalidActivationKey,
        ErrorSendingEmail,
        MissingSharedFolder,
        AlreadyStarted,
        NoNetwork,
        LoginAlreadyInProgress,
        AddressAlreadyDefined,
        InstanceAlreadyRunning
    }
}
