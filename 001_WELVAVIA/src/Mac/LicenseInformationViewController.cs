/*
 * Shows the edition, the remaining days and a description for the current license. The static Mode
 * and LicenseDescription must be set before the view loads, because ViewDidLoad reads them once.
 * LimitsExceeded shows the supplied description; Information shows a fixed localized text.
 */
using System;
using System.ComponentModel;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WELVAVIA.Mac
{
	[Register("LicenseInformationViewController")]
	public class LicenseInformationViewController : NSViewController
	{
	public enum ViewMode { Information, LimitsExceeded }
	public static ViewMode Mode;
	public static string LicenseDescription;

		#region Outlets
		[Outlet]
		NSTextField DaysRemainingText { get; set; }

		[Outlet]
		NSTextField DescriptionText { get; set; }

		[Outlet]
		NSTextField EditionText { get; set; }
		#endregion

	#region Constructors
		
        //Called when created from unmanaged code
        public LicenseInformationViewController (IntPtr handle) : base (handle)
		{
		}
		#endregion // Constructors

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			// Fill in license values
			var info = "\"";
			info += AppManager.Instance.License.EditionName;
			int days = AppManager.Instance.License.Length;
			int daysleft = AppManager.Instance.License.DaysLeft;
			// A trial with days left gets the localized trial suffix, and its #days# placeholder
			// is filled with the trial length. For example, edition Pro with a 30-day trial shows
			// the quoted name followed by the suffix containing 30.
			if (AppManager.Instance.License.IsTrial == true)
			{
				days = AppManager.Instance.License.DaysTrialExpiresAfter;
				if (daysleft > 0)
				{
					info = info + " (" + L8n.LocalizedString("Key_TrialEdition") + ")";
					info = info.Replace("#days#", days.ToString());
				}
			}
			info += "\"";
			EditionText.StringValue = info;
			// Zero or negative days left shows a red expired notice, saying synchronization will
			// not work, instead of the count.
			if (daysleft <= 0)
			{
				var expiredText = L8n.LocalizedString("Key_LicenseExpired");
				expiredText = expiredText + "\n(" + L8n.LocalizedString("Key_SynchronizationWillNotWork")+")";
				DaysRemainingText.AttributedStringValue = new NSAttributedString(expiredText, null, NSColor.Red);
			}
			else
			{
				DaysRemainingText.StringValue = daysleft.ToString();
			}
			if (Mode == ViewMode.LimitsExceeded)
			{
				// #EditionName# receives the quoted edition text built above; #quot# becomes an
				// apostrophe.
				DescriptionText.StringValue = LicenseDescription.Replace("#EditionName#", info).Replace("#quot#", "'");
			}
			else
			{
				DescriptionText.StringValue = L8n.LocalizedString("Key_ChangeLicenseInfo").Replace("#quot#", "'");
			}
		}

		public override void ViewWillAppear()
		{
			base.ViewWillAppear();
			// The flag is raised when the view is about to appear and cleared once it has
			// disappeared.
			AppManager.Instance.LicenseWindowVisible = true;
		}

		public override void ViewDidDisappear()
		{
			base.ViewDidDisappear();
			AppManager.Instance.LicenseWindowVisible = false;
		}

		#region Event Handlers
		#region Information Window

		[Action("OnOK:")]
		void OnOK(NSObject sender)
		{
			View.Window.Close();
		}
		#endregion // Information Window
		#endregion // Event Handlers

		void ReleaseDesignerOutlets()
		{
			if (DaysRemainingText != null)
			{
				DaysRemainingText.Dispose();
				DaysRemainingText = null;
			}

			if (EditionText != null)
			{
				EditionText.Dispose();
				EditionText = null;
			}

			if (DescriptionText != null)
			{
				DescriptionText.Dispose();
				DescriptionText = null;
			}
		}
	}
}
