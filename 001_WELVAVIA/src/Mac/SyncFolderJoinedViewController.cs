/*
 * Closes the "folder joined" window; if its checkbox is ticked, it first opens the joined folder
 * through the workspace.
 */
using System;
using AppKit;
using Foundation;

namespace WELVAVIA.Mac
{
    public partial class SyncFolderJoinedViewController : NSViewController
    {
        #region Initialization

        public SyncFolderJoinedViewController(IntPtr handle) : base(handle)
        {
        }

        #endregion Initialization

        #region UI commands

        [Action("OnFinish:")]
        void OnFinish(Foundation.NSObject sender)
        {
            if (OpenFolderInFinderCheckbox.State == NSCellStateValue.On)
            {
                // Finds the joined network again by the ID held in
                // AcceptInvitationViewController.Network and opens its FileSharingPath as a file
                // URL.
                FSNetwork network = AppManager.Instance.GetFSNetworkByID(AcceptInvitationViewController.Network.ID);
                NSUrl url = NSUrl.CreateFileUrl(new[] { network.FileSharingPath });
                NSWorkspace.SharedWorkspace.OpenUrl(url);
            }

            View.Window.Close();
        }
        #endregion UI commands
    }
}
