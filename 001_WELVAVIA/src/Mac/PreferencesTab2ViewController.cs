using System;
using System.Diagnostics;
using System.Linq;
using AppKit;
using Foundation;

namespace WELVAVIA.Mac {
    [Register("PreferencesTab2ViewController")]
    public class PreferencesTab2ViewController : NSViewController {
        private string[] _appLangs = { "en", "de", "fr", "es", "pt" };

        public PreferencesTab2ViewController(IntPtr handle) : base(handle) {
        }

        public override void ViewDidLoad() {
            base.ViewDidLoad();
            this.LanguagePopUpButton.Activated += delegate(object sender, EventArgs e) {
                int index = (int)this.LanguagePopUpButton.IndexOfSelectedItem;
                if ((index >= 0) && (index < this._appLangs.Length)) {
                    NSUserDefaults.StandardUserDefaults["AppleLanguages"] = NSArray.FromStrings(new string[] { this._appLangs[index], "en" });
                    NSUserDefaults.StandardUserDefaults.Synchronize();
                    if (AppManager.Instance.ShowQuestion(L8n.LocalizedString("Key_AppRestartAfterChange"), null, null, null, null) == DialogResult.Yes) {
                        AppManager.Instance.RelaunchAfterDelay(1f, null);
                    }
                }
            };
            this.SearchUpdatesCheckbox.Activated += delegate(object sender, EventArgs e) {
                AppManager.Instance.IniData.SearchForUpdate = this.SearchUpdatesCheckbox.State == NSCellStateValue.On;
            };
            this.StartOnSystemStartupCheckbox.Activated += delegate(object sender, EventArgs e) {
                AppManager.Instance.IniData.StartWithSystem = this.StartOnSystemStartupCheckbox.State == NSCellStateValue.On;
                string arguments = "";
                if (AppManager.Instance.IniData.StartWithSystem) {
                    arguments = $"-e 'tell application \"System Events\" to make login item at end with properties {{path:\"{"/Applications/WELVAVIA.app"}\", hidden:false}}'";
                } else {
                    arguments = string.Format("-e 'tell application \"System Events\" to delete login item \"{0}\"'", "WELVAVIA");
                }
                Process.Start(new ProcessStartInfo {
                    FileName = "/usr/bin/osascript",
                    Arguments = arguments,
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    ErrorDialog = true,
                    WindowStyle = ProcessWindowStyle.Normal,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                }).WaitForExit();
            };
            this.ShowErrorMessagesCheckbox.Activated += delegate(object sender, EventArgs e) {
                AppManager.Instance.IniData.MessageErrors = this.ShowErrorMessagesCheckbox.State == NSCellStateValue.On;
            };
            this.EnableStoreAndForwardCheckbox.Activated += delegate(object sender, EventArgs e) {
                string str = "0";
                if (this.EnableStoreAndForwardCheckbox.State == NSCellStateValue.On) {
                    str = "1";
                }
                AppManager.Instance.P2PProcessor.SetAndSaveSetting("EnableStoreAndForward", str);
            };
            this.NumberDownloadConnectionsText.EditingEnded += delegate(object sender, EventArgs e) {
                int result;
                if (int.TryParse(this.NumberDownloadConnectionsText.StringValue, out result)) {
                    AppManager.Instance.P2PProcessor.SetAndSaveSetting("Connections", result.ToString());
                }
            };
            this.OptimizeDatabaseCheckbox.Activated += delegate(object sender, EventArgs e) {
                AppManager.Instance.IniData.CompressDatabaseOnNextStartup = this.OptimizeDatabaseCheckbox.State == NSCellStateValue.On;
            };
        }

        public override void ViewWillAppear() {
            base.ViewWillAppear();
            AppManager.Instance.PreferencesWindowVisible = true;
            NSString[] strArray = NSArray.FromArray<NSString>(NSUserDefaults.StandardUserDefaults["AppleLanguages"] as NSArray);
            if (strArray != null) {
                string str = strArray[0];
                str = str.Substring(0, 2);
                if (this._appLangs.Contains(str)) {
                    this.LanguagePopUpButton.SelectItem(Array.IndexOf(this._appLangs, str));
                } else {
                    this.LanguagePopUpButton.SelectItem(0);
                }
            } else {
                this.LanguagePopUpButton.SelectItem(0);
            }
            if (AppManager.Instance.IniData.SearchForUpdate) {
                this.SearchUpdatesCheckbox.State = NSCellStateValue.On;
            } else {
                this.SearchUpdatesCheckbox.State = NSCellStateValue.Off;
            }
            if (AppManager.Instance.IniData.StartWithSystem) {
                this.StartOnSystemStartupCheckbox.State = NSCellStateValue.On;
            } else {
                this.StartOnSystemStartupCheckbox.State = NSCellStateValue.Off;
            }
            if (AppManager.Instance.IniData.MessageErrors) {
                this.ShowErrorMessagesCheckbox.State = NSCellStateValue.On;
            } else {
                this.ShowErrorMessagesCheckbox.State = NSCellStateValue.Off;
            }
            string str2 = AppManager.Instance.P2PProcessor.Settings["EnableStoreAndForward"];
            if ((str2 == "1") || (str2 == "")) {
                this.EnableStoreAndForwardCheckbox.State = NSCellStateValue.On;
            } else {
                this.EnableStoreAndForwardCheckbox.State = NSCellStateValue.Off;
            }
            string str3 = AppManager.Instance.P2PProcessor.Settings["Connections"];
            if (str3 == "") {
                str3 = "5";
            }
            this.NumberDownloadConnectionsText.StringValue = str3;
            if (AppManager.Instance.IniData.CompressDatabaseOnNextStartup) {
                this.OptimizeDatabaseCheckbox.State = NSCellStateValue.On;
            } else {
                this.OptimizeDatabaseCheckbox.State = NSCellStateValue.Off;
            }
        }

        public override void ViewDidDisappear() {
            base.ViewDidDisappear();
            AppManager.Instance.PreferencesWindowVisible = false;
        }

        [Outlet]
        private NSButton EnableStoreAndForwardCheckbox { get; set; }

        [Outlet]
        private NSPopUpButton LanguagePopUpButton { get; set; }

        [Outlet]
        private NSTextField NumberDownloadConnectionsText { get; set; }

        [Outlet]
        private NSButton OptimizeDatabaseCheckbox { get; set; }

        [Outlet]
        private NSButton SearchUpdatesCheckbox { get; set; }

        [Outlet]
        private NSButton ShowErrorMessagesCheckbox { get; set; }

        [Outlet]
        private NSButton StartOnSystemStartupCheckbox { get; set; }

        void ReleaseDesignerOutlets() {
            if (LanguagePopUpButton != null) {
                LanguagePopUpButton.Dispose();
                LanguagePopUpButton = null;
            }

            if (SearchUpdatesCheckbox != null) {
                SearchUpdatesCheckbox.Dispose();
                SearchUpdatesCheckbox = null;
            }

            if (StartOnSystemStartupCheckbox != null) {
                StartOnSystemStartupCheckbox.Dispose();
                StartOnSystemStartupCheckbox = null;
            }

            if (ShowErrorMessagesCheckbox != null) {
                ShowErrorMessagesCheckbox.Dispose();
                ShowErrorMessagesCheckbox = null;
            }

            if (EnableStoreAndForwardCheckbox != null) {
                EnableStoreAndForwardCheckbox.Dispose();
                EnableStoreAndForwardCheckbox = null;
            }

            if (OptimizeDatabaseCheckbox != null) {
                OptimizeDatabaseCheckbox.Dispose();
                OptimizeDatabaseCheckbox = null;
            }

            if (NumberDownloadConnectionsText != null) {
                NumberDownloadConnectionsText.Dispose();
                NumberDownloadConnectionsText = null;
            }
        }
    }
}
