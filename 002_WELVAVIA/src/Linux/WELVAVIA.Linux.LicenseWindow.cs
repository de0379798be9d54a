/*
 * Sets up the license window: a centred window of fixed size whose only content is a vertical box
 * holding licenseInfoWidget. The constructor later swaps panels inside that box. Build shows the
 * window before returning, so it is on screen before the constructor attaches its handlers.
 */
namespace WELVAVIA.Linux
{
	public partial class LicenseWindow
	{
		protected virtual void Build ()
		{
			global::Stetic.Gui.Initialize (this);
			// Widget WELVAVIA.Linux.LicenseWindow
			this.Name = "WELVAVIA.Linux.LicenseWindow";
			this.Title = global::Mono.Unix.Catalog.GetString ("WELVAVIA - License");
			// The window starts centred; the constructor centres it again after each panel swap.
			this.WindowPosition = ((global::Gtk.WindowPosition)(global::Gtk.WindowPosition.Center));
			// Resizable and AllowGrow are off, so the user cannot resize the window.
			this.Resizable = false;
			this.AllowGrow = false;
			// Container child WELVAVIA.Linux.LicenseWindow.Gtk.Container+ContainerChild
			this.vboxWidgetContainer = new global::Gtk.VBox ();
			this.vboxWidgetContainer.Name = "vboxWidgetContainer";
			this.vboxWidgetContainer.Spacing = 6;
			// Container child vboxWidgetContainer.Gtk.Box+BoxChild
			this.licenseInfoWidget = new global::WELVAVIA.Linux.LicenseInfoWidget ();
			// ButtonPressMask lets the panel receive mouse button press events.
			this.licenseInfoWidget.Events = ((global::Gdk.EventMask)(global::Gdk.EventMask.ButtonPressMask));
			this.licenseInfoWidget.Name = "licenseInfoWidget";
			this.vboxWidgetContainer.Add (this.licenseInfoWidget);
			global::Gtk.Box.BoxChild w1 = ((global::Gtk.Box.BoxChild)(this.vboxWidgetContainer [this.licenseInfoWidget]));
			w1.Position = 0;
			this.Add (this.vboxWidgetContainer);
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// These defaults set the starting size of 402 by 358.
			this.DefaultWidth = 402;
			this.DefaultHeight = 358;
			// Show is called inside Build, so the window appears as soon as it is constructed.
			this.Show ();
		}
	}
}
