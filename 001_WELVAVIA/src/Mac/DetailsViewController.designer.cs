using Foundation;

namespace WELVAVIA.Mac
{
    [Register("DetailsViewController")]
    partial class DetailsViewController
    {
        [Outlet]
        AppKit.NSButton AddMemberButton { get; set; }

        [Outlet]
        AppKit.NSTextField DeviceNameLabel { get; set; }

        [Outlet]
        AppKit.NSTextField DownloadSpeedText { get; set; }

        [Outlet]
        AppKit.NSTableView MemberTable { get; set; }

        [Outlet]
        AppKit.NSButton RemoveMemberButton { get; set; }

        [Outlet]
        Hyperlink SyncFolderLink { get; set; }

        [Outlet]
        AppKit.NSTextField TeamNameText { get; set; }

        [Outlet]
        AppKit.NSImageView TeamStatusImage { get; set; }

        [Outlet]
        AppKit.NSTextField UploadSpeedText { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (AddMemberButton != null)
            {
                AddMemberButton.Dispose();
                AddMemberButton = null;
            }

            if (DeviceNameLabel != null)
            {
                DeviceNameLabel.Dispose();
                DeviceNameLabel = null;
            }

            if (MemberTable != null)
            {
                MemberTable.Dispose();
                MemberTable = null;
            }

            if (RemoveMemberButton != null)
            {
                RemoveMemberButton.Dispose();
                RemoveMemberButton = null;
            }

            if (SyncFolderLink != null)
            {
                SyncFolderLink.Dispose();
                SyncFolderLink = null;
            }

            if (TeamNameText != null)
            {
                TeamNameText.Dispose();
                TeamNameText = null;
            }

            if (TeamStatusImage != null)
            {
                TeamStatusImage.Dispose();
                TeamStatusImage = null;
            }

            if (UploadSpeedText != null)
            {
                UploadSpeedText.Dispose();
                UploadSpeedText = null;
            }

            if (DownloadSpeedText != null)
            {
                DownloadSpeedText.Dispose();
                DownloadSpeedText = null;
            }
        }
    }
}
