using Foundation;

namespace WELVAVIA.Mac
{
	[Register ("LicenseInformationNewViewController")]
	partial class LicenseInformationNewViewController
	{
		[Outlet]
		AppKit.NSButton KeepTestingButton { get; set; }

		[Outlet]
		AppKit.NSTextField Label1 { get; set; }

		[Outlet]
		AppKit.NSTextField Label2 { get; set; }

		[Outlet]
		AppKit.NSTextField Label3 { get; set; }

		[Outlet]
		AppKit.NSTextField LicenseDescriptionLabel { get; set; }

		[Outlet]
		AppKit.NSTextField TestTimeLabel { get; set; }

		[Outlet]
		AppKit.NSProgressIndicator TrialPeriodProgress { get; set; }

		[Action ("OnBuy:")]
		partial void OnBuy (Foundation.NSObject sender);

		[Action ("OnKeepTesting:")]
		partial void OnKeepTesting (Foundation.NSObject sender);
		
		void ReleaseDesignerOutlets ()
		{
			if (KeepTestingButton != null) {
				KeepTestingButton.Dispose ();
				KeepTestingButton = null;
			}

			if (Label1 != null) {
				Label1.Dispose ();
				Label1 = null;
			}

			if (Label2 != null) {
				Label2.Dispose ();
				Label2 = null;
			}

			if (Label3 != null) {
				Label3.Dispose ();
				Label3 = null;
			}

			if (LicenseDescriptionLabel != null) {
				LicenseDescriptionLabel.Dispose ();
				LicenseDescriptionLabel = null;
			}

			if (TestTimeLabel != null) {
				TestTimeLabel.Dispose ();
				TestTimeLabel = null;
			}

			if (TrialPeriodProgress != null) {
				TrialPeriodProgress.Dispose ();
				TrialPeriodProgress = null;
			}
		}
	}
}
