/*
 * Hosts one license panel at a time inside vboxWidgetContainer and swaps panels with
 * MainWindow.ReplaceWidget. Build places licenseInfoWidget first; in InformationTrial mode the
 * constructor swaps it for licenseInfoNewWidget at once. The change-license and enter-license
 * buttons both lead to the activation panel. Every close or keep-testing action destroys the
 * window.
 */
using System;
using Gtk;

namespace WELVAVIA.Linux
{
    /// <summary>
    /// License window.
    /// </summary>
	public partial class LicenseWindow : Gtk.Window
	{
        //====================
        //Private members
        //====================
        private VBox vboxWidgetContainer;

        //Widgets
        private LicenseInfoWidget licenseInfoWidget;
        /// <summary>
        /// Created when the fields are initialized, before the constructor runs Build, so both
        /// panels exist before any swap; only licenseInfoWidget is created by Build.
        /// </summary>
        private LicenseActivationWidget         licenseActivationWigdet          = new LicenseActivationWidget();
        private LicenseInfoNewWidget            licenseInfoNewWidget             = new LicenseInfoNewWidget();

        //====================
        //Private methods
        //====================
       
        private void Translate()
        {
            this.Title = L8n.LocalizedString("Key_LicenseInformation");
        }
		
	    //====================
		//Construnctors
		//====================

        /// <summary>
        /// Initializes a new instance of the <see cref="WELVAVIA.Linux.LicenseWindow"/> class.
        /// </summary>
        public LicenseWindow(ViewMode mode)
            : base(Gtk.WindowType.Toplevel)
		{
            //Init UI
            this.Build();
            // Build sets its own title, so Translate must come after it to replace that title with
            // the localized one.
            this.Translate();

            // The swap happens before the handlers below are attached; handlers are still wired on
            // licenseInfoWidget even though it is no longer shown in this mode.
            if (mode == LicenseWindow.ViewMode.InformationTrial)
            {
                MainWindow.ReplaceWidget(licenseInfoWidget, licenseInfoNewWidget, vboxWidgetContainer);
            }

            licenseInfoWidget.ChangeLicenseClicked += delegate(object sender, EventArgs e) {
                MainWindow.ReplaceWidget(licenseInfoWidget, licenseActivationWigdet, vboxWidgetContainer);
                // The window is centred again because the new panel can have a different size.
                this.WindowPosition = WindowPosition.Center;
            };
            licenseInfoWidget.CloseClicked += delegate(object sender, EventArgs e) {
                // Destroying the window ends this flow; none of the handlers hides the window and
                // reuses it.
                this.Destroy();
            };

            licenseInfoNewWidget.EnterLicenseClicked += delegate(object sender, EventArgs e) {
                MainWindow.ReplaceWidget(licenseInfoNewWidget, licenseActivationWigdet, vboxWidgetContainer);
                this.WindowPosition = WindowPosition.Center;
            };
            licenseInfoNewWidget.KeepTestingClicked += delegate(object sender, EventArgs e) {
                this.Destroy();
            };

            licenseActivationWigdet.CloseClicked += delegate(object sender, EventArgs e) {
                this.Destroy();
            };

            // The window is centred last, after any swap has settled the size of its content.
            this.WindowPosition = WindowPosition.Center;
        }

        //====================
        //Inner classes/enums
        //====================

        public enum ViewMode
        {
            Information,
            InformationTrial
        };
	}
}
