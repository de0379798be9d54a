/*
 * A modal warning dialog that reports an operation on one or two file names, offers a checkbox,
 * and is closed with a single action button. Build creates it hidden and fills it with placeholder
 * texts. Init then replaces the operation text, the file names, the checkbox label and the button
 * label, and the caller shows the dialog. The action button only hides the dialog, so
 * CheckboxChecked can still be read after the user dismisses it.
 */
using System;
using Gtk;

namespace WELVAVIA.Linux
{
	public class UnpermittedOperationDialog : Gtk.Dialog
	{
		private global::Gtk.VBox vbox3;

		private global::Gtk.HBox hbox2;

		private global::Gtk.Image image897;

		private global::Gtk.Label labelOperation;

		private global::Gtk.Label labelFilename;

		private global::Gtk.CheckButton checkbuttonSuppress;

		private global::Gtk.Button buttonAction;

		public UnpermittedOperationDialog()
		{
			this.Build();
		}

		/// <summary>
		/// This reads the live check state, so it reflects the user's choice once the dialog has
		/// been shown and dismissed.
		/// </summary>
		public bool CheckboxChecked { get { return checkbuttonSuppress.Active; } }

		/// <summary>
		/// filenameOld and filenameNew are shown on separate lines with a blank line between them; an empty
		/// filenameNew leaves trailing blank lines.
		/// </summary>
		public void Init(string text, string filenameOld, string filenameNew, string checkbox, string button)
		{
			labelOperation.Text = text;
			labelFilename.Text = filenameOld + "\n\n" + filenameNew;

			// The checkbox label gets at most one line break. When it is longer than 65
			// characters, the last space at or before index 65 becomes a newline. For an
			// 80-character label with spaces at 60 and 70, the split happens at 60. A label of 65
			// characters or fewer, or one with no space in its first 66 characters, is used
			// unchanged.
			int lineLimit = 65;
			int space = -1;
			if(checkbox.Length > lineLimit)
			{
				space = checkbox.LastIndexOf(' ', lineLimit);
			}
			if(space != -1)
			{
				checkbuttonSuppress.Label = checkbox.Substring(0, space) + "\n" + checkbox.Substring(space + 1);
			}
			else
			{
				checkbuttonSuppress.Label = checkbox;
			}
			
			buttonAction.Label = button;
		}

		protected void OnButtonActionClicked (object sender, EventArgs e)
		{
			// Hiding rather than destroying lets the same instance be shown again with new Init
			// values and keeps the checkbox state readable.
			Hide();
		}

		protected virtual void Build()
		{
			global::Stetic.Gui.Initialize(this);
			this.Name = "WELVAVIA.Linux.UnpermittedOperationDialog";
			this.WindowPosition = global::Gtk.WindowPosition.Center;
			this.Modal = true;
			this.Resizable = false;
			this.AllowGrow = false;

			global::Gtk.VBox dialogVBox = this.VBox;
			dialogVBox.Name = "dialog1_VBox";
			dialogVBox.BorderWidth = 2u;

			this.vbox3 = new global::Gtk.VBox();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;
			this.vbox3.BorderWidth = 9u;

			this.hbox2 = new global::Gtk.HBox();
			this.hbox2.Name = "hbox2";
			this.hbox2.Spacing = 6;

			this.image897 = new global::Gtk.Image();
			this.image897.Name = "image897";
			this.image897.Yalign = 0f;
			// The warning icon is loaded from an embedded resource of the assembly, so the
			// resource name must match exactly.
			this.image897.Pixbuf = global::Gdk.Pixbuf.LoadFromResource("WELVAVIA.Linux.Resources.Icon Warning.png");
			this.hbox2.Add(this.image897);
			global::Gtk.Box.BoxChild imageChild = (global::Gtk.Box.BoxChild)this.hbox2[this.image897];
			imageChild.Position = 0;
			imageChild.Expand = false;
			imageChild.Fill = false;

			this.labelOperation = new global::Gtk.Label();
			// A fixed width request together with Wrap makes long operation texts wrap inside the
			// non-resizable window instead of widening it.
			this.labelOperation.WidthRequest = 430;
			this.labelOperation.HeightRequest = 100;
			this.labelOperation.Name = "labelOperation";
			this.labelOperation.Xalign = 0f;
			this.labelOperation.Yalign = 0f;
			this.labelOperation.LabelProp = global::Mono.Unix.Catalog.GetString("Operation");
			this.labelOperation.Wrap = true;
			this.hbox2.Add(this.labelOperation);
			global::Gtk.Box.BoxChild operationChild = (global::Gtk.Box.BoxChild)this.hbox2[this.labelOperation];
			operationChild.Position = 1;
			operationChild.Expand = false;
			operationChild.Fill = false;

			this.vbox3.Add(this.hbox2);
			global::Gtk.Box.BoxChild hboxChild = (global::Gtk.Box.BoxChild)this.vbox3[this.hbox2];
			hboxChild.Position = 0;
			hboxChild.Expand = false;
			hboxChild.Fill = false;

			this.labelFilename = new global::Gtk.Label();
			this.labelFilename.WidthRequest = 450;
			this.labelFilename.HeightRequest = 70;
			this.labelFilename.Name = "labelFilename";
			this.labelFilename.Xalign = 0f;
			this.labelFilename.LabelProp = global::Mono.Unix.Catalog.GetString("Filename");
			this.labelFilename.Wrap = true;
			this.vbox3.Add(this.labelFilename);
			global::Gtk.Box.BoxChild filenameChild = (global::Gtk.Box.BoxChild)this.vbox3[this.labelFilename];
			filenameChild.Position = 1;
			filenameChild.Expand = false;
			filenameChild.Fill = false;

			this.checkbuttonSuppress = new global::Gtk.CheckButton();
			this.checkbuttonSuppress.WidthRequest = 400;
			this.checkbuttonSuppress.HeightRequest = 50;
			this.checkbuttonSuppress.CanFocus = true;
			this.checkbuttonSuppress.Name = "checkbuttonSuppress";
			this.checkbuttonSuppress.Label = global::Mono.Unix.Catalog.GetString("Suppress message");
			this.checkbuttonSuppress.DrawIndicator = true;
			this.checkbuttonSuppress.UseUnderline = true;
			this.vbox3.Add(this.checkbuttonSuppress);
			global::Gtk.Box.BoxChild suppressChild = (global::Gtk.Box.BoxChild)this.vbox3[this.checkbuttonSuppress];
			suppressChild.Position = 2;

			dialogVBox.Add(this.vbox3);
			global::Gtk.Box.BoxChild vboxChild = (global::Gtk.Box.BoxChild)dialogVBox[this.vbox3];
			vboxChild.Position = 0;
			vboxChild.Expand = false;
			vboxChild.Fill = false;

			global::Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5u;
			actionArea.LayoutStyle = global::Gtk.ButtonBoxStyle.End;

			this.buttonAction = new global::Gtk.Button();
			this.buttonAction.CanDefault = true;
			this.buttonAction.CanFocus = true;
			this.buttonAction.Name = "buttonAction";
			this.buttonAction.UseUnderline = true;
			this.buttonAction.Label = global::Mono.Unix.Catalog.GetString("Action");
			// The button is registered as a Cancel action widget. A click therefore emits that
			// response and also hides the dialog through the Clicked handler attached at the end
			// of Build.
			this.AddActionWidget(this.buttonAction, global::Gtk.ResponseType.Cancel);
			global::Gtk.ButtonBox.ButtonBoxChild actionChild = (global::Gtk.ButtonBox.ButtonBoxChild)actionArea[this.buttonAction];
			actionChild.Expand = false;
			actionChild.Fill = false;

			if(this.Child != null)
			{
				this.Child.ShowAll();
			}
			this.DefaultWidth = 523;
			this.DefaultHeight = 295;
			// Unlike LimitSizeDialog, this dialog starts hidden, so the caller must call Init and
			// then show it.
			this.Hide();
			this.buttonAction.Clicked += new global::System.EventHandler(this.OnButtonActionClicked);
		}
	}
}
