/*
 * Fills the license window from the license state when its view loads. The progress bar shows days
 * passed out of the license length. An expired license shows synchronization statistics and
 * disables the keep-testing button; otherwise promotional texts and a day counter appear. A
 * visibility flag on AppManager is raised while the view is on screen, and the buy button opens a
 * localized URL.
 */
using System;
using System.Collections;
using WELVAVIA;
using Foundation;
using AppKit;

namespace WELVAVIA.Mac
{
	public partial class LicenseInformationNewViewController : NSViewController
	{
		#region Constructors
		public LicenseInformationNewViewController (IntPtr handle) : base (handle)
		{
		}
		#endregion

		#region View was loaded
		public override void ViewDidLoad()
        {
			base.ViewDidLoad();

			// Set default trial period progressbar
			int maxDays = AppManager.Instance.License.Length;
			int daysLeft = AppManager.Instance.License.DaysLeft;
			// Counts the current day as passed: Length 30 with DaysLeft 30 gives 1, and with
			// DaysLeft 10 gives 21.
			int daysPassed = maxDays - daysLeft + 1;
					
			this.TrialPeriodProgress.MaxValue = maxDays;
			this.TrialPeriodProgress.DoubleValue = daysPassed;

			if(AppManager.Instance.LicenseInfo.IsExpired()) {

				LicenseDescriptionLabel.StringValue = L8n.LocalizedString("Key_YourFreeTrialPeriodHasExpired");

				// Get the statistics count from synchronization
				Hashtable statistics = AppManager.Instance.GetStatistics();
				
				string filesCount = "";
				string numberOfOlItems = "";
				string numberOfOlFolders = "";
				string numberOfNetworks = "";
				string numberOfPeers = "";				
				string caption = "";

				long filesSize = 0;
				
				// Any missing key leaves its text empty, so the placeholders below are replaced
				// with empty strings.
				if (statistics != null && statistics.Count > 0) {
					if(statistics.ContainsKey("FilesCount")) { 
						filesCount = statistics["FilesCount"].ToString(); 
					}
					if(statistics.ContainsKey("OLElementsCount")) { 
						numberOfOlItems = statistics["OLElementsCount"].ToString(); 
					}
					if(statistics.ContainsKey("NetworksCount")) {
						numberOfNetworks = statistics["NetworksCount"].ToString(); 
					}
					if(statistics.ContainsKey("AllPeersCount")) { 
						numberOfPeers = statistics["AllPeersCount"].ToString(); 
					}
					if(statistics.ContainsKey("OLFoldersCount")) { 
						numberOfOlFolders = statistics["OLFoldersCount"].ToString(); 
					}

					if(statistics.ContainsKey("FilesSize")) { 
						// Unboxing as long throws unless the stored value is an Int64.
						filesSize = (long)statistics["FilesSize"]; 

						// Decimal units with integer division: 2,500,000,000 bytes becomes 2500
						// MB, then 2 GB. Under 1,000,000 bytes the size becomes 0, so the size
						// suffix is left off below.
						if(filesSize > 0) {
							filesSize = filesSize/1000000;
							caption = filesSize.ToString() + " MB";
						}
						if(filesSize > 1000) {
							filesSize = filesSize/1000;
							caption = filesSize.ToString() + " GB";
						}
					}
				}
				Label1.StringValue = L8n.LocalizedString("Key_CountFilesSynchronized").Replace("#filesCount#", filesCount);
				if(filesSize > 0) {
					Label1.StringValue = (L8n.LocalizedString("Key_CountFilesSynchronized") + " (> #allFilesSize#)").Replace("#filesCount#", filesCount).Replace("#allFilesSize#", caption);
				}   
				Label2.StringValue = L8n.LocalizedString("Key_CountOutlookItemsSynchronised").Replace("#olItemsCount#", numberOfOlItems).Replace("#olFoldersCount#", numberOfOlFolders);
				Label3.StringValue = L8n.LocalizedString("Key_SyncNetworksTotal").Replace("#networksCount#", numberOfNetworks).Replace("#allPeersCount#", numberOfPeers); 

				// The expiry notice is drawn in red through an attributed string.
				TestTimeLabel.AttributedStringValue = new NSAttributedString(L8n.LocalizedString("Key_TrialPeriodExpired"), null, NSColor.Red);

				// Once expired, the keep-testing path is closed and only the buy button stays
				// active.
				KeepTestingButton.Enabled = false;
			}
			else {
				LicenseDescriptionLabel.StringValue = L8n.LocalizedString("Key_MoreThanThousandsOfUsers");
				Label1.StringValue = L8n.LocalizedString("Key_SynchronizeOtherData"); 
				Label2.StringValue = L8n.LocalizedString("Key_SynchronizeOutlookData");
				Label3.StringValue = L8n.LocalizedString("Key_ExchangeDataWithOthers");
				// Test days text
				string dayState = L8n.LocalizedString("Key_DayStatus");
				// Key_DayStatus carries #number1# and #number2#, here the days passed and the
				// total, e.g. 21 and 30.
				dayState = dayState.Replace("#number1#", daysPassed.ToString());
				dayState = dayState.Replace("#number2#", maxDays.ToString());
				TestTimeLabel.StringValue = L8n.LocalizedString("Key_Testtime") + " " + dayState;
			}
        }
		#endregion

		#region View Will Appear
		public override void ViewWillAppear()
        {
			base.ViewWillAppear();

			// Set on appear and cleared on disappear, so the flag tracks whether this view is
			// showing.
			AppManager.Instance.LicenseNewWindowVisible = true;
		}
		#endregion

		#region View Did Disappear
		public override void ViewDidDisappear()
        {
			base.ViewDidDisappear();

			AppManager.Instance.LicenseNewWindowVisible = false;
		}
		#endregion

		#region Actions
		#region Buy License
		/// <summary>
		/// Shows website to buy a license.
		/// </summary>
		/// <param name="sender">Sender.</param>
		partial void OnBuy (Foundation.NSObject sender)
		{
			// The URL text comes from the localized strings, so each language can point to its own
			// page.
			NSUrl targetUrl = new NSUrl(L8n.LocalizedString("Key_URLLicenceInfoButtonBuy"));
			NSWorkspace.SharedWorkspace.OpenUrl(targetUrl);
		}
		#endregion

		#region Keep testing
		partial void OnKeepTesting(NSObject sender) {
			// Closes the window without changing license state.
			View.Window.Close();
		}
		#endregion
		#endregion
	}
}
