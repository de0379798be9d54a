#pragma warning disable 1591

using System;
using System.Runtime.InteropServices;

namespace WELVAVIA.X
{
    /// <summary>
    /// provides info for checking info associated with invites/responses to invites.  To accept an invitation call
    /// Respond.  To reject an invitation call Delete.  To remove a user from an invitation-which is only possible while
    /// the invitation is pending for that user (someone rejected, or you know the invite is bad etc. and still have not
    /// received a response from that user id) then call RemoveUser.  At that time the invitation will be canceled on the
    /// server and wait for correct informaiton to arrive.  To delete a invitation all together (if a response that has
    /// been received has not been accepted and you have not received any responses from any users) call Cancel.
    /// </summary>
    public class P2PInvitation
    {
        /// <summary>
        /// default constructor
        /// </summary>
        public P2PInvitation()
        {
        }

        /// <summary>
        /// attach this object to the underlaying invitation
        /// </summary>
        public void Attach(Invitation invitation)
        {
            _invitation = invitation;
        }
        #region Properties
        /// <summary>
        /// preferred hostname for message
        /// </summary>
        public	string					HostName
        {
            get
            {
                return _invitation.HostName;
            }
        }

        /// <summary>
        /// name of team this invitation is for
        /// </summary>
        public string						TeamName
        {
            get
            {
                return _invitation.TeamName;
            }
        }

        /// <summary>
        /// determines if a response came back as true or false
        /// </summary>
        public bool							Response
        {
            get
            {
                return _invitation.Response;
            }
        }

        /// <summary>
        /// set if team information is needed for verification
        /// </summary>
        public string						TeamCustomData
        {
            get
            {
                return _invitation.TeamCustomData;
            }
        }

        /// <summary>
        /// type of invitation
        /// </summary>
        public	P2PInvitationType			Type
        {
            get
            {
                return (P2PInvitationType)_invitation.Type;
            }
        }

        /// <summary>
        /// In the case of will join and response messages, recipient will be set
        /// </summary>
        public	string						RecipientEmail
        {
            get
            {
                return _invitation.RecipientEmail;
            }
        }

        /// <summary>
        /// Unique Id of team
        /// </summary>
        public	ulong						TeamUniqueId
        {
            get
            {
                return _invitation.TeamUniqueId;
            }
        }

        /// <summary>
        /// application specific data
        /// </summary>
        public	string						CustomData
        {
            get
            {
                return _invitation.CustomData;
            }
        }

		/// <summary>
		/// Size limit and used for administrator to control sharing
		/// </summary>
		public long SizeLimit
		{
			get
			{
				return _invitation.SizeLimit;
			}
		}

		/// <summary>
		/// Ameount currently used
		/// </summary>
		public long SizeUsed
		{
			get
			{
				return _invitation.SizeUsed;
			}
		}

		/// <summary>
		/// Action to take if size limit reached
		/// </summary>
		public OverSizeAction SizeLimitAction
		{
			get
			{
				return _invitation.SizeLimitAction;
			}
		}

		/// <summary>
		/// Percent to warn at
		/// </summary>
		public long SizeWarningPercent
		{
			get
			{
			    // Stored values above 100 fall outside the range CreateTeam writes (0 to 100) and
			    // are reported as 0. Otherwise the stored inverted value is turned back: a stored
			    // 20 reads as 80.
			    if (_invitation.SizeWarningPercent > 100)
			        return 0;
				return 100 - _invitation.SizeWarningPercent;
			}
		}
        #endregion

        #region Methods
        /// <summary>
        /// respond to an invitation with true or false and choose if the team's folder is watched
        /// returns true if successful send of respond to server, otherwise - false
        /// </summary>
        public bool						    Respond(bool response, string folder, string teamPeerCustomData, bool watchFolder)
        {
            // Only Respond guards against an unattached wrapper. The other methods call straight
            // through to _invitation.
            if (_invitation == null)
                return false;

            return _invitation.Respond(response, folder, teamPeerCustomData, watchFolder);
        }

        /// <summary>
        /// delete (reject) the invitation
        /// </summary>
		public bool						Delete()
		{
            // Delete passes true to the underlying invitation; the meaning of that flag is not set
            // in this class.
            return _invitation.Delete(true);
		}

        /// <summary>
        /// Remove a user from a invitation after you receive a refusal email (because it was eitehr sent to the wrong
        /// person, or they should not have been added at all, or simply to get the invitation off the server's db)
        /// </summary>
		public bool						RemoveUser(string email)
		{
            return _invitation.RemoveUser(email);
		}

        /// <summary>
        /// Cancel an invitation after some recipients have already rejecting it (so it doesn't time out) - this just
        /// deletes the invitation because existing peers have already joined the network and confirmed it is accurate.
        /// </summary>
		public bool						Cancel()
		{
            return _invitation.Cancel();
		}
        #endregion

        #region Variables
        private                 Invitation          _invitation;
        #endregion
    }
}
