/*
 * Drives the main macOS window, which shows the account, device, license edition, online state and
 * transfer speeds, and hosts the sync-folder table with its right-click menu. ViewDidLoad fills
 * the labels, wires the table through NetworkListChanged, subscribes to AppManager events and
 * starts a one-second timer. The event handlers and the timer can run off the main thread, so
 * every UI write is routed through InvokeOnMainThread. The context menu is rebuilt each time it
 * opens, from the row under the mouse, and its items trigger segues or AppManager calls on the
 * selected folder.
 */
using System;
using System.Threading;

using Foundation;
using AppKit;
using CoreGraphics;

using WELVAVIA.X;

namespace WELVAVIA.Mac
{
	[Register("MainViewController")]
	public class MainViewController : NSViewController, INSMenuDelegate
	{
		/// <summary>
		/// Casts the shared application's delegate to AppDelegate on every read.
		/// </summary>
		public static AppDelegate App {
			get {
				return (AppDelegate)NSApplication.SharedApplication.Delegate;
			}
		}

		/// <summary>
		/// When ParentFrameNeedsLayout is set and ParentFrame is not empty, ViewDidAppear moves the
		/// window to this frame and then clears the flag, so the frame is applied only once.
		/// </summary>
		public CGRect ParentFrame;
		public bool ParentFrameNeedsLayout;

		/// <summary>
		/// Static, so the first-appearance logic in ViewDidAppear runs once per process, not once
		/// per controller instance.
		/// </summary>
		static bool _viewInitialized = false;

		/// <summary>
		/// Fires RefreshStatusBar every second on a thread-pool thread.
		/// </summary>
		System.Threading.Timer _uiTimer;

		#region Outlets

		[Outlet]
		ButtonHover CreateSyncFolderButton { get; set; }

		[Outlet]
		NSTextField DeviceNameLabel { get; set; }

		[Outlet]
		NSTextField DownloadSpeedText { get; set; }

		[Outlet]
		NSTextField LicenseEditionLabel { get; set; }

		[Outlet]
		NSTextField LocalAccountLabel { get; set; }

		[Outlet]
		NSImageView OnlineStatusImage { get; set; }

		[Outlet]
		NSTableView TeamTable { get; set; }

		[Outlet]
		NSTextField UploadSpeedText { get; set; }

		/// <summary>
		/// Disposes each outlet that is still set and nulls it. The handlers below check some
		/// outlets for null so they can return quietly after this has run.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (CreateSyncFolderButton != null) {
				CreateSyncFolderButton.Dispose();
				CreateSyncFolderButton = null;
			}

			if (DeviceNameLabel != null) {
				DeviceNameLabel.Dispose();
				DeviceNameLabel = null;
			}

			if (DownloadSpeedText != null) {
				DownloadSpeedText.Dispose();
				DownloadSpeedText = null;
			}

			if (LicenseEditionLabel != null) {
				LicenseEditionLabel.Dispose();
				LicenseEditionLabel = null;
			}

			if (LocalAccountLabel != null) {
				LocalAccountLabel.Dispose();
				LocalAccountLabel = null;
			}

			if (OnlineStatusImage != null) {
				OnlineStatusImage.Dispose();
				OnlineStatusImage = null;
			}

			if (UploadSpeedText != null) {
				UploadSpeedText.Dispose();
				UploadSpeedText = null;
			}

			if (TeamTable != null) {
				TeamTable.Dispose();
				TeamTable = null;
			}
		}

		#endregion

		#region Constructors

		// Called when created from unmanaged code
		public MainViewController (IntPtr handle) : base (handle)
		{
		}

		#endregion

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			LocalAccountLabel.StringValue = AppManager.Instance.P2PProcessor.Username;
			if (!String.IsNullOrEmpty(AppManager.Instance.P2PProcessor.Device))
				DeviceNameLabel.StringValue = AppManager.Instance.P2PProcessor.Device;
			else
				DeviceNameLabel.StringValue = X.Utilities.GetDeviceName();

			// Set Image Names
			CreateSyncFolderButton.ImageNameNormal = "Btn Add network normal.png";
			CreateSyncFolderButton.ImageNameOver = "Btn Add network over.png";
			CreateSyncFolderButton.ImageNameClick = "Btn Add network click.png";

			// Called directly once so the table gets its data source, delegate and rows before any
			// change event arrives.
			NetworkListChanged();
			AppManager.Instance.TeamTableDelegate.ParentViewController = this;

			// The menu starts empty and this controller is its delegate, so NeedsUpdate fills it
			// each time it is about to open.
			TeamTable.Menu = new NSMenu("Context");
			TeamTable.Menu.Delegate = this;

			AppManager.Instance.AppSyncStatusChanged += AppSyncStatusChanged;
			AppManager.Instance.AccountDataChanged += AccountDataChanged;
			AppManager.Instance.NetworkListChanged += NetworkListChanged;
			AppManager.Instance.EditionChanged += EditionChanged;

			var uiTimerSettings = new TimerCallback(UITimerCallback);
			// A due time of 0 makes the first refresh immediate, followed by one every 1000 ms.
			_uiTimer = new System.Threading.Timer(uiTimerSettings, null, 0, 1000);
		}

		public override void ViewWillAppear()
		{
			base.ViewWillAppear();

			DisplayCurrentEdition();
			AppSyncStatusChanged();
		}

		public override void ViewDidAppear()
		{
			base.ViewDidAppear();

			// On first appearance, a peer ID of 0 sends the user to account creation; otherwise a
			// StartSyncAdmin notification is queued in the GUI cache.
			if (!_viewInitialized) {
				var email = AppManager.Instance.P2PProcessor.Email;
				if (!String.IsNullOrEmpty(email))
					View.Window.Title = "WELVAVIA - " + email;

				if (AppManager.Instance.ThisPeer.p2pPeerID == 0) {
					PerformSegue("MainToCreateAccountPage1Segue", this);
				} else {
					AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.StartSyncAdmin, UserNotification.NotificationButtons.OK, "", ""));
				}
				_viewInitialized = true;
			}

			if (ParentFrameNeedsLayout && !ParentFrame.IsEmpty) {
				View.Window.SetFrame(ParentFrame, true);
				ParentFrameNeedsLayout = false;
			}
		}

		public override void ViewDidLayout ()
		{
			base.ViewDidLayout();
		}

		/// <summary>
		/// Refuses the transfer-status segue while that window is already visible, and defers to
		/// the base class for every other segue.
		/// </summary>
		public override bool ShouldPerformSegue(string identifier, NSObject sender)
		{
			// Prevent TransferStatus from being opened twice
			if (identifier == "MainToTransferStatusSegue" && AppManager.Instance.TransferStatusWindowVisible)
				return false;

			return base.ShouldPerformSegue (identifier, sender);
		}

		public override void PrepareForSegue(NSStoryboardSegue segue, NSObject sender)
		{
			base.PrepareForSegue (segue, sender);

			// Hands the details window this window's frame so it can open at the same position.
			if (segue.Identifier == "MainToDetailsSegue") {
				var detailsViewController = segue.DestinationController as DetailsViewController;
				detailsViewController.ParentFrame = this.View.Window.Frame;
			}
		}

		private void AppSyncStatusChanged()
		{
			if (OnlineStatusImage == null)
				return;

			// Picks one of three images: offline when P2P is disconnected, paused when connected
			// but syncing is stopped, and online otherwise.
			InvokeOnMainThread(() => {
				if (!AppManager.Instance.P2PConnected) {
					OnlineStatusImage.Image = NSImage.ImageNamed("Header Offline Transparent.png");
				} else {
					if (AppManager.Instance.SyncingStopped)
						OnlineStatusImage.Image = NSImage.ImageNamed("Header Paused2 Transparent.png");
					else
						OnlineStatusImage.Image = NSImage.ImageNamed("Header Online Transparent.png");
				}
			});
		}

		private void AccountDataChanged()
		{
			InvokeOnMainThread(() => {
				// Account settings are reloaded before the labels are read, so they show the fresh
				// values. The window title is only set while the view is in a window.
				AppManager.Instance.P2PProcessor.LoadAccountSettings();
				if (LocalAccountLabel != null)
					LocalAccountLabel.StringValue = AppManager.Instance.P2PProcessor.Username; 
				if (DeviceNameLabel != null)
					DeviceNameLabel.StringValue = AppManager.Instance.P2PProcessor.Device; 

				if (View.Window != null) {
					View.Window.Title = "WELVAVIA - " + AppManager.Instance.P2PProcessor.Email;
				}
			});
		}

		private void NetworkListChanged()
		{
			InvokeOnMainThread(() => {
				AppManager.Instance.UpdateNetworkList();
				// Data source and delegate are assigned only when still unset, so repeated change
				// events just reload the rows.
				if (TeamTable.DataSource == null)
					TeamTable.DataSource = AppManager.Instance.TeamTableDataSource;
				if (TeamTable.Delegate == null)
					TeamTable.Delegate = AppManager.Instance.TeamTableDelegate;

				TeamTable.ReloadData();
			});
		}

		private void EditionChanged()
		{
			DisplayCurrentEdition();
		}

		/// <summary>
		/// The name is built on the calling thread, and only the label write is marshalled. It is
		/// the "Trial: " prefix plus the first matching edition in this order, so a trial business
		/// license shows "Trial: Business Edition", then a line break and the license description.
		/// If no edition flag matches, only the prefix and description appear.
		/// </summary>
		private void DisplayCurrentEdition()
		{
			var strDisplayName = String.Empty;

			if (AppManager.Instance.License.IsTrial)
				strDisplayName = "Trial: ";

			if (AppManager.Instance.License.IsBusiness)
				strDisplayName += "Business Edition";
			else if (AppManager.Instance.License.IsManager)
				strDisplayName += "Manager Edition";
			else if (AppManager.Instance.License.IsPersonal)
				strDisplayName += "Personal Edition";
			else if (AppManager.Instance.License.IsFileSharing)
				strDisplayName += "Filesharing Edition";
			else if (AppManager.Instance.License.IsFree)
				strDisplayName += "Free Edition";
			else if (AppManager.Instance.License.IsChip)
				strDisplayName += "CHIP Edition";
			else if (AppManager.Instance.License.IsCt)
				strDisplayName += "c't Edition";
			else if (AppManager.Instance.License.IsCtKoll)
				strDisplayName += "c't Kollaboration Edition";
			else if (AppManager.Instance.License.IsComputerHoy)
				strDisplayName += "EdiciÛn Computer Hoy";
			else if (AppManager.Instance.License.IsPCPraxis)
				strDisplayName += "PC Praxis Edition";

			InvokeOnMainThread(() => {
				LicenseEditionLabel.StringValue = strDisplayName;
				LicenseEditionLabel.StringValue += "\n" + AppManager.Instance.License.Description;
			});
		}

		private void RefreshStatusBar()
		{
			// While offline the method returns early, so the labels keep their last values.
			if (!AppManager.Instance.P2PConnected)
				return;

			// The raw speed is divided by 1000 and shown as kB/s; values above 999.999 are divided
			// again and shown as MB/s. For example, 1,500,000 becomes 1500 kB/s, which becomes
			// 1.5, so the label reads "1.5 MB/s".
			double upSpeed = (AppManager.Instance.P2PProcessor.UploadSpeed / 1000.0);
			var scaleUnitUp = " kB/s";
			if (upSpeed > 999.999) {
				upSpeed = upSpeed / 1000.0;
				scaleUnitUp = " MB/s";
			}

			double downSpeed = (AppManager.Instance.P2PProcessor.DownloadSpeed / 1000.0);
			var scaleUnitDown = " kB/s";
			if (downSpeed > 999.999) {
				downSpeed = downSpeed / 1000.0;
				scaleUnitDown = " MB/s";
			}

			InvokeOnMainThread(() => {
				// The "0.0" format keeps exactly one decimal, so 12.34 is shown as "12.3".
				UploadSpeedText.StringValue = String.Format("{0:0.0}", upSpeed) + scaleUnitUp;
				DownloadSpeedText.StringValue = String.Format("{0:0.0}", downSpeed) + scaleUnitDown;
			});
		}

		private void UITimerCallback(object o)
		{
			RefreshStatusBar();
		}

		[Action("createTeam:")]
		public void createTeam(NSObject sender)
		{
			PerformSegue("CreateSyncFolderSegue", this);
		}

		[Action("deleteTeam:")]
		public void deleteTeam(NSObject sender)
		{
			// SelectedRow is -1 when nothing is selected, which the range check rejects. Rows with
			// a null network or an empty ID are also skipped before RemoveNetwork is called with
			// false.
			var iTeamRowNumber = (int)TeamTable.SelectedRow;
			if (iTeamRowNumber < 0 || iTeamRowNumber >= AppManager.Instance.TeamTableDataSource.Items.Count)
				return;

			var network = AppManager.Instance.TeamTableDataSource.Items[iTeamRowNumber];

            if (network != null && network.ID != "") {
                AppManager.Instance.RemoveNetwork(network.Name, network.ID, network.Type, false);
            }
		}

		/// <summary>
		/// Runs just before the context menu opens. It converts the mouse position from screen to
		/// window to table coordinates and selects the row under the cursor, so the menu acts on
		/// the clicked row rather than the previously selected one.
		/// </summary>
		[Export("menuNeedsUpdate:")]
		public void NeedsUpdate(NSMenu menu)
		{
			var locationInScreen = NSEvent.CurrentMouseLocation;
			var locationInWindow = View.Window.ConvertScreenToBase(locationInScreen);
			var locationInView = TeamTable.ConvertPointFromView(locationInWindow, null);
			var indexesInRect = TeamTable.RowsInRect(new CGRect(locationInView, new CGSize(1, 1)));
			if (indexesInRect.Length > 0 && TeamTable.SelectedRow != indexesInRect.Location)
				TeamTable.SelectRow(indexesInRect.Location, false);

			// Old items are cleared first, so a click outside any valid row leaves the menu empty.
			menu.RemoveAllItems();
			var iTeamRowNumber = (int)TeamTable.SelectedRow;
			if (iTeamRowNumber > -1 && iTeamRowNumber < AppManager.Instance.TeamTableDataSource.Items.Count) {
				var contextMenu = ConstructContextMenu(AppManager.Instance.TeamTableDataSource.Items[iTeamRowNumber]);
				foreach (var item in contextMenu.ItemArray()) {
					// An NSMenuItem can belong to only one menu at a time, so each item is removed
					// from the temporary menu before it is added to the real one.
					contextMenu.RemoveItem(item);
					menu.AddItem(item);
				}
			}
		}

        public void MenuWillHighlightItem(NSMenu menu, NSMenuItem item)
        {
            
        }

		/// <summary>
		/// Invited folders get accept and decline items, and Ready folders get open, read-state,
		/// size-limit and delete items. Any other status returns an empty menu.
		/// </summary>
		NSMenu ConstructContextMenu(GuiCacheNetwork network)
		{
			var contextMenu = new NSMenu("Context");

			switch (network.Status) {
			case NetworkStatus.Invited:
				contextMenu.AddItem(new NSMenuItem(L8n.LocalizedString("Key_AcceptSFolderInvitation"), delegate(object sender, EventArgs e) {
					var networkToBeAccepted = AppManager.Instance.FindNetworkInCacheById(AppManager.Instance.GUICache.FilesharingNetworks, network.ID, true);
					// Accepting requires the folder to be found in the filesharing cache, the
					// server to be reachable and the license restrictions to pass; otherwise the
					// click does nothing. The network is passed to the next view through a static
					// field set before the segue.
					if (networkToBeAccepted != null && AppManager.Instance.P2PProcessor.ServerAvailable && AppManager.Instance.CheckLicenseRestrictions(networkToBeAccepted))
						InvokeOnMainThread(() => {
							AcceptInvitationViewController.Network = network;
							PerformSegue("MainToAcceptInvitationSegue", this);
						});
				}));
				contextMenu.AddItem(NSMenuItem.SeparatorItem);
				contextMenu.AddItem(new NSMenuItem(L8n.LocalizedString("Key_DeclineSFolderInvitation"), delegate(object sender, EventArgs e) {
					// Declining uses the same removal path as deleting, acting on the currently
					// selected row.
					deleteTeam(this);
				}));
				break;

			case NetworkStatus.Ready:
				contextMenu.AddItem(new NSMenuItem(L8n.LocalizedString("Key_OpenInExplorer"), delegate(object sender, EventArgs e) {
					// The handler reads the selection again at click time and rechecks its range,
					// then opens the folder's FSPath as a file URL.
					var iTeamRowNumber = (int)TeamTable.SelectedRow;
					if (iTeamRowNumber < 0 || iTeamRowNumber >= AppManager.Instance.TeamTableDataSource.Items.Count)
						return;

					var selectedNetwork = AppManager.Instance.TeamTableDataSource.Items[iTeamRowNumber];
					if (selectedNetwork != null && selectedNetwork.ID != "") {
						var url = NSUrl.CreateFileUrl(new[] { selectedNetwork.FSPath });
						NSWorkspace.SharedWorkspace.OpenUrl(url);
					}
				}));

                // The read and unread items are hidden when the DisableShellUITeamFunctions
                // setting is "1". Otherwise only the item that toggles the current state is shown.
                if (AppManager.Instance.P2PProcessor.Settings["DisableShellUITeamFunctions"] != "1") {
                    if (network.Unread) {
                        contextMenu.AddItem(new NSMenuItem(L8n.LocalizedString("Key_MarkAsRead"), delegate (object sender, EventArgs e) {
                            AppManager.Instance.MarkRead(network.ID);
                        }));
                    } else {
                        contextMenu.AddItem(new NSMenuItem(L8n.LocalizedString("Key_MarkAsUnread"), delegate (object sender, EventArgs e) {
                            AppManager.Instance.MarkUnread(network.ID);
                        }));
                    }
                }

				if (AppManager.Instance.License.IsManager || AppManager.Instance.License.IsBusiness || AppManager.Instance.License.IsFileSharing) {
					var limitSizeText = "";
					// The view mode is stored in a static field while the menu is being built, not
					// when the item is clicked: Manage for an admin on a license that allows
					// admin, View otherwise.
					if (AppManager.Instance.License.AdminAllowed && network.Role == NetworkRoles.Admin) {
						limitSizeText = L8n.LocalizedString("Key_QuotaManageSyncFolderSizeLimits");
						LimitSyncFolderSizeViewController.Mode = LimitSyncFolderSizeViewController.ViewMode.Manage;
					} else {
						limitSizeText = L8n.LocalizedString("Key_QuotaViewSyncFolderSizeLimits");
						LimitSyncFolderSizeViewController.Mode = LimitSyncFolderSizeViewController.ViewMode.View;
					}

					contextMenu.AddItem(new NSMenuItem(limitSizeText, delegate(object sender, EventArgs e) {
						var iTeamRowNumber = (int)TeamTable.SelectedRow;
						if (iTeamRowNumber < 0 || iTeamRowNumber >= AppManager.Instance.TeamTableDataSource.Items.Count)
							return;

						// A fresh CacheGeneral carries the selected network, with its current
						// folder size measured from disk, to the limit-size view before the segue.
						AppManager.Instance.CacheGeneral = new CacheGeneral();
						AppManager.Instance.CacheGeneral.networkCopy = AppManager.Instance.TeamTableDataSource.Items[iTeamRowNumber];
						AppManager.Instance.CacheGeneral.networkCopy.CurrentSFolderSize = DiskData.GetCurrentDirectorySize(AppManager.Instance.CacheGeneral.networkCopy.FSPath);
						PerformSegue("MainToLimitSizeSegue", this);
					}));
				}

				contextMenu.AddItem(NSMenuItem.SeparatorItem);
				contextMenu.AddItem(new NSMenuItem(L8n.LocalizedString("Key_DeleteSFolder"), delegate(object sender, EventArgs e) {
					deleteTeam(this);
				}));
				break;
			}

			return contextMenu;
		}
	}
}
