/*
 * Invitation direction, sent or received; sent is the zero default.
 */
namespace WELVAVIA.X
{
    public enum InvitationType
    {
        InvitationTypeSent,
        InvitationTypeReceived
    }
}
