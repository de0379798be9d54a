/*
 * File notification actions with explicit codes 1 to 6 and -1 for invalid; no member has value 0,
 * so a default value matches no name.
 */
namespace WELVAVIA.X
{
    public enum FileNotifyAction
    {
        FILE_ACTION_ADDED = 1,
        FILE_ACTION_REMOVED = 2,
        FILE_ACTION_MODIFIED = 3,
        FILE_ACTION_RENAMED_OLD_NAME = 4,
        FILE_ACTION_RENAMED_NEW_NAME = 5,
        FILE_ACTION_SYNCED = 6,
        FILE_ACTION_INVALID = -1
    }
}
