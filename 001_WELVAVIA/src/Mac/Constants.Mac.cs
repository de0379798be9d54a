/*
 * Sync file operations plus two quota states; Unknown takes value 0, so ModifyOperation is 1 here
 * but 0 in FileOperation.
 */
namespace WELVAVIA.Mac
{
    public enum SyncFileOperation
    {
        Unknown,
        ModifyOperation, 
        RenameOperation,
        MoveOperation,
        DeleteOperation,
        AddOperation,
        UnsetReadOnlyOperation,
        QuotaSizeWarning,
        QuotaSizeExceeded
    }
}
