/*
 * Shows the details of one sync folder: its name, folder link, device name, connection status
 * image, member table and live upload and download speeds. The static Network must be set before
 * the view loads, because the first member-list refresh in ViewDidLoad reads Network.ID. Two
 * events from AppManager refresh the status image and the member table. A thread-pool timer
 * refreshes the speed labels every second while the view is shown, and each UI write is sent to
 * the main thread. Segues pass this window's frame or this network on to the next controller.
 */
using System;
using AppKit;
using Foundation;
using CoreGraphics;
using WELVAVIA.X;
using System.Threading;

namespace WELVAVIA.Mac
{
    public partial class DetailsViewController : NSViewController
    {
        #region - Private and public members

        /// <summary>
        /// Casts the shared application's delegate to the app's own AppDelegate type.
        /// </summary>
        public static AppDelegate App => (AppDelegate)NSApplication.SharedApplication.Delegate;

        /// <summary>
        /// Frame handed over by the previous controller; when it is non-empty, ViewDidAppear moves
        /// this window to it.
        /// </summary>
        public CGRect ParentFrame;

        /// <summary>
        /// Shared across instances and read without a null check by ViewWillAppear,
        /// MemberListChanged and OnRemoveMember, so the caller must assign it before the view
        /// loads.
        /// </summary>
        public static GuiCacheNetwork Network;

        static bool _viewInitialized = false;

        /// <summary>
        /// Created with a due time of 0 and a period of 1000 ms, so the first speed refresh runs
        /// right away and then once per second on a thread-pool thread.
        /// </summary>
        Timer _statusBarTimer;

        #endregion

        #region - Initialization

        public DetailsViewController(IntPtr handle) : base(handle)
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Fills the member table once at load; after that it refreshes only when AppManager
            // raises MemberListChanged.
            MemberListChanged();

            AppManager.Instance.AppSyncStatusChanged += AppSyncStatusChanged;
            AppManager.Instance.MemberListChanged += MemberListChanged;

            SyncFolderLink.Activated += OnSyncFolderLinkActivated;

            // ViewDidLoad runs before the first ViewWillAppear, so the timer already exists on the
            // first appearance and the null check there does not create a second one.
            _statusBarTimer = new Timer(UITimerCallback, null, 0, 1000);
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            // Runs on every appearance, so a license change shows or hides the add and remove
            // buttons the next time the view is shown.
            PrepareForFS();

            TeamNameText.StringValue = Network.Name;

            SyncFolderLink.SetLinkText(Network.FSPath);

            if (!_viewInitialized)
            {
                if (!String.IsNullOrEmpty(AppManager.Instance.P2PProcessor.Device))
                {
                    DeviceNameLabel.StringValue = AppManager.Instance.P2PProcessor.Device;
                }
                else
                {
                    DeviceNameLabel.StringValue = Utilities.GetDeviceName();
                }
            }

            // Sets the status image straight away instead of waiting for the next
            // AppSyncStatusChanged event.
            AppSyncStatusChanged();

            // The timer is null only after ViewDidDisappear has disposed it, so reopening the view
            // restarts the speed updates.
            if (_statusBarTimer == null)
            {
                _statusBarTimer = new Timer(UITimerCallback, null, 0, 1000);
            }
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // A default CGRect has zero size and counts as empty, so the window keeps its own
            // frame unless a caller supplied one.
            if (!ParentFrame.IsEmpty)
                View.Window.SetFrame(ParentFrame, true);
        }

        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            // Disposing stops further callbacks while the view is hidden; the field is cleared so
            // that ViewWillAppear knows to make a new timer.
            _statusBarTimer?.Dispose();
            _statusBarTimer = null;
        }

        public override void PrepareForSegue(NSStoryboardSegue segue, NSObject sender)
        {
            base.PrepareForSegue(segue, sender);

            var id = segue.Identifier;

            if (id == "DetailsToMainSegue")
            {
                var mainVC = segue.DestinationController as MainViewController;
                // Passes this window's frame on so the main view opens in the same place, and
                // flags it for layout.
                mainVC.ParentFrame = View.Window.Frame;
                mainVC.ParentFrameNeedsLayout = true;
            }
            else if (id == "DetailsToCreateSyncFolderPage3Segue")
            {
                var vc = segue.DestinationController as CreateSyncFolderPage3ViewController;
                vc.HeaderTitle = L8n.LocalizedString("Key_InviteToSFolder");
                vc.InviteMemberMode = true;
                vc.ShowInviteOtherAccountsControls = true;
                // Replaces the shared cache with a fresh one whose networkCopy is this network, so
                // the invite page works on this folder.
                AppManager.Instance.CacheGeneral = new CacheGeneral();
                AppManager.Instance.CacheGeneral.networkCopy = Network;
            }
        }

        public override bool ShouldPerformSegue(string identifier, NSObject sender)
        {
            // Returns false while a transfer status window is already open, so a second one is not
            // stacked on top.
            if ((identifier == "DetailsToTransferStatusSegue") && AppManager.Instance.TransferStatusWindowVisible)
            {
                return false;
            }

            return base.ShouldPerformSegue(identifier, sender);
        }

        #endregion - Initialization

        #region - Event methods

        void AppSyncStatusChanged()
        {
            // The event can fire when outlets are not connected, for example before the view has
            // loaded, so it returns early in that case.
            if (TeamStatusImage == null)
            {
                return;
            }

            InvokeOnMainThread(() =>
            {
                // Offline is shown when P2P is disconnected and also when syncing is stopped; the
                // online image appears only when connected and syncing.
                if (!AppManager.Instance.P2PConnected)
                {
                    TeamStatusImage.Image = NSImage.ImageNamed("Header Files Offline transparent.png");
                    return;
                }

                if (AppManager.Instance.SyncingStopped)
                {
                    TeamStatusImage.Image = NSImage.ImageNamed("Header Files Offline transparent.png");
                }
                else
                {
                    TeamStatusImage.Image = NSImage.ImageNamed("Header Files Online transparent.png");
                }
            });
        }

        void MemberListChanged()
        {
            InvokeOnMainThread(() =>
            {
                AppManager.Instance.UpdateMemberList(Network.ID);

                // Data source and delegate are the shared objects held by AppManager; they are
                // assigned only once, and every later call just reloads the table.
                if (MemberTable.DataSource == null)
                {
                    MemberTable.DataSource = AppManager.Instance.MemberTableDataSource;
                }

                if (MemberTable.Delegate == null)
                {
                    MemberTable.Delegate = AppManager.Instance.MemberTableDelegate;
                }

                MemberTable.ReloadData();
            });
        }

        void OnSyncFolderLinkActivated(object sender, EventArgs e)
        {
            string path = SyncFolderLink.Title;
            // Uses the link's displayed title as the file path, so the link text must be the full
            // folder path that ViewWillAppear set.
            NSUrl url = NSUrl.CreateFileUrl(new[] { path });
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }

        #endregion - Event methods

        #region - Helper methods

        void PrepareForFS()
        {
            if (AppManager.Instance.License.IsPersonal || AppManager.Instance.License.IsFree)
            {
                AddMemberButton.Hidden = true;
                RemoveMemberButton.Hidden = true;
            }
            else
            {
                AddMemberButton.Hidden = false;
                RemoveMemberButton.Hidden = false;
            }
        }

        void UITimerCallback(object o)
        {
            RefreshStatusBar();
        }

        void RefreshStatusBar()
        {
            // Leaves the labels at their last values while disconnected.
            if (!AppManager.Instance.P2PConnected)
            {
                return;
            }

            // Divides the raw value by 1000 to get kB/s, and divides again past 999.999; for
            // example 2,500,000 gives 2500 kB/s, which becomes 2.5 MB/s.
            double upSpeed = AppManager.Instance.P2PProcessor.UploadSpeed / 1000.0;
            string scaleUnitUp = " kB/s";
            if (upSpeed > 999.999)
            {
                upSpeed /= 1000.0;
                scaleUnitUp = " MB/s";
            }
            double downSpeed = AppManager.Instance.P2PProcessor.DownloadSpeed / 1000.0;
            string scaleUnitDown = " kB/s";
            if (downSpeed > 999.999)
            {
                downSpeed /= 1000.0;
                scaleUnitDown = " MB/s";
            }

            // The timer callback runs off the main thread, so the label updates are sent to it.
            InvokeOnMainThread(() =>
            {
                UploadSpeedText.StringValue = string.Format("{0:0.0}", upSpeed) + scaleUnitUp;
                DownloadSpeedText.StringValue = string.Format("{0:0.0}", downSpeed) + scaleUnitDown;
            });
        }
        #endregion - Helper methods

        #region - UI commands

        [Action("OnRemoveMember:")]
        void OnRemoveMember(NSObject sender)
        {
            // SelectedRow is -1 when no row is selected, and the bounds check below then returns
            // without doing anything.
            var index = (int)MemberTable.SelectedRow;

            if (index < 0 || index >= AppManager.Instance.MemberTableDataSource.Items.Count)
            {
                return;
            }

            var item = AppManager.Instance.MemberTableDataSource.Items[index];

            // A pending invitation is withdrawn by email. An actual member is removed as a peer
            // using email, name and ID.
            if (item.Invited)
            {
                var success = AppManager.Instance.RemoveSentInvitation(Network.ID, item.InvitedEmail);

                if (!success)
                {
                    // On failure the error is logged and shown to the user, and the list is not
                    // refreshed.
                    AppManager.Instance.InfoLog.Write("Could not remove invitation to " + item.InvitedEmail + " in network " + Network.ID, true);

                    AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_SentInvitationCouldNotBeDeleted"));
                    return;
                }

                // Raising the event calls MemberListChanged here, which rebuilds and reloads the
                // table.
                AppManager.Instance.RaiseEventMemberListChanged();
            }
            else
            {
                if (AppManager.Instance.RemovePeerFromNetwork(Network.ID, item.InvitedEmail, item.PeerName, item.PeerID, false))
                {
                    AppManager.Instance.RaiseEventMemberListChanged();
                }
            }
        }

        #endregion - UI commands
    }
}
