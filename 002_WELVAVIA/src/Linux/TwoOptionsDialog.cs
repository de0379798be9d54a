/*
 * Shows a dialog that asks the user to choose one of two mutually exclusive options. It has a
 * question icon and wrapping action text above two radio buttons in one group, plus Cancel and OK
 * buttons that emit ResponseType.Cancel and ResponseType.Ok. Callers set ActionText, Option1Text
 * and Option2Text, and after a response they read SelectedOption. Build runs in the constructor
 * and ends with Show, so the dialog is visible as soon as it is constructed.
 */
using System;
using Gtk;

namespace WELVAVIA.Linux
{
	public class TwoOptionsDialog : Gtk.Dialog
	{
		private Gtk.VBox vbox7;
		private Gtk.HBox hbox22;
		private Gtk.Image image296;
		private Gtk.Label labelActionText;
		private Gtk.HBox hbox23;
		/// <summary>
		/// label34 and label36 are empty labels with a width of 18, the same as the icon's width.
		/// They indent each radio button to line up with the action text.
		/// </summary>
		private Gtk.Label label34;
		private Gtk.RadioButton radiobuttonOption1;
		private Gtk.HBox hbox24;
		private Gtk.Label label36;
		private Gtk.RadioButton radiobuttonOption2;
		private Gtk.Button buttonCancel;
		private Gtk.Button buttonOk;

		public TwoOptionsDialog()
		{
			this.Build();
		}

		public string ActionText
		{
			get
			{
				return this.labelActionText.Text;
			}
			set
			{
				this.labelActionText.Text = value;
			}
		}

		/// <summary>
		/// UseUnderline is on, so a single underscore marks the next character as a mnemonic and is
		/// not displayed. Write a double underscore to show a literal one.
		/// </summary>
		public string Option1Text
		{
			get
			{
				return this.radiobuttonOption1.Label;
			}
			set
			{
				this.radiobuttonOption1.Label = value;
			}
		}	
		
		public string Option2Text
		{
			get
			{
				return this.radiobuttonOption2.Label;
			}
			set
			{
				this.radiobuttonOption2.Label = value;
			}
		}

		/// <summary>
		/// Returns 0 when the first button is active and 1 in every other case. The group starts
		/// with option 1 active, so this returns 0 unless the user picks option 2. It reads the
		/// buttons regardless of which response closed the dialog, including Cancel.
		/// </summary>
		public int SelectedOption
		{
			get
			{
				return this.radiobuttonOption1.Active ? 0 : 1;
			}
		}

		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			// Widget WELVAVIA.Linux.TwoOptionsDialog
			this.Name = "WELVAVIA.Linux.TwoOptionsDialog";
			// Places the dialog centred over its transient parent window.
			this.WindowPosition = Gtk.WindowPosition.CenterOnParent;
			// Internal child WELVAVIA.Linux.TwoOptionsDialog.VBox
			Gtk.VBox w1 = this.VBox;
			w1.Name = "dialog1_VBox";
			w1.BorderWidth = ((uint)(2));
			// Container child dialog1_VBox.Gtk.Box+BoxChild
			this.vbox7 = new Gtk.VBox ();
			this.vbox7.Name = "vbox7";
			this.vbox7.Spacing = 6;
			this.vbox7.BorderWidth = ((uint)(3));
			// Container child vbox7.Gtk.Box+BoxChild
			this.hbox22 = new Gtk.HBox ();
			this.hbox22.HeightRequest = 50;
			this.hbox22.Name = "hbox22";
			this.hbox22.Spacing = 6;
			// Container child hbox22.Gtk.Box+BoxChild
			this.image296 = new Gtk.Image ();
			this.image296.WidthRequest = 18;
			this.image296.Name = "image296";
			this.image296.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-dialog-question", Gtk.IconSize.Menu);
			this.hbox22.Add (this.image296);
			Gtk.Box.BoxChild w2 = ((Gtk.Box.BoxChild)(this.hbox22 [this.image296]));
			w2.Position = 0;
			w2.Expand = false;
			w2.Fill = false;
			// Container child hbox22.Gtk.Box+BoxChild
			this.labelActionText = new Gtk.Label ();
			this.labelActionText.Name = "labelActionText";
			this.labelActionText.LabelProp = Mono.Unix.Catalog.GetString ("Action text");
			// Wrapping lets long action text break into several lines instead of widening the
			// dialog.
			this.labelActionText.Wrap = true;
			this.hbox22.Add (this.labelActionText);
			Gtk.Box.BoxChild w3 = ((Gtk.Box.BoxChild)(this.hbox22 [this.labelActionText]));
			w3.Position = 1;
			w3.Expand = false;
			w3.Fill = false;
			this.vbox7.Add (this.hbox22);
			Gtk.Box.BoxChild w4 = ((Gtk.Box.BoxChild)(this.vbox7 [this.hbox22]));
			w4.Position = 0;
			w4.Expand = false;
			// Container child vbox7.Gtk.Box+BoxChild
			this.hbox23 = new Gtk.HBox ();
			this.hbox23.Name = "hbox23";
			this.hbox23.Spacing = 6;
			// Container child hbox23.Gtk.Box+BoxChild
			this.label34 = new Gtk.Label ();
			this.label34.WidthRequest = 18;
			this.label34.Name = "label34";
			this.hbox23.Add (this.label34);
			Gtk.Box.BoxChild w5 = ((Gtk.Box.BoxChild)(this.hbox23 [this.label34]));
			w5.Position = 0;
			w5.Expand = false;
			w5.Fill = false;
			// Container child hbox23.Gtk.Box+BoxChild
			this.radiobuttonOption1 = new Gtk.RadioButton (Mono.Unix.Catalog.GetString ("Option 1"));
			this.radiobuttonOption1.CanFocus = true;
			this.radiobuttonOption1.Name = "radiobuttonOption1";
			this.radiobuttonOption1.DrawIndicator = true;
			this.radiobuttonOption1.UseUnderline = true;
			// An SList built from a zero pointer is an empty group, so option 1 starts a new group
			// and becomes active. When option 2 joins that group below, it starts inactive.
			this.radiobuttonOption1.Group = new GLib.SList (System.IntPtr.Zero);
			this.hbox23.Add (this.radiobuttonOption1);
			Gtk.Box.BoxChild w6 = ((Gtk.Box.BoxChild)(this.hbox23 [this.radiobuttonOption1]));
			// Expand is left at its default of true, so the radio button takes the row width left
			// over after the 18-pixel spacer.
			w6.Position = 1;
			this.vbox7.Add (this.hbox23);
			Gtk.Box.BoxChild w7 = ((Gtk.Box.BoxChild)(this.vbox7 [this.hbox23]));
			w7.Position = 1;
			w7.Expand = false;
			w7.Fill = false;
			// Container child vbox7.Gtk.Box+BoxChild
			this.hbox24 = new Gtk.HBox ();
			this.hbox24.Name = "hbox24";
			this.hbox24.Spacing = 6;
			// Container child hbox24.Gtk.Box+BoxChild
			this.label36 = new Gtk.Label ();
			this.label36.WidthRequest = 18;
			this.label36.Name = "label36";
			this.hbox24.Add (this.label36);
			Gtk.Box.BoxChild w8 = ((Gtk.Box.BoxChild)(this.hbox24 [this.label36]));
			w8.Position = 0;
			w8.Expand = false;
			w8.Fill = false;
			// Container child hbox24.Gtk.Box+BoxChild
			this.radiobuttonOption2 = new Gtk.RadioButton (Mono.Unix.Catalog.GetString ("Option 2"));
			this.radiobuttonOption2.CanFocus = true;
			this.radiobuttonOption2.Name = "radiobuttonOption2";
			this.radiobuttonOption2.DrawIndicator = true;
			this.radiobuttonOption2.UseUnderline = true;
			// Sharing the group makes the two buttons mutually exclusive, which SelectedOption
			// depends on.
			this.radiobuttonOption2.Group = this.radiobuttonOption1.Group;
			this.hbox24.Add (this.radiobuttonOption2);
			Gtk.Box.BoxChild w9 = ((Gtk.Box.BoxChild)(this.hbox24 [this.radiobuttonOption2]));
			w9.Position = 1;
			this.vbox7.Add (this.hbox24);
			Gtk.Box.BoxChild w10 = ((Gtk.Box.BoxChild)(this.vbox7 [this.hbox24]));
			w10.Position = 2;
			w10.Expand = false;
			w10.Fill = false;
			w1.Add (this.vbox7);
			Gtk.Box.BoxChild w11 = ((Gtk.Box.BoxChild)(w1 [this.vbox7]));
			w11.Position = 0;
			w11.Expand = false;
			w11.Fill = false;
			// Internal child WELVAVIA.Linux.TwoOptionsDialog.ActionArea
			Gtk.HButtonBox w12 = this.ActionArea;
			w12.Name = "dialog1_ActionArea";
			w12.Spacing = 10;
			w12.BorderWidth = ((uint)(5));
			// The End layout packs the buttons at the right edge of the action area.
			w12.LayoutStyle = Gtk.ButtonBoxStyle.End;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonCancel = new Gtk.Button ();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			// AddActionWidget links this button's click to the Cancel response that the dialog
			// emits.
			this.AddActionWidget (this.buttonCancel, (int)Gtk.ResponseType.Cancel);
			Gtk.ButtonBox.ButtonBoxChild w13 = ((Gtk.ButtonBox.ButtonBoxChild)(w12 [this.buttonCancel]));
			w13.Expand = false;
			w13.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonOk = new Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			this.AddActionWidget (this.buttonOk, (int)Gtk.ResponseType.Ok);
			Gtk.ButtonBox.ButtonBoxChild w14 = ((Gtk.ButtonBox.ButtonBoxChild)(w12 [this.buttonOk]));
			// Position 1 puts OK after Cancel, so OK is the rightmost button.
			w14.Position = 1;
			w14.Expand = false;
			w14.Fill = false;
			// ShowAll here makes the dialog contents visible, and the Show call at the end then
			// displays the window itself.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// Sets an initial size of 400 by 300 pixels. The user can still resize the dialog.
			this.DefaultWidth = 400;
			this.DefaultHeight = 300;
			this.Show ();
		}
	}
}
