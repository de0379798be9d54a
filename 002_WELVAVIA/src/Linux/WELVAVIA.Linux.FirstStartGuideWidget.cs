/*
 * Builds the first-start page's widget tree: a bordered vertical box with a bold header, a prompt,
 * and two radio buttons in one group. Each button is followed by an indented, wrapping description
 * row. Every child is packed with Expand and Fill off, so the rows keep their natural height and
 * stack from the top. Build shows all the children but hides the page itself, so the owner must
 * show it. Translate replaces every text set here right after Build returns.
 */
namespace WELVAVIA.Linux
{
	public partial class FirstStartGuideWidget
	{
		private global::Gtk.VBox vbox5;
		private global::Gtk.Label labelPageHeader;
		private global::Gtk.Label labelFirstStep;
		private global::Gtk.RadioButton radiobuttonChooseFolder;
		private global::Gtk.HBox hbox19;
		private global::Gtk.Label label27;
		private global::Gtk.Label labelChooseFolderDescription;
		private global::Gtk.RadioButton radiobuttonDoNothing;
		private global::Gtk.HBox hbox20;
		private global::Gtk.Label label29;
		private global::Gtk.Label labelDoNothingDescription;

		/// <summary>
		/// Creates every field declared above; until it runs, they are all null.
		/// </summary>
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			global::Stetic.BinContainer.Attach (this);
			this.Name = "WELVAVIA.Linux.FirstStartGuideWidget";
			this.vbox5 = new global::Gtk.VBox ();
			this.vbox5.Name = "vbox5";
			this.vbox5.Spacing = 6;
			this.vbox5.BorderWidth = ((uint)(6));
			this.labelPageHeader = new global::Gtk.Label ();
			// The fixed 40-pixel height gives the header extra room above the prompt.
			this.labelPageHeader.HeightRequest = 40;
			this.labelPageHeader.Name = "labelPageHeader";
			this.labelPageHeader.Xalign = 0F;
			// UseMarkup is set after the text, so the bold tags are parsed as markup rather than
			// shown as text.
			this.labelPageHeader.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Wellcome!</b>");
			this.labelPageHeader.UseMarkup = true;
			this.vbox5.Add (this.labelPageHeader);
			// The box indexer returns the packing record for that child. Position 0 puts it first,
			// and Expand and Fill set to false stop it taking spare height.
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.labelPageHeader]));
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;
			this.labelFirstStep = new global::Gtk.Label ();
			this.labelFirstStep.Name = "labelFirstStep";
			this.labelFirstStep.Xalign = 0F;
			this.labelFirstStep.LabelProp = global::Mono.Unix.Catalog.GetString ("What would you like to do first?");
			this.vbox5.Add (this.labelFirstStep);
			global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.labelFirstStep]));
			w2.Position = 1;
			w2.Expand = false;
			w2.Fill = false;
			// The constructor's text becomes the button's caption, and UseUnderline lets an
			// underscore in it mark a mnemonic key.
			this.radiobuttonChooseFolder = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("Choose a folder to share"));
			this.radiobuttonChooseFolder.CanFocus = true;
			this.radiobuttonChooseFolder.Name = "radiobuttonChooseFolder";
			this.radiobuttonChooseFolder.DrawIndicator = true;
			this.radiobuttonChooseFolder.UseUnderline = true;
			// An SList built over IntPtr.Zero is an empty list, so this button starts a new radio
			// group of its own.
			this.radiobuttonChooseFolder.Group = new global::GLib.SList (global::System.IntPtr.Zero);
			this.vbox5.Add (this.radiobuttonChooseFolder);
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.radiobuttonChooseFolder]));
			w3.Position = 2;
			w3.Expand = false;
			w3.Fill = false;
			this.hbox19 = new global::Gtk.HBox ();
			this.hbox19.Name = "hbox19";
			this.hbox19.Spacing = 6;
			this.label27 = new global::Gtk.Label ();
			// This empty 18-pixel label acts as a spacer that indents the description under the
			// radio button's text.
			this.label27.WidthRequest = 18;
			this.label27.Name = "label27";
			this.hbox19.Add (this.label27);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.hbox19 [this.label27]));
			w4.Position = 0;
			w4.Expand = false;
			w4.Fill = false;
			this.labelChooseFolderDescription = new global::Gtk.Label ();
			// With Wrap on, the 350-pixel width request sets the width the description wraps
			// within.
			this.labelChooseFolderDescription.WidthRequest = 350;
			this.labelChooseFolderDescription.Name = "labelChooseFolderDescription";
			this.labelChooseFolderDescription.LabelProp = global::Mono.Unix.Catalog.GetString ("<span size=\"9000\">Share documents, pictures, music and any other file type</span>");
			this.labelChooseFolderDescription.UseMarkup = true;
			this.labelChooseFolderDescription.Wrap = true;
			this.hbox19.Add (this.labelChooseFolderDescription);
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.hbox19 [this.labelChooseFolderDescription]));
			w5.Position = 1;
			w5.Expand = false;
			w5.Fill = false;
			this.vbox5.Add (this.hbox19);
			global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.hbox19]));
			w6.Position = 3;
			w6.Expand = false;
			w6.Fill = false;
			this.radiobuttonDoNothing = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("Do nothing and await invitations"));
			this.radiobuttonDoNothing.CanFocus = true;
			this.radiobuttonDoNothing.Name = "radiobuttonDoNothing";
			this.radiobuttonDoNothing.DrawIndicator = true;
			this.radiobuttonDoNothing.UseUnderline = true;
			// Joining the first button's group makes the two choices mutually exclusive: selecting
			// one clears the other, and the first button is the one selected at start.
			this.radiobuttonDoNothing.Group = this.radiobuttonChooseFolder.Group;
			this.vbox5.Add (this.radiobuttonDoNothing);
			global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.radiobuttonDoNothing]));
			w7.Position = 4;
			w7.Expand = false;
			w7.Fill = false;
			this.hbox20 = new global::Gtk.HBox ();
			this.hbox20.Name = "hbox20";
			this.hbox20.Spacing = 6;
			this.label29 = new global::Gtk.Label ();
			this.label29.WidthRequest = 18;
			this.label29.Name = "label29";
			this.hbox20.Add (this.label29);
			global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.hbox20 [this.label29]));
			w8.Position = 0;
			w8.Expand = false;
			w8.Fill = false;
			this.labelDoNothingDescription = new global::Gtk.Label ();
			this.labelDoNothingDescription.WidthRequest = 350;
			this.labelDoNothingDescription.Name = "labelDoNothingDescription";
			this.labelDoNothingDescription.LabelProp = global::Mono.Unix.Catalog.GetString ("<span size=\"9000\">In order to accept invitations, they must be sent to the E-mail address used to create this account.</span>");
			this.labelDoNothingDescription.UseMarkup = true;
			this.labelDoNothingDescription.Wrap = true;
			this.hbox20.Add (this.labelDoNothingDescription);
			global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.hbox20 [this.labelDoNothingDescription]));
			w9.Position = 1;
			w9.Expand = false;
			w9.Fill = false;
			this.vbox5.Add (this.hbox20);
			global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.hbox20]));
			// Position 5 makes this description row the last row of the page.
			w10.Position = 5;
			w10.Expand = false;
			w10.Fill = false;
			this.Add (this.vbox5);
			// ShowAll makes the whole child tree visible, while Hide below keeps the page itself
			// hidden until its owner shows it.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			this.Hide ();
		}
	}
}
