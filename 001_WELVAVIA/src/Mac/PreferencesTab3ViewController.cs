/*
 * Backs the proxy preferences pane, which has one group of controls for an automatically detected
 * proxy and one for a manual proxy. ViewDidLoad wires handlers that copy each manual edit into
 * AppManager's IniData and, for address, port and type, also into P2PProcessor settings.
 * ViewWillAppear loads the controls back from those stores on every showing. Layout enables the
 * manual address, port and type controls only while the manual checkbox is on; it runs both when
 * that checkbox changes and after loading. The appear and disappear overrides set and clear the
 * shared PreferencesWindowVisible flag.
 */
using System;
using AppKit;
using Foundation;

namespace WELVAVIA.Mac {
    [Register("PreferencesTab3ViewController")]
    public class PreferencesTab3ViewController : NSViewController {
        public PreferencesTab3ViewController(IntPtr handle) : base(handle) {
        }

        public override void ViewDidLoad() {
            base.ViewDidLoad();
            this.AutomaticProxyCheckbox.Activated += delegate(object sender, EventArgs e) {
                AppManager.Instance.IniData.AutomaticProxy = this.AutomaticProxyCheckbox.State == NSCellStateValue.On;
            };
            this.ManualProxyCheckbox.Activated += delegate(object sender, EventArgs e) {
                AppManager.Instance.IniData.ManualProxy = this.ManualProxyCheckbox.State == NSCellStateValue.On;
                // The enabled state of the manual fields follows the checkbox right away, not only
                // on the next appearance.
                this.Layout();
            };
            this.ManualProxyServerAddressText.EditingEnded += delegate(object sender, EventArgs e) {
                // An empty address is not saved, so clearing the field leaves the stored address
                // unchanged.
                if (!string.IsNullOrEmpty(this.ManualProxyServerAddressText.StringValue)) {
                    AppManager.Instance.P2PProcessor.SetAndSaveSetting("ProxyServerAddress", this.ManualProxyServerAddressText.StringValue);
                    AppManager.Instance.IniData.ManualProxyAddress = this.ManualProxyServerAddressText.StringValue;
                }
            };
            this.ManualProxyServerPortText.EditingEnded += delegate(object sender, EventArgs e) {
                int result;
                // Only text that parses as a positive int is saved. "8080" is stored, while "0",
                // "-1" or "abc" are ignored and the old port stays.
                if (int.TryParse(this.ManualProxyServerPortText.StringValue, out result) && result > 0) {
                    AppManager.Instance.P2PProcessor.SetAndSaveSetting("ProxyServerPort", result.ToString());
                    AppManager.Instance.IniData.ManualProxyPort = result;
                }
            };
            this.ManualProxyServerTypePopUpButton.Activated += delegate(object sender, EventArgs e) {
                // The selected item's title is stored as it is; ViewWillAppear maps it back to an
                // item by comparing it with "socks5".
                AppManager.Instance.P2PProcessor.SetAndSaveSetting("ProxyServerType", this.ManualProxyServerTypePopUpButton.SelectedItem.Title);
                AppManager.Instance.IniData.ManualProxyType = this.ManualProxyServerTypePopUpButton.SelectedItem.Title;
            };
        }

        public override void ViewWillAppear() {
            base.ViewWillAppear();
            AppManager.Instance.PreferencesWindowVisible = true;
            if (AppManager.Instance.IniData.AutomaticProxy) {
                this.AutomaticProxyCheckbox.State = NSCellStateValue.On;
            } else {
                this.AutomaticProxyCheckbox.State = NSCellStateValue.Off;
            }
            // The automatic fields are filled only when a proxy was detected. They read the same
            // ProxyServerAddress, ProxyServerPort and ProxyServerType settings that the manual
            // handlers write.
            if (AppManager.Instance.IniData.AutoProxyFound) {
                this.AutomaticProxyServerAddressText.StringValue = AppManager.Instance.P2PProcessor.Settings["ProxyServerAddress"];
                this.AutomaticProxyServerPortText.StringValue = AppManager.Instance.P2PProcessor.Settings["ProxyServerPort"];
                // The comparison ignores case, so "SOCKS5" or "Socks5" select item 1, and any
                // other type, including an empty one, selects item 0.
                if (string.Compare(AppManager.Instance.P2PProcessor.Settings["ProxyServerType"], "socks5", true) == 0) {
                    this.AutomaticProxyServerTypePopUpButton.SelectItem(1);
                } else {
                    this.AutomaticProxyServerTypePopUpButton.SelectItem(0);
                }
            }
            if (AppManager.Instance.IniData.ManualProxy) {
                this.ManualProxyCheckbox.State = NSCellStateValue.On;
            } else {
                this.ManualProxyCheckbox.State = NSCellStateValue.Off;
            }
            this.ManualProxyServerAddressText.StringValue = AppManager.Instance.IniData.ManualProxyAddress;
            this.ManualProxyServerPortText.StringValue = AppManager.Instance.IniData.ManualProxyPort.ToString();
            if (string.Compare(AppManager.Instance.IniData.ManualProxyType, "socks5", true) == 0) {
                this.ManualProxyServerTypePopUpButton.SelectItem(1);
            } else {
                this.ManualProxyServerTypePopUpButton.SelectItem(0);
            }
            // Layout runs after the checkbox state is restored, so the enabled state of the manual
            // fields matches the loaded setting.
            this.Layout();
        }

        public override void ViewDidDisappear() {
            base.ViewDidDisappear();
            AppManager.Instance.PreferencesWindowVisible = false;
        }

        /// <summary>
        /// Reads the checkbox rather than IniData, so the result matches what the control currently
        /// shows.
        /// </summary>
        private void Layout() {
            if (this.ManualProxyCheckbox.State == NSCellStateValue.On) {
                this.ManualProxyServerAddressText.Enabled = true;
                this.ManualProxyServerPortText.Enabled = true;
                this.ManualProxyServerTypePopUpButton.Enabled = true;
            } else {
                this.ManualProxyServerAddressText.Enabled = false;
                this.ManualProxyServerPortText.Enabled = false;
                this.ManualProxyServerTypePopUpButton.Enabled = false;
            }
        }

        [Outlet]
        private NSButton AutomaticProxyCheckbox { get; set; }

        [Outlet]
        private NSTextField AutomaticProxyServerAddressText { get; set; }

        [Outlet]
        private NSTextField AutomaticProxyServerPortText { get; set; }

        [Outlet]
        private NSPopUpButton AutomaticProxyServerTypePopUpButton { get; set; }

        [Outlet]
        private NSButton ManualProxyCheckbox { get; set; }

        [Outlet]
        private NSTextField ManualProxyServerAddressText { get; set; }

        [Outlet]
        private NSTextField ManualProxyServerPortText { get; set; }

        [Outlet]
        private NSPopUpButton ManualProxyServerTypePopUpButton { get; set; }

        /// <summary>
        /// Disposes each outlet that is set and nulls its property.
        /// </summary>
        void ReleaseDesignerOutlets() {
            if (AutomaticProxyCheckbox != null) {
                AutomaticProxyCheckbox.Dispose();
                AutomaticProxyCheckbox = null;
            }

            if (AutomaticProxyServerAddressText != null) {
                AutomaticProxyServerAddressText.Dispose();
                AutomaticProxyServerAddressText = null;
            }

            if (AutomaticProxyServerPortText != null) {
                AutomaticProxyServerPortText.Dispose();
                AutomaticProxyServerPortText = null;
            }

            if (AutomaticProxyServerTypePopUpButton != null) {
                AutomaticProxyServerTypePopUpButton.Dispose();
                AutomaticProxyServerTypePopUpButton = null;
            }

            if (ManualProxyCheckbox != null) {
                ManualProxyCheckbox.Dispose();
                ManualProxyCheckbox = null;
            }

            if (ManualProxyServerAddressText != null) {
                ManualProxyServerAddressText.Dispose();
                ManualProxyServerAddressText = null;
            }

            if (ManualProxyServerPortText != null) {
                ManualProxyServerPortText.Dispose();
                ManualProxyServerPortText = null;
            }

            if (ManualProxyServerTypePopUpButton != null) {
                ManualProxyServerTypePopUpButton.Dispose();
                ManualProxyServerTypePopUpButton = null;
            }
        }
    }
}
