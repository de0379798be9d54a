/*
 * Drives the license key entry window. It shows the current key and, while on screen, raises
 * visibility flags on the app manager. On OK it activates the entered key, then either refreshes
 * the edition and license checks or reports the error and refocuses the field.
 */
using System;
using System.Linq;
using Foundation;
using AppKit;
using CoreAnimation;
using CoreGraphics;

namespace WELVAVIA.Mac
{
	[Register("LicenseActivationViewController")]
    public class LicenseActivationViewController : NSViewController
    {
		#region Outlets
		[Outlet]
		NSTextField LicenseKeyText { get; set; }

		[Outlet]
		NSProgressIndicator ProgressIndicator { get; set; }
		#endregion

		#region Constructors

        // Called when created from unmanaged code
        public LicenseActivationViewController (IntPtr handle) : base (handle)
        {
        }
        #endregion

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

			LicenseKeyText.Cell.UsesSingleLineMode = true;
			LicenseKeyText.StringValue = AppManager.Instance.License.LicenseKey;

			ProgressIndicator.Hidden = true;
		}

		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();
			AppManager.Instance.LicenseWindowVisible = true;
			AppManager.Instance.LicenseNewWindowVisible = true;

			SetFocus(LicenseKeyText);
		}

		public override void ViewDidDisappear ()
		{
			base.ViewDidDisappear ();
			AppManager.Instance.LicenseWindowVisible = false;
			AppManager.Instance.LicenseNewWindowVisible = false;
		}
		private void SetFocus(NSTextField textField)
		{
			textField.SelectText(this);
			// SelectText selects the field and gives it a field editor; collapsing the range to
			// the end puts the caret after the key, so the next keystroke does not replace it.
			textField.CurrentEditor.SelectedRange = new NSRange(textField.StringValue.Length, 0);
		}

		#region Event Handlers

		#region AddLicense Window

		[Action("OnBuy:")]
		void OnBuy(NSObject sender)
		{
			var licenseURL = new NSUrl(L8n.LocalizedString("Key_URLLicenceInfoButtonBuy"));
			NSWorkspace.SharedWorkspace.OpenUrl(licenseURL);
		}

		[Action("OnCancel:")]
		void OnCancel(NSObject sender)
		{
			View.Window.Close ();
		}

		[Action("OnOK:")]
		void OnOK(NSObject sender)
		{
			// Activation runs synchronously on this thread, so the indicator is shown just before
			// the call and hidden right after it.
			ProgressIndicator.Hidden = false; ;
			View.NeedsDisplay = true;
			ProgressIndicator.StartAnimation(this);
			ErrorIO.ID result = AppManager.Instance.ActivateLicense (LicenseKeyText.StringValue);;
			ProgressIndicator.StopAnimation(this);
			ProgressIndicator.Hidden = true;
			if (result == ErrorIO.ID.Success)
			{
				// The edition is applied to the license logic only after the success message and
				// the close. Restrictions and the license prompt are then checked again against
				// that edition.
				AppManager.Instance.RaiseEditionChanged();
				AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_LicenseActivateSuccessful"), null, false, null, null, null);
				View.Window.Close();
				AppManager.Instance.LicenseLogic.Edition = AppManager.Instance.LicenseInfo.CurrentEdition;
				AppManager.Instance.LicenseLogic.CheckLicenseRestrictions();
				AppManager.Instance.LicenseLogic.CheckForShowLicense();
			}
			else
			{
				// On failure syncing stops, and a different-product result is reported with the
				// wrong-product message text.
				AppManager.Instance.StopSyncing();
				if (result == ErrorIO.ID.LicenseDifferentProduct)
				{
					result = ErrorIO.ID.LicenseWrongProduct;
				}
				AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(result), null, false, null, null, null);
				// Focus returns to the key field so the entry can be corrected.
				SetFocus(LicenseKeyText);
			}
		}

		#endregion
		#endregion

		void ReleaseDesignerOutlets()
		{
			if (LicenseKeyText != null)
			{
				LicenseKeyText.Dispose();
				LicenseKeyText = null;
			}

			if (ProgressIndicator != null)
			{
				ProgressIndicator.Dispose();
				ProgressIndicator = null;
			}
		}
    }
}
