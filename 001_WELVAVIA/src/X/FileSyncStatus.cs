/*
 * Per-file sync states with fixed codes; values 4 and 6 are unassigned.
 */
namespace WELVAVIA.X
{
    public enum FileSyncStatus
    {
        SyncRequired = 0,
        SyncInProgress = 1,
        InSync = 2,
        SyncError = 3,
        NoOnlinePeers = 5,
        Ignored = 7,
        OnDemand = 8,
        Paused = 9
    }
}
