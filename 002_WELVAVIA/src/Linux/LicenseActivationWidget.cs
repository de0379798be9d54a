/*
 * Lets the user enter and activate a license key, and reports the result. The constructor fills
 * the key field from the current license. On success it refreshes edition-dependent state and then
 * raises CloseClicked so the host can dismiss the widget. On failure it stops syncing and shows
 * the error text. A buy button opens a localized purchase address.
 */
using System;

using Gtk;

namespace WELVAVIA.Linux {

	[System.ComponentModel.ToolboxItem(true)]
	public partial class LicenseActivationWidget : Gtk.Bin {

		public LicenseActivationWidget() {
			Build();
			Translate();

			// Pre-fills the key field so activating without edits re-submits the current license
			// key.
			this.entryLicenseKey.Text = AppManager.Instance.License.LicenseKey;
		}

		/// <summary>
		/// Raised by both Cancel and a successful activation, so the host needs only this one event
		/// to remove the widget.
		/// </summary>
		public event EventHandler CloseClicked;

		#region Private Functions

		private void Translate() {
			this.labelActiveLicense.UseMarkup = true;
			this.labelActiveLicense.Markup = string.Format("<b>{0}</b>", L8n.LocalizedString("Key_ActivateDescription1"));

			this.labelDescription.Text = L8n.LocalizedString("Key_ChangeLicenseDescription");

			this.labelBuyLicense.UseMarkup = true;
			this.labelBuyLicense.Markup = string.Format("<b>{0}</b>", L8n.LocalizedString("Key_BuyMore"));

			this.labelBuyLicenseDescription.Text = L8n.LocalizedString("Key_LicenseAskForPurchase");
			this.buttonBuy.Label = L8n.LocalizedString("Key_LicenseButtonBuy");
			this.buttonActivate.Label = L8n.LocalizedString("Key_LicenseButtonActivate");
			this.buttonClose.Label = L8n.LocalizedString("Key_Cancel");
		}

		#endregion


			protected void OnButtonCloseClicked(object sender, EventArgs e) {
				if (this.CloseClicked != null) {
					this.CloseClicked(sender, e);
				}
			}

			protected void OnButtonActivateClicked(object sender, EventArgs e) {
				// Activation is attempted with the raw entry text, and only ErrorIO.ID.OK counts
				// as success.
				ErrorIO.ID err = AppManager.Instance.ActivateLicense(this.entryLicenseKey.Text);
				if (err == ErrorIO.ID.OK) {
					AppManager.Instance.RaiseEventEditionChanged();
					AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_LicenseActivateSuccessful"), null, false, null);

					// Takes the edition from the freshly activated license info before the
					// restriction and show-license checks run on it.
					AppManager.Instance.LicenseLogic.Edition = AppManager.Instance.LicenseInfo.CurrentEdition;
					AppManager.Instance.LicenseLogic.CheckLicenseRestrictions();
					AppManager.Instance.LicenseLogic.CheckForShowLicense();

					// Closing comes last, after the success message and license checks.
					if (this.CloseClicked != null) {
						this.CloseClicked(sender, e);
					}
				}
				else {
					// Any failed activation also stops syncing.
					AppManager.Instance.StopSyncing();
					// The LicenseDifferentProduct case is shown to the user with the
					// LicenseWrongProduct message text.
					if (err == ErrorIO.ID.LicenseDifferentProduct) {
						err = ErrorIO.ID.LicenseWrongProduct;
					}
					AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(err), null, false, null);
				}
			}

			protected void OnButtonBuyClicked(object sender, EventArgs e) {
				// xdg-open hands the localized purchase address to the desktop's default handler.
				System.Diagnostics.Process.Start("xdg-open", L8n.LocalizedString("Key_URLLicenceInfoButtonBuy"));
			}

    }
}
