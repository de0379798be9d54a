/*
 * Holds a list of P2PInvitation wrappers built from Invitation objects. FillCollection appends one
 * wrapper per invitation in input order and does not clear earlier entries, so filling twice gives
 * duplicates. The finalizer and ReleaseInvitations only empty the list.
 */
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class P2PInvitationCollection : List<P2PInvitation>
    {
        public P2PInvitationCollection()
        {
        }

        ~P2PInvitationCollection()
        {
            this.ReleaseInvitations();
        }

        public void FillCollection(List<Invitation> invitations)
        {
            foreach (Invitation invitation in invitations)
            {
                P2PInvitation p2pInvitation = new P2PInvitation();
                p2pInvitation.Attach(invitation);
                this.Add(p2pInvitation);
            }
        }

        public void ReleaseInvitations()
        {
            this.Clear();
        }
    }
}
