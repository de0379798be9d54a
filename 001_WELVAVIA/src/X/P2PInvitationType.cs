/*
 * Invitation direction, with Sent as the zero default.
 */
namespace WELVAVIA.X
{
    public enum P2PInvitationType
    {
        Sent,
        Received
    }
}
