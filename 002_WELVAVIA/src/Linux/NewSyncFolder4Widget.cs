/*
 * Presents the invite options page: a checked own-devices option that cannot be changed, plus an
 * optional invite-others section with an e-mail entry and a role combo box. The constructor builds
 * the widgets and then swaps in localized texts. Toggling the invite-others box shows or hides
 * that section. Toggling and e-mail edits both raise PageValid, so a subscriber learns whether the
 * input is acceptable. The owner reads the choices through the three properties and can shape the
 * page with SetInviteeRoles, EnableInviteOtherUsers or HideInviteOtherUsersControls.
 */
using System;
using System.Collections.Generic;
using Gtk;

namespace WELVAVIA.Linux
{
	[System.ComponentModel.ToolboxItem(true)]
	public partial class NewSyncFolder4Widget : Gtk.Bin
	{
		public event PageValidHandler PageValid;
		public delegate void PageValidHandler(bool pageValid);

		public bool IsInviteOtherUsersEnabled 
		{ 
			get
			{
				return this.checkbuttonInviteOthers.Active;
			}
		}
		public string InviteeEmail
		{
			get
			{
				return this.entryEmail.Text;
			}
		}
		public int SelectedRoleIndex 
		{
			get
			{
				// GTK returns -1 when no row is selected, for example before SetInviteeRoles fills
				// the list.
				return this.comboboxRole.Active;
			}
		}

		public NewSyncFolder4Widget() {
			// Build must run first because it creates every widget that Translate and the handlers
			// touch.
			this.Build();
			this.Translate();
		}
	
		private void Translate()
		{
			this.checkbuttonInviteOwnDevices.Label = L8n.LocalizedString("Key_InviteOwnPCs");
			this.labelInviteOwnDevicesDescription.Text = L8n.LocalizedString("Key_InviteHeaderSFolder");
			this.checkbuttonInviteOthers.Label = L8n.LocalizedString("Key_InviteNow");
			this.labelInviteOthersDescription.Text = L8n.LocalizedString("Key_EnterEmailSFolderInvite");
			this.labelEmail.UseMarkup = true;
			this.labelEmail.Markup = string.Format("<b>{0}</b>", L8n.LocalizedString("Key_Email"));
			this.labelRole.UseMarkup = true;
			this.labelRole.Markup = string.Format("<b>{0}</b>", L8n.LocalizedString("Key_Role"));
		}

		protected void OnCheckbuttonInviteOthersToggled(object sender, System.EventArgs e)
		{
			bool active = this.checkbuttonInviteOthers.Active;
			this.labelInviteOthersDescription.Visible = active;
			this.labelEmail.Visible = active;
			this.labelRole.Visible = active;
			this.entryEmail.Visible = active;
			this.comboboxRole.Visible = active;
			this.RaisePageValidEvent();
		}
		protected override void OnShown()
		{
			base.OnShown();
			// Build ends with ShowAll, which makes the invite-others section visible even while
			// its box is unchecked; this call brings visibility back in line with the check box
			// whenever the page is shown.
			this.OnCheckbuttonInviteOthersToggled(this, null);
		}

		private void RaisePageValidEvent()
		{
			bool pageValid = false;

			// Valid when invite-others is off, or when it is on and the e-mail has more than three
			// characters: "a@b" (3) fails and "a@bc" (4) passes.
			if (!this.checkbuttonInviteOthers.Active || this.checkbuttonInviteOthers.Active && this.entryEmail.Text.Length > 3)
			{
				pageValid = true;
			}

			if (this.PageValid != null)
			{
				this.PageValid(pageValid);
			}
		}

		protected void OnEntryEmailChanged(object sender, System.EventArgs e)
		{
			this.RaisePageValidEvent();
		}

		public void HideInviteOtherUsersControls()
		{
			this.checkbuttonInviteOthers.Visible = false;
			this.labelInviteOthersDescription.Visible = false;
			this.labelEmail.Visible = false;
			this.labelRole.Visible = false;
			this.entryEmail.Visible = false;
			this.comboboxRole.Visible = false;
		}

		public void EnableInviteOtherUsers()
		{
			// Setting Active fires Toggled, which reveals the section and raises PageValid.
			this.checkbuttonInviteOthers.Active = true;
		}

		public void SetInviteeRoles(List<string> roles)
		{
			// A fresh store replaces any earlier rows, so repeated calls do not accumulate roles.
			ListStore roleStore = new ListStore(typeof(string));
			this.comboboxRole.Model = roleStore;

			foreach (var role in roles)
			{
				this.comboboxRole.AppendText(role);
			}

			this.comboboxRole.Active = 0;
		}
	}
}
