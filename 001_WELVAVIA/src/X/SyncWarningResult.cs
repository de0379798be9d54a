/*
 * Like ProblemFileResult without FileNotShared, so from FileDoesNotExist on each value is one
 * lower, e.g. NoPeers is 7 here and 8 there.
 */
namespace WELVAVIA.X
{
    public enum SyncWarningResult
    {
        Resolved,
        Fail,
        NotShared,
        AlreadySolved,
        FileDoesNotExist,
        QueuedToSync, 
        FileIgnored,
        NoPeers,
        InvalidOperation
    }
}
