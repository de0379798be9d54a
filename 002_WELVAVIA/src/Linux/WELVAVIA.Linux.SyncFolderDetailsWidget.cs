/*
 * Builds the panel's widget tree in code: a vertical box holding a header row, a members row, a
 * scrolled member table, a "Sync Folder" label and a path button. The header row has a status
 * image, the bold folder name and a right-aligned Overview button, and the members row has a label
 * with add and remove buttons. Build also fixes each child's packing, wires the three button
 * handlers and leaves the panel hidden. The other half of this class replaces the texts through
 * Translate, swaps the path button for a LinkButton, and adds columns and a model to the table.
 */
namespace WELVAVIA.Linux
{
	public partial class SyncFolderDetailsWidget
	{
		/// <summary>
		/// Outer box with children at positions 0 to 4; CreateSyncFolderLink looks up
		/// buttonSyncFolderLink among its children.
		/// </summary>
		private global::Gtk.VBox vbox1;
		private global::Gtk.HBox hbox1;
		/// <summary>
		/// Starts with the offline image; SetOnlineStatus swaps it.
		/// </summary>
		private global::Gtk.Image imageOnlineStatus;
		private global::Gtk.Label labelSyncFolderName;
		private global::Gtk.Alignment alignmentOverviewButton;
		/// <summary>
		/// Its Clicked handler raises GoBack.
		/// </summary>
		private global::Gtk.Button buttonOverview;
		private global::Gtk.HBox hbox2;
		private global::Gtk.Label labelMembers;
		/// <summary>
		/// Add and remove are shown or hidden by PrepareForFS according to the license.
		/// </summary>
		private global::Gtk.Button buttonAddMember;
		private global::Gtk.Button buttonRemoveMember;
		private global::Gtk.ScrolledWindow GtkScrolledWindow;
		/// <summary>
		/// Gets its columns and ListStore from CreateTreeview after Build.
		/// </summary>
		private global::Gtk.TreeView treeviewMembers;
		private global::Gtk.Label labelSyncFolder;
		/// <summary>
		/// Placeholder only, replaced at runtime by a LinkButton at the same index and packing.
		/// </summary>
		private global::Gtk.Button buttonSyncFolderLink;

		protected virtual void Build ()
		{
			// Stetic setup comes before any widget is created, and Attach prepares this Bin to
			// hold the single child added at the end.
			global::Stetic.Gui.Initialize (this);
			// Widget WELVAVIA.Linux.SyncFolderDetailsWidget
			global::Stetic.BinContainer.Attach (this);
			this.Name = "WELVAVIA.Linux.SyncFolderDetailsWidget";
			// Container child WELVAVIA.Linux.SyncFolderDetailsWidget.Gtk.Container+ContainerChild
			this.vbox1 = new global::Gtk.VBox ();
			this.vbox1.Name = "vbox1";
			this.vbox1.Spacing = 6;
			this.vbox1.BorderWidth = ((uint)(6));
			// Container child vbox1.Gtk.Box+BoxChild
			this.hbox1 = new global::Gtk.HBox ();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;
			// Container child hbox1.Gtk.Box+BoxChild
			this.imageOnlineStatus = new global::Gtk.Image ();
			this.imageOnlineStatus.Name = "imageOnlineStatus";
			// Initial header icon, loaded from the same embedded resource SetOnlineStatus uses for
			// Offline and Paused.
			this.imageOnlineStatus.Pixbuf = global::Gdk.Pixbuf.LoadFromResource ("WELVAVIA.Linux.Resources.Header Files Offline transparent.png");
			this.hbox1.Add (this.imageOnlineStatus);
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.imageOnlineStatus]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			// Container child hbox1.Gtk.Box+BoxChild
			this.labelSyncFolderName = new global::Gtk.Label ();
			// A fixed 260-pixel width with left alignment keeps the name from pushing the Overview
			// button around.
			this.labelSyncFolderName.WidthRequest = 260;
			this.labelSyncFolderName.Name = "labelSyncFolderName";
			this.labelSyncFolderName.Xalign = 0F;
			// Catalog.GetString marks the designer text for gettext; Translate and the
			// SyncFolderName setter overwrite it at runtime.
			this.labelSyncFolderName.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>My Sync Folder</b>");
			this.labelSyncFolderName.UseMarkup = true;
			this.hbox1.Add (this.labelSyncFolderName);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.labelSyncFolderName]));
			w2.Position = 1;
			w2.Expand = false;
			w2.Fill = false;
			// Container child hbox1.Gtk.Box+BoxChild
			this.alignmentOverviewButton = new global::Gtk.Alignment (1F, 0F, 0F, 0F);
			this.alignmentOverviewButton.Name = "alignmentOverviewButton";
			// Container child alignmentOverviewButton.Gtk.Container+ContainerChild
			this.buttonOverview = new global::Gtk.Button ();
			this.buttonOverview.WidthRequest = 100;
			this.buttonOverview.CanFocus = true;
			this.buttonOverview.Name = "buttonOverview";
			this.buttonOverview.UseUnderline = true;
			this.buttonOverview.Label = global::Mono.Unix.Catalog.GetString ("Overview");
			global::Gtk.Image w3 = new global::Gtk.Image ();
			// The stock back arrow is shown because the constructor turns on gtk-button-images
			// before Build.
			w3.Pixbuf = global::Stetic.IconLoader.LoadIcon (this, "gtk-go-back", global::Gtk.IconSize.Button);
			this.buttonOverview.Image = w3;
			this.alignmentOverviewButton.Add (this.buttonOverview);
			this.hbox1.Add (this.alignmentOverviewButton);
			// Expand and Fill keep their defaults here, so the alignment takes the row's spare
			// width and the button sits at the far right.
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.alignmentOverviewButton]));
			w5.Position = 2;
			this.vbox1.Add (this.hbox1);
			global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.vbox1 [this.hbox1]));
			w6.Position = 0;
			w6.Expand = false;
			w6.Fill = false;
			// Container child vbox1.Gtk.Box+BoxChild
			this.hbox2 = new global::Gtk.HBox ();
			this.hbox2.Name = "hbox2";
			this.hbox2.Spacing = 6;
			// Container child hbox2.Gtk.Box+BoxChild
			this.labelMembers = new global::Gtk.Label ();
			this.labelMembers.Name = "labelMembers";
			this.labelMembers.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Members</b>");
			this.labelMembers.UseMarkup = true;
			this.hbox2.Add (this.labelMembers);
			global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.labelMembers]));
			w7.Position = 0;
			w7.Expand = false;
			w7.Fill = false;
			// Container child hbox2.Gtk.Box+BoxChild
			this.buttonAddMember = new global::Gtk.Button ();
			this.buttonAddMember.CanFocus = true;
			this.buttonAddMember.Name = "buttonAddMember";
			this.buttonAddMember.UseUnderline = true;
			global::Gtk.Image w8 = new global::Gtk.Image ();
			// Menu-sized stock icons give the add and remove buttons a compact look without
			// labels.
			w8.Pixbuf = global::Stetic.IconLoader.LoadIcon (this, "gtk-add", global::Gtk.IconSize.Menu);
			this.buttonAddMember.Image = w8;
			this.hbox2.Add (this.buttonAddMember);
			global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.buttonAddMember]));
			w9.Position = 1;
			w9.Expand = false;
			w9.Fill = false;
			// Container child hbox2.Gtk.Box+BoxChild
			this.buttonRemoveMember = new global::Gtk.Button ();
			this.buttonRemoveMember.CanFocus = true;
			this.buttonRemoveMember.Name = "buttonRemoveMember";
			this.buttonRemoveMember.UseUnderline = true;
			global::Gtk.Image w10 = new global::Gtk.Image ();
			w10.Pixbuf = global::Stetic.IconLoader.LoadIcon (this, "gtk-remove", global::Gtk.IconSize.Menu);
			this.buttonRemoveMember.Image = w10;
			this.hbox2.Add (this.buttonRemoveMember);
			global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.buttonRemoveMember]));
			w11.Position = 2;
			w11.Expand = false;
			w11.Fill = false;
			this.vbox1.Add (this.hbox2);
			global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(this.vbox1 [this.hbox2]));
			w12.Position = 1;
			w12.Expand = false;
			w12.Fill = false;
			// Container child vbox1.Gtk.Box+BoxChild
			this.GtkScrolledWindow = new global::Gtk.ScrolledWindow ();
			this.GtkScrolledWindow.Name = "GtkScrolledWindow";
			this.GtkScrolledWindow.ShadowType = global::Gtk.ShadowType.In;
			// Container child GtkScrolledWindow.Gtk.Container+ContainerChild
			this.treeviewMembers = new global::Gtk.TreeView ();
			this.treeviewMembers.CanFocus = true;
			this.treeviewMembers.Name = "treeviewMembers";
			this.GtkScrolledWindow.Add (this.treeviewMembers);
			this.vbox1.Add (this.GtkScrolledWindow);
			// Left at default packing so the scrolled member table takes the extra vertical space.
			global::Gtk.Box.BoxChild w14 = ((global::Gtk.Box.BoxChild)(this.vbox1 [this.GtkScrolledWindow]));
			w14.Position = 2;
			// Container child vbox1.Gtk.Box+BoxChild
			this.labelSyncFolder = new global::Gtk.Label ();
			// A 20-pixel height with Yalign 1 sits the "Sync Folder" header at the bottom of its
			// slot, just above the path link.
			this.labelSyncFolder.HeightRequest = 20;
			this.labelSyncFolder.Name = "labelSyncFolder";
			this.labelSyncFolder.Xalign = 0F;
			this.labelSyncFolder.Yalign = 1F;
			this.labelSyncFolder.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Sync Folder</b>");
			this.labelSyncFolder.UseMarkup = true;
			this.vbox1.Add (this.labelSyncFolder);
			global::Gtk.Box.BoxChild w15 = ((global::Gtk.Box.BoxChild)(this.vbox1 [this.labelSyncFolder]));
			w15.Position = 3;
			w15.Expand = false;
			w15.Fill = false;
			// Container child vbox1.Gtk.Box+BoxChild
			this.buttonSyncFolderLink = new global::Gtk.Button ();
			this.buttonSyncFolderLink.CanFocus = true;
			this.buttonSyncFolderLink.Name = "buttonSyncFolderLink";
			this.buttonSyncFolderLink.Xalign = 0F;
			this.buttonSyncFolderLink.Label = global::Mono.Unix.Catalog.GetString ("/user/home/mysyncfolder");
			this.vbox1.Add (this.buttonSyncFolderLink);
			global::Gtk.Box.BoxChild w16 = ((global::Gtk.Box.BoxChild)(this.vbox1 [this.buttonSyncFolderLink]));
			// Position 4 is the index that CreateSyncFolderLink reads and restores for the
			// LinkButton.
			w16.Position = 4;
			w16.Expand = false;
			w16.Fill = false;
			this.Add (this.vbox1);
			// All children are shown, but the panel itself is hidden, so it stays invisible until
			// its owner shows it.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			this.Hide ();
			// Click handlers are wired last, once every widget they touch exists.
			this.buttonOverview.Clicked += new global::System.EventHandler (this.OnButtonOverviewClicked);
			this.buttonAddMember.Clicked += new global::System.EventHandler (this.OnButtonAddMemberClicked);
			this.buttonRemoveMember.Clicked += new global::System.EventHandler (this.OnButtonRemoveMemberClicked);
		}
	}
}
