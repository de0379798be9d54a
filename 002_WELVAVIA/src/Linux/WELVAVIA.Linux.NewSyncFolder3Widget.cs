/*
 * Builds the widget's control tree: one vertical box with seven rows, in order current folder
 * size, free disk space, the two limit headings, the limit entry and unit combo beside the warning
 * spin button, the action heading, the action combo and a description. The fields declared here
 * are the ones the other half of the class reads and writes, so renaming one means changing both.
 * The constructor calls Build first, before Translate overwrites the heading texts;
 * SetControlValues fills the values later.
 */
namespace WELVAVIA.Linux
{
	public partial class NewSyncFolder3Widget
	{
		/// <summary>
		/// Root container; every row below is packed into it at Position 0 to 6.
		/// </summary>
		private global::Gtk.VBox vbox12;
		private global::Gtk.HBox hbox25;
		private global::Gtk.Label labelCurrentFolderSize1;
		private global::Gtk.Label labelCurrentFolderSize;
		private global::Gtk.HBox hbox26;
		private global::Gtk.Label labelAvailableDiskSpace1;
		private global::Gtk.Label labelAvailableDiskSpace;
		private global::Gtk.HBox hbox27;
		private global::Gtk.Label labelFolderSizeLimit;
		private global::Gtk.Label labelRemainingSizeWarning;
		private global::Gtk.HBox hbox28;
		private global::Gtk.HBox hbox29;
		private global::Gtk.Entry entrySizeLimit;
		private global::Gtk.ComboBox comboboxSizeUnit;
		private global::Gtk.HBox hbox30;
		private global::Gtk.SpinButton spinbuttonRemainingWarning;
		private global::Gtk.Label labelRemainingAvailable;
		private global::Gtk.Label labelActionSizeExceeded;
		private global::Gtk.ComboBox comboboxQuotaExceededAction;
		private global::Gtk.Label labelActionDescription;

		/// <summary>
		/// Each control is created, named after its field, configured and added, then its BoxChild
		/// packing record is fetched by indexing the parent with the child; Expand and Fill false
		/// keep each row at its natural height instead of sharing spare space.
		/// </summary>
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			// Widget WELVAVIA.Linux.NewSyncFolder3Widget
			global::Stetic.BinContainer.Attach (this);
			this.Name = "WELVAVIA.Linux.NewSyncFolder3Widget";
			// Container child WELVAVIA.Linux.NewSyncFolder3Widget.Gtk.Container+ContainerChild
			this.vbox12 = new global::Gtk.VBox ();
			this.vbox12.Name = "vbox12";
			// Spacing puts 6 pixels between rows and BorderWidth 6 pixels around them.
			this.vbox12.Spacing = 6;
			this.vbox12.BorderWidth = ((uint)(6));
			// Container child vbox12.Gtk.Box+BoxChild
			this.hbox25 = new global::Gtk.HBox ();
			this.hbox25.Name = "hbox25";
			this.hbox25.Spacing = 6;
			// Container child hbox25.Gtk.Box+BoxChild
			this.labelCurrentFolderSize1 = new global::Gtk.Label ();
			// The left label of each row requests 200 pixels so the values to its right start in
			// one column.
			this.labelCurrentFolderSize1.WidthRequest = 200;
			this.labelCurrentFolderSize1.Name = "labelCurrentFolderSize1";
			this.labelCurrentFolderSize1.Xalign = 0F;
			// Translate replaces this heading with localized markup once Build returns.
			this.labelCurrentFolderSize1.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Current folder size:</b>");
			this.labelCurrentFolderSize1.UseMarkup = true;
			this.hbox25.Add (this.labelCurrentFolderSize1);
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.hbox25 [this.labelCurrentFolderSize1]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			// Container child hbox25.Gtk.Box+BoxChild
			this.labelCurrentFolderSize = new global::Gtk.Label ();
			this.labelCurrentFolderSize.Name = "labelCurrentFolderSize";
			this.labelCurrentFolderSize.Xalign = 0F;
			// SetControlValues writes this label through CurrentFolderSize.
			this.labelCurrentFolderSize.LabelProp = global::Mono.Unix.Catalog.GetString ("0 bytes");
			this.hbox25.Add (this.labelCurrentFolderSize);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.hbox25 [this.labelCurrentFolderSize]));
			w2.Position = 1;
			w2.Expand = false;
			w2.Fill = false;
			// The finished row is added to vbox12 only after its children, and its own packing
			// record sets its place.
			this.vbox12.Add (this.hbox25);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox12 [this.hbox25]));
			w3.Position = 0;
			w3.Expand = false;
			w3.Fill = false;
			// Container child vbox12.Gtk.Box+BoxChild
			this.hbox26 = new global::Gtk.HBox ();
			this.hbox26.Name = "hbox26";
			this.hbox26.Spacing = 6;
			// Container child hbox26.Gtk.Box+BoxChild
			this.labelAvailableDiskSpace1 = new global::Gtk.Label ();
			this.labelAvailableDiskSpace1.WidthRequest = 200;
			this.labelAvailableDiskSpace1.Name = "labelAvailableDiskSpace1";
			this.labelAvailableDiskSpace1.Xalign = 0F;
			this.labelAvailableDiskSpace1.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Available disk space:</b>");
			this.labelAvailableDiskSpace1.UseMarkup = true;
			this.hbox26.Add (this.labelAvailableDiskSpace1);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.hbox26 [this.labelAvailableDiskSpace1]));
			w4.Position = 0;
			w4.Expand = false;
			w4.Fill = false;
			// Container child hbox26.Gtk.Box+BoxChild
			this.labelAvailableDiskSpace = new global::Gtk.Label ();
			this.labelAvailableDiskSpace.Name = "labelAvailableDiskSpace";
			// SetControlValues writes this label through AvailableDiskSpace and may recolour it
			// through SetRedAvailableDiskSpace.
			this.labelAvailableDiskSpace.LabelProp = global::Mono.Unix.Catalog.GetString ("100 GB");
			this.hbox26.Add (this.labelAvailableDiskSpace);
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.hbox26 [this.labelAvailableDiskSpace]));
			w5.Position = 1;
			w5.Expand = false;
			w5.Fill = false;
			this.vbox12.Add (this.hbox26);
			global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.vbox12 [this.hbox26]));
			w6.Position = 1;
			w6.Expand = false;
			w6.Fill = false;
			// Container child vbox12.Gtk.Box+BoxChild
			this.hbox27 = new global::Gtk.HBox ();
			this.hbox27.Name = "hbox27";
			this.hbox27.Spacing = 6;
			// Container child hbox27.Gtk.Box+BoxChild
			this.labelFolderSizeLimit = new global::Gtk.Label ();
			this.labelFolderSizeLimit.WidthRequest = 200;
			this.labelFolderSizeLimit.Name = "labelFolderSizeLimit";
			this.labelFolderSizeLimit.Xalign = 0F;
			this.labelFolderSizeLimit.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Folder size limit:</b>");
			this.labelFolderSizeLimit.UseMarkup = true;
			// Wrap lets a long localized heading break inside its 200-pixel width.
			this.labelFolderSizeLimit.Wrap = true;
			this.hbox27.Add (this.labelFolderSizeLimit);
			global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.hbox27 [this.labelFolderSizeLimit]));
			w7.Position = 0;
			w7.Expand = false;
			w7.Fill = false;
			// Container child hbox27.Gtk.Box+BoxChild
			this.labelRemainingSizeWarning = new global::Gtk.Label ();
			this.labelRemainingSizeWarning.Name = "labelRemainingSizeWarning";
			this.labelRemainingSizeWarning.Xalign = 0F;
			this.labelRemainingSizeWarning.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Remaining size warning:</b>");
			this.labelRemainingSizeWarning.UseMarkup = true;
			this.hbox27.Add (this.labelRemainingSizeWarning);
			global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.hbox27 [this.labelRemainingSizeWarning]));
			w8.Position = 1;
			w8.Expand = false;
			w8.Fill = false;
			this.vbox12.Add (this.hbox27);
			global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.vbox12 [this.hbox27]));
			w9.Position = 2;
			w9.Expand = false;
			w9.Fill = false;
			// Container child vbox12.Gtk.Box+BoxChild
			this.hbox28 = new global::Gtk.HBox ();
			this.hbox28.Name = "hbox28";
			this.hbox28.Spacing = 6;
			// Container child hbox28.Gtk.Box+BoxChild
			this.hbox29 = new global::Gtk.HBox ();
			// The entry and unit combo share a 200-pixel box so they sit under the folder size
			// limit heading of the row above, and the spin button sits under the warning heading.
			this.hbox29.WidthRequest = 200;
			this.hbox29.Name = "hbox29";
			this.hbox29.Spacing = 6;
			// Container child hbox29.Gtk.Box+BoxChild
			this.entrySizeLimit = new global::Gtk.Entry ();
			// The entry requests 100 pixels inside that 200-pixel box.
			this.entrySizeLimit.WidthRequest = 100;
			this.entrySizeLimit.CanFocus = true;
			this.entrySizeLimit.Name = "entrySizeLimit";
			this.entrySizeLimit.IsEditable = true;
			// InvisibleChar only shows when the entry hides its text; here the text stays visible.
			this.entrySizeLimit.InvisibleChar = '•';
			this.hbox29.Add (this.entrySizeLimit);
			global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(this.hbox29 [this.entrySizeLimit]));
			w10.Position = 0;
			// Only Expand is cleared for the entry, so Fill keeps its default.
			w10.Expand = false;
			// Container child hbox29.Gtk.Box+BoxChild
			this.comboboxSizeUnit = global::Gtk.ComboBox.NewText ();
			this.comboboxSizeUnit.AppendText (global::Mono.Unix.Catalog.GetString ("MB"));
			this.comboboxSizeUnit.AppendText (global::Mono.Unix.Catalog.GetString ("GB"));
			this.comboboxSizeUnit.AppendText (global::Mono.Unix.Catalog.GetString ("TB"));
			this.comboboxSizeUnit.Name = "comboboxSizeUnit";
			this.comboboxSizeUnit.Active = 1;
			this.hbox29.Add (this.comboboxSizeUnit);
			global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.hbox29 [this.comboboxSizeUnit]));
			w11.Position = 1;
			w11.Expand = false;
			w11.Fill = false;
			this.hbox28.Add (this.hbox29);
			global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(this.hbox28 [this.hbox29]));
			w12.Position = 0;
			w12.Expand = false;
			// Container child hbox28.Gtk.Box+BoxChild
			this.hbox30 = new global::Gtk.HBox ();
			this.hbox30.Name = "hbox30";
			this.hbox30.Spacing = 6;
			// Container child hbox30.Gtk.Box+BoxChild
			this.spinbuttonRemainingWarning = new global::Gtk.SpinButton (5D, 95D, 5D);
			this.spinbuttonRemainingWarning.CanFocus = true;
			this.spinbuttonRemainingWarning.Name = "spinbuttonRemainingWarning";
			this.spinbuttonRemainingWarning.Adjustment.PageIncrement = 10D;
			this.spinbuttonRemainingWarning.ClimbRate = 1D;
			this.spinbuttonRemainingWarning.Numeric = true;
			// Starts at 5, the lowest allowed percent, until SetControlValues writes
			// RemainingWarning.
			this.spinbuttonRemainingWarning.Value = 5D;
			this.hbox30.Add (this.spinbuttonRemainingWarning);
			global::Gtk.Box.BoxChild w13 = ((global::Gtk.Box.BoxChild)(this.hbox30 [this.spinbuttonRemainingWarning]));
			w13.Position = 0;
			w13.Expand = false;
			w13.Fill = false;
			// Container child hbox30.Gtk.Box+BoxChild
			this.labelRemainingAvailable = new global::Gtk.Label ();
			this.labelRemainingAvailable.Name = "labelRemainingAvailable";
			// Translate replaces this text with a localized one.
			this.labelRemainingAvailable.LabelProp = global::Mono.Unix.Catalog.GetString ("% available");
			this.hbox30.Add (this.labelRemainingAvailable);
			global::Gtk.Box.BoxChild w14 = ((global::Gtk.Box.BoxChild)(this.hbox30 [this.labelRemainingAvailable]));
			w14.Position = 1;
			w14.Expand = false;
			w14.Fill = false;
			this.hbox28.Add (this.hbox30);
			global::Gtk.Box.BoxChild w15 = ((global::Gtk.Box.BoxChild)(this.hbox28 [this.hbox30]));
			w15.Position = 1;
			w15.Expand = false;
			w15.Fill = false;
			this.vbox12.Add (this.hbox28);
			global::Gtk.Box.BoxChild w16 = ((global::Gtk.Box.BoxChild)(this.vbox12 [this.hbox28]));
			w16.Position = 3;
			w16.Expand = false;
			w16.Fill = false;
			// Container child vbox12.Gtk.Box+BoxChild
			this.labelActionSizeExceeded = new global::Gtk.Label ();
			this.labelActionSizeExceeded.Name = "labelActionSizeExceeded";
			this.labelActionSizeExceeded.Xalign = 0F;
			this.labelActionSizeExceeded.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Action to perform if size limit is exceeded:</b>");
			this.labelActionSizeExceeded.UseMarkup = true;
			// Wrap lets the long heading break over lines when the widget is narrow.
			this.labelActionSizeExceeded.Wrap = true;
			this.vbox12.Add (this.labelActionSizeExceeded);
			global::Gtk.Box.BoxChild w17 = ((global::Gtk.Box.BoxChild)(this.vbox12 [this.labelActionSizeExceeded]));
			w17.Position = 4;
			w17.Expand = false;
			w17.Fill = false;
			// Container child vbox12.Gtk.Box+BoxChild
			this.comboboxQuotaExceededAction = global::Gtk.ComboBox.NewText ();
			this.comboboxQuotaExceededAction.AppendText (global::Mono.Unix.Catalog.GetString ("Warning only [file(s) will be synced]"));
			this.comboboxQuotaExceededAction.AppendText (global::Mono.Unix.Catalog.GetString ("Move file(s) to recycle bin"));
			this.comboboxQuotaExceededAction.Name = "comboboxQuotaExceededAction";
			// Active 0 selects the warning-only entry until SetControlValues chooses from the
			// stored action.
			this.comboboxQuotaExceededAction.Active = 0;
			this.vbox12.Add (this.comboboxQuotaExceededAction);
			global::Gtk.Box.BoxChild w18 = ((global::Gtk.Box.BoxChild)(this.vbox12 [this.comboboxQuotaExceededAction]));
			w18.Position = 5;
			w18.Expand = false;
			w18.Fill = false;
			// Container child vbox12.Gtk.Box+BoxChild
			this.labelActionDescription = new global::Gtk.Label ();
			this.labelActionDescription.Name = "labelActionDescription";
			this.labelActionDescription.Xalign = 0F;
			// Pango span size is in 1024ths of a point, so 9000 is about 8.8 points; Translate
			// rewrites this markup, and Wrap below breaks it over several lines.
			this.labelActionDescription.LabelProp = global::Mono.Unix.Catalog.GetString ("<span size=\"9000\">You will be informed via a pop-up message when the Sync Folder size reaches the remaining size warning limit or exceeds the folder size limit. Additionally, WELVAVIA will automatically perform the action you select once the folder size limit has been exceeded.</span>");
			this.labelActionDescription.UseMarkup = true;
			this.labelActionDescription.Wrap = true;
			this.vbox12.Add (this.labelActionDescription);
			global::Gtk.Box.BoxChild w19 = ((global::Gtk.Box.BoxChild)(this.vbox12 [this.labelActionDescription]));
			w19.Position = 6;
			w19.Expand = false;
			w19.Fill = false;
			// The vertical box becomes the Bin's single child.
			this.Add (this.vbox12);
			// ShowAll makes every child visible, while Hide keeps this widget itself hidden until
			// its owner shows it.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			this.Hide ();
			// Attached last; from then on every text change, including assignments through
			// SizeLimit, reaches OnEntrySizeLimitChanged and SizeLimitChanged.
			this.entrySizeLimit.Changed += new global::System.EventHandler (this.OnEntrySizeLimitChanged);
		}
	}
}
