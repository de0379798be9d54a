/*
 * Builds the new-account form as a bordered vertical box of eight rows: name, e-mail, repeated
 * e-mail, a small note row, password, repeated password, an info icon with a wrapping description,
 * and a final empty spacer row. Each text row pairs a 150-pixel, left-aligned label with an entry
 * that takes the rest of the width, so the entries line up in one column. Rows are packed with
 * Expand and Fill off, so they stack at their natural height from the top. Build shows every child
 * but hides the widget itself, and Translate replaces the label texts right after it.
 */
namespace WELVAVIA.Linux
{
	public partial class NewAccount3Widget
	{
		private global::Gtk.VBox vbox4;
		private global::Gtk.HBox hbox10;
		private global::Gtk.Label labelName;
		private global::Gtk.Entry entryName;
		private global::Gtk.HBox hbox11;
		private global::Gtk.Label labelEmail;
		private global::Gtk.Entry entryEmail;
		private global::Gtk.HBox hbox12;
		private global::Gtk.Label labelEmailRepeat;
		private global::Gtk.Entry entryEmailRepeat;
		private global::Gtk.HBox hbox13;
		private global::Gtk.Label label21;
		private global::Gtk.HBox hbox18;
		private global::Gtk.Label labelNotShared;
		private global::Gtk.HBox hbox14;
		private global::Gtk.Label labelPassword;
		private global::Gtk.Entry entryPassword;
		private global::Gtk.HBox hbox15;
		private global::Gtk.Label labelPasswordRepeat;
		private global::Gtk.Entry entryPasswordRepeat;
		private global::Gtk.HBox hbox16;
		private global::Gtk.Image image241;
		private global::Gtk.Label labelPageDescription;
		private global::Gtk.HBox hbox17;
		private global::Gtk.Label label24;

		/// <summary>
		/// Creates every field declared above. They stay null until this runs, so Translate and the
		/// wrapper's properties depend on it running first.
		/// </summary>
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			global::Stetic.BinContainer.Attach (this);
			this.Name = "WELVAVIA.Linux.NewAccount3Widget";
			this.vbox4 = new global::Gtk.VBox ();
			this.vbox4.Name = "vbox4";
			this.vbox4.Spacing = 6;
			this.vbox4.BorderWidth = ((uint)(6));
			this.hbox10 = new global::Gtk.HBox ();
			this.hbox10.Name = "hbox10";
			this.hbox10.Spacing = 6;
			this.labelName = new global::Gtk.Label ();
			// Every left-hand label in this form uses 150 pixels, including the empty one in the
			// note row, and that shared width keeps the entries aligned.
			this.labelName.WidthRequest = 150;
			this.labelName.Name = "labelName";
			// Xalign 0 puts the text at the left edge of the 150-pixel box instead of centring it.
			this.labelName.Xalign = 0F;
			this.labelName.LabelProp = global::Mono.Unix.Catalog.GetString ("Your name:");
			this.hbox10.Add (this.labelName);
			// The box indexer returns the child's packing record, which is read back here only to
			// set Position, Expand and Fill.
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.hbox10 [this.labelName]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			this.entryName = new global::Gtk.Entry ();
			this.entryName.CanFocus = true;
			this.entryName.Name = "entryName";
			this.entryName.IsEditable = true;
			// The bullet shows only when Visibility is false. The constructor sets that only for
			// the two password entries, so here it has no visible effect.
			this.entryName.InvisibleChar = '•';
			this.hbox10.Add (this.entryName);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.hbox10 [this.entryName]));
			// Only Position is set, so the entry keeps Gtk's default Expand and Fill of true and
			// stretches across the width the label leaves.
			w2.Position = 1;
			this.vbox4.Add (this.hbox10);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox4 [this.hbox10]));
			// Explicit Position values 0 to 7 fix the row order. Inserting a row means renumbering
			// every later Position.
			w3.Position = 0;
			w3.Expand = false;
			w3.Fill = false;
			this.hbox11 = new global::Gtk.HBox ();
			this.hbox11.Name = "hbox11";
			this.hbox11.Spacing = 6;
			this.labelEmail = new global::Gtk.Label ();
			this.labelEmail.WidthRequest = 150;
			this.labelEmail.Name = "labelEmail";
			this.labelEmail.Xalign = 0F;
			this.labelEmail.LabelProp = global::Mono.Unix.Catalog.GetString ("E-mail address:");
			this.hbox11.Add (this.labelEmail);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.hbox11 [this.labelEmail]));
			w4.Position = 0;
			w4.Expand = false;
			w4.Fill = false;
			this.entryEmail = new global::Gtk.Entry ();
			this.entryEmail.CanFocus = true;
			this.entryEmail.Name = "entryEmail";
			this.entryEmail.IsEditable = true;
			this.entryEmail.InvisibleChar = '•';
			this.hbox11.Add (this.entryEmail);
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.hbox11 [this.entryEmail]));
			w5.Position = 1;
			this.vbox4.Add (this.hbox11);
			global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.vbox4 [this.hbox11]));
			w6.Position = 1;
			w6.Expand = false;
			w6.Fill = false;
			this.hbox12 = new global::Gtk.HBox ();
			this.hbox12.Name = "hbox12";
			this.hbox12.Spacing = 6;
			this.labelEmailRepeat = new global::Gtk.Label ();
			this.labelEmailRepeat.WidthRequest = 150;
			this.labelEmailRepeat.Name = "labelEmailRepeat";
			this.labelEmailRepeat.Xalign = 0F;
			this.labelEmailRepeat.LabelProp = global::Mono.Unix.Catalog.GetString ("Repeat e-mail:");
			this.hbox12.Add (this.labelEmailRepeat);
			global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.hbox12 [this.labelEmailRepeat]));
			w7.Position = 0;
			w7.Expand = false;
			w7.Fill = false;
			this.entryEmailRepeat = new global::Gtk.Entry ();
			this.entryEmailRepeat.CanFocus = true;
			this.entryEmailRepeat.Name = "entryEmailRepeat";
			this.entryEmailRepeat.IsEditable = true;
			this.entryEmailRepeat.InvisibleChar = '•';
			this.hbox12.Add (this.entryEmailRepeat);
			global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.hbox12 [this.entryEmailRepeat]));
			w8.Position = 1;
			this.vbox4.Add (this.hbox12);
			global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.vbox4 [this.hbox12]));
			w9.Position = 2;
			w9.Expand = false;
			w9.Fill = false;
			this.hbox13 = new global::Gtk.HBox ();
			this.hbox13.Name = "hbox13";
			this.hbox13.Spacing = 6;
			this.label21 = new global::Gtk.Label ();
			// An empty label with the same 150-pixel width as the field labels indents the note so
			// that it starts under the entries.
			this.label21.WidthRequest = 150;
			this.label21.Name = "label21";
			this.hbox13.Add (this.label21);
			global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(this.hbox13 [this.label21]));
			w10.Position = 0;
			w10.Expand = false;
			w10.Fill = false;
			this.hbox18 = new global::Gtk.HBox ();
			this.hbox18.Name = "hbox18";
			this.hbox18.Spacing = 6;
			this.labelNotShared = new global::Gtk.Label ();
			this.labelNotShared.Name = "labelNotShared";
			// Pango span size is in 1024ths of a point, so 9000 is about 8.8 pt, smaller than the
			// field labels.
			this.labelNotShared.LabelProp = global::Mono.Unix.Catalog.GetString ("<span size=\"9000\">Not shared with 3rd parties.</span>");
			// UseMarkup is set after the text, so the span tags are parsed as markup rather than
			// shown as text.
			this.labelNotShared.UseMarkup = true;
			this.hbox18.Add (this.labelNotShared);
			global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.hbox18 [this.labelNotShared]));
			w11.Position = 0;
			w11.Expand = false;
			w11.Fill = false;
			this.hbox13.Add (this.hbox18);
			global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(this.hbox13 [this.hbox18]));
			// With no Expand or Fill override, the inner box takes the rest of the row beside the
			// spacer label.
			w12.Position = 1;
			this.vbox4.Add (this.hbox13);
			global::Gtk.Box.BoxChild w13 = ((global::Gtk.Box.BoxChild)(this.vbox4 [this.hbox13]));
			w13.Position = 3;
			w13.Expand = false;
			w13.Fill = false;
			this.hbox14 = new global::Gtk.HBox ();
			this.hbox14.Name = "hbox14";
			this.hbox14.Spacing = 6;
			this.labelPassword = new global::Gtk.Label ();
			this.labelPassword.WidthRequest = 150;
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Xalign = 0F;
			this.labelPassword.LabelProp = global::Mono.Unix.Catalog.GetString ("Password:");
			this.hbox14.Add (this.labelPassword);
			global::Gtk.Box.BoxChild w14 = ((global::Gtk.Box.BoxChild)(this.hbox14 [this.labelPassword]));
			w14.Position = 0;
			w14.Expand = false;
			w14.Fill = false;
			// Visibility is turned off in the constructor, not here, so this entry shows plain
			// text until the constructor finishes.
			this.entryPassword = new global::Gtk.Entry ();
			this.entryPassword.CanFocus = true;
			this.entryPassword.Name = "entryPassword";
			this.entryPassword.IsEditable = true;
			this.entryPassword.InvisibleChar = '•';
			this.hbox14.Add (this.entryPassword);
			global::Gtk.Box.BoxChild w15 = ((global::Gtk.Box.BoxChild)(this.hbox14 [this.entryPassword]));
			w15.Position = 1;
			this.vbox4.Add (this.hbox14);
			global::Gtk.Box.BoxChild w16 = ((global::Gtk.Box.BoxChild)(this.vbox4 [this.hbox14]));
			w16.Position = 4;
			w16.Expand = false;
			w16.Fill = false;
			this.hbox15 = new global::Gtk.HBox ();
			this.hbox15.Name = "hbox15";
			this.hbox15.Spacing = 6;
			this.labelPasswordRepeat = new global::Gtk.Label ();
			this.labelPasswordRepeat.WidthRequest = 150;
			this.labelPasswordRepeat.Name = "labelPasswordRepeat";
			this.labelPasswordRepeat.Xalign = 0F;
			this.labelPasswordRepeat.LabelProp = global::Mono.Unix.Catalog.GetString ("Repeat password:");
			this.hbox15.Add (this.labelPasswordRepeat);
			global::Gtk.Box.BoxChild w17 = ((global::Gtk.Box.BoxChild)(this.hbox15 [this.labelPasswordRepeat]));
			w17.Position = 0;
			w17.Expand = false;
			w17.Fill = false;
			this.entryPasswordRepeat = new global::Gtk.Entry ();
			this.entryPasswordRepeat.CanFocus = true;
			this.entryPasswordRepeat.Name = "entryPasswordRepeat";
			this.entryPasswordRepeat.IsEditable = true;
			// The constructor hides this entry's text as well, so neither password is shown while
			// it is typed.
			this.entryPasswordRepeat.InvisibleChar = '•';
			this.hbox15.Add (this.entryPasswordRepeat);
			global::Gtk.Box.BoxChild w18 = ((global::Gtk.Box.BoxChild)(this.hbox15 [this.entryPasswordRepeat]));
			w18.Position = 1;
			this.vbox4.Add (this.hbox15);
			global::Gtk.Box.BoxChild w19 = ((global::Gtk.Box.BoxChild)(this.vbox4 [this.hbox15]));
			w19.Position = 5;
			w19.Expand = false;
			w19.Fill = false;
			this.hbox16 = new global::Gtk.HBox ();
			// The row asks for 100 pixels of height, which leaves room for the icon and several
			// wrapped lines of description.
			this.hbox16.HeightRequest = 100;
			this.hbox16.Name = "hbox16";
			this.hbox16.Spacing = 6;
			this.image241 = new global::Gtk.Image ();
			this.image241.Name = "image241";
			// Loads the stock info icon at the drag-and-drop icon size.
			this.image241.Pixbuf = global::Stetic.IconLoader.LoadIcon (this, "gtk-dialog-info", global::Gtk.IconSize.Dnd);
			this.hbox16.Add (this.image241);
			global::Gtk.Box.BoxChild w20 = ((global::Gtk.Box.BoxChild)(this.hbox16 [this.image241]));
			w20.Position = 0;
			w20.Expand = false;
			w20.Fill = false;
			this.labelPageDescription = new global::Gtk.Label ();
			// Together with Wrap below, the 350-pixel width request sets the width the description
			// wraps within.
			this.labelPageDescription.WidthRequest = 350;
			this.labelPageDescription.Name = "labelPageDescription";
			this.labelPageDescription.LabelProp = global::Mono.Unix.Catalog.GetString ("Use the same account on all your own PCs. Everyone else needs their own User Account.");
			this.labelPageDescription.Wrap = true;
			this.hbox16.Add (this.labelPageDescription);
			global::Gtk.Box.BoxChild w21 = ((global::Gtk.Box.BoxChild)(this.hbox16 [this.labelPageDescription]));
			w21.Position = 1;
			w21.Expand = false;
			w21.Fill = false;
			this.vbox4.Add (this.hbox16);
			global::Gtk.Box.BoxChild w22 = ((global::Gtk.Box.BoxChild)(this.vbox4 [this.hbox16]));
			w22.Position = 6;
			w22.Expand = false;
			w22.Fill = false;
			this.hbox17 = new global::Gtk.HBox ();
			this.hbox17.Name = "hbox17";
			this.hbox17.Spacing = 6;
			this.label24 = new global::Gtk.Label ();
			// This empty 18-pixel label, in a row of its own, acts only as a spacer at the foot of
			// the form.
			this.label24.WidthRequest = 18;
			this.label24.Name = "label24";
			this.hbox17.Add (this.label24);
			global::Gtk.Box.BoxChild w23 = ((global::Gtk.Box.BoxChild)(this.hbox17 [this.label24]));
			w23.Position = 0;
			w23.Expand = false;
			w23.Fill = false;
			this.vbox4.Add (this.hbox17);
			global::Gtk.Box.BoxChild w24 = ((global::Gtk.Box.BoxChild)(this.vbox4 [this.hbox17]));
			w24.Position = 7;
			w24.Expand = false;
			w24.Fill = false;
			// Adds the finished column as the widget's single child.
			this.Add (this.vbox4);
			// ShowAll on the child reveals every row, but Hide keeps the form itself hidden until
			// its owner calls Show.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			this.Hide ();
		}
	}
}
