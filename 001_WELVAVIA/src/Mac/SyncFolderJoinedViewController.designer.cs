using Foundation;

namespace WELVAVIA.Mac
{
    [Register("SyncFolderJoinedViewController")]
    partial class SyncFolderJoinedViewController
    {
        [Outlet]
        AppKit.NSButton OpenFolderInFinderCheckbox { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (OpenFolderInFinderCheckbox != null)
            {
                OpenFolderInFinderCheckbox.Dispose();
                OpenFolderInFinderCheckbox = null;
            }
        }
    }
}
