/*
 * Builds NewAccount2Widget's tree as a vertical box of rows: an e-mail row and a password row,
 * each with a label and an entry, an empty spacer row, an info icon with a note, and a bottom
 * spacer. The properties and Translate in the other half of the class read and overwrite these
 * fields after Build returns. The constructor hides the password text only after this method runs.
 */
using Gtk;

namespace WELVAVIA.Linux
{
    public partial class NewAccount2Widget : Gtk.Bin
    {
        private global::Gtk.VBox vbox3;

        private global::Gtk.HBox hbox5;

        private global::Gtk.Label labelEmail;

        private global::Gtk.Entry entryEmail;

        private global::Gtk.HBox hbox6;

        private global::Gtk.Label labelPassword;

        private global::Gtk.Entry entryPassword;

        private global::Gtk.HBox hbox7;

        /// <summary>
        /// An empty label that is 110 pixels wide and fills a row of its own, leaving a blank gap
        /// between the password row and the note.
        /// </summary>
        private global::Gtk.Label label13;

        private global::Gtk.HBox hbox8;

        private global::Gtk.Image image240;

        private global::Gtk.Label labelPageDescription;

        private global::Gtk.HBox hbox9;

        /// <summary>
        /// An empty 18-pixel label that makes up the last row, adding space under the note.
        /// </summary>
        private global::Gtk.Label label15;

        protected virtual void Build()
        {
            // Stetic's setup runs before any child widget is created, the same as on the first
            // page.
            global::Stetic.Gui.Initialize(this);
            // Widget WELVAVIA.Linux.NewAccount2Widget
            global::Stetic.BinContainer.Attach(this);
            this.Name = "WELVAVIA.Linux.NewAccount2Widget";
            // Container child WELVAVIA.Linux.NewAccount2Widget.Gtk.Container+ContainerChild
            this.vbox3 = new global::Gtk.VBox();
            this.vbox3.Name = "vbox3";
            this.vbox3.Spacing = 6;
            this.vbox3.BorderWidth = ((uint)(6));
            // Container child vbox3.Gtk.Box+BoxChild
            this.hbox5 = new global::Gtk.HBox();
            this.hbox5.Name = "hbox5";
            this.hbox5.Spacing = 6;
            // Container child hbox5.Gtk.Box+BoxChild
            this.labelEmail = new global::Gtk.Label();
            // The 110-pixel width is shared with labelPassword, so both entries start at the same
            // x offset and line up in a column.
            this.labelEmail.WidthRequest = 110;
            this.labelEmail.Name = "labelEmail";
            this.labelEmail.Xalign = 0F;
            this.labelEmail.LabelProp = global::Mono.Unix.Catalog.GetString("E-mail:");
            this.hbox5.Add(this.labelEmail);
            global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.hbox5[this.labelEmail]));
            w1.Position = 0;
            w1.Expand = false;
            w1.Fill = false;
            // Container child hbox5.Gtk.Box+BoxChild
            this.entryEmail = new global::Gtk.Entry();
            this.entryEmail.CanFocus = true;
            this.entryEmail.Name = "entryEmail";
            this.entryEmail.IsEditable = true;
            // Visibility stays on for the e-mail entry, so this character has no effect unless
            // that is changed.
            this.entryEmail.InvisibleChar = '•';
            this.hbox5.Add(this.entryEmail);
            global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.hbox5[this.entryEmail]));
            // Expand and Fill are not changed here, so Box.Add's defaults leave both on, and the
            // entry stretches across the width left after the 110-pixel label.
            w2.Position = 1;
            this.vbox3.Add(this.hbox5);
            global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox3[this.hbox5]));
            w3.Position = 0;
            w3.Expand = false;
            // The row itself does not grow vertically; only the entry within it grows, and only
            // horizontally.
            w3.Fill = false;
            // Container child vbox3.Gtk.Box+BoxChild
            this.hbox6 = new global::Gtk.HBox();
            this.hbox6.Name = "hbox6";
            this.hbox6.Spacing = 6;
            // Container child hbox6.Gtk.Box+BoxChild
            this.labelPassword = new global::Gtk.Label();
            this.labelPassword.WidthRequest = 110;
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Xalign = 0F;
            this.labelPassword.LabelProp = global::Mono.Unix.Catalog.GetString("Password:");
            this.hbox6.Add(this.labelPassword);
            global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.hbox6[this.labelPassword]));
            w4.Position = 0;
            w4.Expand = false;
            w4.Fill = false;
            // Container child hbox6.Gtk.Box+BoxChild
            this.entryPassword = new global::Gtk.Entry();
            this.entryPassword.CanFocus = true;
            this.entryPassword.Name = "entryPassword";
            this.entryPassword.IsEditable = true;
            // This bullet is what shows for each typed character once the constructor turns
            // Visibility off.
            this.entryPassword.InvisibleChar = '•';
            this.hbox6.Add(this.entryPassword);
            global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.hbox6[this.entryPassword]));
            // Like the e-mail entry, this entry keeps the default packing that stretches it to
            // fill the row.
            w5.Position = 1;
            this.vbox3.Add(this.hbox6);
            global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.vbox3[this.hbox6]));
            w6.Position = 1;
            w6.Expand = false;
            w6.Fill = false;
            // Container child vbox3.Gtk.Box+BoxChild
            this.hbox7 = new global::Gtk.HBox();
            this.hbox7.Name = "hbox7";
            this.hbox7.Spacing = 6;
            // Container child hbox7.Gtk.Box+BoxChild
            this.label13 = new global::Gtk.Label();
            this.label13.WidthRequest = 110;
            this.label13.Name = "label13";
            this.hbox7.Add(this.label13);
            global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.hbox7[this.label13]));
            w7.Position = 0;
            w7.Expand = false;
            w7.Fill = false;
            this.vbox3.Add(this.hbox7);
            global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.vbox3[this.hbox7]));
            w8.Position = 2;
            w8.Expand = false;
            w8.Fill = false;
            // Container child vbox3.Gtk.Box+BoxChild
            this.hbox8 = new global::Gtk.HBox();
            this.hbox8.Name = "hbox8";
            this.hbox8.Spacing = 6;
            // Container child hbox8.Gtk.Box+BoxChild
            this.image240 = new global::Gtk.Image();
            this.image240.Name = "image240";
            // Shows the stock info icon at Dnd size, 32×32 by default, as the first page does.
            this.image240.Pixbuf = Stetic.IconLoader.LoadIcon(this, "gtk-dialog-info", global::Gtk.IconSize.Dnd);
            this.hbox8.Add(this.image240);
            global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.hbox8[this.image240]));
            w9.Position = 0;
            w9.Expand = false;
            w9.Fill = false;
            // Container child hbox8.Gtk.Box+BoxChild
            this.labelPageDescription = new global::Gtk.Label();
            // With Wrap on, text breaks at about 350 pixels, and at least 100 pixels of height are
            // reserved even for a short note.
            this.labelPageDescription.WidthRequest = 350;
            this.labelPageDescription.HeightRequest = 100;
            this.labelPageDescription.Name = "labelPageDescription";
            this.labelPageDescription.LabelProp = global::Mono.Unix.Catalog.GetString("Use the same account on all your own PCs. Everyone else needs their own User Acco" +
                    "unt.");
            this.labelPageDescription.Wrap = true;
            this.hbox8.Add(this.labelPageDescription);
            global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(this.hbox8[this.labelPageDescription]));
            w10.Position = 1;
            w10.Expand = false;
            w10.Fill = false;
            this.vbox3.Add(this.hbox8);
            global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.vbox3[this.hbox8]));
            // Positions 0 through 4 in vbox3 follow the order of the Add calls: the e-mail row,
            // the password row, the spacer, the note and the bottom spacer.
            w11.Position = 3;
            w11.Expand = false;
            w11.Fill = false;
            // Container child vbox3.Gtk.Box+BoxChild
            this.hbox9 = new global::Gtk.HBox();
            this.hbox9.Name = "hbox9";
            this.hbox9.Spacing = 6;
            // Container child hbox9.Gtk.Box+BoxChild
            this.label15 = new global::Gtk.Label();
            this.label15.WidthRequest = 18;
            this.label15.Name = "label15";
            this.hbox9.Add(this.label15);
            global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(this.hbox9[this.label15]));
            w12.Position = 0;
            w12.Expand = false;
            w12.Fill = false;
            this.vbox3.Add(this.hbox9);
            global::Gtk.Box.BoxChild w13 = ((global::Gtk.Box.BoxChild)(this.vbox3[this.hbox9]));
            w13.Position = 4;
            w13.Expand = false;
            w13.Fill = false;
            // vbox3 becomes the Bin's single child.
            this.Add(this.vbox3);
            if ((this.Child != null))
            {
                // Every descendant is marked visible now, so showing the Bin later reveals the
                // whole form at once.
                this.Child.ShowAll();
            }
            // The page starts hidden until its owner calls Show on it.
            this.Hide();
        }
    }
}
