/*
 * Builds the invite page's widget tree: a vertical box of six rows. The rows hold the own-devices
 * check box, its indented description, the invite-others check box, its indented description, a
 * row of e-mail and role captions, and a row with the e-mail entry and role combo box. Each child
 * is packed at a fixed position without expanding, so rows keep their natural height. The method
 * ends by showing all children, hiding the page itself and connecting the two handlers defined in
 * the other part of the class.
 */
namespace WELVAVIA.Linux
{
	public partial class NewSyncFolder4Widget
	{
		private global::Gtk.VBox vbox2;
		private global::Gtk.CheckButton checkbuttonInviteOwnDevices;
		private global::Gtk.HBox hbox1;
		private global::Gtk.Label label2;
		private global::Gtk.Label labelInviteOwnDevicesDescription;
		private global::Gtk.CheckButton checkbuttonInviteOthers;
		private global::Gtk.HBox hbox2;
		private global::Gtk.Label label4;
		private global::Gtk.Label labelInviteOthersDescription;
		private global::Gtk.HBox hbox3;
		private global::Gtk.Label labelEmail;
		private global::Gtk.Label labelRole;
		private global::Gtk.HBox hbox4;
		private global::Gtk.Entry entryEmail;
		private global::Gtk.ComboBox comboboxRole;

		protected virtual void Build()
		{
			global::Stetic.Gui.Initialize(this);
			global::Stetic.BinContainer.Attach(this);
			this.Name = "WELVAVIA.Linux.NewSyncFolder4Widget";

			this.vbox2 = new global::Gtk.VBox();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;
			this.vbox2.BorderWidth = 6;

			this.checkbuttonInviteOwnDevices = new global::Gtk.CheckButton();
			// Insensitive and already active, the own-devices option stays checked and the user
			// cannot change it.
			this.checkbuttonInviteOwnDevices.Sensitive = false;
			this.checkbuttonInviteOwnDevices.CanFocus = true;
			this.checkbuttonInviteOwnDevices.Name = "checkbuttonInviteOwnDevices";
			this.checkbuttonInviteOwnDevices.Label = global::Mono.Unix.Catalog.GetString("Invite my own devices");
			this.checkbuttonInviteOwnDevices.Active = true;
			this.checkbuttonInviteOwnDevices.DrawIndicator = true;
			this.checkbuttonInviteOwnDevices.UseUnderline = true;
			this.vbox2.Add(this.checkbuttonInviteOwnDevices);
			// The BoxChild fetched this way holds packing for one child: Position sets its order,
			// and Expand and Fill false keep it at its natural size instead of taking spare space.
			global::Gtk.Box.BoxChild w1 = (global::Gtk.Box.BoxChild)this.vbox2[this.checkbuttonInviteOwnDevices];
			w1.Position = 0;
			w1.Expand = false;
			w1.Fill = false;

			this.hbox1 = new global::Gtk.HBox();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;

			this.label2 = new global::Gtk.Label();
			// An empty label 18 pixels wide acts as an indent, so the description sits under the
			// check box text.
			this.label2.WidthRequest = 18;
			this.label2.Name = "label2";
			this.hbox1.Add(this.label2);
			global::Gtk.Box.BoxChild w2 = (global::Gtk.Box.BoxChild)this.hbox1[this.label2];
			w2.Position = 0;
			w2.Expand = false;
			w2.Fill = false;

			this.labelInviteOwnDevicesDescription = new global::Gtk.Label();
			this.labelInviteOwnDevicesDescription.Name = "labelInviteOwnDevicesDescription";
			this.labelInviteOwnDevicesDescription.LabelProp = global::Mono.Unix.Catalog.GetString("All devices using the same user account will automatically receive an invitation to this Sync Folder in order to connect them.");
			// Wrap lets the long description break across lines instead of widening the page.
			this.labelInviteOwnDevicesDescription.Wrap = true;
			this.hbox1.Add(this.labelInviteOwnDevicesDescription);
			global::Gtk.Box.BoxChild w3 = (global::Gtk.Box.BoxChild)this.hbox1[this.labelInviteOwnDevicesDescription];
			w3.Position = 1;
			w3.Expand = false;
			w3.Fill = false;

			this.vbox2.Add(this.hbox1);
			global::Gtk.Box.BoxChild w4 = (global::Gtk.Box.BoxChild)this.vbox2[this.hbox1];
			w4.Position = 1;
			w4.Expand = false;
			w4.Fill = false;

			this.checkbuttonInviteOthers = new global::Gtk.CheckButton();
			this.checkbuttonInviteOthers.CanFocus = true;
			this.checkbuttonInviteOthers.Name = "checkbuttonInviteOthers";
			// This box starts inactive, so the section below it is expected to be hidden until the
			// user checks it.
			this.checkbuttonInviteOthers.Label = global::Mono.Unix.Catalog.GetString("Invite people who are using another account");
			this.checkbuttonInviteOthers.DrawIndicator = true;
			this.checkbuttonInviteOthers.UseUnderline = true;
			this.vbox2.Add(this.checkbuttonInviteOthers);
			global::Gtk.Box.BoxChild w5 = (global::Gtk.Box.BoxChild)this.vbox2[this.checkbuttonInviteOthers];
			w5.Position = 2;
			w5.Expand = false;
			w5.Fill = false;

			this.hbox2 = new global::Gtk.HBox();
			this.hbox2.Name = "hbox2";
			this.hbox2.Spacing = 6;

			// Same 18-pixel indent spacer as label2.
			this.label4 = new global::Gtk.Label();
			this.label4.WidthRequest = 18;
			this.label4.Name = "label4";
			this.hbox2.Add(this.label4);
			global::Gtk.Box.BoxChild w6 = (global::Gtk.Box.BoxChild)this.hbox2[this.label4];
			w6.Position = 0;
			w6.Expand = false;
			w6.Fill = false;

			this.labelInviteOthersDescription = new global::Gtk.Label();
			this.labelInviteOthersDescription.Name = "labelInviteOthersDescription";
			this.labelInviteOthersDescription.LabelProp = global::Mono.Unix.Catalog.GetString("Even if those people don't have WELVAVIA installed, they will receive an e-mail with all the information required to join this Sync Folder.");
			this.labelInviteOthersDescription.Wrap = true;
			this.hbox2.Add(this.labelInviteOthersDescription);
			global::Gtk.Box.BoxChild w7 = (global::Gtk.Box.BoxChild)this.hbox2[this.labelInviteOthersDescription];
			w7.Position = 1;
			w7.Expand = false;
			w7.Fill = false;

			this.vbox2.Add(this.hbox2);
			global::Gtk.Box.BoxChild w8 = (global::Gtk.Box.BoxChild)this.vbox2[this.hbox2];
			w8.Position = 3;
			w8.Expand = false;
			w8.Fill = false;

			this.hbox3 = new global::Gtk.HBox();
			this.hbox3.Name = "hbox3";
			this.hbox3.Spacing = 6;

			this.labelEmail = new global::Gtk.Label();
			// The caption gets the same 200-pixel width as the entry below it, so the Role caption
			// lines up over the combo box.
			this.labelEmail.WidthRequest = 200;
			this.labelEmail.Name = "labelEmail";
			this.labelEmail.Xalign = 0F;
			this.labelEmail.LabelProp = global::Mono.Unix.Catalog.GetString("E-mail address");
			this.hbox3.Add(this.labelEmail);
			global::Gtk.Box.BoxChild w9 = (global::Gtk.Box.BoxChild)this.hbox3[this.labelEmail];
			w9.Position = 0;
			w9.Expand = false;
			w9.Fill = false;

			this.labelRole = new global::Gtk.Label();
			this.labelRole.Name = "labelRole";
			this.labelRole.LabelProp = global::Mono.Unix.Catalog.GetString("Role");
			this.hbox3.Add(this.labelRole);
			global::Gtk.Box.BoxChild w10 = (global::Gtk.Box.BoxChild)this.hbox3[this.labelRole];
			w10.Position = 1;
			w10.Expand = false;
			w10.Fill = false;

			this.vbox2.Add(this.hbox3);
			global::Gtk.Box.BoxChild w11 = (global::Gtk.Box.BoxChild)this.vbox2[this.hbox3];
			w11.Position = 4;
			w11.Expand = false;
			w11.Fill = false;

			this.hbox4 = new global::Gtk.HBox();
			this.hbox4.Name = "hbox4";
			this.hbox4.Spacing = 6;

			this.entryEmail = new global::Gtk.Entry();
			this.entryEmail.WidthRequest = 200;
			this.entryEmail.CanFocus = true;
			this.entryEmail.Name = "entryEmail";
			this.entryEmail.IsEditable = true;
			// This character only matters if the entry's visibility is turned off; as built, the
			// entry shows its text normally.
			this.entryEmail.InvisibleChar = '•';
			this.hbox4.Add(this.entryEmail);
			global::Gtk.Box.BoxChild w12 = (global::Gtk.Box.BoxChild)this.hbox4[this.entryEmail];
			w12.Position = 0;
			// Fill is left at its default here, unlike the other children; with Expand false, the
			// entry still keeps its requested width.
			w12.Expand = false;

			// NewText creates a combo box with a text cell, which SetInviteeRoles relies on when
			// it swaps in a new store and calls AppendText.
			this.comboboxRole = global::Gtk.ComboBox.NewText();
			this.comboboxRole.Name = "comboboxRole";
			this.hbox4.Add(this.comboboxRole);
			global::Gtk.Box.BoxChild w13 = (global::Gtk.Box.BoxChild)this.hbox4[this.comboboxRole];
			w13.Position = 1;
			w13.Expand = false;
			w13.Fill = false;

			this.vbox2.Add(this.hbox4);
			global::Gtk.Box.BoxChild w14 = (global::Gtk.Box.BoxChild)this.vbox2[this.hbox4];
			w14.Position = 5;
			w14.Expand = false;
			w14.Fill = false;

			this.Add(this.vbox2);
			if (this.Child != null)
			{
				// ShowAll makes every descendant visible, including the invite-others section;
				// OnShown corrects that later.
				this.Child.ShowAll();
			}
			// The page itself stays hidden until its owner shows it, and that triggers OnShown.
			this.Hide();
			// Handlers are connected last, after every widget they touch exists, so property
			// changes made during construction do not invoke them.
			this.checkbuttonInviteOthers.Toggled += new global::System.EventHandler(this.OnCheckbuttonInviteOthersToggled);
			this.entryEmail.Changed += new global::System.EventHandler(this.OnEntryEmailChanged);
		}
	}
}
