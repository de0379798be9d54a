using Foundation;

namespace WELVAVIA.Mac
{
    [Register("LimitSyncFolderSizeViewController")]
    partial class LimitSyncFolderSizeViewController
    {
        [Outlet]
        AppKit.NSTextField AvailableDiskSpaceLabel { get; set; }

        [Outlet]
        AppKit.NSButton BackButton { get; set; }

        [Outlet]
        AppKit.NSTextField CurrentFolderSizeLabel { get; set; }

        [Outlet]
        AppKit.NSTextField FolderSizeLimitText { get; set; }

        [Outlet]
        AppKit.NSButton NextButton { get; set; }

        [Outlet]
        AppKit.NSTextField PageTitleText { get; set; }

        [Outlet]
        AppKit.NSPopUpButton QuotaActionPopUpButton { get; set; }

        [Outlet]
        AppKit.NSTextField RemainingSizeWarningText { get; set; }

        [Outlet]
        AppKit.NSPopUpButton SizeUnit { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (AvailableDiskSpaceLabel != null)
            {
                AvailableDiskSpaceLabel.Dispose();
                AvailableDiskSpaceLabel = null;
            }

            if (CurrentFolderSizeLabel != null)
            {
                CurrentFolderSizeLabel.Dispose();
                CurrentFolderSizeLabel = null;
            }

            if (FolderSizeLimitText != null)
            {
                FolderSizeLimitText.Dispose();
                FolderSizeLimitText = null;
            }

            if (QuotaActionPopUpButton != null)
            {
                QuotaActionPopUpButton.Dispose();
                QuotaActionPopUpButton = null;
            }

            if (RemainingSizeWarningText != null)
            {
                RemainingSizeWarningText.Dispose();
                RemainingSizeWarningText = null;
            }

            if (SizeUnit != null)
            {
                SizeUnit.Dispose();
                SizeUnit = null;
            }

            if (BackButton != null)
            {
                BackButton.Dispose();
                BackButton = null;
            }

            if (NextButton != null)
            {
                NextButton.Dispose();
                NextButton = null;
            }

            if (PageTitleText != null)
            {
                PageTitleText.Dispose();
                PageTitleText = null;
            }
        }
    }
}
