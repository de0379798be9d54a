/*
 * Runs the invitation step of the sync-folder wizard: it shows or hides the invite controls from
 * the mode flags and the license, checks the entered address, sends the invitation, then moves on.
 * Callers set HeaderTitle, ShowInviteOtherAccountsControls and InviteMemberMode before the view
 * appears, because ViewWillAppear reads them through LayoutControls. Next runs Validate, which
 * writes the address and role into the shared AppManager cache, and then AddMember, which reads
 * that cache. Only when both succeed is the member-list event raised and the next page shown.
 */
using System;

using Foundation;
using AppKit;
using WELVAVIA.X;

namespace WELVAVIA.Mac
{
	public partial class CreateSyncFolderPage3ViewController : NSViewController
	{
		#region Public methods

		public CreateSyncFolderPage3ViewController (IntPtr handle) : base (handle)
		{
		}

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();

			// called after the view has been loaded and initialized from the xib resource

			InviteOwnPCsCheckbox.Activated += (object sender, EventArgs e) => {
				// Re-checks the box on every click, so this option cannot be turned off.
				InviteOwnPCsCheckbox.State = NSCellStateValue.On;
			};
			// In invite-member mode the box is forced back on; in every case the layout is redone
			// so the email and role controls follow the new state.
			InviteOtherAccountsCheckbox.Activated += (object sender, EventArgs e) => {
				if (InviteMemberMode)
				{
					InviteOtherAccountsCheckbox.State = NSCellStateValue.On;
				}
				LayoutControls ();
			};
		}

		public string HeaderTitle;
		public bool ShowInviteOtherAccountsControls;
		public bool InviteMemberMode;

		#endregion


		#region Public methods

		public override void ViewWillAppear ()
		{
			base.ViewWillAppear ();

			LayoutControls ();
		}

		#endregion


		#region Private methods

		/// <summary>
		/// Later rules win. Invite-member mode checks the box. A personal license then unchecks and
		/// hides it and clears ShowInviteOtherAccountsControls. If that field is still set, it
		/// checks the box again. Example: InviteMemberMode with a personal license ends with the
		/// box off and hidden.
		/// </summary>
		void LayoutControls ()
		{
			if (!string.IsNullOrEmpty(HeaderTitle))
			{
				HeaderTitleLabel.StringValue = HeaderTitle;
			}
			if (InviteMemberMode)
			{
				Step1TitleLabel.Hidden = true;
				Step2TitleLabel.Hidden = true;
				InviteOtherAccountsCheckbox.State = NSCellStateValue.On;
			}
			if (AppManager.Instance.License.IsPersonal)
			{
				ShowInviteOtherAccountsControls = false;
				InviteOtherAccountsCheckbox.State = NSCellStateValue.Off;
				InviteOtherAccountsCheckbox.Hidden = true;
				InviteOtherAccountsText.Hidden = true;
			}
			if (ShowInviteOtherAccountsControls)
			{
				InviteOtherAccountsCheckbox.State = NSCellStateValue.On;
			}
			// The email and role controls are visible only while the box is checked.
			var hidden = InviteOtherAccountsCheckbox.State == NSCellStateValue.Off;

			EmailAddressLabel.Hidden = hidden;
			EmailAddressText.Hidden = hidden;
			EmailSendImage.Hidden = hidden;
			EmailSendCheckbox.Hidden = hidden;
			AssignRoleLabel.Hidden = hidden;
			AssignRolePopUpButton.Hidden = hidden;

			// The list is rebuilt on each layout, so repeated calls do not pile up duplicate
			// items.
			AssignRolePopUpButton.RemoveAllItems ();

			// Kept so that Validate can map the popup's selected index to the role at the same
			// position.
			invitableRoles = AppManager.Instance.RightManagement.GetInvitableRoles ();

			foreach(var role in invitableRoles)
			{
				AssignRolePopUpButton.AddItem(AppManager.Instance.RightManagement.GetRoleAsString((Role)role));
			}
		}

		object[] invitableRoles;

		/// <summary>
		/// Fails only when the box is checked and the address is not an email address. On success
		/// with the box checked, the cached invitee and role lists are replaced by the single
		/// entered address and chosen role.
		/// </summary>
		bool Validate()
		{
			if (InviteOtherAccountsCheckbox.State == NSCellStateValue.On)
			{
				if (!Utilities.IsEmailAddress(EmailAddressText.StringValue))
				{
					var msg = L8n.LocalizedString("Key_InvalidEmailAddress");

					AppManager.Instance.ShowMessage(msg, null, false, null, null, null);

					SetFocus (EmailAddressText);

					return false;
				}
				AppManager.Instance.CacheGeneral.usersToInvite.Clear();
				AppManager.Instance.CacheGeneral.usersToInvite.Add(EmailAddressText.StringValue);
				AppManager.Instance.CacheGeneral.usersRole.Clear();
				AppManager.Instance.CacheGeneral.usersRole.Add((Role)invitableRoles[AssignRolePopUpButton.IndexOfSelectedItem]);
			}

			return true;
		}

		void SetFocus(NSTextField textField)
		{
			textField.SelectText (this);
			textField.CurrentEditor.SelectedRange = new NSRange (textField.StringValue.Length, 0);
		}

		/// <summary>
		/// Returns true at once when no invite is requested. Network type 0 is checked against the
		/// OL peer limit and any other type against the FS limit; a count of -1 skips the check.
		/// Example: 3 existing peers plus 1 invitee with a maximum of 3 gives 4 &gt; 3, so a
		/// warning is shown and the result is false.
		/// </summary>
		bool AddMember()
		{
			var existingPeers = 0;
			var cancel = false;
			var isError = false;
			var inviteErrorID = ErrorIO.ID.OK;

			if (InviteOtherAccountsCheckbox.State == NSCellStateValue.Off)
			{
				return true;
			}

			if (AppManager.Instance.CacheGeneral.usersToInvite != null)
			{
				if (AppManager.Instance.CacheGeneral.networkCopy.Type == 0)
				{
					existingPeers = AppManager.Instance.License.PeersOfOLNetwork(AppManager.Instance.CacheGeneral.networkCopy.ID);
					if (existingPeers != -1 && existingPeers + AppManager.Instance.CacheGeneral.usersToInvite.Count > AppManager.Instance.License.MaxOLPeers)
					{
						var msg = L8n.LocalizedString("Key_LicenseWarningOLPeersExceeded");

						msg = msg.Replace("#maxNumber#", AppManager.Instance.License.MaxOLPeers.ToString());
						msg = msg.Replace("#existingNumber#", existingPeers.ToString());

						AppManager.Instance.ShowMessage(msg, null, false, null, null, null);

						cancel = true;
					}
				}
				else
				{
					existingPeers = AppManager.Instance.License.PeersOfFSNetwork(AppManager.Instance.CacheGeneral.networkCopy.ID);
					if (existingPeers != -1 && existingPeers + AppManager.Instance.CacheGeneral.usersToInvite.Count > AppManager.Instance.License.MaxFSPeers)
					{
						var msg = L8n.LocalizedString("Key_LicenseWarningFSPeersExceeded");

						msg = msg.Replace("#maxNumber#", AppManager.Instance.License.MaxFSPeers.ToString());
						msg = msg.Replace("#existingNumber#", existingPeers.ToString());

						AppManager.Instance.ShowMessage(msg, null, false, null, null, null);

						cancel = true;
					}
				}
			}

			// Invitations are sent only for non-zero network types; addresses reported back in
			// invalidInviteeEmails are then removed from usersToInvite, leaving only those that
			// went through.
			if (AppManager.Instance.CacheGeneral.usersToInvite != null && AppManager.Instance.CacheGeneral.networkCopy.Type != 0)
			{
				inviteErrorID = AppManager.Instance.InviteUsersToFSNetwork(
					AppManager.Instance.CacheGeneral.networkCopy.ID,
					AppManager.Instance.CacheGeneral.usersToInvite,
					AppManager.Instance.CacheGeneral.usersRole,
					AppManager.Instance.CacheGeneral.invalidInviteeEmails);

				if (inviteErrorID != ErrorIO.ID.OK)
				{
					isError = true;
				}
				if (AppManager.Instance.CacheGeneral.invalidInviteeEmails != null && AppManager.Instance.CacheGeneral.invalidInviteeEmails.Count > 0)
				{
					var list2 = new System.Collections.ArrayList(AppManager.Instance.CacheGeneral.invalidInviteeEmails);

					foreach(var str1 in list2)
					{
						foreach(var str2 in AppManager.Instance.CacheGeneral.invalidInviteeEmails)
						{
							if (str1.Equals(str2))
							{
								AppManager.Instance.CacheGeneral.usersToInvite.Remove (str1);
							}
						}
					}
				}
			}

			if (!cancel && !isError)
			{
				if (AppManager.Instance.CacheGeneral.networkCopy.Type != 0)
				{
					AppManager.Instance.InsertStat("createFsSuccess", "true");
					AppManager.Instance.SaveStats();
				}
			}
			else if (isError)
			{
				// A delivery failure lists the rejected addresses and, if any remain, the invited
				// ones; other errors only record a failure stat.
				if (inviteErrorID == ErrorIO.ID.InvitationFailed)
				{
					var usersToInviteList = string.Empty;
					var failedUsersList = string.Empty;

					foreach (var str in AppManager.Instance.CacheGeneral.usersToInvite)
					{
						usersToInviteList += str + "\n";
					}
					foreach (var str in AppManager.Instance.CacheGeneral.invalidInviteeEmails)
					{
						failedUsersList += str + "\n";
					}

					var msg1 = L8n.LocalizedString("Key_UndeliverableInviteeEmail");
					var msg2 = L8n.LocalizedString("Key_SuccessfulInviteSent");
					var msg = string.Empty;

					msg = msg1 + "\n\n" + failedUsersList;
					if (usersToInviteList.Length > 0)
					{
						msg = msg + "\n\n" + msg2 + "\n\n" + usersToInviteList;
					}

					AppManager.Instance.ShowMessage(msg, null, false, null, null, null);
				}
				else
				{
					if (AppManager.Instance.CacheGeneral.networkCopy.Type == 0)
						AppManager.Instance.InsertStat("createOlSuccess", "false");
					else
						AppManager.Instance.InsertStat("createFsSuccess", "false");

					AppManager.Instance.SaveStats();
				}
			}
			return !cancel && !isError;
		}

		partial void OnCancel(NSObject sender)
		{
            View.Window.Close();
        }

		/// <summary>
		/// Stops at the first failing step; the next page is page 4 normally and page 5 in
		/// invite-member mode.
		/// </summary>
		partial void OnNext(NSObject sender)
		{
			if (!Validate ())
				return;

			if (!AddMember ())
				return;

			AppManager.Instance.RaiseEventMemberListChanged ();

			if (!InviteMemberMode)
			{
				PerformSegue ("CreateSyncFolderPage3ToPage4Segue", this);
			}
			else
			{
				PerformSegue ("CreateSyncFolderPage3ToPage5Segue", this);
			}
		}

		#endregion
	}
}
