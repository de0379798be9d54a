/*
 * Builds the fixed layout of the invitation-sent panel: a vertical box of five rows holding a
 * header, a warning icon with a bold title, an indented step line and two rows that hold only
 * spacer labels. Texts set here are fallbacks in English that Translate overwrites right after
 * Build. Every row is packed with Expand and Fill off, so rows keep their natural height and the
 * panel does not stretch. The children are shown, but the widget hides itself; its container must
 * show it.
 */
namespace WELVAVIA.Linux
{
	public partial class InvitationSentWidget
	{
		private global::Gtk.VBox vbox13;
		private global::Gtk.Label labelPageHeader;
		private global::Gtk.HBox hbox31;
		private global::Gtk.Image image92;
		private global::Gtk.Label labelNextSteps;
		private global::Gtk.HBox hbox32;
		private global::Gtk.Label label48;
		private global::Gtk.Label labelListSteps;
		private global::Gtk.HBox hbox33;
		private global::Gtk.Label label50;
		private global::Gtk.HBox hbox34;
		private global::Gtk.Label label52;

		protected virtual void Build ()
		{
			// Must run before any child widget is created.
			global::Stetic.Gui.Initialize (this);
			// Widget WELVAVIA.Linux.InvitationSentWidget
			global::Stetic.BinContainer.Attach (this);
			this.Name = "WELVAVIA.Linux.InvitationSentWidget";
			// Container child WELVAVIA.Linux.InvitationSentWidget.Gtk.Container+ContainerChild
			this.vbox13 = new global::Gtk.VBox ();
			this.vbox13.Name = "vbox13";
			this.vbox13.Spacing = 6;
			// A border of 6 pixels on all sides plus spacing of 6 between rows.
			this.vbox13.BorderWidth = ((uint)(6));
			// Container child vbox13.Gtk.Box+BoxChild
			this.labelPageHeader = new global::Gtk.Label ();
			// WidthRequest together with Wrap makes the header break into lines at about 330
			// pixels instead of widening the panel.
			this.labelPageHeader.WidthRequest = 330;
			this.labelPageHeader.Name = "labelPageHeader";
			this.labelPageHeader.Xalign = 0F;
			// Catalog.GetString looks up the literal in the gettext catalog; Translate later
			// replaces the result anyway.
			this.labelPageHeader.LabelProp = global::Mono.Unix.Catalog.GetString ("An Invitation for the new Sync Folder has been sent.");
			this.labelPageHeader.Wrap = true;
			this.vbox13.Add (this.labelPageHeader);
			// The box indexer returns the child's packing properties, which are set after Add;
			// Position 0 makes the header the top row.
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.vbox13 [this.labelPageHeader]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			// Container child vbox13.Gtk.Box+BoxChild
			this.hbox31 = new global::Gtk.HBox ();
			this.hbox31.Name = "hbox31";
			this.hbox31.Spacing = 6;
			// Container child hbox31.Gtk.Box+BoxChild
			this.image92 = new global::Gtk.Image ();
			this.image92.Name = "image92";
			// The resource name must match the name embedded in the assembly exactly, space
			// included.
			this.image92.Pixbuf = global::Gdk.Pixbuf.LoadFromResource ("WELVAVIA.Linux.Resources.Icon Warning.png");
			this.hbox31.Add (this.image92);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.hbox31 [this.image92]));
			w2.Position = 0;
			w2.Expand = false;
			w2.Fill = false;
			// Container child hbox31.Gtk.Box+BoxChild
			this.labelNextSteps = new global::Gtk.Label ();
			this.labelNextSteps.WidthRequest = 300;
			this.labelNextSteps.Name = "labelNextSteps";
			this.labelNextSteps.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Next step for invited person(s):</b>");
			// Needed so the bold tags in the text are rendered and not shown literally.
			this.labelNextSteps.UseMarkup = true;
			this.labelNextSteps.Wrap = true;
			this.hbox31.Add (this.labelNextSteps);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.hbox31 [this.labelNextSteps]));
			w3.Position = 1;
			w3.Expand = false;
			w3.Fill = false;
			this.vbox13.Add (this.hbox31);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.vbox13 [this.hbox31]));
			w4.Position = 1;
			w4.Expand = false;
			w4.Fill = false;
			// Container child vbox13.Gtk.Box+BoxChild
			this.hbox32 = new global::Gtk.HBox ();
			this.hbox32.Name = "hbox32";
			this.hbox32.Spacing = 6;
			// Container child hbox32.Gtk.Box+BoxChild
			this.label48 = new global::Gtk.Label ();
			// An empty label 50 pixels wide that acts only as an indent, lining the step text up
			// under the title.
			this.label48.WidthRequest = 50;
			this.label48.Name = "label48";
			this.hbox32.Add (this.label48);
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.hbox32 [this.label48]));
			w5.Position = 0;
			w5.Expand = false;
			w5.Fill = false;
			// Container child hbox32.Gtk.Box+BoxChild
			this.labelListSteps = new global::Gtk.Label ();
			// 300 plus the 50 indent and 6 spacing keeps this row close to the 330 header width.
			this.labelListSteps.WidthRequest = 300;
			this.labelListSteps.Name = "labelListSteps";
			this.labelListSteps.LabelProp = global::Mono.Unix.Catalog.GetString ("1) They will receive an E-mail explaining how to join this Sync Folder.");
			this.labelListSteps.Wrap = true;
			this.hbox32.Add (this.labelListSteps);
			global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.hbox32 [this.labelListSteps]));
			w6.Position = 1;
			w6.Expand = false;
			w6.Fill = false;
			this.vbox13.Add (this.hbox32);
			global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.vbox13 [this.hbox32]));
			w7.Position = 2;
			w7.Expand = false;
			w7.Fill = false;
			// Container child vbox13.Gtk.Box+BoxChild
			this.hbox33 = new global::Gtk.HBox ();
			this.hbox33.Name = "hbox33";
			this.hbox33.Spacing = 6;
			// Container child hbox33.Gtk.Box+BoxChild
			this.label50 = new global::Gtk.Label ();
			// This row and the next hold only the empty indent label, so they add blank space
			// below the step line.
			this.label50.WidthRequest = 50;
			this.label50.Name = "label50";
			this.hbox33.Add (this.label50);
			global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.hbox33 [this.label50]));
			w8.Position = 0;
			w8.Expand = false;
			w8.Fill = false;
			this.vbox13.Add (this.hbox33);
			global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.vbox13 [this.hbox33]));
			w9.Position = 3;
			w9.Expand = false;
			w9.Fill = false;
			// Container child vbox13.Gtk.Box+BoxChild
			this.hbox34 = new global::Gtk.HBox ();
			this.hbox34.Name = "hbox34";
			this.hbox34.Spacing = 6;
			// Container child hbox34.Gtk.Box+BoxChild
			this.label52 = new global::Gtk.Label ();
			this.label52.WidthRequest = 50;
			this.label52.Name = "label52";
			this.hbox34.Add (this.label52);
			global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(this.hbox34 [this.label52]));
			w10.Position = 0;
			w10.Expand = false;
			w10.Fill = false;
			this.vbox13.Add (this.hbox34);
			global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.vbox13 [this.hbox34]));
			w11.Position = 4;
			w11.Expand = false;
			w11.Fill = false;
			// The outer box becomes the single child of this bin.
			this.Add (this.vbox13);
			// ShowAll makes every nested widget visible; the null check covers a bin that has no
			// child.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// The widget itself stays hidden until its host shows it.
			this.Hide ();
		}
	}
}
