/*
 * Sync warning kinds in the same order as ProblemOperation, so same-named members share values,
 * e.g. ConflictRename is 6 in both.
 */
namespace WELVAVIA.X
{
    public enum SyncWarningType
    {
        NoWarning,
        RenameFileLocked,
        MoveFileLocked,
        DeleteFileLocked,
        UpdateFileLocked,
        IncorrectChecksum,
        ConflictRename,
        DeleteFolderLocked,
        AddFileLocked,
        FilenameTooLong
    }
}
