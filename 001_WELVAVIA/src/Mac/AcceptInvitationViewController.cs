/*
 * Shows the details of a pending network invitation before the user accepts it. A caller must
 * place the network in the static Network field before the view appears. ViewWillAppear then fills
 * in the network name and the inviter. When a quota is set, it also shows the quota, the current
 * folder size and the warning percentage; otherwise it hides those six labels. Following the segue
 * to the next page hands the same network to a fresh CacheGeneral on AppManager and switches the
 * folder page into invitation mode. Cancelling closes the window and clears Network.
 */
using Foundation;
using System;
using System.CodeDom.Compiler;
using AppKit;

namespace WELVAVIA.Mac
{
	[Register("AcceptInvitationViewController")]
	public class AcceptInvitationViewController : NSViewController
	{
        /// <summary>
        /// Shared by all instances. It must be assigned before the view appears, or no label is
        /// filled in, and OnCancel resets it to null.
        /// </summary>
        public static GuiCacheNetwork Network;

		public AcceptInvitationViewController (IntPtr handle) : base (handle)
		{
		}
        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            // With no network set, the labels keep whatever text and visibility the storyboard or
            // an earlier showing gave them.
            if (Network != null) 
            {
	            NetworkNameLabel.StringValue = Network.Name;
	            InvitedFromLabel.StringValue = Network.InvitedFrom;
	
	            long quotaSize = Network.QuotaSize;
	            long currentSFolderSize = Network.CurrentSFolderSize;
	            // A quota of zero or less means no limit, so the whole size block is hidden
	            // instead.
	            if (quotaSize > 0)
	            {
	                var converterQuota = new ByteConverterForDisplay(quotaSize);
	                if (quotaSize == 0)
	                {
	                    FolderSizeLimitLabel.StringValue = string.Empty;
	                }
	                else if (quotaSize > 0 && quotaSize < 1048576)
	                {
	                    // The unit is chosen in binary steps: kilobytes below 1048576 bytes (1024
	                    // × 1024), megabytes below 1024³, gigabytes below 1024⁴, and terabytes
	                    // above that. For example, a quota of 5368709120 bytes falls in the
	                    // gigabyte band.
	                    FolderSizeLimitLabel.StringValue = converterQuota.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.kilobytes);
	                }
	                else if (quotaSize >= 1048576 && quotaSize < 1073741824)
	                {
	                    FolderSizeLimitLabel.StringValue = converterQuota.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.megabytes);
	                }
	                else if (quotaSize >= 1073741824 && quotaSize < 1099511627776)
	                {
	                    FolderSizeLimitLabel.StringValue = converterQuota.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.gigabytes);
	                }
	                else if (quotaSize >= 1099511627776)
	                {
	                    FolderSizeLimitLabel.StringValue = converterQuota.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.terabytes);
	                }
	                
	                // The current folder size is formatted with the same unit bands as the quota,
	                // but on its own, so the two labels can use different units.
	                var converterFolderSize = new ByteConverterForDisplay(currentSFolderSize);
	                // A folder of zero bytes is shown in kilobytes, the same unit as any size
	                // under 1048576 bytes.
	                if (currentSFolderSize == 0)
	                {
	                    CurrentFolderSizeLabel.StringValue = converterFolderSize.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.kilobytes);
	                }
	                else if (currentSFolderSize > 0 && currentSFolderSize < 1048576)
	                {
	                    CurrentFolderSizeLabel.StringValue = converterFolderSize.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.kilobytes);
	                }
	                else if (currentSFolderSize >= 1048576 && currentSFolderSize < 1073741824)
	                {
	                    CurrentFolderSizeLabel.StringValue = converterFolderSize.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.megabytes);
	                }
	                else if (currentSFolderSize >= 1073741824 && currentSFolderSize < 1099511627776)
	                {
	                    CurrentFolderSizeLabel.StringValue = converterFolderSize.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.gigabytes);
	                }
	                else if (currentSFolderSize >= 1099511627776)
	                {
	                    CurrentFolderSizeLabel.StringValue = converterFolderSize.ConvertForDisplay(ByteConverterForDisplay.ByteFormat.terabytes);
	                }
	                // The warning limit is shown as a plain number with a percent sign appended,
	                // so 80 becomes "80%".
	                var quotaWarningLimit = Network.QuotaWarningLimit.ToString();
	                RemainingSizeWarningLabel.StringValue = quotaWarningLimit + "%";
	
	                // These labels are unhidden explicitly because the else branch may have hidden
	                // them during an earlier showing of the same view.
	                CurrentFolderSizeTextLabel.Hidden = false;
	                CurrentFolderSizeLabel.Hidden = false;
	                FolderSizeLimitTextLabel.Hidden = false;
	                FolderSizeLimitLabel.Hidden = false;
	                RemainingSizeWarningLabel.Hidden = false;
	                RemainingSizeWarningTextLabel.Hidden = false;
	            }
	            else 
	            {
	                CurrentFolderSizeTextLabel.Hidden = true;
	                CurrentFolderSizeLabel.Hidden = true;
	                FolderSizeLimitTextLabel.Hidden = true;
	                FolderSizeLimitLabel.Hidden = true;
	                RemainingSizeWarningLabel.Hidden = true;
	                RemainingSizeWarningTextLabel.Hidden = true;
	            }
            }
        }
        public override void PrepareForSegue(NSStoryboardSegue segue, NSObject sender)
        {
            base.PrepareForSegue(segue, sender);
            switch (segue.Identifier)
            {
                case "AcceptInvitationToCreateSyncFolderPage2Segue":
                    // Mode is static on the destination controller, so it must be set here, before
                    // that page loads.
                    CreateSyncFolderPage2ViewController.Mode = CreateSyncFolderPage2ViewController.ViewMode.AcceptInvitation;
                    // A new CacheGeneral replaces any earlier one. The next page finds the invited
                    // network in networkCopy.
                    AppManager.Instance.CacheGeneral = new CacheGeneral();
                    AppManager.Instance.CacheGeneral.networkCopy = Network;
                    break;
            }
        }

        [Outlet]
        private NSTextField CurrentFolderSizeLabel { get; set; }

        [Outlet]
        private NSTextField CurrentFolderSizeTextLabel { get; set; }

        [Outlet]
        private NSTextField FolderSizeLimitLabel { get; set; }

        [Outlet]
        private NSTextField FolderSizeLimitTextLabel { get; set; }

        [Outlet]
        private NSTextField InvitedFromLabel { get; set; }

        [Outlet]
        private NSTextField NetworkNameLabel { get; set; }

        [Outlet]
        private NSTextField RemainingSizeWarningLabel { get; set; }

        [Outlet]
        private NSTextField RemainingSizeWarningTextLabel { get; set; }

        [Action("OnCancel:")]
        private void OnCancel(NSObject sender)
        {
			// Network is cleared after closing so that a later invitation dialog does not show
			// this one's data.
			View.Window.Close();
			Network = null;
        }

        /// <summary>
        /// Disposes each outlet that is still set and then nulls it, so each native text field is
        /// released at most once.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (InvitedFromLabel != null)
            {
                InvitedFromLabel.Dispose();
                InvitedFromLabel = null;
            }
            if (NetworkNameLabel != null)
            {
                NetworkNameLabel.Dispose();
                NetworkNameLabel = null;
            }
            if (CurrentFolderSizeTextLabel != null)
            {
                CurrentFolderSizeTextLabel.Dispose();
                CurrentFolderSizeTextLabel = null;
            }
            if (CurrentFolderSizeLabel != null)
            {
                CurrentFolderSizeLabel.Dispose();
                CurrentFolderSizeLabel = null;
            }
            if (FolderSizeLimitTextLabel != null)
            {
                FolderSizeLimitTextLabel.Dispose();
                FolderSizeLimitTextLabel = null;
            }
            if (FolderSizeLimitLabel != null)
            {
                FolderSizeLimitLabel.Dispose();
                FolderSizeLimitLabel = null;
            }
            if (RemainingSizeWarningTextLabel != null)
            {
                RemainingSizeWarningTextLabel.Dispose();
                RemainingSizeWarningTextLabel = null;
            }
            if (RemainingSizeWarningLabel != null)
            {
                RemainingSizeWarningLabel.Dispose();
                RemainingSizeWarningLabel = null;
            }
        }
	}
}
