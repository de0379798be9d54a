/*
 * Problem kinds for a file, NoProblem at zero; the member order matches SyncWarningType, so
 * same-named members share values.
 */
namespace WELVAVIA.X
{
    public enum ProblemOperation
    {
        NoProblem,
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
