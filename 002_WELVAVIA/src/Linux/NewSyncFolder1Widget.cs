/*
 * Provides a Gtk page where the user types a sync folder name, shown under a header and above a
 * naming hint and a description. Build creates the labels and the entry, stacks them in a vertical
 * box and connects the entry's Changed signal. Translate then replaces the built-in label texts
 * with localized strings from L8n. The host reads or sets the name through SyncFolderName and
 * hears about each edit through SyncFolderNameChanged. Nothing here checks the name, so any
 * validation belongs to the subscriber.
 */
namespace WELVAVIA.Linux
{
	using System;
	using Gtk;

	[System.ComponentModel.ToolboxItem(true)]
	public class NewSyncFolder1Widget : Gtk.Bin
	{
		private global::Gtk.VBox vbox10;

		private global::Gtk.Label labelPageHeader;

		private global::Gtk.Entry entrySyncFolderName;

		private global::Gtk.Label labelNameFormat;

		private global::Gtk.Label labelPageDescription;

		public NewSyncFolder1Widget ()
		{
			// Build must come first, because Translate dereferences the labels Build creates and
			// would throw on null fields if the order were swapped.
			this.Build ();
			this.Translate ();
		}

		/// <summary>
		/// Assigning a value replaces the entry text, which makes Gtk emit Changed, so setting the
		/// name also raises SyncFolderNameChanged.
		/// </summary>
		public string SyncFolderName
		{
			get { return this.entrySyncFolderName.Text; }
			set { this.entrySyncFolderName.Text = value; }
		}

		/// <summary>
		/// Raised once per change of the entry text, with the entry as sender; with no subscribers
		/// nothing happens.
		/// </summary>
		public event System.EventHandler SyncFolderNameChanged;

		private void Translate()
		{
			this.labelPageHeader.UseMarkup = true;
			this.labelPageHeader.Markup = string.Format ("<b>{0}</b>", L8n.LocalizedString ("Key_ChooseSFolderName"));

			this.labelNameFormat.UseMarkup = true;
			// Pango sizes are in thousandths of a point, so 9000 renders the hint at 9 pt, smaller
			// than the surrounding text.
			this.labelNameFormat.Markup = string.Format ("<span size=\"9000\">{0}</span>", L8n.LocalizedString ("Key_InvalidNetworkName"));

			this.labelPageDescription.Text = L8n.LocalizedString("Key_SFDefinition");
		}

		/// <summary>
		/// Forwards the entry's Changed signal unchanged, passing the original sender and arguments
		/// to subscribers.
		/// </summary>
		protected void OnEntrySyncFolderNameChanged (object sender, System.EventArgs e)
		{
			if (SyncFolderNameChanged != null)
			{
				SyncFolderNameChanged(sender, e);
			}
		}

		protected virtual void Build ()
		{
			// Gtk setup and attaching this Bin must happen before any child widget is created and
			// added.
			global::Stetic.Gui.Initialize(this);
			// Widget WELVAVIA.Linux.NewSyncFolder1Widget
			global::Stetic.BinContainer.Attach(this);
			this.Name = "WELVAVIA.Linux.NewSyncFolder1Widget";
			// Container child WELVAVIA.Linux.NewSyncFolder1Widget.Gtk.Container+ContainerChild
			this.vbox10 = new global::Gtk.VBox ();
			this.vbox10.Name = "vbox10";
			this.vbox10.Spacing = 6;
			this.vbox10.BorderWidth = ((uint)(6));
			// Container child vbox10.Gtk.Box+BoxChild
			this.labelPageHeader = new global::Gtk.Label ();
			// The fixed 370-pixel width request together with Wrap makes long text break into
			// lines instead of widening the page.
			this.labelPageHeader.WidthRequest = 370;
			this.labelPageHeader.Name = "labelPageHeader";
			this.labelPageHeader.Xalign = 0F;
			this.labelPageHeader.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Provide a name for the Sync Folder describing the data you would like t" +
					"o synchronize:</b>");
			this.labelPageHeader.UseMarkup = true;
			this.labelPageHeader.Wrap = true;
			this.vbox10.Add (this.labelPageHeader);
			// The packing is set through the box's child record: Position fixes the top-to-bottom
			// order, and Expand and Fill set to false keep each row at its natural height.
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.vbox10 [this.labelPageHeader]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			// Container child vbox10.Gtk.Box+BoxChild
			this.entrySyncFolderName = new global::Gtk.Entry ();
			this.entrySyncFolderName.CanFocus = true;
			this.entrySyncFolderName.Name = "entrySyncFolderName";
			this.entrySyncFolderName.IsEditable = true;
			this.entrySyncFolderName.InvisibleChar = '•';
			this.vbox10.Add (this.entrySyncFolderName);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.vbox10 [this.entrySyncFolderName]));
			w2.Position = 1;
			w2.Expand = false;
			w2.Fill = false;
			// Container child vbox10.Gtk.Box+BoxChild
			this.labelNameFormat = new global::Gtk.Label ();
			this.labelNameFormat.WidthRequest = 370;
			this.labelNameFormat.Name = "labelNameFormat";
			this.labelNameFormat.Xalign = 0F;
			this.labelNameFormat.LabelProp = global::Mono.Unix.Catalog.GetString ("<span size=\"9000\">A valid name must contain at least 3 and at most 90 charac" +
					"ters. Valid characters are letters, numbers, blanks, hyphens, or underscores.</" +
					"span>");
			this.labelNameFormat.UseMarkup = true;
			this.labelNameFormat.Wrap = true;
			this.vbox10.Add (this.labelNameFormat);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox10 [this.labelNameFormat]));
			w3.Position = 2;
			w3.Expand = false;
			w3.Fill = false;
			// Container child vbox10.Gtk.Box+BoxChild
			this.labelPageDescription = new global::Gtk.Label ();
			this.labelPageDescription.WidthRequest = 370;
			this.labelPageDescription.Name = "labelPageDescription";
			this.labelPageDescription.Xalign = 0F;
			this.labelPageDescription.LabelProp = global::Mono.Unix.Catalog.GetString ("Each Sync Folder enables you to synchronize any single Windows folder and its" +
					" subfolders and files with your own PCs or other WELVAVIA users.");
			this.labelPageDescription.Wrap = true;
			this.vbox10.Add (this.labelPageDescription);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.vbox10 [this.labelPageDescription]));
			w4.Position = 3;
			w4.Expand = false;
			w4.Fill = false;
			this.Add (this.vbox10);
			// ShowAll makes every child visible, while Hide on the Bin keeps the page itself
			// hidden until its host shows it.
			if ((this.Child != null))
			{
				this.Child.ShowAll ();
			}
			this.Hide ();
			// The signal is connected only after layout is finished, so building the widget raises
			// no SyncFolderNameChanged.
			this.entrySyncFolderName.Changed += new global::System.EventHandler (this.OnEntrySyncFolderNameChanged);
		}
	}
}
