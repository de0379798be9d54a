namespace WELVAVIA.X
{
    /// <summary>
    /// This class has no members, so instances carry only their type.
    /// </summary>
    public class ProblemReport
    {
    }
}
