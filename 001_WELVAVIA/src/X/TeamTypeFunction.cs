/*
 * Boolean test applied to a single Team.
 */
namespace WELVAVIA.X
{
    public delegate bool TeamTypeFunction(Team team);
}
