/*
 * Event kinds grouped by subject: files, progress, peers, teams, invitations, server connection,
 * errors and alerts, expiry, problem files, folders, messages, sync status, network size and the
 * file system.
 */
namespace WELVAVIA.X
{
    public enum EventType
    {
        /// <summary>
        /// NoEvent is 0, the default of an unset EventType; the rest are numbered in declaration
        /// order, so inserting a member renumbers every member after it.
        /// </summary>
        NoEvent,
        FileAdded,
        FileChanged,
        FileDeleted,
        FileProgressChanged,
        TotalProgressChanged,
        PeerAdded,
        PeerChanged,
        PeerDeleted,
        TeamAdded,
        TeamChanged,
        TeamDeleted,
        TeamUnreadChanged,
        InvitationReceived,
        InvitationAccepted,
        InvitationRejected,
        InvitationDeleted,
        ServerConnected,
        ServerDisconnected,
        AsyncErrorOccurred,
        Alert,
        MinVersionChanged,
        GuiQuestion,
        TrialExpired,
        RegistrationExpired,
        ProblemFileAdded,
        ProblemFileChanged,
        ProblemFileDeleted,
        FolderAdded,
        FolderChanged,
        FolderDeleted,
        MessageReceived,
        MessageSent,
        MessageStored,
        FileSynced,
        FileNoOnlinePeers,
        EmailConfirmed,
        LocalPeerDeleted,
        ListeningPortChanged,
        ActiveTransferStarted,
        IllegalFileChange,
        NetworkSizeWarning,
        NetworkSizeExceeded,
        FileSyncStatus,
        FileSystem
    }
}
