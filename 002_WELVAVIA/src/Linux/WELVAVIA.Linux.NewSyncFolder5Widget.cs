/*
 * Builds the confirmation page's widget tree: a vertical box with a wrapping header, then a row
 * pairing an icon with a bold heading. Below these come an indented first step and two more rows
 * that each hold only a 50-pixel empty label. Each child is packed at a fixed position at its
 * natural size. Build finishes by showing every child and hiding the page itself, which leaves
 * showing the page to its owner.
 */
namespace WELVAVIA.Linux
{
	public partial class NewSyncFolder5Widget
	{
		private global::Gtk.VBox vbox13;
		private global::Gtk.Label labelPageHeader;
		private global::Gtk.HBox hbox31;
		private global::Gtk.Image image92;
		private global::Gtk.Label labelBeginSync;
		private global::Gtk.HBox hbox32;
		private global::Gtk.Label label48;
		private global::Gtk.Label labelListItem1;
		private global::Gtk.HBox hbox33;
		private global::Gtk.Label label50;
		private global::Gtk.HBox hbox34;
		private global::Gtk.Label label52;

		protected virtual void Build()
		{
			global::Stetic.Gui.Initialize(this);
			global::Stetic.BinContainer.Attach(this);
			this.Name = "WELVAVIA.Linux.NewSyncFolder5Widget";

			this.vbox13 = new global::Gtk.VBox();
			this.vbox13.Name = "vbox13";
			this.vbox13.Spacing = 6;
			this.vbox13.BorderWidth = 6;

			this.labelPageHeader = new global::Gtk.Label();
			// The 330-pixel request sets the width that the wrapping header breaks its text
			// against.
			this.labelPageHeader.WidthRequest = 330;
			this.labelPageHeader.Name = "labelPageHeader";
			// Xalign 0 puts the header text at the left edge of its space.
			this.labelPageHeader.Xalign = 0F;
			this.labelPageHeader.LabelProp = global::Mono.Unix.Catalog.GetString("The Sync Folder was successfully created for this computer.");
			this.labelPageHeader.Wrap = true;
			this.vbox13.Add(this.labelPageHeader);
			// The BoxChild sets this child's order in the box; Expand and Fill false keep it at
			// its natural size.
			global::Gtk.Box.BoxChild w1 = (global::Gtk.Box.BoxChild)this.vbox13[this.labelPageHeader];
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;

			this.hbox31 = new global::Gtk.HBox();
			this.hbox31.Name = "hbox31";
			this.hbox31.Spacing = 6;

			this.image92 = new global::Gtk.Image();
			this.image92.Name = "image92";
			// The icon is read by its full name from a resource embedded in the assembly, space
			// included, so the name has to match that resource exactly.
			this.image92.Pixbuf = global::Gdk.Pixbuf.LoadFromResource("WELVAVIA.Linux.Resources.Icon Warning.png");
			this.hbox31.Add(this.image92);
			global::Gtk.Box.BoxChild w2 = (global::Gtk.Box.BoxChild)this.hbox31[this.image92];
			w2.Position = 0;
			w2.Expand = false;
			w2.Fill = false;

			this.labelBeginSync = new global::Gtk.Label();
			this.labelBeginSync.WidthRequest = 300;
			this.labelBeginSync.Name = "labelBeginSync";
			// The placeholder already contains bold tags, so UseMarkup must be on for them to
			// render instead of showing as text; Translate later swaps in a localized string
			// wrapped the same way.
			this.labelBeginSync.LabelProp = global::Mono.Unix.Catalog.GetString("<b>How to begin synchronization between your own devices:</b>");
			this.labelBeginSync.UseMarkup = true;
			this.labelBeginSync.Wrap = true;
			this.hbox31.Add(this.labelBeginSync);
			global::Gtk.Box.BoxChild w3 = (global::Gtk.Box.BoxChild)this.hbox31[this.labelBeginSync];
			w3.Position = 1;
			w3.Expand = false;
			w3.Fill = false;

			this.vbox13.Add(this.hbox31);
			global::Gtk.Box.BoxChild w4 = (global::Gtk.Box.BoxChild)this.vbox13[this.hbox31];
			w4.Position = 1;
			w4.Expand = false;
			w4.Fill = false;

			this.hbox32 = new global::Gtk.HBox();
			this.hbox32.Name = "hbox32";
			this.hbox32.Spacing = 6;

			this.label48 = new global::Gtk.Label();
			// An empty 50-pixel label indents the step text past the icon column.
			this.label48.WidthRequest = 50;
			this.label48.Name = "label48";
			this.hbox32.Add(this.label48);
			global::Gtk.Box.BoxChild w5 = (global::Gtk.Box.BoxChild)this.hbox32[this.label48];
			w5.Position = 0;
			w5.Expand = false;
			w5.Fill = false;

			this.labelListItem1 = new global::Gtk.Label();
			this.labelListItem1.WidthRequest = 300;
			this.labelListItem1.Name = "labelListItem1";
			this.labelListItem1.LabelProp = global::Mono.Unix.Catalog.GetString("1) Install WELVAVIA on all your devices.");
			this.labelListItem1.Wrap = true;
			this.hbox32.Add(this.labelListItem1);
			global::Gtk.Box.BoxChild w6 = (global::Gtk.Box.BoxChild)this.hbox32[this.labelListItem1];
			w6.Position = 1;
			w6.Expand = false;
			w6.Fill = false;

			this.vbox13.Add(this.hbox32);
			global::Gtk.Box.BoxChild w7 = (global::Gtk.Box.BoxChild)this.vbox13[this.hbox32];
			w7.Position = 2;
			w7.Expand = false;
			w7.Fill = false;

			this.hbox33 = new global::Gtk.HBox();
			this.hbox33.Name = "hbox33";
			this.hbox33.Spacing = 6;

			// This row holds only the spacer, so it adds a blank indented line beneath the first
			// step.
			this.label50 = new global::Gtk.Label();
			this.label50.WidthRequest = 50;
			this.label50.Name = "label50";
			this.hbox33.Add(this.label50);
			global::Gtk.Box.BoxChild w8 = (global::Gtk.Box.BoxChild)this.hbox33[this.label50];
			w8.Position = 0;
			w8.Expand = false;
			w8.Fill = false;

			this.vbox13.Add(this.hbox33);
			global::Gtk.Box.BoxChild w9 = (global::Gtk.Box.BoxChild)this.vbox13[this.hbox33];
			w9.Position = 3;
			w9.Expand = false;
			w9.Fill = false;

			this.hbox34 = new global::Gtk.HBox();
			this.hbox34.Name = "hbox34";
			this.hbox34.Spacing = 6;

			// Again a lone spacer, forming one more blank row.
			this.label52 = new global::Gtk.Label();
			this.label52.WidthRequest = 50;
			this.label52.Name = "label52";
			this.hbox34.Add(this.label52);
			global::Gtk.Box.BoxChild w10 = (global::Gtk.Box.BoxChild)this.hbox34[this.label52];
			w10.Position = 0;
			w10.Expand = false;
			w10.Fill = false;

			this.vbox13.Add(this.hbox34);
			global::Gtk.Box.BoxChild w11 = (global::Gtk.Box.BoxChild)this.vbox13[this.hbox34];
			w11.Position = 4;
			w11.Expand = false;
			w11.Fill = false;

			this.Add(this.vbox13);
			if (this.Child != null)
			{
				// Children become visible here, while the page itself stays hidden until its owner
				// shows it.
				this.Child.ShowAll();
			}
			this.Hide();
		}
	}
}
