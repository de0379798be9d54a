/*
 * Operations on a synced file, with ModifyOperation as the zero default.
 */
namespace WELVAVIA.X
{
    public enum FileOperation
    {
        ModifyOperation,
        RenameOperation,
        MoveOperation,
        DeleteOperation,
        AddOperation,
        UnsetReadOnlyOperation
    }
}
