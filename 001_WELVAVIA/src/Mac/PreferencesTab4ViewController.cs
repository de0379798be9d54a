/*
 * Backs a preferences pane of four checkboxes. Three of them map to boolean fields of AppManager's
 * IniData, and one maps to the DisableShellUITeamFunctions setting of P2PProcessor. ViewDidLoad
 * wires each checkbox to write its store as soon as it is clicked, with no separate apply step.
 * ViewWillAppear sets each checkbox from that store on every showing, so reopening the pane shows
 * the stored values. The appear and disappear overrides set and clear the shared
 * PreferencesWindowVisible flag.
 */
using System;
using AppKit;
using Foundation;

namespace WELVAVIA.Mac {
    [Register("PreferencesTab4ViewController")]
    public class PreferencesTab4ViewController : NSViewController {
        public PreferencesTab4ViewController(IntPtr handle) : base(handle) {
        }

        public override void ViewDidLoad() {
            base.ViewDidLoad();
            this.CreateShortcutsCheckbox.Activated += delegate(object sender, EventArgs e) {
                AppManager.Instance.IniData.Shortcuts = this.CreateShortcutsCheckbox.State == NSCellStateValue.On;
            };
            this.ShowPopUpOnChangesCheckbox.Activated += delegate(object sender, EventArgs e) {
                AppManager.Instance.IniData.ShowUnreadPopup = this.ShowPopUpOnChangesCheckbox.State == NSCellStateValue.On;
            };
            this.DisableTeamFunctionsCheckbox.Activated += delegate(object sender, EventArgs e) {
                // This setting is kept in P2PProcessor as the string "1" or "0", not as an IniData
                // bool.
                AppManager.Instance.P2PProcessor.SetAndSaveSetting("DisableShellUITeamFunctions", this.DisableTeamFunctionsCheckbox.State == NSCellStateValue.On ? "1" : "0");
            };
            this.AllowRemovableDrivesCheckbox.Activated += delegate(object sender, EventArgs e) {
                AppManager.Instance.IniData.AllowRemovableDrives = this.AllowRemovableDrivesCheckbox.State == NSCellStateValue.On;
            };
        }

        public override void ViewWillAppear() {
            base.ViewWillAppear();
            // Set on each appearance and cleared again in ViewDidDisappear.
            AppManager.Instance.PreferencesWindowVisible = true;
            if (AppManager.Instance.IniData.Shortcuts) {
                this.CreateShortcutsCheckbox.State = NSCellStateValue.On;
            } else {
                this.CreateShortcutsCheckbox.State = NSCellStateValue.Off;
            }
            if (AppManager.Instance.IniData.ShowUnreadPopup) {
                this.ShowPopUpOnChangesCheckbox.State = NSCellStateValue.On;
            } else {
                this.ShowPopUpOnChangesCheckbox.State = NSCellStateValue.Off;
            }
            // Only exactly "1" checks the box; "0", an empty value or any other text leaves it
            // unchecked.
            if (AppManager.Instance.P2PProcessor.Settings["DisableShellUITeamFunctions"] == "1") {
                this.DisableTeamFunctionsCheckbox.State = NSCellStateValue.On;
            } else {
                this.DisableTeamFunctionsCheckbox.State = NSCellStateValue.Off;
            }
            if (AppManager.Instance.IniData.AllowRemovableDrives) {
                this.AllowRemovableDrivesCheckbox.State = NSCellStateValue.On;
            } else {
                this.AllowRemovableDrivesCheckbox.State = NSCellStateValue.Off;
            }
        }

        public override void ViewDidDisappear() {
            base.ViewDidDisappear();
            AppManager.Instance.PreferencesWindowVisible = false;
        }

        [Outlet]
        private NSButton AllowRemovableDrivesCheckbox { get; set; }

        [Outlet]
        private NSButton CreateShortcutsCheckbox { get; set; }

        [Outlet]
        private NSButton DisableTeamFunctionsCheckbox { get; set; }

        [Outlet]
        private NSButton ShowPopUpOnChangesCheckbox { get; set; }

        /// <summary>
        /// Disposes each outlet that is set and nulls its property.
        /// </summary>
        void ReleaseDesignerOutlets() {
            if (CreateShortcutsCheckbox != null) {
                CreateShortcutsCheckbox.Dispose();
                CreateShortcutsCheckbox = null;
            }

            if (ShowPopUpOnChangesCheckbox != null) {
                ShowPopUpOnChangesCheckbox.Dispose();
                ShowPopUpOnChangesCheckbox = null;
            }

            if (DisableTeamFunctionsCheckbox != null) {
                DisableTeamFunctionsCheckbox.Dispose();
                DisableTeamFunctionsCheckbox = null;
            }

            if (AllowRemovableDrivesCheckbox != null) {
                AllowRemovableDrivesCheckbox.Dispose();
                AllowRemovableDrivesCheckbox = null;
            }
        }
    }
}
