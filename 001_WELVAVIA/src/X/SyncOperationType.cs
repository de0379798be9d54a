/*
 * Sync operations: ReloadIgnore at zero, start syncing, add or remove a folder change type, and
 * resolve a problem file.
 */
namespace WELVAVIA.X
{
    public enum SyncOperationType
    {
        ReloadIgnore,
        StartSyncing,
        AddFolderChangeType,
        RemoveFolderChangeType,
        ProblemFileResolve
    }
}
