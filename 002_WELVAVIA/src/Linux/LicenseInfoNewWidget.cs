/*
 * Shows trial status as a progress bar and localized text, with buttons to enter a license, keep
 * testing or buy. UpdateControls reads the license length and days left to place the bar, then
 * picks one of two layouts. While the trial runs it shows the current day out of the total. Once
 * expired it fills the labels from usage statistics and disables the keep-testing button. The
 * enter-license and keep-testing clicks are passed on as events for the host to handle.
 */
using System;

using Gtk;

namespace WELVAVIA.Linux {

	[System.ComponentModel.ToolboxItem(true)]
	public partial class LicenseInfoNewWidget : Gtk.Bin {

		public LicenseInfoNewWidget() {
			Build ();
			Translate();
			UpdateControls();
		}

		public event EventHandler EnterLicenseClicked;
		public event EventHandler KeepTestingClicked;

		#region Private Functions

		private void Translate()  {
			this.buttonEnterLicense.Label = L8n.LocalizedString("Key_EnterLicense");
			this.buttonKeepTesting.Label = L8n.LocalizedString("Key_KeepTesting");
			this.buttonBuyNow.Label = L8n.LocalizedString("Key_BuyNow");
		}

		#endregion

		public void UpdateControls() {
			int length = AppManager.Instance.License.Length;
      int daysLeft = AppManager.Instance.License.DaysLeft;
      // Day number is 1-based: with length 30 and 30 days left it is day 1 (fraction 1/30); with 0
      // days left it is day 31.
      int currentTrialDay = length - daysLeft + 1;
      double percentageValue = (Convert.ToDouble(currentTrialDay) / Convert.ToDouble(length));
      // Clamps the fraction to the 0–1 range a progress bar accepts, so day 31 of 30 shows a full
      // bar.
      if (percentageValue > 1.0) {
        percentageValue = 1.0;
      } else if (percentageValue < 0) {
        percentageValue = 0.0;
      }
      this.progressbarDays.Fraction = percentageValue;

      if (AppManager.Instance.LicenseInfo.IsExpired()) {
        // Expired
				this.labelDescription.Text = L8n.LocalizedString("Key_YourFreeTrialPeriodHasExpired");

				System.Collections.Hashtable stats = AppManager.Instance.GetStatistics();
				string filesCount = string.Empty;
				string olItemsCount = string.Empty;
				string networksCount = string.Empty;
				string allPeersCount = string.Empty;
				string olFoldersCount = string.Empty;
        string allFilesSize = string.Empty;
        long allFilesSizeInMB = 0;
				// Any statistic that is missing keeps an empty string, which is then put into its
				// placeholder as blank text.
				if (stats != null && stats.Count > 0) {
					if (stats.ContainsKey("FilesCount")) {
          	filesCount = stats["FilesCount"].ToString();
					}
					if (stats.ContainsKey("OLElementsCount")) {
          	olItemsCount = stats["OLElementsCount"].ToString();
					}
					if (stats.ContainsKey("NetworksCount")) {
          	networksCount = stats["NetworksCount"].ToString();
					}
					if (stats.ContainsKey("AllPeersCount")) {
          	allPeersCount = stats["AllPeersCount"].ToString();
					}
					if (stats.ContainsKey("OLFoldersCount")) {
          	olFoldersCount = stats["OLFoldersCount"].ToString();
					}
					if (stats.ContainsKey("FilesSize")) {
						// The stored value must be a boxed long, or the unboxing cast throws.
						allFilesSizeInMB = (long)stats["FilesSize"];
            if (allFilesSizeInMB > 0) {
		          // Integer division by decimal units: 2,500,000,000 bytes gives 2500 MB, which
		          // passes 1000 and becomes 2 GB; 999,999 bytes gives 0, so no size text is set.
		          allFilesSizeInMB = allFilesSizeInMB / 1000000;
		          allFilesSize = allFilesSizeInMB.ToString() + " MB";
		          if (allFilesSizeInMB > 1000) {
		            allFilesSizeInMB = allFilesSizeInMB / 1000;
		            allFilesSize = allFilesSizeInMB.ToString() + " GB";
		          }
		        }
					}
				}

				this.labelInfo1.Text = L8n.LocalizedString("Key_CountFilesSynchronized").Replace("#filesCount#", filesCount);
				// The size suffix is added only when at least 1 MB was counted; otherwise the
				// plain file-count text from the line above stays.
				if (allFilesSizeInMB > 0) {
					this.labelInfo1.Text = (L8n.LocalizedString("Key_CountFilesSynchronized") + " (> #allFilesSize#)").Replace("#filesCount#", filesCount).Replace("#allFilesSize#", allFilesSize);
				}
				this.labelInfo2.Text = L8n.LocalizedString("Key_CountOutlookItemsSynchronised").Replace("#olItemsCount#", olItemsCount).Replace("#olFoldersCount#", olFoldersCount);
				this.labelInfo3.Text = L8n.LocalizedString("Key_SyncNetworksTotal").Replace("#networksCount#", networksCount).Replace("#allPeersCount#", allPeersCount);
				this.progressbarDays.Text = L8n.LocalizedString("Key_TrialPeriodExpired");

				// Once the trial has expired, keep-testing is turned off so only entering or
				// buying a license remains.
				this.buttonKeepTesting.Sensitive = false;
      } else {
        // Trial 
				this.labelDescription.Text = L8n.LocalizedString("Key_MoreThanThousandsOfUsers");
				this.labelInfo1.Text = L8n.LocalizedString("Key_SynchronizeOtherData");
				this.labelInfo2.Text = L8n.LocalizedString("Key_SynchronizeOutlookData");
				this.labelInfo3.Text = L8n.LocalizedString("Key_ExchangeDataWithOthers");

      	// The day-status template takes the current day and the total length for its two
      	// placeholders.
      	var s = L8n.LocalizedString("Key_DayStatus");
		    s = s.Replace("#number1#", currentTrialDay.ToString());
		    s = s.Replace("#number2#", length.ToString());
		    this.progressbarDays.Text = L8n.LocalizedString("Key_Testtime") + " " + s;
			}
		}//end UpdateControls

		protected void OnButtonEnterLicenseClicked(object sender, EventArgs e) {
			if (this.EnterLicenseClicked != null) {
				this.EnterLicenseClicked(sender, e);
			}
		}

		protected void OnButtonKeepTestingClicked(object sender, EventArgs e) {
			if (this.KeepTestingClicked != null) {
				this.KeepTestingClicked(sender, e);
			}
		}

			protected void OnButtonBuyNowClicked(object sender, EventArgs e) {
				System.Diagnostics.Process.Start("xdg-open", L8n.LocalizedString("Key_URLLicenceInfoButtonBuy"));
			}

  }
}
