/*
 * Outcomes of resolving a problem file, from Success at zero through sharing, existence, queueing
 * and peer failures.
 */
namespace WELVAVIA.X
{
    public enum ProblemFileResult
    {
        Success,
        Fail,
        NotShared,
        AlreadySolved,
        FileNotShared,
        FileDoesNotExist,
        QueuedToSync,
        FileIgnored,
        NoPeers,
        InvalidOperation
    }
}
