/*
 * Long-running operations: deleting or renaming a folder, and deleting a team.
 */
namespace WELVAVIA.X
{
    public enum LongOperationType
    {
        FolderDelete,
        FolderRename,
        TeamDelete
    }
}
