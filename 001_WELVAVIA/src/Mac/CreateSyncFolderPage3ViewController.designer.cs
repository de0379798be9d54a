#pragma warning disable 1591

namespace WELVAVIA.Mac
{
	[Foundation.Register ("CreateSyncFolderPage3ViewController")]
	partial class CreateSyncFolderPage3ViewController
	{
		[Foundation.Outlet]
		AppKit.NSTextField AssignRoleLabel { get; set; }

		[Foundation.Outlet]
		AppKit.NSPopUpButton AssignRolePopUpButton { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField EmailAddressLabel { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField EmailAddressText { get; set; }

		[Foundation.Outlet]
		AppKit.NSButton EmailSendCheckbox { get; set; }

		[Foundation.Outlet]
		AppKit.NSImageView EmailSendImage { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField HeaderTitleLabel { get; set; }

		[Foundation.Outlet]
		AppKit.NSButton InviteOtherAccountsCheckbox { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField InviteOtherAccountsText { get; set; }

		[Foundation.Outlet]
		AppKit.NSButton InviteOwnPCsCheckbox { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField Step1TitleLabel { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField Step2TitleLabel { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField Step3TitleLabel { get; set; }

		[Foundation.Action ("OnCancel:")]
		partial void OnCancel (Foundation.NSObject sender);

		[Foundation.Action ("OnNext:")]
		partial void OnNext (Foundation.NSObject sender);
		
		void ReleaseDesignerOutlets ()
		{
			if (AssignRoleLabel != null) {
				AssignRoleLabel.Dispose ();
				AssignRoleLabel = null;
			}
			if (AssignRolePopUpButton != null) {
				AssignRolePopUpButton.Dispose ();
				AssignRolePopUpButton = null;
			}
			if (EmailAddressLabel != null) {
				EmailAddressLabel.Dispose ();
				EmailAddressLabel = null;
			}
			if (EmailAddressText != null) {
				EmailAddressText.Dispose ();
				EmailAddressText = null;
			}
			if (EmailSendCheckbox != null) {
				EmailSendCheckbox.Dispose ();
				EmailSendCheckbox = null;
			}
			if (EmailSendImage != null) {
				EmailSendImage.Dispose ();
				EmailSendImage = null;
			}
			if (HeaderTitleLabel != null) {
				HeaderTitleLabel.Dispose ();
				HeaderTitleLabel = null;
			}
			if (InviteOtherAccountsCheckbox != null) {
				InviteOtherAccountsCheckbox.Dispose ();
				InviteOtherAccountsCheckbox = null;
			}
			if (InviteOtherAccountsText != null) {
				InviteOtherAccountsText.Dispose ();
				InviteOtherAccountsText = null;
			}
			if (InviteOwnPCsCheckbox != null) {
				InviteOwnPCsCheckbox.Dispose ();
				InviteOwnPCsCheckbox = null;
			}
			if (Step1TitleLabel != null) {
				Step1TitleLabel.Dispose ();
				Step1TitleLabel = null;
			}
			if (Step2TitleLabel != null) {
				Step2TitleLabel.Dispose ();
				Step2TitleLabel = null;
			}
			if (Step3TitleLabel != null) {
				Step3TitleLabel.Dispose ();
				Step3TitleLabel = null;
			}
		}
	}
}
