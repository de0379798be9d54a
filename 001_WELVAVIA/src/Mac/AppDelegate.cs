/*
 * Runs the macOS side of the sync client. It builds a menu-bar status item, owns the window
 * controllers taken from the Main storyboard, and forwards menu actions to the shared AppManager
 * singleton. Three thread-pool timers drive background work: a one-second tick drains queued user
 * notifications from the GUI cache, an hourly tick rechecks the license, and a two-hour tick
 * removes logs. Each notification is dispatched by its action type, and anything touching AppKit
 * is sent to the main thread with InvokeOnMainThread. Unpermitted file-system operations are shown
 * one at a time in a modal dialog, and each kind can be muted for ten minutes; each operation is
 * then undone, with a retry prompt for as long as the file is locked. Sleep stops the timers and
 * logs off, and wake restarts them and queues a StartSyncAdmin request.
 */
using System;
using AppKit;
using Foundation;
using WELVAVIA.X;

namespace WELVAVIA.Mac
{
    /// <summary>
    /// Register exposes this class to the Objective-C runtime under the name AppDelegate, so Cocoa
    /// can create and connect it by that name.
    /// </summary>
    [Register ("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        /// <summary>
        /// Used as the status menu title, the notification title, the license window title, the
        /// product line of problem reports and the caption of the report error message.
        /// </summary>
        public const string AppName = "WELVAVIA"; 

        /// <summary>
        /// Assigned outside this class. DidFinishLaunching checks it for null, while WillTerminate,
        /// ApplicationShouldHandleReopen and ShowAndBringToFrontMainWindow use it directly.
        /// </summary>
        public NSWindow         AppWindow; 
        /// <summary>
        /// Each controller is created once in AwakeFromNib and the same instance is reused every
        /// time it is shown. Each stays null until then, or if the storyboard object is not of the
        /// cast type.
        /// </summary>
        PreferencesWindow       _preferencesWindow;
        LicenseInfoWindowController _licenseInfoWindow;
        LicenseInformationNewViewController _licenseInfoNewView;
        LicenseInformationViewController _licenseInfoView;
        UnpermittedOperationWindowController _unpermittedOperationWindow;
        ProgressWindowController _progressWindow;
        /// <summary>
        /// Gives other code the same progress controller instance. It is null before AwakeFromNib
        /// has run.
        /// </summary>
        public ProgressWindowController ProgressWindow { get { return _progressWindow; } }
        /// <summary>
        /// Holds the delegate object that the constructor installs on the default user notification
        /// center.
        /// </summary>
        AppUserNotificationCenterDelegate _appUserNotificationCenterDelegate;
        NSStatusBar _statusBar = NSStatusBar.SystemStatusBar;
        NSStatusItem _statusItem;
        /// <summary>
        /// Created on the first StartTimers call and afterwards only rescheduled with Change. Their
        /// callbacks run on thread-pool threads, not on the main thread.
        /// </summary>
        System.Threading.Timer _uiTimer;
        System.Threading.Timer _licenseTimer;
        System.Threading.Timer _removeLogsTimer;
        /// <summary>
        /// Reentrancy guard for ShowUnpermittedFSActions. While it is true, a further call returns
        /// at once, and the loop already running drains every queued operation.
        /// </summary>
        bool _processUnpermittedFSActions = false;
        /// <summary>
        /// Time the last dialog of each kind was shown. MinValue makes the elapsed time exceed the
        /// suppression interval on the first comparison. These values only matter while the
        /// matching show flag is false.
        /// </summary>
        DateTime _lastUnpermittedFSChange = DateTime.MinValue;
        DateTime _lastUnpermittedFSDelete = DateTime.MinValue;
        DateTime _lastUnpermittedFSAdd = DateTime.MinValue;
        DateTime _lastUnpermittedFSRename = DateTime.MinValue;
        DateTime _lastUnpermittedFSMove = DateTime.MinValue;
        DateTime _lastUnpermittedFSAttribute = DateTime.MinValue;
        /// <summary>
        /// Each flag starts true, so the first operation of each kind is shown. A flag is cleared
        /// when the user ticks the dialog checkbox for that kind, and set again once the interval
        /// has passed since that kind's last shown dialog.
        /// </summary>
        bool _showUnpermittedFSChange = true;
        bool _showUnpermittedFSDelete = true;
        bool _showUnpermittedFSAdd = true;
        bool _showUnpermittedFSRename = true;
        bool _showUnpermittedFSMove = true;
        bool _showUnpermittedFSAttribute = true;
        bool _showUnpermittedFSAddQuotaWarning = true;
        bool _showUmpermittedFSAddQuotaExceeded = true;
        DateTime _lastUnpermittedFSAddQuotaWarning = DateTime.MinValue;
        DateTime _lastUnpermittedFSAddQuotaExceeded = DateTime.MinValue;
        /// <summary>
        /// Also used as the first due time of the log-removal timer, so the first cleanup runs ten
        /// minutes after StartTimers.
        /// </summary>
        const int _intervalSupressUnpermitted = 600000;  // 10 minutes in Milliseconds

        /// <summary>
        /// Installs the notification delegate and initializes AppManager before AwakeFromNib
        /// subscribes to its AppSyncStatusChanged event.
        /// </summary>
        public AppDelegate ()
        {
            _appUserNotificationCenterDelegate = new AppUserNotificationCenterDelegate();
            NSUserNotificationCenter.DefaultUserNotificationCenter.Delegate = _appUserNotificationCenterDelegate;
            AppManager.Instance.Init();
        }

        /// <summary>
        /// Subscribes to the sync status event, registers the sleep and wake observers, and creates
        /// every window controller from the Main storyboard. The as casts yield null if an
        /// identifier maps to a controller of another type.
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib ();
            // This subscription exists before CreateStatusBar runs, which is why the handler
            // returns early while _statusItem is still null.
            AppManager.Instance.AppSyncStatusChanged += AppSyncStatusChangedHandler;

            // The sleep and wake notifications are posted on NSWorkspace's own notification
            // center, so the observers are registered there and not on the default center.
            NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(NSWorkspace.WillSleepNotification, ReceiveSleepNote);
            NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(NSWorkspace.DidWakeNotification, ReceiveWakeNote);

            var storyboard = NSStoryboard.FromName("Main", null);

            _preferencesWindow = storyboard.InstantiateControllerWithIdentifier("PreferencesWindow") as PreferencesWindow;
            _licenseInfoWindow = storyboard.InstantiateControllerWithIdentifier("LicenseInfoWindowController") as LicenseInfoWindowController;
            _licenseInfoNewView = storyboard.InstantiateControllerWithIdentifier("LicenseInformationNewViewController") as LicenseInformationNewViewController;
            _licenseInfoView = storyboard.InstantiateControllerWithIdentifier("LicenseInformationViewController") as LicenseInformationViewController;
            _unpermittedOperationWindow = storyboard.InstantiateControllerWithIdentifier("UnpermittedOperationWindowController") as UnpermittedOperationWindowController;
            _progressWindow = storyboard.InstantiateControllerWithIdentifier("ProgressWindowController") as ProgressWindowController;
        }

        /// <summary>
        /// Creates each timer on the first call and reschedules the existing one on later calls,
        /// for example after wake, so repeated sleep and wake cycles reuse the same three timers.
        /// </summary>
        void StartTimers()
        {
            // Due time 0 makes the first tick fire immediately, then every 1000 ms. Each tick
            // handles at most one queued notification, so five queued items take about five
            // seconds. A tick can start while an earlier one is still blocked on a modal dialog.
            if (_uiTimer == null) _uiTimer = new System.Threading.Timer(o => { ProcessUserNotifications(); }, null, 0, 1000); else _uiTimer.Change(0, 1000);
            // 5 * 60 * 1000 = 300000 ms puts the first timed license check five minutes after
            // start. 1 * 60 * 60 * 1000 = 3600000 ms repeats it hourly. DidFinishLaunching also
            // checks once directly.
            if (_licenseTimer == null) _licenseTimer = new System.Threading.Timer(o => { AppManager.Instance.LicenseLogic.CheckLicense(); }, null, 5 * 60 * 1000, 1 * 60 * 60 * 1000 /*every 1 hour*/); else _licenseTimer.Change(5 * 60 * 1000, 1 * 60 * 60 * 1000);
            // The first run comes after 600000 ms, ten minutes; 2 * 60 * 60 * 1000 = 7200000 ms
            // repeats it every two hours.
            if (_removeLogsTimer == null) _removeLogsTimer = new System.Threading.Timer(o => { AppManager.Instance.RemoveLogs(); }, null, _intervalSupressUnpermitted, 2 * 60 * 60 * 1000 /*every 2 hours*/); else _removeLogsTimer.Change(_intervalSupressUnpermitted, 2 * 60 * 60 * 1000);
        }

        /// <summary>
        /// -1 is Timeout.Infinite for both due time and period. It disables a timer without
        /// disposing it, so StartTimers can resume it with Change.
        /// </summary>
        void StopTimers()
        {
            if (_uiTimer != null) _uiTimer.Change(-1, -1);
            if (_licenseTimer != null) _licenseTimer.Change(-1, -1);
            if (_removeLogsTimer != null) _removeLogsTimer.Change(-1, -1);
        }

        /// <summary>
        /// Only a connected peer stops syncing and logs off the P2P network. The timers stop in
        /// every case, so no notifications are processed, no license is checked and no logs are
        /// removed while the machine sleeps.
        /// </summary>
        void ReceiveSleepNote(NSNotification note)
        {
            // stop syncing on sleeping and logoff from P2P network
            if (AppManager.Instance.P2PConnected)
            {
                AppManager.Instance.StopSyncing();
                AppManager.Instance.P2PProcessor.Logoff();
            }
            StopTimers();
        }

        /// <summary>
        /// Does not log in directly. The StartSyncAdmin request goes into the GUI cache, the UI
        /// timer restarted just before picks it up, and StartSyncAdmin then logs in and decides by
        /// license state whether syncing restarts.
        /// </summary>
        void ReceiveWakeNote(NSNotification note)
        {
            // restart syncing on waking up
            StartTimers();
            // The message and title strings are empty because the StartSyncAdmin case reads
            // neither of them.
            AppManager.Instance.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.StartSyncAdmin, UserNotification.NotificationButtons.OK, "", ""));
        }

        /// <summary>
        /// Runs in this order: window setup, status item, networks, sync stopped, license check,
        /// initial icon, and then timers, so the first notification tick already sees initialized
        /// networks and license state.
        /// </summary>
        public override void DidFinishLaunching (NSNotification notification)
        {
            if (AppWindow != null) { 
                // Keeps the window object alive after the user closes it, so setting IsVisible
                // later can show it again.
                AppWindow.ReleasedWhenClosed = false;
            }
            // Created before AppSyncStatusChangedHandler runs below, because that handler does
            // nothing while _statusItem is null.
            CreateStatusBar();
            AppManager.Instance.InitNetworks();
            // Syncing starts out stopped. In this file RestartSyncing is reached only through
            // StartSyncAdmin or after PackLogs.
            AppManager.Instance.StopSyncing();
            AppManager.Instance.LicenseLogic.CheckLicense();
            // Called directly to paint the icon for the current state, because no status change
            // event may have fired yet.
            AppSyncStatusChangedHandler();
            StartTimers();
        }

        /// <summary>
        /// Creates a variable-width status item whose menu has an entry that opens the main window,
        /// a separator and an Exit entry with the key equivalent "q".
        /// </summary>
        private void CreateStatusBar()
        {
            _statusItem = _statusBar.CreateStatusItem(NSStatusItemLength.Variable);
            // The first image is loaded by file name. AppSyncStatusChangedHandler later swaps it
            // with NSImage.ImageNamed.
            _statusItem.Image = new NSImage("Syncing Offline 16px 32bit.png");
            _statusItem.HighlightMode = true;
            _statusItem.Menu = new NSMenu(AppName);
            _statusItem.Menu.AddItem(new NSMenuItem(L8n.LocalizedString("Key_OpenSNT"), (a, b) => { ShowAndBringToFrontMainWindow(); }));
            _statusItem.Menu.AddItem(NSMenuItem.SeparatorItem);
            _statusItem.Menu.AddItem(new NSMenuItem(L8n.LocalizedString("Key_Exit"), "q", (a, b) => { NSApplication.SharedApplication.Terminate(this); }));
        }

        /// <summary>
        /// Saves the window frame under the name MainWindow, then logs off from the P2P network
        /// before stopping the processor.
        /// </summary>
        public override void WillTerminate (NSNotification notification)
        {
            AppWindow.SaveFrameUsingName("MainWindow");
            AppManager.Instance.P2PProcessor.Logoff();
            AppManager.Instance.P2PProcessor.Stop();
        }

        /// <summary>
        /// Called when the app is reopened, for example from the Dock. The main window becomes
        /// visible whatever hasVisibleWindows says, and returning true lets AppKit go on with its
        /// normal reopen handling.
        /// </summary>
        public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
        {
            AppWindow.IsVisible = true;
            return true;
        }

        /// <summary>
        /// ActivateIgnoringOtherApps(true) makes this app active even when another app is
        /// frontmost, so the window comes forward and does not just become visible behind others.
        /// </summary>
        void ShowAndBringToFrontMainWindow()
        {
            AppWindow.IsVisible = true; 
            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        }

        /// <summary>
        /// The checks give offline priority over paused. A disconnected peer shows the offline icon
        /// even when syncing is stopped, and a connected peer with syncing stopped shows the paused
        /// icon.
        /// </summary>
        void AppSyncStatusChangedHandler()
        {
            if (_statusItem == null) return;
            // The status item is an AppKit object, so the image change is sent to the main thread
            // and the handler can be called from any thread.
            InvokeOnMainThread(() =>
            {
                if (!AppManager.Instance.P2PConnected)
                {
                    _statusItem.Image = NSImage.ImageNamed("Syncing Offline 16px 32bit.png");
                    return;
                }
                if (AppManager.Instance.SyncingStopped)
                {
                    _statusItem.Image = NSImage.ImageNamed("Syncing Paused2 16px 32bit.png");
                    return;
                }
                _statusItem.Image = NSImage.ImageNamed("Syncing Online 16px 32bit_16x16.png");
            });
        }

        /// <summary>
        /// PreferencesWindowVisible is kept up to date elsewhere. It stops a second ShowWindow call
        /// while the preferences window is already open.
        /// </summary>
        [Action ("showPreferences:")]
        public void showPreferences(NSObject sender)
        {
            if (AppManager.Instance.PreferencesWindowVisible) return;
            _preferencesWindow.ShowWindow(this);
        }

        /// <summary>
        /// A trial license shows the new-license view and any other license shows the information
        /// view. The visibility flag checked first matches the view that would be shown, so an open
        /// window of that kind is not shown twice.
        /// </summary>
        [Action ("showLicense:")]
        public void showLicense(NSObject sender)
        {
            if (AppManager.Instance.License.IsTrial)
            {
                if (AppManager.Instance.LicenseNewWindowVisible) return;
            } else
            {
                if (AppManager.Instance.LicenseWindowVisible) return;
            }
            if (AppManager.Instance.License.IsTrial)
            {
                _licenseInfoWindow.ContentViewController = _licenseInfoNewView;
            } else
            {
                _licenseInfoWindow.ContentViewController = _licenseInfoView;
                if (AppManager.Instance.License.IsExceeded)
                {
                    // Mode is static on the view controller class and is set before ShowWindow, so
                    // it is already in place when the view appears.
                    LicenseInformationViewController.Mode = LicenseInformationViewController.ViewMode.LimitsExceeded;
                } else
                {
                    LicenseInformationViewController.Mode = LicenseInformationViewController.ViewMode.Information;
                }
            }
            _licenseInfoWindow.ShowWindow(this);
            // The title is set on the controller's window after ShowWindow.
            _licenseInfoWindow.Window.Title = AppDelegate.AppName;
        }

        [Action ("buyLicense:")]
        public void buyLicense(NSObject sender)
        {
            // The purchase URL comes from a localized string, so each language can point to its
            // own page.
            var url = new NSUrl(L8n.LocalizedString("Key_URLLicenceInfoButtonBuy"));
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }

        /// <summary>
        /// Passes the entry assembly's version to CheckForUpdate. A non-empty download URL means an
        /// update exists, and its release text becomes the question shown to the user.
        /// </summary>
        [Action("checkForUpdate:")]
        public void checkForUpdate(NSObject sender)
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            System.Reflection.AssemblyName name = assembly.GetName();
            var release = string.Empty;
            System.Collections.Hashtable hashTable;
            Version version;
            var downloadUrl = AppManager.Instance.CheckForUpdate(name.Version, out release, out hashTable, out version);
            if (!string.IsNullOrEmpty(downloadUrl))
            {
                var answer = AppManager.Instance.ShowQuestion(release, L8n.LocalizedString("Key_UpdateAvailable"), L8n.LocalizedString("Key_DownloadAndInstall"), L8n.LocalizedString("Key_Cancel"), null);
                // Records the offered version as shown whether the user accepts or cancels.
                AppManager.Instance.StoreUpdateMessageShown(version);
                if (answer == DialogResult.Yes)
                {
                    // The download starts about one second later on a task continuation, so this
                    // action method returns without waiting for it.
                    System.Threading.Tasks.Task.Delay(1000).ContinueWith(t =>
                    {
                        AppManager.Instance.DownloadUpdate(downloadUrl);
                    });
                }
            } else
            {
                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_NoUpdateAvailable"), null, false, null, null, null);
            }
        }

        [Action ("sendFeedback:")]
        public void sendFeedback(NSObject sender)
        {
            // The localized URL template holds #source#, #peerid# and #debug# placeholders. They
            // are filled with the fixed source name, this peer's ID and "0".
            var url = new NSUrl(L8n.LocalizedString("Key_URLMainDialogFeedback").Replace("#source#", "WELVAVIA.MAC").Replace("#peerid#", AppManager.Instance.ThisPeer.PeerID).Replace("#debug#", "0"));
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }

        [Action("showAppHelp:")]
        public void showAppHelp(NSObject sender)
        {
            // Same placeholder filling as sendFeedback, applied to the help URL template.
            var url = new NSUrl(L8n.LocalizedString("Key_URLMainDialogHelpF1OrAutoSelected").Replace("#source#", "WELVAVIA.MAC").Replace("#peerid#", AppManager.Instance.ThisPeer.PeerID).Replace("#debug#", "0"));
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }

        /// <summary>
        /// Opens a mail composition with a fixed recipient. The subject holds the peer name and the
        /// current time, the body holds a space for the user's text followed by product, version,
        /// OS, account and connection details, and the zipped log folder is attached.
        /// </summary>
        [Action("reportProblem:")]
        public void reportProblem(NSObject sender)
        {

            var service = NSSharingService.GetSharingService(NSSharingServiceName.ComposeEmail);
            var recipents = new NSObject[] { NSObject.FromObject("support@vendor.example") };
            service.Recipients = recipents;
            
            service.Subject = "SN problem report - " + AppManager.Instance.ThisPeer.PeerName + " - " + Utilities.DateToString(DateTime.Now);

            var messageBody = new System.Text.StringBuilder();
            messageBody.AppendLine(L8n.LocalizedString("Key_DescribeProblemHere"));
            messageBody.AppendLine("");
            messageBody.AppendLine("-----------------------------------------------------------------------------------------");
            messageBody.AppendFormat("Product name: {0}\r\n", AppDelegate.AppName);
            messageBody.AppendFormat("Application version: {0}\r\n", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            messageBody.AppendFormat("Application architecture: {0}\r\n", System.Reflection.Assembly.GetExecutingAssembly().GetName().ProcessorArchitecture);
            messageBody.AppendFormat("OS version: {0}\r\n", Environment.OSVersion);
            messageBody.AppendFormat("Account: {0}\r\n", AppManager.Instance.ThisPeer.EmailAddress);
            messageBody.AppendFormat("User name: {0}\r\n", AppManager.Instance.ThisPeer.UserName);
            messageBody.AppendFormat("Peer name: {0}\r\n", AppManager.Instance.ThisPeer.PeerName);
            messageBody.AppendFormat("Connection type: {0}\r\n", AppManager.Instance.GetCurrConnTypeAsString());
            messageBody.AppendFormat("Connection status: {0}\r\n", AppManager.Instance.GetConnectionStatus());
            messageBody.AppendFormat("Active language: {0}\r\n", AppManager.Instance.GetActiveLanguageShort());
            messageBody.AppendLine("-----------------------------------------------------------------------------------------");

            // Uses a fixed name in the temp directory, so each report replaces the zip file of the
            // previous one.
            var filename = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sn_logs.zip");

            // pack logs into zip file
            PackLogs(filename);

            // CreateFileUrl builds a file URL from the path components, which the sharing service
            // accepts as an attachment item.
            var logsUrl = NSUrl.CreateFileUrl(new string[] { filename });
            var items = new NSObject[] { NSObject.FromObject(messageBody.ToString()), NSObject.FromObject(logsUrl) };
            // When the service cannot take the text and attachment, an error message is shown
            // instead of the mail window.
            if (service.CanPerformWithItems(items))
            {
                service.PerformWithItems(items);
            } else
            {
                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_ErrorOccurredPleaseReport"), AppName, false, null, null, null);
            }
        }

        /// <summary>
        /// Stops syncing and the logger while the log folder is zipped. The finally block restarts
        /// both even if deleting or zipping throws; such an exception still reaches reportProblem
        /// afterwards.
        /// </summary>
        private void PackLogs(string filename)
        {
            try
            {
                AppManager.Instance.StopSyncing();

                // stop logger
                Logger.Stop();

                // ZipFile.CreateFromDirectory throws when the target file already exists, so an
                // earlier zip is deleted first.
                if (System.IO.File.Exists(filename)) System.IO.File.Delete(filename);

                // pack logs into zip file
                System.IO.Compression.ZipFile.CreateFromDirectory(AppManager.Instance.IniData.LogPath, filename);
            }
            finally
            {
                // start logging again
                Logger.Start();
                AppManager.Instance.RestartSyncing();
            }
        }

        /// <summary>
        /// Posts a banner with the app name as title and the default sound through the default user
        /// notification center.
        /// </summary>
        void ShowNotification(string message)
        {
            var notification = new NSUserNotification();
            notification.Title = AppName;
            notification.InformativeText = message;
            notification.SoundName = NSUserNotification.NSUserNotificationDefaultSoundName;
            NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification);
        }

        /// <summary>
        /// Runs on the UI timer thread and takes at most one notification from the GUI cache per
        /// call. A null result means the queue is empty. Any exception is caught and logged
        /// together with the notification's message.
        /// </summary>
        public void ProcessUserNotifications()
        {
            UserNotification userNotification = AppManager.Instance.GUICache.GetNextUserNotification();
            if (userNotification == null) return;
            try
            {
                switch (userNotification.Action)
                {
                    case UserNotification.ActionType.ShowInfo:
                        ShowNotification(userNotification.Message);
                        break;
                    // Handled the same way as ShowInfo: the message is shown as a banner.
                    case UserNotification.ActionType.JoinNetworkIntegrated:
                        ShowNotification(userNotification.Message);
                        break;
                    case UserNotification.ActionType.StartSyncAdmin:
                        StartSyncAdmin();
                        break;
                    case UserNotification.ActionType.ShowLicense:
                        // P2P is disconnected, so no license information available
                        if (AppManager.Instance.ThisPeer.p2pPeerID == 0) return;
                        // CustomParameter1 carries the action name and CustomParameter2 carries a
                        // description for the license view.
                        string action = userNotification.CustomParameter1;
                        string description = userNotification.CustomParameter2;
                        // The two limit actions select LimitsExceeded and store the description.
                        // Otherwise a trial license, or DaysLeft below 2 (for example 1 or 0),
                        // selects Information. A non-trial license with 5 days left leaves Mode as
                        // it was. For a non-trial license showLicense sets Mode again from
                        // IsExceeded, while LicenseDescription keeps the value stored here.
                        if (action == "LicenseLimitsExceeded" || action == "LicenseLimitsWouldExceeded")
                        {
                            LicenseInformationViewController.Mode = LicenseInformationViewController.ViewMode.LimitsExceeded;
                            LicenseInformationViewController.LicenseDescription = description;
                        }
                        else if (AppManager.Instance.License.IsTrial || AppManager.Instance.License.DaysLeft < 2)
                        {
                            LicenseInformationViewController.Mode = LicenseInformationViewController.ViewMode.Information;
                        }
                        // showLicense touches window controllers, so it runs on the main thread.
                        InvokeOnMainThread(() => {
                            showLicense(this);
                        });
                        break;
                    case UserNotification.ActionType.CloseApp:
                        // Terminate must run on the main thread. It leads to WillTerminate, which
                        // logs off and stops the P2P processor.
                        InvokeOnMainThread(() => { NSApplication.SharedApplication.Terminate(this); });
                        break;
                    case UserNotification.ActionType.UnpermittedFSActions:
                        ShowUnpermittedFSActions();
                        break;
                    // The cases marked as not needed are taken from the queue and dropped without
                    // a log entry. Only unknown types reach the default branch and are logged.
                    case UserNotification.ActionType.ShowDetail:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.CloseOLConflictDialog:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.CloseOLConflictMessage:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.ShowOLConflictDialog:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.ActivateOLConflictDialog:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.ShowStartAssistant:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.ConnectionChanged:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.ShowFSConflictList:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.ShowFSConflictDialog:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.ShowHelp:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.RefreshDownloadStatus:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.CloseMessageDialog:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.UnpermittedOLActions:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.ShowScriptExecution:
                        // not needed in Apple apps
                        break;
                    case UserNotification.ActionType.SyncPaused:
                        // not needed in Apple apps
                        break;
                    default:
                        AppManager.Instance.InfoLog.Write("Unknown internal message: " + userNotification.Message, true);
                        break;
                }
            } catch (Exception e)
            {
                AppManager.Instance.InfoLog.Write("Error processing internal message: " + userNotification.Message + " ; " + e.ToString(), true);
            }
        }

        /// <summary>
        /// Logs in first if the peer is not connected. An expired license or exceeded license
        /// limits then stop syncing, even though the login has happened; otherwise syncing is
        /// restarted.
        /// </summary>
        private void StartSyncAdmin()
        {
            if (!AppManager.Instance.P2PConnected)
            {
                AppManager.Instance.P2PProcessor.Login();
            }
            if (AppManager.Instance.LicenseInfo.IsExpired() || AppManager.Instance.LicenseLogic.LicenseLimitsExceeded)
            {
                AppManager.Instance.StopSyncing();
            } else
            {
                AppManager.Instance.RestartSyncing();
            }
        }

        /// <summary>
        /// Drains every queued unpermitted operation. For each one it may show a modal explanation,
        /// unless that kind is muted, and then asks RightManagement to undo it. While the undo
        /// reports the file as locked, it shows a retry dialog and tries again.
        /// </summary>
        void ShowUnpermittedFSActions()
        {
            if (_processUnpermittedFSActions) return;
            _processUnpermittedFSActions = true;
            try
            {
            UnpermittedFileOperation unpermittedOperation;
            // GetUnpermittedFSOperation returning null ends the loop. Operations queued during a
            // dialog are handled in the same pass.
            while ((unpermittedOperation = AppManager.Instance.RightManagement.GetUnpermittedFSOperation()) != null)
            {
                string Title = "";
                string txt = "";
                string file1Txt = "";
                string file2Txt = "";
                string checkBoxTxt = "";
                string buttonTxt = "";
                // Stays true for every listed type, so the undo runs even when the dialog for that
                // kind is muted. Only the default branch clears it.
                bool retry = true;
                switch (unpermittedOperation.Type)
                {
                    // Rename and move fill file1Txt with the old path and file2Txt with the new
                    // one. The other kinds leave file1Txt empty and put the single path in
                    // file2Txt.
                    case SyncFileOperation.RenameOperation:
                        if (!_showUnpermittedFSRename)
                        {
                            // Example: a rename dialog muted at 10:00 has its timestamp at 10:00.
                            // A rename at 10:05 gives 300000 ms, which is not above 600000, so no
                            // dialog. A rename at 10:11 gives 660000 ms, which unmutes the kind
                            // and shows the dialog.
                            TimeSpan ts = DateTime.Now.Subtract(_lastUnpermittedFSRename);
                            if (ts.TotalMilliseconds > _intervalSupressUnpermitted)
                            {
                                _showUnpermittedFSRename = true;
                            }
                        }
                        if (_showUnpermittedFSRename)
                        {
                            Title = L8n.LocalizedString("Key_UOFSRenameAlert");
                            txt = L8n.LocalizedString("Key_UOFSRenameText");
                            txt = txt.Replace("#Folder#", unpermittedOperation.Folder);
                            file1Txt = unpermittedOperation.FullFilename;
                            file2Txt = unpermittedOperation.NewFullFilename;
                            checkBoxTxt = L8n.LocalizedString("Key_UOFSRenameSupress");
                            buttonTxt = L8n.LocalizedString("Key_UOFSRenameButton");
                            // The timestamp moves only when a dialog is actually shown, so the ten
                            // minutes count from the last shown dialog and not from the last
                            // operation.
                            _lastUnpermittedFSRename = DateTime.Now;
                        }
                        break;
                    case SyncFileOperation.MoveOperation:
                        if (!_showUnpermittedFSMove)
                        {
                            TimeSpan ts = DateTime.Now.Subtract(_lastUnpermittedFSMove);
                            if (ts.TotalMilliseconds > _intervalSupressUnpermitted)
                            {
                                _showUnpermittedFSMove = true;
                            }
                        }
                        if (_showUnpermittedFSMove)
                        {
                            Title = L8n.LocalizedString("Key_UOFSMoveAlert");
                            txt = L8n.LocalizedString("Key_UOFSMoveText");
                            txt = txt.Replace("#Folder#", unpermittedOperation.Folder);
                            file1Txt = unpermittedOperation.FullFilename;
                            file2Txt = unpermittedOperation.NewFullFilename;
                            checkBoxTxt = L8n.LocalizedString("Key_UOFSMoveSupress");
                            buttonTxt = L8n.LocalizedString("Key_UOFSMoveButton");
                            _lastUnpermittedFSMove = DateTime.Now;
                        }
                        break;
                    case SyncFileOperation.AddOperation:
                        if (!_showUnpermittedFSAdd)
                        {
                            TimeSpan ts = DateTime.Now.Subtract(_lastUnpermittedFSAdd);
                            if (ts.TotalMilliseconds > _intervalSupressUnpermitted)
                            {
                                _showUnpermittedFSAdd = true;
                            }
                        }
                        if (_showUnpermittedFSAdd)
                        {
                            Title = L8n.LocalizedString("Key_UOFSAddAlert");
                            txt = L8n.LocalizedString("Key_UOFSAddText");
                            txt = txt.Replace("#Folder#", unpermittedOperation.Folder);
                            file2Txt = unpermittedOperation.FullFilename;
                            checkBoxTxt = L8n.LocalizedString("Key_UOFSAddSupress");
                            buttonTxt = L8n.LocalizedString("Key_UOFSAddButton");
                            _lastUnpermittedFSAdd = DateTime.Now;
                        }
                        break;
                    case SyncFileOperation.DeleteOperation:
                        if (!_showUnpermittedFSDelete)
                        {
                            TimeSpan ts = DateTime.Now.Subtract(_lastUnpermittedFSDelete);
                            if (ts.TotalMilliseconds > _intervalSupressUnpermitted)
                            {
                                _showUnpermittedFSDelete = true;
                            }
                        }
                        if (_showUnpermittedFSDelete)
                        {
                            Title = L8n.LocalizedString("Key_UOFSDeleteAlert");
                            txt = L8n.LocalizedString("Key_UOFSDeleteText");
                            txt = txt.Replace("#Folder#", unpermittedOperation.Folder);
                            file2Txt = unpermittedOperation.FullFilename;
                            checkBoxTxt = L8n.LocalizedString("Key_UOFSDeleteSupress");
                            buttonTxt = L8n.LocalizedString("Key_UOFSDeleteButton");
                            _lastUnpermittedFSDelete = DateTime.Now;
                        }
                        break;
                    case SyncFileOperation.ModifyOperation:
                        if (!_showUnpermittedFSChange)
                        {
                            TimeSpan ts = DateTime.Now.Subtract(_lastUnpermittedFSChange);
                            if (ts.TotalMilliseconds > _intervalSupressUnpermitted)
                            {
                                _showUnpermittedFSChange = true;
                            }
                        }
                        if (_showUnpermittedFSChange)
                        {
                            Title = L8n.LocalizedString("Key_UOFSChangeAlert");
                            txt = L8n.LocalizedString("Key_UOFSChangeText");
                            txt = txt.Replace("#Folder#", unpermittedOperation.Folder);
                            file2Txt = unpermittedOperation.FullFilename;
                            checkBoxTxt = L8n.LocalizedString("Key_UOFSChangeSupress");
                            buttonTxt = L8n.LocalizedString("Key_UOFSChangeButton");
                            _lastUnpermittedFSChange = DateTime.Now;
                        }
                        break;
                    case SyncFileOperation.UnsetReadOnlyOperation:
                        if (!_showUnpermittedFSAttribute)
                        {
                            TimeSpan ts = DateTime.Now.Subtract(_lastUnpermittedFSAttribute);
                            if (ts.TotalMilliseconds > _intervalSupressUnpermitted)
                            {
                                _showUnpermittedFSAttribute = true;
                            }
                        }
                        if (_showUnpermittedFSAttribute)
                        {
                            Title = L8n.LocalizedString("Key_UOFSAttributeAlert");
                            txt = L8n.LocalizedString("Key_UOFSAttributeText");
                            txt = txt.Replace("#Folder#", unpermittedOperation.Folder);
                            file2Txt = unpermittedOperation.FullFilename;
                            checkBoxTxt = L8n.LocalizedString("Key_UOFSAttributeSupress");
                            buttonTxt = L8n.LocalizedString("Key_UOFSAttributeButton");
                            _lastUnpermittedFSAttribute = DateTime.Now;
                        }
                        break;
                    // The quota warning uses the generic OK key for its button, unlike the
                    // operation-specific buttons above.
                    case SyncFileOperation.QuotaSizeWarning:
                        if (!_showUnpermittedFSAddQuotaWarning)
                        {
                            TimeSpan ts = DateTime.Now.Subtract(_lastUnpermittedFSAddQuotaWarning);
                            if (ts.TotalMilliseconds > _intervalSupressUnpermitted)
                            {
                                _showUnpermittedFSAddQuotaWarning = true;
                            }
                        }
                        if (_showUnpermittedFSAddQuotaWarning)
                        {
                            Title = L8n.LocalizedString("Key_QuotaWarningExceededAlert");
                            txt = L8n.LocalizedString("Key_QuotaWarningExceededText");
                            txt = txt.Replace("#Folder#", unpermittedOperation.Folder);
                            file2Txt = unpermittedOperation.FullFilename;
                            checkBoxTxt = L8n.LocalizedString("Key_QuotaWarningExceededSupress");
                            buttonTxt = L8n.LocalizedString("Key_OK");
                            _lastUnpermittedFSAddQuotaWarning = DateTime.Now;
                        }
                        break;
                    case SyncFileOperation.QuotaSizeExceeded:
                    if (!_showUmpermittedFSAddQuotaExceeded)
                    {
                        TimeSpan ts = DateTime.Now.Subtract(_lastUnpermittedFSAddQuotaExceeded);
                        if (ts.TotalMilliseconds > _intervalSupressUnpermitted)
                        {
                            _showUmpermittedFSAddQuotaExceeded = true;
                        }
                    }
                    if (_showUmpermittedFSAddQuotaExceeded)
                    {
                        Title = L8n.LocalizedString("Key_QuotaLimitExceededAlert");
                        file2Txt = unpermittedOperation.FullFilename;
                        checkBoxTxt = L8n.LocalizedString("Key_QuotaLimitExceededSupress");
                        // The text depends on the team's over-size action: sync anyway for
                        // WarnOnly, or no sync for MoveFile. Any other value leaves txt empty, so
                        // no dialog appears, although the timestamp below is still updated.
                        switch (AppManager.Instance.P2PProcessor.GetTeam(unpermittedOperation.TeamID).GetOverSizeLimitAction())
                        {
                            case WELVAVIA.X.OverSizeAction.WarnOnly:
                                buttonTxt = L8n.LocalizedString("Key_OK");
                                txt = L8n.LocalizedString("Key_QuotaLimitExceededWillSyncText");
                                break;
                            case WELVAVIA.X.OverSizeAction.MoveFile:
                                buttonTxt = L8n.LocalizedString("Key_OK");
                                txt = L8n.LocalizedString("Key_QuotaLimitExceededWillNotSyncText");
                                break;
                        }
                        txt = txt.Replace("#Folder#", unpermittedOperation.Folder);
                        _lastUnpermittedFSAddQuotaExceeded = DateTime.Now;
                    }
                        break;
                    default:
                        retry = false;
                        break;
                }

                // An empty txt means the kind is muted, or its text was never set, so the dialog
                // is skipped and the operation goes straight to the undo step.
                if (txt != "")
                {
                    // The localized strings use #quot# for a double quote. The file paths are
                    // passed on unchanged.
                    Title = Title.Replace("#quot#", "\"");
                    txt = txt.Replace("#quot#", "\"");
                    checkBoxTxt = checkBoxTxt.Replace("#quot#", "\"");
                    buttonTxt = buttonTxt.Replace("#quot#", "\"");
                    // InvokeOnMainThread waits for the block to finish, so this thread stays
                    // blocked until RunModal returns and the checkbox state below belongs to the
                    // dialog just closed.
                    InvokeOnMainThread(() =>
                    {
                        _unpermittedOperationWindow.Init(Title, txt, file1Txt, file2Txt, checkBoxTxt, buttonTxt);
                        _unpermittedOperationWindow.RunModal();
                    });

                    // A ticked checkbox mutes this kind until the interval has passed since the
                    // dialog was shown.
                    if (_unpermittedOperationWindow.CheckboxChecked)
                    {
                        switch (unpermittedOperation.Type)
                        {
                            case SyncFileOperation.RenameOperation:
                                _showUnpermittedFSRename = false;
                                break;
                            case SyncFileOperation.MoveOperation:
                                _showUnpermittedFSMove = false;
                                break;
                            case SyncFileOperation.AddOperation:
                                _showUnpermittedFSAdd = false;
                                break;
                            case SyncFileOperation.DeleteOperation:
                                _showUnpermittedFSDelete = false;
                                break;
                            case SyncFileOperation.ModifyOperation:
                                _showUnpermittedFSChange = false;
                                break;
                            case SyncFileOperation.UnsetReadOnlyOperation:
                                _showUnpermittedFSAttribute = false;
                                break;
                            case SyncFileOperation.QuotaSizeWarning:
                                _showUnpermittedFSAddQuotaWarning = false;
                                break;
                            case SyncFileOperation.QuotaSizeExceeded:
                                _showUmpermittedFSAddQuotaExceeded = false;
                                break;
                        }
                    }
                }

                // UndoFileOperation is retried for as long as it returns FileLockedInUse. Any
                // other result, success or another error, ends the loop without further checks.
                if (retry)
                {
                    while (AppManager.Instance.RightManagement.UndoFileOperation(unpermittedOperation) == ErrorIO.ID.FileLockedInUse)
                    {
                        // The retry dialog has an empty checkbox text and CheckboxChecked is not
                        // read here, so it cannot be muted and reappears after every locked
                        // attempt.
                        txt = L8n.LocalizedString("Key_UOFSNoAccessText");
                        Title = L8n.LocalizedString("Key_UOFSNoAccessAlert");
                        file2Txt = unpermittedOperation.FullFilename;
                        file1Txt = "";
                        buttonTxt = L8n.LocalizedString("Key_UOFSRetryButton");
                        checkBoxTxt = string.Empty;
                        InvokeOnMainThread(() =>
                        {
                            _unpermittedOperationWindow.Init(Title, txt, file1Txt, file2Txt, checkBoxTxt, buttonTxt);
                            _unpermittedOperationWindow.RunModal();
                        });
                    }
                }
            }
            }
            finally
            {
            // Cleared in a finally block, so the flag is reset even if the body throws. The
            // caller's catch only logs the error.
            _processUnpermittedFSActions = false;
            }
        }

        void ReleaseDesignerOutlets ()
        {
        }
    }
}
