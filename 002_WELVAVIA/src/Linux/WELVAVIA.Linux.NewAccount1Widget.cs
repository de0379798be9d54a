/*
 * Builds the widget tree for NewAccount1Widget inside the Bin. It uses a vertical box of rows: a
 * header, two radio buttons each followed by an indented description, an info icon with a note,
 * and a spacer row. Texts set here come from Mono.Unix.Catalog.GetString, and Translate in the
 * other half of the class replaces them after Build returns. The fields are the handles that
 * Translate and IsNewAccount read.
 */
using System;
using Gtk;

namespace WELVAVIA.Linux
{
    public partial class NewAccount1Widget : Gtk.Bin
    {
        private global::Gtk.VBox vbox2;

        private global::Gtk.Label labelPageHeader;

        private global::Gtk.RadioButton radiobuttonExistingAccount;

        private global::Gtk.HBox hbox3;

        /// <summary>
        /// Holds no text; its 18-pixel width request, plus the row's 6-pixel spacing, indents the
        /// description beside it by 24 pixels under the radio button.
        /// </summary>
        private global::Gtk.Label label5;

        private global::Gtk.Label labelExistingAccountDescription;

        private global::Gtk.RadioButton radiobuttonNewAccount;

        private global::Gtk.HBox hbox4;

        /// <summary>
        /// An empty 18-pixel spacer that indents the new-account description, like label5 does.
        /// </summary>
        private global::Gtk.Label label7;

        private global::Gtk.Label labelNewAccountDescription;

        private global::Gtk.HBox hbox1;

        private global::Gtk.Image image239;

        private global::Gtk.Label labelPageDescription;

        private global::Gtk.HBox hbox2;

        /// <summary>
        /// The only widget in the last row, so that row adds blank space below the note.
        /// </summary>
        private global::Gtk.Label label10;

        protected virtual void Build()
        {
            // Stetic's setup is called first, before any widget of this tree is created.
            global::Stetic.Gui.Initialize(this);
            // Widget WELVAVIA.Linux.NewAccount1Widget
            global::Stetic.BinContainer.Attach(this);
            this.Name = "WELVAVIA.Linux.NewAccount1Widget";
            // Container child WELVAVIA.Linux.NewAccount1Widget.Gtk.Container+ContainerChild
            this.vbox2 = new global::Gtk.VBox();
            this.vbox2.Name = "vbox2";
            this.vbox2.Spacing = 6;
            // Leaves 6 pixels between the box and the Bin's edge, on top of the 6-pixel gap
            // between rows.
            this.vbox2.BorderWidth = ((uint)(6));
            // Container child vbox2.Gtk.Box+BoxChild
            this.labelPageHeader = new global::Gtk.Label();
            this.labelPageHeader.HeightRequest = 40;
            this.labelPageHeader.Name = "labelPageHeader";
            this.labelPageHeader.Xalign = 0F;
            // The header's design-time text uses bold markup, which is why UseMarkup is on, and
            // Translate replaces it.
            this.labelPageHeader.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Do you already have a User Account?</b>");
            this.labelPageHeader.UseMarkup = true;
            this.labelPageHeader.Wrap = true;
            this.vbox2.Add(this.labelPageHeader);
            // Gets the packing record that Add created, so the header's position and sizing can be
            // set. Each row below repeats this Add-then-BoxChild pattern.
            global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.labelPageHeader]));
            w1.Position = 0;
            // With Expand and Fill off, the row keeps its natural height, and the vbox does not
            // give it extra space when the page grows.
            w1.Expand = false;
            w1.Fill = false;
            // Container child vbox2.Gtk.Box+BoxChild
            this.radiobuttonExistingAccount = new global::Gtk.RadioButton(global::Mono.Unix.Catalog.GetString("Yes, I already have a User Account"));
            this.radiobuttonExistingAccount.CanFocus = true;
            this.radiobuttonExistingAccount.Name = "radiobuttonExistingAccount";
            this.radiobuttonExistingAccount.DrawIndicator = true;
            // With UseUnderline on, an underscore in the label, including one in a translated
            // label, marks the mnemonic key instead of being shown.
            this.radiobuttonExistingAccount.UseUnderline = true;
            // An SList built on IntPtr.Zero is an empty list, so this button starts a new radio
            // group of its own.
            this.radiobuttonExistingAccount.Group = new global::GLib.SList(global::System.IntPtr.Zero);
            this.vbox2.Add(this.radiobuttonExistingAccount);
            global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.radiobuttonExistingAccount]));
            w2.Position = 1;
            w2.Expand = false;
            w2.Fill = false;
            // Container child vbox2.Gtk.Box+BoxChild
            this.hbox3 = new global::Gtk.HBox();
            this.hbox3.Name = "hbox3";
            this.hbox3.Spacing = 6;
            // Container child hbox3.Gtk.Box+BoxChild
            this.label5 = new global::Gtk.Label();
            this.label5.WidthRequest = 18;
            this.label5.Name = "label5";
            this.hbox3.Add(this.label5);
            global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.hbox3[this.label5]));
            w3.Position = 0;
            w3.Expand = false;
            w3.Fill = false;
            // Container child hbox3.Gtk.Box+BoxChild
            this.labelExistingAccountDescription = new global::Gtk.Label();
            // Because Wrap is on, the 360-pixel request sets the width at which the description
            // breaks into lines.
            this.labelExistingAccountDescription.WidthRequest = 360;
            this.labelExistingAccountDescription.Name = "labelExistingAccountDescription";
            this.labelExistingAccountDescription.LabelProp = global::Mono.Unix.Catalog.GetString("<span size=\"9000\">Choose this option if you have already configured WELVAVIA on a" +
                    "nother device.</span>");
            this.labelExistingAccountDescription.UseMarkup = true;
            this.labelExistingAccountDescription.Wrap = true;
            this.hbox3.Add(this.labelExistingAccountDescription);
            global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.hbox3[this.labelExistingAccountDescription]));
            w4.Position = 1;
            w4.Expand = false;
            w4.Fill = false;
            this.vbox2.Add(this.hbox3);
            global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.hbox3]));
            w5.Position = 2;
            w5.Expand = false;
            w5.Fill = false;
            // Container child vbox2.Gtk.Box+BoxChild
            this.radiobuttonNewAccount = new global::Gtk.RadioButton(global::Mono.Unix.Catalog.GetString("No, I don\'t have a User Account"));
            this.radiobuttonNewAccount.CanFocus = true;
            this.radiobuttonNewAccount.Name = "radiobuttonNewAccount";
            this.radiobuttonNewAccount.DrawIndicator = true;
            this.radiobuttonNewAccount.UseUnderline = true;
            // Joining the existing button's group makes the two buttons exclusive, so selecting
            // one clears the other. IsNewAccount relies on this.
            this.radiobuttonNewAccount.Group = this.radiobuttonExistingAccount.Group;
            this.vbox2.Add(this.radiobuttonNewAccount);
            global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.radiobuttonNewAccount]));
            w6.Position = 3;
            w6.Expand = false;
            w6.Fill = false;
            // Container child vbox2.Gtk.Box+BoxChild
            this.hbox4 = new global::Gtk.HBox();
            this.hbox4.Name = "hbox4";
            this.hbox4.Spacing = 6;
            // Container child hbox4.Gtk.Box+BoxChild
            this.label7 = new global::Gtk.Label();
            this.label7.WidthRequest = 18;
            this.label7.Name = "label7";
            this.hbox4.Add(this.label7);
            global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.hbox4[this.label7]));
            w7.Position = 0;
            w7.Expand = false;
            w7.Fill = false;
            // Container child hbox4.Gtk.Box+BoxChild
            this.labelNewAccountDescription = new global::Gtk.Label();
            this.labelNewAccountDescription.WidthRequest = 360;
            this.labelNewAccountDescription.Name = "labelNewAccountDescription";
            this.labelNewAccountDescription.LabelProp = global::Mono.Unix.Catalog.GetString("<span size=\"9000\">Choose this option if you are using WELVAVIA for the first ti" +
                    "me.</span>");
            this.labelNewAccountDescription.UseMarkup = true;
            this.labelNewAccountDescription.Wrap = true;
            this.hbox4.Add(this.labelNewAccountDescription);
            global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.hbox4[this.labelNewAccountDescription]));
            w8.Position = 1;
            w8.Expand = false;
            w8.Fill = false;
            this.vbox2.Add(this.hbox4);
            global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.hbox4]));
            w9.Position = 4;
            w9.Expand = false;
            w9.Fill = false;
            // Container child vbox2.Gtk.Box+BoxChild
            this.hbox1 = new global::Gtk.HBox();
            // Reserves 100 pixels of height for the icon and note row, even when the text needs
            // less.
            this.hbox1.HeightRequest = 100;
            this.hbox1.Name = "hbox1";
            this.hbox1.Spacing = 6;
            // Container child hbox1.Gtk.Box+BoxChild
            this.image239 = new global::Gtk.Image();
            this.image239.Name = "image239";
            // Loads the stock info icon at Dnd size, which is 32×32 pixels by default in GTK.
            this.image239.Pixbuf = Stetic.IconLoader.LoadIcon(this, "gtk-dialog-info", global::Gtk.IconSize.Dnd);
            this.hbox1.Add(this.image239);
            global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.image239]));
            w10.Position = 0;
            w10.Expand = false;
            w10.Fill = false;
            // Container child hbox1.Gtk.Box+BoxChild
            this.labelPageDescription = new global::Gtk.Label();
            this.labelPageDescription.WidthRequest = 360;
            this.labelPageDescription.Name = "labelPageDescription";
            // Translate replaces this note with the same key that page two uses for its note.
            this.labelPageDescription.LabelProp = global::Mono.Unix.Catalog.GetString("Use the same account on all your own PCs. Everyone else needs their own User Acco" +
                    "unt.");
            this.labelPageDescription.Wrap = true;
            this.hbox1.Add(this.labelPageDescription);
            global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.labelPageDescription]));
            // Position values 0 and 1 follow the order of the Add calls, so the icon stays to the
            // left of the text.
            w11.Position = 1;
            w11.Expand = false;
            w11.Fill = false;
            this.vbox2.Add(this.hbox1);
            global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.hbox1]));
            w12.Position = 5;
            w12.Expand = false;
            w12.Fill = false;
            // Container child vbox2.Gtk.Box+BoxChild
            this.hbox2 = new global::Gtk.HBox();
            this.hbox2.Name = "hbox2";
            this.hbox2.Spacing = 6;
            // Container child hbox2.Gtk.Box+BoxChild
            this.label10 = new global::Gtk.Label();
            this.label10.WidthRequest = 18;
            this.label10.Name = "label10";
            this.hbox2.Add(this.label10);
            global::Gtk.Box.BoxChild w13 = ((global::Gtk.Box.BoxChild)(this.hbox2[this.label10]));
            w13.Position = 0;
            w13.Expand = false;
            w13.Fill = false;
            this.vbox2.Add(this.hbox2);
            global::Gtk.Box.BoxChild w14 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.hbox2]));
            // Positions 0 through 6 in vbox2 follow the order in which the rows were added.
            w14.Position = 6;
            w14.Expand = false;
            w14.Fill = false;
            // A Bin holds a single child, so the whole tree hangs from vbox2.
            this.Add(this.vbox2);
            if ((this.Child != null))
            {
                // ShowAll marks every widget in the tree as visible now, so a later Show on the
                // Bin alone displays the full page.
                this.Child.ShowAll();
            }
            // The Bin itself is left hidden, and the widget appears only after its owner calls
            // Show or ShowAll on it.
            this.Hide();
        }
    }
}
