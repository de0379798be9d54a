/*
 * Access levels ReadOnly, ModifyOwn and FullAccess, valued 0 to 2.
 */
namespace WELVAVIA.X
{
    public enum UserRights
    {
        ReadOnly,
        ModifyOwn,
        FullAccess
    }
}
