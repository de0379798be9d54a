/*
 * Shows a dialog listing active file transfers and refreshes it once per second. A
 * System.Threading.Timer runs UITimerCallback on a pool thread, which rebuilds the
 * TransferStatusDataSource from AppManager.Instance.P2PProcessor.ActiveTransfers. It then posts a
 * delegate to the GTK thread with Gtk.Application.Invoke, which clears the ListStore and appends
 * one row per item. Each row stores a whole TransferStatusItem in one column, and a cell data
 * function per column pulls the field to show whenever a cell is drawn. The _updating flag keeps a
 * tick from starting while the previous refill is still queued, and window size and position are
 * copied to and from AppManager.Instance.IniData.
 */
using System;
using System.Reflection;
using Gtk;

using WELVAVIA.X;

namespace WELVAVIA.Linux
{
    //-----------------------------------------------------------------------------
    public class TransferStatusDialog : Gtk.Dialog
    {
        #region Members

        /// <summary>
        /// Has a single column of type TransferStatusItem; every render function reads the item
        /// from column 0.
        /// </summary>
        private Gtk.ListStore _transferStatusListStore;
        /// <summary>
        /// Created on the first refresh and reused afterwards; its Items list is cleared and
        /// refilled on each tick.
        /// </summary>
        private TransferStatusDataSource _transferDataSource;
        /// <summary>
        /// Started in the constructor with a 1000 ms period; its callbacks run on a thread pool
        /// thread, not on the GTK thread.
        /// </summary>
        private System.Threading.Timer _uiTimer;

        /// <summary>
        /// Set to true before a refresh and cleared only inside the delegate that runs on the GTK
        /// thread, so a tick arriving before that delegate has run returns at once.
        /// </summary>
        public bool _updating = false;

        private Gtk.VBox vbox2;
        private Gtk.ScrolledWindow GtkScrolledWindow;
        private Gtk.TreeView treeviewTransferStatus;
        private Gtk.Button buttonClose;

        #endregion
        //-------------------------------------------------------------------------
        #region Constructor

        public TransferStatusDialog()
        {
            // Must come first: Build creates treeviewTransferStatus, which the tree view setup
            // below configures. Build's own title is then replaced by the localized one on the
            // next line.
            this.Build();

            this.Title = L8n.LocalizedString("Key_TransferStatus");

            this.CreateTransferStatusTreeview();

            // A due time of 0 makes the first callback fire immediately. Since Build hides the
            // dialog, callbacks return early until it is shown.
            _uiTimer = new System.Threading.Timer(UITimerCallback, null, 0, 1000);
        }

        #endregion
        //-------------------------------------------------------------------------
        #region Events

        public event EventHandler CloseClicked;
        #endregion
        //-------------------------------------------------------------------------
        #region Private Methods

        private void CreateTransferStatusTreeview()
        {
            // ListView options
            treeviewTransferStatus.EnableGridLines = TreeViewGridLines.None;

            // create Listview columns
            TreeViewColumn iconColumn = new TreeViewColumn();
            // Holds the direction arrow image, so it has no header text.
            iconColumn.Title = string.Empty;

            TreeViewColumn filenameColumn = new TreeViewColumn();
            filenameColumn.Title = L8n.LocalizedString("Key_Filename");
            // Keeps the file name column at least 320 pixels wide.
            filenameColumn.MinWidth = 320;
            
            TreeViewColumn localFolderColumn = new TreeViewColumn();
            // Headed with Key_SyncFolder, but RenderNetwork fills it with the item's TeamName.
            localFolderColumn.Title = L8n.LocalizedString("Key_SyncFolder");

            TreeViewColumn progressColumn = new TreeViewColumn();
            progressColumn.Title = L8n.LocalizedString("Key_Progress");

            TreeViewColumn speedColumn = new TreeViewColumn();
            speedColumn.Title = L8n.LocalizedString("Key_Speed");

            TreeViewColumn senderColumn = new TreeViewColumn();
            senderColumn.Title = L8n.LocalizedString("Key_Sender");

            TreeViewColumn recipientColumn = new TreeViewColumn();
            recipientColumn.Title = L8n.LocalizedString("Key_Recipient");

            TreeViewColumn connectionTypeColumn = new TreeViewColumn();
            connectionTypeColumn.Title = L8n.LocalizedString("Key_ConnectionType");

            this.treeviewTransferStatus.AppendColumn (iconColumn);
            this.treeviewTransferStatus.AppendColumn (filenameColumn);
            this.treeviewTransferStatus.AppendColumn (localFolderColumn);
            this.treeviewTransferStatus.AppendColumn (progressColumn);
            this.treeviewTransferStatus.AppendColumn (speedColumn);
            this.treeviewTransferStatus.AppendColumn (senderColumn);
            this.treeviewTransferStatus.AppendColumn (recipientColumn);
            this.treeviewTransferStatus.AppendColumn (connectionTypeColumn);

            CellRendererPixbuf iconCell = new CellRendererPixbuf();
            iconColumn.PackStart(iconCell, true);
            CellRendererText filenameCell = new CellRendererText();
            filenameColumn.PackStart(filenameCell, true);
            CellRendererText localFolderCell = new CellRendererText();
            localFolderColumn.PackStart(localFolderCell, true);
            CellRendererText progressCell = new CellRendererText();
            progressColumn.PackStart(progressCell, true);
            CellRendererText speedCell = new CellRendererText();
            speedColumn.PackStart(speedCell, true);
            CellRendererText senderCell = new CellRendererText();
            senderColumn.PackStart(senderCell, true);
            CellRendererText recipientCell = new CellRendererText();
            recipientColumn.PackStart(recipientCell, true);
            CellRendererText connectionTypeCell = new CellRendererText();
            connectionTypeColumn.PackStart(connectionTypeCell, true);

            // Rows store the whole item object, not one model column per field, so each view
            // column gets its text through its own cell data function below.
            _transferStatusListStore = new Gtk.ListStore(typeof(TransferStatusItem));

            // Each function is called by GTK every time its cell is drawn, so the view always
            // shows the item currently stored in the row.
            iconColumn.SetCellDataFunc(iconCell, RenderDirection);
            filenameColumn.SetCellDataFunc(filenameCell, RenderFilename);
            localFolderColumn.SetCellDataFunc(localFolderCell, RenderNetwork);
            progressColumn.SetCellDataFunc(progressCell, RenderProgress);
            speedColumn.SetCellDataFunc(speedCell, RenderSpeed);
            senderColumn.SetCellDataFunc(senderCell, RenderSender);
            recipientColumn.SetCellDataFunc(recipientCell, RenderRecipient);
            connectionTypeColumn.SetCellDataFunc(connectionTypeCell, RenderConnectionType);

            // Attached after all columns and renderers exist; later refreshes change only the
            // store's contents, not the model.
            this.treeviewTransferStatus.Model = _transferStatusListStore;
        }

        //---------------------------------------------------------------------
        private void RenderDirection(Gtk.TreeViewColumn column, Gtk.CellRenderer cell,
                Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            // Every render function follows this pattern: fetch the item from column 0 and leave
            // the cell untouched if the row holds null.
            TransferStatusItem item = (TransferStatusItem)model.GetValue(iter, 0);
            if (item == null)
            {
                return;
            }

            // These names must match resources embedded under WELVAVIA.Linux.Resources. Any
            // direction other than Incoming gets the outgoing arrow, and the pixbuf is loaded
            // again on every draw.
            string filename = (item.Direction == WELVAVIA.X.TransferDirection.DownloadTransfer) ? "IncomingArrow.png" : "OutgoingArrow.png";
            (cell as Gtk.CellRendererPixbuf).Pixbuf = new Gdk.Pixbuf(Assembly.GetExecutingAssembly(), "WELVAVIA.Linux.Resources." + filename);
        }
        //---------------------------------------------------------------------
        private void RenderFilename(Gtk.TreeViewColumn column, Gtk.CellRenderer cell,
                Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            TransferStatusItem item = (TransferStatusItem)model.GetValue(iter, 0);
            if (item == null)
            {
                return;
            }

            (cell as Gtk.CellRendererText).Text = item.Filename;
        }
        //---------------------------------------------------------------------
        private void RenderNetwork(Gtk.TreeViewColumn column, Gtk.CellRenderer cell,
                Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            TransferStatusItem item = (TransferStatusItem)model.GetValue(iter, 0);
            if (item == null)
            {
                return;
            }

            (cell as Gtk.CellRendererText).Text = item.TeamName;
        }
        //---------------------------------------------------------------------
        private void RenderProgress(Gtk.TreeViewColumn column, Gtk.CellRenderer cell,
                Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            TransferStatusItem item = (TransferStatusItem)model.GetValue(iter, 0);
            if (item == null)
            {
                return;
            }

            (cell as Gtk.CellRendererText).Text = item.Progress;
        }
        //---------------------------------------------------------------------
        private void RenderSpeed(Gtk.TreeViewColumn column, Gtk.CellRenderer cell,
                Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            TransferStatusItem item = (TransferStatusItem)model.GetValue(iter, 0);
            if (item == null)
            {
                return;
            }

            (cell as Gtk.CellRendererText).Text = item.Speed;
        }
        //---------------------------------------------------------------------
        private void RenderSender(Gtk.TreeViewColumn column, Gtk.CellRenderer cell,
                Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            TransferStatusItem item = (TransferStatusItem)model.GetValue(iter, 0);
            if (item == null)
            {
                return;
            }

            (cell as Gtk.CellRendererText).Text = item.Sender;
        }
        //---------------------------------------------------------------------
        private void RenderRecipient(Gtk.TreeViewColumn column, Gtk.CellRenderer cell,
                Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            TransferStatusItem item = (TransferStatusItem)model.GetValue(iter, 0);
            if (item == null)
            {
                return;
            }

            (cell as Gtk.CellRendererText).Text = item.Recipient;
        }
        //---------------------------------------------------------------------
        private void RenderConnectionType(Gtk.TreeViewColumn column, Gtk.CellRenderer cell,
                Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            TransferStatusItem item = (TransferStatusItem)model.GetValue(iter, 0);
            if (item == null)
            {
                return;
            }

            (cell as Gtk.CellRendererText).Text = item.ConnectionType;
        }
        //---------------------------------------------------------------------
        protected void OnButtonCloseClicked(object sender, EventArgs e)
        {
            // Forwards the click only when a handler is attached, passing on the original button
            // as sender.
            if (CloseClicked != null)
            {
                CloseClicked(sender, e);
            }
        }

        //---------------------------------------------------------------------
        private void UITimerCallback(object o)
        {
            // Skips the tick while the dialog is hidden or while the previous refill has not yet
            // run on the GTK thread.
            if(!this.Visible || _updating)
            {
                return;
            }

            _updating = true;

            // Collecting transfer data happens here on the timer thread; only the ListStore
            // changes are made on the GTK thread.
            this.UpdateTransferStatus();
            Gtk.Application.Invoke(delegate {
                // The whole list is rebuilt on each tick: all rows are removed, then one row is
                // appended per item.
                _transferStatusListStore.Clear();

                foreach (TransferStatusItem transfer in _transferDataSource.Items)
                {
                    _transferStatusListStore.AppendValues(transfer);
                }

                this.treeviewTransferStatus.QueueDraw();
                // Clearing the flag here, after the store is refilled, is what lets the next tick
                // start a new refresh.
                _updating = false;
            });
        }

        //---------------------------------------------------------------------
        private void UpdateTransferStatus()
        {
            // The first call creates the data source; later calls clear the same Items list that
            // the previous tick's delegate enumerated.
            if(_transferDataSource == null)
            {
                _transferDataSource = new TransferStatusDataSource();
            }
            else
            {
                _transferDataSource.Items.Clear();
            }

            foreach(ActiveTransferWrapper transfer in AppManager.Instance.P2PProcessor.ActiveTransfers)
            {
                try 
                {
                    string teamName;

                    // Looks up the team by the transfer's TeamUniqueId on every refresh.
                    teamName = AppManager.Instance.P2PProcessor.GetTeam(transfer.ActiveTransfer.TeamUniqueId).Name;
                    // Keeps the text before the last underscore, so "Photos_12" shows as "Photos".
                    // A name with no underscore makes Substring throw, and this transfer is then
                    // left out.
                    teamName = teamName.Substring(0, teamName.LastIndexOf("_"));

                    double progress = transfer.ActiveTransfer.Progress / 100;
                    double progressInKB = Math.Round(transfer.ActiveTransfer.TransferSize * progress / 100 / 1024, 0);
                    // Built as a percentage followed, in parentheses, by the kilobytes transferred
                    // and the total size divided by 1024 with a KB suffix.
                    string progressText = Math.Round(progress, 0).ToString() + "% (" + progressInKB.ToString() + "/"
                        + transfer.ActiveTransfer.TransferSize / 1024 + " KB)";

                    // Speed is divided by 1024 and shown with the "(KB/s)" suffix.
                    string speedText = (transfer.ActiveTransfer.Speed / 1024).ToString() + " (KB/s)";

                    // Once a transfer is finished, the progress text becomes the localized
                    // finished label and the speed column is blank.
                    if(transfer.ActiveTransfer.Finished)
                    {
                        progressText = L8n.LocalizedString("Key_Finished");
                        speedText = string.Empty;
                    }

                    string recipientText = string.Empty;
                    string senderText = string.Empty;

                    WELVAVIA.X.P2PPeer recipient = null;
                    WELVAVIA.X.P2PPeer sender = null;

                    // For an outgoing transfer the recipient is looked up from the transfer's peer
                    // and the sender from the local PeerUniqueId. A PeerUniqueId of 0 or less
                    // skips the lookup, and any side with no peer shows the Server label.
                    if (transfer.ActiveTransfer.Direction == WELVAVIA.X.TransferDirection.UploadTransfer)
                    {
                        if (transfer.ActiveTransfer.PeerUniqueId > 0)
                        {
                            recipient = AppManager.Instance.P2PProcessor.GetPeer(transfer.ActiveTransfer.PeerUniqueId);
                        }

                        if (recipient != null)
                        {
                            recipientText = recipient.Device + " (" + recipient.Email + ")";
                        }
                        else
                        {
                            recipientText = L8n.LocalizedString("Key_Server");
                        }

                        // The local peer is always looked up by P2PProcessor.PeerUniqueId, with no
                        // check on its value.
                        sender = AppManager.Instance.P2PProcessor.GetPeer(AppManager.Instance.P2PProcessor.PeerUniqueId);

                        if (sender != null)
                        {
                            senderText = sender.Device + " (" + sender.Email + ")";
                        }
                        else
                        {
                            senderText = L8n.LocalizedString("Key_Server");
                        }
                    }
                    else
                    {
                        // An incoming transfer is the mirror case: the recipient comes from the
                        // local peer and the sender from the transfer's peer.
                        recipient = AppManager.Instance.P2PProcessor.GetPeer(AppManager.Instance.P2PProcessor.PeerUniqueId);

                        if (recipient != null)
                        {
                            recipientText = recipient.Device + " (" + recipient.Email + ")";
                        }
                        else
                        {
                            recipientText = L8n.LocalizedString("Key_Server");
                        }

                        if (transfer.ActiveTransfer.PeerUniqueId > 0)
                        {
                            sender = AppManager.Instance.P2PProcessor.GetPeer(transfer.ActiveTransfer.PeerUniqueId);
                        }

                        if (sender != null)
                        {
                            senderText = sender.Device + " (" + sender.Email + ")";
                        }
                        else
                        {
                            senderText = L8n.LocalizedString("Key_Server");
                        }
                    }

                    // Direction is passed through unchanged so that RenderDirection can choose the
                    // arrow; ConnectionType is shown as its ToString text.
                    _transferDataSource.Items.Add(new TransferStatusItem(transfer.ActiveTransfer.Direction, transfer.ActiveTransfer.Filename, teamName, 
                            progressText, speedText, senderText, recipientText, transfer.ActiveTransfer.ConnectionType.ToString()));
                }
                catch
                {
                    // On any failure this transfer gets no row.
                }
            }
        }

        //---------------------------------------------------------------------
        // Save the current position and size of this Form to the IniData
        public void SaveWindowPosition()
        {
            // Copies the current position and size into four IniData fields, which
            // RestoreWindowPosition reads back.
            int posX;
            int posY;

            int width;
            int height;

            base.GetPosition(out posX, out posY);
            base.GetSize (out width, out height);

            AppManager.Instance.IniData.TransferStatusPosX = posX;
            AppManager.Instance.IniData.TransferStatusPosY = posY;

            AppManager.Instance.IniData.TransferStatusWidth = width;
            AppManager.Instance.IniData.TransferStatusHeight = height;
        }

        //---------------------------------------------------------------------
        // Set the current position and size of this Form to the positions/sizes from 
        //  the IniData (or default values)
        public void RestoreWindowPosition()
        {
            // get current position and size from IniData
            int posX = AppManager.Instance.IniData.TransferStatusPosX;
            int posY = AppManager.Instance.IniData.TransferStatusPosY;
            
            int width  = AppManager.Instance.IniData.TransferStatusWidth;
            int height = AppManager.Instance.IniData.TransferStatusHeight;

            // don't restore when not initialized
            if (width == -1 || height == -1)
            {
                return;
            }

            // restore size and position
            this.Resize(width, height);
            this.Move(posX, posY);
        }

        //---------------------------------------------------------------------
        protected virtual void Build()
        {
            // Prepares the designer-generated GUI support before any widget is created.
            Stetic.Gui.Initialize(this);

            this.Name = "WELVAVIA.Linux.TransferStatusDialog";
            // Replaced by the localized title in the constructor, since that assignment runs after
            // Build.
            this.Title = Mono.Unix.Catalog.GetString("WELVAVIA - Transfer Status");

            Gtk.VBox dialogVBox = this.VBox;
            dialogVBox.Name = "dialog1_VBox";
            dialogVBox.BorderWidth = 2;

            this.vbox2 = new Gtk.VBox();
            this.vbox2.Name = "vbox2";
            this.vbox2.Spacing = 6;

            this.GtkScrolledWindow = new Gtk.ScrolledWindow();
            this.GtkScrolledWindow.Name = "GtkScrolledWindow";
            this.GtkScrolledWindow.ShadowType = Gtk.ShadowType.In;

            this.treeviewTransferStatus = new Gtk.TreeView();
            this.treeviewTransferStatus.CanFocus = true;
            this.treeviewTransferStatus.Name = "treeviewTransferStatus";
            this.GtkScrolledWindow.Add(this.treeviewTransferStatus);

            this.vbox2.Add(this.GtkScrolledWindow);
            // Pins the scrolled tree view to the first slot of vbox2.
            Gtk.Box.BoxChild scrolledWindowChild = (Gtk.Box.BoxChild)this.vbox2[this.GtkScrolledWindow];
            scrolledWindowChild.Position = 0;

            dialogVBox.Add(this.vbox2);
            Gtk.Box.BoxChild vboxChild = (Gtk.Box.BoxChild)dialogVBox[this.vbox2];
            vboxChild.Position = 0;

            Gtk.HButtonBox actionArea = this.ActionArea;
            actionArea.Name = "dialog1_ActionArea";
            actionArea.Spacing = 10;
            actionArea.BorderWidth = 5;
            actionArea.LayoutStyle = Gtk.ButtonBoxStyle.End;

            this.buttonClose = new Gtk.Button();
            this.buttonClose.CanDefault = true;
            this.buttonClose.CanFocus = true;
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.UseStock = true;
            this.buttonClose.UseUnderline = true;
            this.buttonClose.Label = "gtk-close";
            // Registered as an action widget with ResponseType.Close; the click itself is handled
            // through the Clicked event wired at the end of Build.
            this.AddActionWidget(this.buttonClose, Gtk.ResponseType.Close);
            Gtk.ButtonBox.ButtonBoxChild closeButtonChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea[this.buttonClose];
            closeButtonChild.Expand = false;
            closeButtonChild.Fill = false;

            // Shows all child widgets while the dialog window itself stays hidden; the caller must
            // show the dialog.
            if (this.Child != null)
            {
                this.Child.ShowAll();
            }

            // Default size used whenever RestoreWindowPosition finds no stored size.
            this.DefaultWidth = 1063;
            this.DefaultHeight = 304;
            this.Hide();

            // The close button only raises CloseClicked; this dialog does not hide or destroy
            // itself here.
            this.buttonClose.Clicked += new System.EventHandler(this.OnButtonCloseClicked);
        }
        #endregion
    }
}
