/*
 * A fixed-size dialog that shows a NewSyncFolder3Widget above a single Close button. Build lays
 * out the widget and shows the dialog, and only then does the constructor fill the widget's
 * values. Setting Mode picks the manage or view title and passes the matching flag to the widget's
 * LockControls. The Close button destroys the dialog.
 */
using System;
using Gtk;

namespace WELVAVIA.Linux
{
	public class LimitSizeDialog : Gtk.Dialog
	{
		private ViewMode _mode;
		private NewSyncFolder3Widget limitSizeWidget;
		private Gtk.Button buttonClose;
		
		public LimitSizeDialog()
		{
			this.Build();
			// This runs after Build because Build is what creates the widget; calling it earlier
			// would dereference a null field.
			this.limitSizeWidget.SetControlValues();
		}

		public enum ViewMode
		{
			View,
			Manage
		}

		public ViewMode Mode
		{
			get { return _mode; }
			set {
				_mode = value;

				this.Title = (_mode == ViewMode.Manage) ? L8n.LocalizedString("Key_QuotaManageHeader") :
												          L8n.LocalizedString("Key_QuotaViewHeader");

				// LockControls receives true for Manage and false for View. The title and this
				// flag change only when Mode is assigned, so a dialog whose Mode is never set
				// keeps the state the constructor left.
				limitSizeWidget.LockControls((_mode == ViewMode.Manage) ? true : false);
			}

		}

		protected void OnButtonCloseClicked (object sender, System.EventArgs e)
		{
			// The dialog is destroyed rather than hidden, so this instance cannot be shown again
			// after it is closed.
			this.Destroy();
		}

		protected virtual void Build()
		{
			global::Stetic.Gui.Initialize(this);
			this.Name = "WELVAVIA.Linux.LimitSizeDialog";
			this.WindowPosition = global::Gtk.WindowPosition.CenterOnParent;
			this.Resizable = false;
			this.AllowGrow = false;

			global::Gtk.VBox dialogVBox = this.VBox;
			dialogVBox.Name = "dialog1_VBox";
			dialogVBox.BorderWidth = 2u;

			this.limitSizeWidget = new NewSyncFolder3Widget();
			this.limitSizeWidget.Events = global::Gdk.EventMask.ButtonPressMask;
			this.limitSizeWidget.Name = "limitSizeWidget";
			this.limitSizeWidget.SizeUnit = 0;
			this.limitSizeWidget.RemainingWarning = 0;
			this.limitSizeWidget.QuotaExceededAction = 0;
			dialogVBox.Add(this.limitSizeWidget);
			global::Gtk.Box.BoxChild widgetChild = (global::Gtk.Box.BoxChild)dialogVBox[this.limitSizeWidget];
			widgetChild.Position = 0;
			widgetChild.Expand = false;
			widgetChild.Fill = false;

			global::Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5u;
			actionArea.LayoutStyle = global::Gtk.ButtonBoxStyle.End;

			this.buttonClose = new global::Gtk.Button();
			this.buttonClose.CanDefault = true;
			this.buttonClose.CanFocus = true;
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.UseStock = true;
			this.buttonClose.UseUnderline = true;
			this.buttonClose.Label = "gtk-close";
			this.AddActionWidget(this.buttonClose, global::Gtk.ResponseType.Close);
			global::Gtk.ButtonBox.ButtonBoxChild closeChild = (global::Gtk.ButtonBox.ButtonBoxChild)actionArea[this.buttonClose];
			closeChild.Expand = false;
			closeChild.Fill = false;

			if(this.Child != null)
			{
				this.Child.ShowAll();
			}
			this.DefaultWidth = 442;
			this.DefaultHeight = 346;
			this.Show();
			this.buttonClose.Clicked += new global::System.EventHandler(this.OnButtonCloseClicked);
		}
	}
}
