/*
 * Backs the first preferences pane. It shows the account's email, user name, server address,
 * server port and peer listening port from the shared AppManager, and lists the account's devices
 * in a table. ViewWillAppear fills the controls on every showing and rebuilds the device list
 * through GetDevices, which the device-removal action also calls to refresh the table. ViewDidLoad
 * wires edit handlers that validate changes and persist them through
 * P2PProcessor.SetAndSaveSetting. The appear and disappear overrides set and clear AppManager's
 * PreferencesWindowVisible flag, which the other preferences panes also set.
 */
using System;
using System.Collections;
using System.Threading;
using AppKit;
using Foundation;

namespace WELVAVIA.Mac {
    [Register("PreferencesTab1ViewController")]
    public class PreferencesTab1ViewController : NSViewController {
        /// <summary>
        /// Holds the table rows. It is created on the first GetDevices call and then reused, with
        /// its item list cleared on each refresh.
        /// </summary>
        private DeviceTableDataSource _deviceDataSource;
        /// <summary>
        /// Created once around _deviceDataSource, so it keeps referring to that same data source
        /// object across refreshes.
        /// </summary>
        private DeviceTableDelegate _deviceDelegate;

        public PreferencesTab1ViewController(IntPtr handle) : base(handle) {
        }

        public override void ViewDidLoad() {
            base.ViewDidLoad();
            // When editing ends with a value that CheckLocalPort rejects, the handler refocuses
            // the field and returns before saving, so the stored PeerListeningPort keeps its
            // previous value.
            this.PeerListeningPortText.EditingEnded += delegate(object sender, EventArgs e) {
                if (CheckLocalPort(this.PeerListeningPortText.StringValue) != ErrorIO.ID.OK) {
                    SetFocus(this.PeerListeningPortText);
                    return;
                }
                AppManager.Instance.P2PProcessor.SetAndSaveSetting("PeerListeningPort", this.PeerListeningPortText.StringValue);
            };
            this.TryOtherPortsCheckbox.Activated += delegate(object sender, EventArgs e) {
                // The setting is stored as the string "1" or "0"; ViewWillAppear treats only "1"
                // as checked.
                string str = "0";
                if (this.TryOtherPortsCheckbox.State == NSCellStateValue.On) {
                    str = "1";
                }
                AppManager.Instance.P2PProcessor.SetAndSaveSetting("TryOtherListeningPorts", str);
            };
        }

        public override void ViewWillAppear() {
            base.ViewWillAppear();
            // Set on each appearance and cleared again in ViewDidDisappear.
            AppManager.Instance.PreferencesWindowVisible = true;
            this.UserEmailText.StringValue = AppManager.Instance.ThisPeer.EmailAddress;
            this.UserNameText.StringValue = AppManager.Instance.ThisPeer.UserName;
            this.ServerNameText.StringValue = AppManager.Instance.P2PProcessor.Settings["ServerAddress"];
            this.ServerPortText.StringValue = AppManager.Instance.P2PProcessor.Settings["ServerPort"];
            this.PeerListeningPortText.StringValue = AppManager.Instance.P2PProcessor.Settings["PeerListeningPort"];
            if (AppManager.Instance.P2PProcessor.Settings["TryOtherListeningPorts"] == "1") {
                this.TryOtherPortsCheckbox.State = NSCellStateValue.On;
            } else {
                this.TryOtherPortsCheckbox.State = NSCellStateValue.Off;
            }
            // Passing this device's peer name lets GetDevices flag the matching row.
            GetDevices(AppManager.Instance.ThisPeer.PeerName);
        }

        public override void ViewDidDisappear() {
            base.ViewDidDisappear();
            AppManager.Instance.PreferencesWindowVisible = false;
        }

        private void GetDevices(string thisDevice) {
            // Account info is refreshed before OwnDevices is read, so a connected client lists the
            // current device set; when not connected, whatever OwnDevices already holds is used.
            if (AppManager.Instance.P2PConnected) {
                AppManager.Instance.GetAccountInfo();
            }
            if (this._deviceDataSource == null) {
                this._deviceDataSource = new DeviceTableDataSource();
            } else {
                // Clearing the list instead of recreating it keeps the table's existing DataSource
                // reference valid and stops repeated calls from adding duplicate rows.
                this._deviceDataSource.Items.Clear();
            }
            if ((AppManager.Instance.OwnDevices != null) && (AppManager.Instance.OwnDevices.Count > 0)) {
                // Each entry's value is taken as a device name. The row is marked as this device
                // when string.Compare returns 0, which is a case-sensitive match, so "Office"
                // against "office" is not marked.
                foreach (DictionaryEntry entry in AppManager.Instance.OwnDevices) {
                    string str = (string)entry.Value;
                    this._deviceDataSource.Items.Add(new DeviceTableItem(str, string.Compare(str, thisDevice) == 0));
                }
            }
            if (this._deviceDelegate == null) {
                this._deviceDelegate = new DeviceTableDelegate(this._deviceDataSource);
            }
            // The data source and delegate are attached only while the table has none, so later
            // calls just reload the refreshed items.
            if (this.AccountPeersTable.DataSource == null) {
                this.AccountPeersTable.DataSource = this._deviceDataSource;
            }
            if (this.AccountPeersTable.Delegate == null) {
                this.AccountPeersTable.Delegate = this._deviceDelegate;
            }
            this.AccountPeersTable.ReloadData();
        }

        /// <summary>
        /// Accepts only whole numbers from 1 to 65535 (0xffff). int.Parse throws on null,
        /// non-numeric or out-of-int-range text, and the catch maps that to InvalidLocalPort as
        /// well. For example, "8080" gives OK, "0" and "70000" fail the range test, and "80a" fails
        /// parsing.
        /// </summary>
        public ErrorIO.ID CheckLocalPort(string port) {
            try {
                int num = int.Parse(port);
                if ((num >= 1) && (num <= 0xffff)) {
                    return ErrorIO.ID.OK;
                }
                return ErrorIO.ID.InvalidLocalPort;
            } catch {
                return ErrorIO.ID.InvalidLocalPort;
            }
        }

        private void SetFocus(NSTextField textField) {
            // SelectText makes the field the one being edited, which gives it a CurrentEditor. The
            // zero-length range at the text's length then puts the caret after the last character,
            // e.g. at position 5 for "99999".
            textField.SelectText(this);
            textField.CurrentEditor.SelectedRange = new NSRange(textField.StringValue.Length, 0);
        }

        [Outlet]
        private NSTableView AccountPeersTable { get; set; }

        [Outlet]
        private NSTextField PeerListeningPortText { get; set; }

        [Outlet]
        private NSTextField ServerNameText { get; set; }

        [Outlet]
        private NSTextField ServerPortText { get; set; }

        [Outlet]
        private NSButton TryOtherPortsCheckbox { get; set; }

        [Outlet]
        private NSTextField UserEmailText { get; set; }

        [Outlet]
        private NSTextField UserNameText { get; set; }

        [Action("OnRemoveAccount:")]
        void OnRemoveAccount(NSObject sender) {
            string devicename = AppManager.Instance.ThisPeer.PeerName;
            // Removal is refused while this device is still in a network, and the user only sees a
            // message.
            if (AppManager.Instance.IsPeerInNetwork(devicename)) {
                AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_StillActiveInNetworks"), null, false, null, null, null);
            } else {
                if (AppManager.Instance.ShowQuestion(L8n.LocalizedString("Key_RemoveAccount"), null, null, null, null) == DialogResult.Yes) {
                    AppManager.Instance.InsertStat("RemoveAccountLocally", devicename);
                    AppManager.Instance.SaveStats();
                    UInt64 peerId = 0;
                    // peerId starts at 0 and becomes the key of the first OwnDevices entry whose
                    // value equals this device's name.
                    foreach (DictionaryEntry entry in AppManager.Instance.OwnDevices) {
                        if (devicename == entry.Value.ToString()) {
                            peerId = Convert.ToUInt64(entry.Key);
                            break;
                        }
                    }
                    // The return value is not checked here; TidyUpAccount runs after the server
                    // call either way.
                    AppManager.Instance.RemovePeerFromServer(peerId);
                    AppManager.Instance.TidyUpAccount();
                }
            }
        }

        [Action("OnRemoveSelectedDevice:")]
        private void OnRemoveSelectedDevice(NSObject sender) {
            try {
                // SelectedRow is -1 when nothing is selected, so the range check also skips the
                // whole action in that case.
                int selectedRow = (int)this.AccountPeersTable.SelectedRow;
                if ((selectedRow >= 0) && (selectedRow < this._deviceDataSource.Items.Count)) {
                    UInt64 uniquePeerIDFromName;
                    string deviceName = this._deviceDataSource.Items[selectedRow].DeviceName;
                    // The device this client runs on is refused here; only OnRemoveAccount removes
                    // it.
                    if (string.Compare(deviceName, AppManager.Instance.ThisPeer.PeerName) == 0) {
                        string message = L8n.LocalizedString("Key_OwnDeviceCannotBeRemoveThisWay");
                        // The localized text marks apostrophes as #quot#, and they are turned back
                        // into ' here.
                        message = message.Replace("#quot#", "'");
                        AppManager.Instance.ShowMessage(message, null, false, null, null, null);
                    } else {
                        uniquePeerIDFromName = AppManager.Instance.GetUniquePeerIDFromName(deviceName);
                        // An ID of 0 means the name was not resolved, and the action ends without
                        // a message.
                        if (uniquePeerIDFromName > 0) {
                            string text = "";
                            // The confirmation text is an optional still-in-networks warning, then
                            // the confirm question, then the device name, each separated by a
                            // blank line.
                            if (AppManager.Instance.IsPeerInNetwork(deviceName)) {
                                text = L8n.LocalizedString("Key_DeviceStillActiveInNetworks") + "\n\n";
                            }
                            text = text + L8n.LocalizedString("Key_ConfirmRemoveDevice") + "\n\n" + deviceName;
                            if (AppManager.Instance.ShowQuestion(text, null, null, null, null) == DialogResult.Yes) {
                                // A RemovePeer stat is saved before the server call and a
                                // RemovePeerSuccess stat of "true" or "false" after it, so an
                                // attempt is recorded even when it fails.
                                AppManager.Instance.InsertStat("RemovePeer", deviceName);
                                AppManager.Instance.SaveStats();
                                if (AppManager.Instance.RemovePeerFromServer(uniquePeerIDFromName)) {
                                    AppManager.Instance.InsertStat("RemovePeerSuccess", "true");
                                    AppManager.Instance.SaveStats();
                                    AppManager.Instance.InfoLog.WriteTrace("Device removed from server: " + deviceName + "(" + uniquePeerIDFromName.ToString() + ")", false);
                                    // A 500 ms pause comes before the device list is fetched
                                    // again, so the refreshed table can leave out the removed
                                    // device.
                                    Thread.Sleep(500);
                                    GetDevices(AppManager.Instance.ThisPeer.PeerName);
                                } else {
                                    AppManager.Instance.InsertStat("RemovePeerSuccess", "false");
                                    AppManager.Instance.SaveStats();
                                    AppManager.Instance.ShowMessage(L8n.LocalizedString("Key_CouldNotRemoveDevice"), null, false, null, null, null);
                                }
                            }
                        }
                    }
                }
            } catch (Exception exception) {
                // Any exception in the lookup, the dialog or the server call ends here and is only
                // written to the info log.
                AppManager.Instance.InfoLog.Write("Error Removing peer from server: " + exception.ToString(), true);
            }
        }

        /// <summary>
        /// Disposes each outlet that is set and nulls its property.
        /// </summary>
        void ReleaseDesignerOutlets() {
            if (AccountPeersTable != null) {
                AccountPeersTable.Dispose();
                AccountPeersTable = null;
            }

            if (PeerListeningPortText != null) {
                PeerListeningPortText.Dispose();
                PeerListeningPortText = null;
            }

            if (ServerNameText != null) {
                ServerNameText.Dispose();
                ServerNameText = null;
            }

            if (ServerPortText != null) {
                ServerPortText.Dispose();
                ServerPortText = null;
            }

            if (UserEmailText != null) {
                UserEmailText.Dispose();
                UserEmailText = null;
            }

            if (UserNameText != null) {
                UserNameText.Dispose();
                UserNameText = null;
            }

            if (TryOtherPortsCheckbox != null) {
                TryOtherPortsCheckbox.Dispose();
                TryOtherPortsCheckbox = null;
            }
        }
    }
}
