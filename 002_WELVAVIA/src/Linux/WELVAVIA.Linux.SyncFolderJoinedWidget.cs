/*
 * Builds the joined-folder panel: a success icon beside a wrapped message, with an Open Folder
 * checkbox below. The English texts are fallbacks that Translate replaces after Build. Both rows
 * are packed without Expand or Fill. The children are shown while the widget itself stays hidden
 * until its host shows it.
 */
namespace WELVAVIA.Linux
{
	public partial class SyncFolderJoinedWidget
	{
		private global::Gtk.VBox vbox2;
		private global::Gtk.HBox hbox1;
		private global::Gtk.Image image190;
		private global::Gtk.Label labelDescription;
		private global::Gtk.CheckButton checkbuttonOpenSyncFolder;

		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			// Widget WELVAVIA.Linux.SyncFolderJoinedWidget
			global::Stetic.BinContainer.Attach (this);
			this.Name = "WELVAVIA.Linux.SyncFolderJoinedWidget";
			// Container child WELVAVIA.Linux.SyncFolderJoinedWidget.Gtk.Container+ContainerChild
			this.vbox2 = new global::Gtk.VBox ();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;
			// A 6-pixel border on all sides plus 6 pixels between the two rows.
			this.vbox2.BorderWidth = ((uint)(6));
			// Container child vbox2.Gtk.Box+BoxChild
			this.hbox1 = new global::Gtk.HBox ();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;
			// Container child hbox1.Gtk.Box+BoxChild
			this.image190 = new global::Gtk.Image ();
			this.image190.Name = "image190";
			// The resource name must match the embedded resource exactly, including the space.
			this.image190.Pixbuf = global::Gdk.Pixbuf.LoadFromResource ("WELVAVIA.Linux.Resources.Icon Success.png");
			this.hbox1.Add (this.image190);
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.image190]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			// Container child hbox1.Gtk.Box+BoxChild
			this.labelDescription = new global::Gtk.Label ();
			// WidthRequest with Wrap makes the message break into lines at about 310 pixels
			// instead of widening the panel.
			this.labelDescription.WidthRequest = 310;
			this.labelDescription.Name = "labelDescription";
			this.labelDescription.LabelProp = global::Mono.Unix.Catalog.GetString ("The Sync Folder has successfully been joined. All changes within this Sync Folder will automatically be synchronized to all participants.");
			this.labelDescription.Wrap = true;
			this.hbox1.Add (this.labelDescription);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.labelDescription]));
			w2.Position = 1;
			w2.Expand = false;
			w2.Fill = false;
			this.vbox2.Add (this.hbox1);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.hbox1]));
			w3.Position = 0;
			w3.Expand = false;
			w3.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.checkbuttonOpenSyncFolder = new global::Gtk.CheckButton ();
			// A height of 100 leaves blank space around the checkbox below the message.
			this.checkbuttonOpenSyncFolder.HeightRequest = 100;
			this.checkbuttonOpenSyncFolder.CanFocus = true;
			this.checkbuttonOpenSyncFolder.Name = "checkbuttonOpenSyncFolder";
			this.checkbuttonOpenSyncFolder.Label = global::Mono.Unix.Catalog.GetString ("Open Folder in File Manager");
			// DrawIndicator shows the check box itself; UseUnderline treats an underscore in the
			// label as a mnemonic.
			this.checkbuttonOpenSyncFolder.DrawIndicator = true;
			this.checkbuttonOpenSyncFolder.UseUnderline = true;
			this.vbox2.Add (this.checkbuttonOpenSyncFolder);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.checkbuttonOpenSyncFolder]));
			w4.Position = 1;
			w4.Expand = false;
			w4.Fill = false;
			this.Add (this.vbox2);
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// Only the children were shown; the widget stays hidden until its container shows it.
			this.Hide ();
		}
	}
}
