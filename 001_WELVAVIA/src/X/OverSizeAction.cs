/*
 * Action for an oversized file: warn only, move, delete, or Unused.
 */
namespace WELVAVIA.X
{
    public enum OverSizeAction
    {
        WarnOnly,
        MoveFile,
        DeleteFile,
        Unused
    }
}
