/*
 * First page of a sync-folder creation flow: it collects a network name, checks it, and seeds the
 * shared state that page 2 reads. The name is kept in a static field, which the text field's
 * Changed handler updates on every edit and ViewWillAppear copies back into the field. On the
 * page-1-to-page-2 segue, ShouldPerformSegue first runs Validate, which trims the name, asks
 * AppManager to check it and shows the error text on failure. Only after that does PrepareForSegue
 * set page 2's mode and store a new GuiCacheNetwork in a fresh AppManager CacheGeneral.
 */
using System;
using Foundation;
using AppKit;

namespace WELVAVIA.Mac
{
	public partial class CreateSyncFolderPage1ViewController : NSViewController
    {
        /// <summary>
        /// Static, so the typed name survives the view being reloaded or revisited through Back;
        /// OnCancel clears it so the next run starts empty.
        /// </summary>
        public static string NetworkName = "";

        #region Computed Properties

        public static AppDelegate App
        {
            get
            {
                return (AppDelegate)NSApplication.SharedApplication.Delegate;
            }
        }
        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public CreateSyncFolderPage1ViewController(IntPtr handle) : base(handle)
        {
        }
        #endregion

        #region Override Methods

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Setup
            SyncFolderText.Changed += (sender, e) => {
                NetworkName = SyncFolderText.StringValue;
            };

            WhatIsSyncFolderHyperlink.Activated += (sender, e) => {
                // The localized FAQ address carries #source#, #peerid# and #debug# placeholders,
                // which are filled with a fixed source tag, this peer's ID and 0 before the
                // address is opened by the workspace.
                var url = new NSUrl(L8n.LocalizedString("Key_URLMainDialogFAQWhatIsASFolder").Replace("#source#", "WELVAVIA.MAC").Replace("#peerid#", AppManager.Instance.ThisPeer.PeerID).Replace("#debug#", "0"));
                NSWorkspace.SharedWorkspace.OpenUrl(url);
            };
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            // Setup
            SyncFolderText.StringValue = NetworkName;
        }

        public override bool ShouldPerformSegue(string identifier, NSObject sender)
        {
            // Should perform?
            if (identifier == "CreateSyncFolderPage1ToPag2Segue")
            {
                // Returning false cancels the segue, so PrepareForSegue never runs with a name
                // that failed the check.
                if (!Validate())
                {
                    return false;
                }
            }

            return base.ShouldPerformSegue(identifier, sender);
        }

        public override void PrepareForSegue(NSStoryboardSegue segue, NSObject sender)
        {
            base.PrepareForSegue(segue, sender);

            // Goto page 2?
            if (segue.Identifier == "CreateSyncFolderPage1ToPag2Segue")
            {
                CreateSyncFolderPage2ViewController.Mode = CreateSyncFolderPage2ViewController.ViewMode.CreateNewSyncFolder;

                // Create new network
                GuiCacheNetwork netTemp = new GuiCacheNetwork(NetworkName, "", NetworkType.Filesharing, NetworkStatus.Ready, true, null, "", "", true, Role.Unknown, 0, 0, 10, QuotaSizeLimitExceededAction.WarningOnly);
                // A fresh CacheGeneral replaces any earlier one, so page 2 works only on this
                // network copy, whose Name and Role drive its folder checks.
                AppManager.Instance.CacheGeneral = new CacheGeneral();
                AppManager.Instance.CacheGeneral.networkCopy = netTemp;
            }
        }
        #endregion

        #region Private Methods

        private bool Validate()
        {
            NetworkName = SyncFolderText.StringValue.Trim();
            ErrorIO.ID Err = AppManager.Instance.CheckNetworkName(NetworkName);
            if (Err != ErrorIO.ID.NoError)
            {
                AppManager.Instance.ShowMessage(ErrorIO.GetErrorTxt(Err), null, false);
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion

        #region Actions

        [Action("OnCancel:")]
        void OnCancel(NSObject sender)
        {
            // Close the window
            NetworkName = "";
            View.Window.Close();
        }
        #endregion
    }
}
