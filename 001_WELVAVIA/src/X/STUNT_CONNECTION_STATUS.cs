/*
 * Connection attempt outcomes: failed at zero, then succeeded, delayed or retry.
 */
namespace WELVAVIA.X
{
    public enum STUNT_CONNECTION_STATUS
    {
        CONNECTION_FAILED,
        CONNECTION_SUCCEEDED,
        CONNECTION_DELAYED,
        CONNECTION_RETRY
    } 
}
