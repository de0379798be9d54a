using System.Collections.Generic;

namespace WELVAVIA.X
{
	/// <summary>
	/// A List&lt;P2pInvitation&gt; that is inherited to allow override and destructor processing
	/// </summary>
	public class P2PInvitationCollection : List<P2PInvitation> 
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public P2PInvitationCollection()
		{
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~P2PInvitationCollection()
		{
			// The finalizer only clears the list, and the underlying invitations are not disposed
			// here.
			ReleaseInvitations();
		}

		/// <summary>
		/// Used by public API to internal code to translate as it knows the internal types
		/// </summary>
		public void FillCollection(List<Invitation> invitations)
		{
			// Each invitation gets its own wrapper, and items are added after any already in the
			// list. Calling this twice on the same collection therefore duplicates entries.
			foreach (var invitation in invitations)
			{
				var invitationPublic = new P2PInvitation();
				invitationPublic.Attach(invitation);
				Add(invitationPublic);
			}
		}

		/// <summary>
		/// Called when we need to release underlaying native invitation objects
		/// </summary>
		public void ReleaseInvitations()
		{
			Clear();
		}
	}
}
