/*
 * Builds the license panel layout: an outer box with a 12-pixel border holds an info section, a
 * separator and a row of buttons. The info section is a 3x2 table with headings in column 0 and
 * values in column 1, then a bold Change license heading and a wrapped description. The values are
 * placeholders that the constructor replaces with license data. At the end the button clicks are
 * wired to the handlers that raise the widget's public events.
 */
namespace WELVAVIA.Linux
{
	public partial class LicenseInfoWidget
	{
		private global::Gtk.VBox vbox2;
		private global::Gtk.VBox vbox3;
		private global::Gtk.Table table1;
		private global::Gtk.Label labelDaysRemaining;
		private global::Gtk.Label labelDaysRemaining1;
		private global::Gtk.Label labelEdition;
		private global::Gtk.Label labelEdition1;
		private global::Gtk.Label labelChangeLicense;
		private global::Gtk.Label labelDescription;
		private global::Gtk.HSeparator hseparator1;
		private global::Gtk.HBox hbox1;
		private global::Gtk.Button buttonChangeLicense;
		private global::Gtk.Label label12;
		private global::Gtk.Button buttonOK;

		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			// Widget WELVAVIA.Linux.LicenseInfoWidget
			global::Stetic.BinContainer.Attach (this);
			this.Name = "WELVAVIA.Linux.LicenseInfoWidget";
			// Container child WELVAVIA.Linux.LicenseInfoWidget.Gtk.Container+ContainerChild
			this.vbox2 = new global::Gtk.VBox ();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;
			this.vbox2.BorderWidth = ((uint)(12));
			// Container child vbox2.Gtk.Box+BoxChild
			this.vbox3 = new global::Gtk.VBox ();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;
			// Container child vbox3.Gtk.Box+BoxChild
			this.table1 = new global::Gtk.Table (((uint)(3)), ((uint)(2)), false);
			this.table1.Name = "table1";
			this.table1.RowSpacing = ((uint)(6));
			this.table1.ColumnSpacing = ((uint)(6));
			// Container child table1.Gtk.Table+TableChild
			this.labelDaysRemaining = new global::Gtk.Label ();
			this.labelDaysRemaining.Name = "labelDaysRemaining";
			this.labelDaysRemaining.Xalign = 0F;
			// Placeholder only; the constructor sets the real count or the expired text.
			this.labelDaysRemaining.LabelProp = global::Mono.Unix.Catalog.GetString ("365");
			this.table1.Add (this.labelDaysRemaining);
			global::Gtk.Table.TableChild w1 = ((global::Gtk.Table.TableChild)(this.table1 [this.labelDaysRemaining]));
			// Attach spans are half-open: top 1 and bottom 2 is row 1, left 1 and right 2 is
			// column 1, so the day count sits right of its heading.
			w1.TopAttach = ((uint)(1));
			w1.BottomAttach = ((uint)(2));
			w1.LeftAttach = ((uint)(1));
			w1.RightAttach = ((uint)(2));
			// Fill without Expand keeps the cell at its natural size and does not take spare table
			// space.
			w1.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			w1.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			// Container child table1.Gtk.Table+TableChild
			this.labelDaysRemaining1 = new global::Gtk.Label ();
			this.labelDaysRemaining1.Name = "labelDaysRemaining1";
			this.labelDaysRemaining1.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Days remaining:</b>");
			this.labelDaysRemaining1.UseMarkup = true;
			this.table1.Add (this.labelDaysRemaining1);
			global::Gtk.Table.TableChild w2 = ((global::Gtk.Table.TableChild)(this.table1 [this.labelDaysRemaining1]));
			// No left or right attach is set, so the defaults 0 and 1 place this heading in column
			// 0.
			w2.TopAttach = ((uint)(1));
			w2.BottomAttach = ((uint)(2));
			w2.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			w2.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			// Container child table1.Gtk.Table+TableChild
			this.labelEdition = new global::Gtk.Label ();
			this.labelEdition.Name = "labelEdition";
			this.labelEdition.Xalign = 0F;
			// Placeholder replaced by the quoted edition name in the constructor.
			this.labelEdition.LabelProp = global::Mono.Unix.Catalog.GetString ("WELVAVIA Business Edition");
			this.table1.Add (this.labelEdition);
			global::Gtk.Table.TableChild w3 = ((global::Gtk.Table.TableChild)(this.table1 [this.labelEdition]));
			// Only the column is set; the default rows 0 to 1 put the edition value in row 0.
			w3.LeftAttach = ((uint)(1));
			w3.RightAttach = ((uint)(2));
			w3.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			w3.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			// Container child table1.Gtk.Table+TableChild
			this.labelEdition1 = new global::Gtk.Label ();
			this.labelEdition1.Name = "labelEdition1";
			this.labelEdition1.Xalign = 0F;
			this.labelEdition1.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Your Edition:</b>");
			this.labelEdition1.UseMarkup = true;
			this.table1.Add (this.labelEdition1);
			// All attach values are left at their defaults, so this heading takes row 0, column 0.
			global::Gtk.Table.TableChild w4 = ((global::Gtk.Table.TableChild)(this.table1 [this.labelEdition1]));
			w4.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			w4.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
			this.vbox3.Add (this.table1);
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.table1]));
			// Only Position is set, so the table keeps the box defaults for Expand and Fill and
			// takes any extra height in vbox3.
			w5.Position = 0;
			// Container child vbox3.Gtk.Box+BoxChild
			this.labelChangeLicense = new global::Gtk.Label ();
			this.labelChangeLicense.Name = "labelChangeLicense";
			this.labelChangeLicense.Xalign = 0F;
			this.labelChangeLicense.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Change license</b>");
			this.labelChangeLicense.UseMarkup = true;
			this.vbox3.Add (this.labelChangeLicense);
			global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.labelChangeLicense]));
			w6.Position = 1;
			w6.Expand = false;
			w6.Fill = false;
			// Container child vbox3.Gtk.Box+BoxChild
			this.labelDescription = new global::Gtk.Label ();
			this.labelDescription.Name = "labelDescription";
			this.labelDescription.Xalign = 0F;
			// Overwritten in the constructor by either the localized text or LicenseDescription,
			// depending on the view mode.
			this.labelDescription.LabelProp = global::Mono.Unix.Catalog.GetString ("To activate WELVAVIA on this computer with a different license key, click on 'Change license'. If your subscription is renewed automatically, you will receive an e-mail with a new license key shortly before expiring.");
			// Wrap lets this long text break into lines inside the panel width.
			this.labelDescription.Wrap = true;
			this.vbox3.Add (this.labelDescription);
			global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.labelDescription]));
			w7.Position = 2;
			w7.Expand = false;
			w7.Fill = false;
			this.vbox2.Add (this.vbox3);
			global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.vbox3]));
			// The info section keeps the default Expand and Fill, so it absorbs spare height while
			// the separator and buttons stay compact.
			w8.Position = 0;
			// Container child vbox2.Gtk.Box+BoxChild
			this.hseparator1 = new global::Gtk.HSeparator ();
			this.hseparator1.Name = "hseparator1";
			this.vbox2.Add (this.hseparator1);
			global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.hseparator1]));
			w9.Position = 1;
			w9.Expand = false;
			w9.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.hbox1 = new global::Gtk.HBox ();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;
			// Container child hbox1.Gtk.Box+BoxChild
			this.buttonChangeLicense = new global::Gtk.Button ();
			this.buttonChangeLicense.WidthRequest = 130;
			this.buttonChangeLicense.CanFocus = true;
			this.buttonChangeLicense.Name = "buttonChangeLicense";
			this.buttonChangeLicense.UseUnderline = true;
			this.buttonChangeLicense.Label = global::Mono.Unix.Catalog.GetString ("Change license");
			this.hbox1.Add (this.buttonChangeLicense);
			global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.buttonChangeLicense]));
			w10.Position = 0;
			w10.Expand = false;
			w10.Fill = false;
			// Container child hbox1.Gtk.Box+BoxChild
			this.label12 = new global::Gtk.Label ();
			// An empty label 125 pixels wide that only spaces the two buttons apart.
			this.label12.WidthRequest = 125;
			this.label12.Name = "label12";
			this.hbox1.Add (this.label12);
			global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.label12]));
			w11.Position = 1;
			w11.Expand = false;
			w11.Fill = false;
			// Container child hbox1.Gtk.Box+BoxChild
			this.buttonOK = new global::Gtk.Button ();
			this.buttonOK.WidthRequest = 100;
			this.buttonOK.CanFocus = true;
			this.buttonOK.Name = "buttonOK";
			// With UseStock, the label gtk-ok names a stock item, so GTK shows its standard text
			// and icon and not these letters.
			this.buttonOK.UseStock = true;
			this.buttonOK.UseUnderline = true;
			this.buttonOK.Label = "gtk-ok";
			this.hbox1.Add (this.buttonOK);
			global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.buttonOK]));
			w12.Position = 2;
			w12.Expand = false;
			w12.Fill = false;
			this.vbox2.Add (this.hbox1);
			global::Gtk.Box.BoxChild w13 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.hbox1]));
			w13.Position = 2;
			w13.Expand = false;
			w13.Fill = false;
			// The outer box becomes the single child of this bin.
			this.Add (this.vbox2);
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// The widget hides itself after showing its children; the hosting window shows it.
			this.Hide ();
			// The handlers are connected last, after every widget exists. A click on either button
			// goes to a handler that raises the matching public event.
			this.buttonChangeLicense.Clicked += new global::System.EventHandler (this.OnButtonChangeLicenseClicked);
			this.buttonOK.Clicked += new global::System.EventHandler (this.OnButtonOKClicked);
		}
	}
}
