/*
 * Gives a read-only view over an attached Invitation. After Attach, the properties read the
 * invitation's fields and the methods forward to its Respond, Delete, RemoveUser and Cancel.
 * SizeWarningPercent is the one property that converts the stored value instead of passing it
 * through.
 */
using System;

namespace WELVAVIA.X
{
    public class P2PInvitation
    {
        /// <summary>
        /// Stays null until Attach is called, and only Respond checks for that, returning false.
        /// </summary>
        private Invitation _invitation;

        public P2PInvitation()
        {
        }

        public void Attach(Invitation invitation)
        {
            this._invitation = invitation;
        }

        public string HostName
        {
            get
            {
                return this._invitation.HostName;
            }
        }

        public string TeamName
        {
            get
            {
                return this._invitation.TeamName;
            }
        }

        public bool Response
        {
            get
            {
                return this._invitation.Response;
            }
        }

        public string TeamCustomData
        {
            get
            {
                return this._invitation.TeamCustomData;
            }
        }

        public P2PInvitationType Type
        {
            get
            {
                // Casts the stored invitation type to the public P2PInvitationType enum.
                return (P2PInvitationType)this._invitation.Type;
            }
        }

        public string RecipientEmail
        {
            get
            {
                return this._invitation.RecipientEmail;
            }
        }

        public ulong TeamUniqueId
        {
            get
            {
                return this._invitation.TeamUniqueId;
            }
        }

        public string CustomData
        {
            get
            {
                return this._invitation.CustomData;
            }
        }

        public long SizeLimit
        {
            get
            {
                return this._invitation.SizeLimit;
            }
        }

        public long SizeUsed
        {
            get
            {
                return this._invitation.SizeUsed;
            }
        }

        public OverSizeAction SizeLimitAction
        {
            get
            {
                return this._invitation.SizeLimitAction;
            }
        }

        public long SizeWarningPercent
        {
            get
            {
                // The stored value is 100 minus the warning percent, the form that
                // P2PTeam.SetNetworkSizeWarningPercent writes. For example, stored 20 gives 80. A
                // stored value above 100 gives 0.
                if (this._invitation.SizeWarningPercent > 100)
                {
                    return 0;
                }
                return 100 - this._invitation.SizeWarningPercent;
            }
        }

        public bool Respond(bool response, string folder, string teamPeerCustomData, bool watchFolder)
        {
            if (this._invitation == null)
            {
                return false;
            }
            return this._invitation.Respond(response, folder, teamPeerCustomData, watchFolder);
        }

        public bool Delete()
        {
            // Always asks the invitation to reset as well as delete.
            return this._invitation.Delete(true);
        }

        public bool RemoveUser(string email)
        {
            return this._invitation.RemoveUser(email);
        }

        public bool Cancel()
        {
            return this._invitation.Cancel();
        }
    }
}
