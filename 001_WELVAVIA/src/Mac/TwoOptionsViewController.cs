/*
 * Presents two mutually exclusive choices. The caller sets both titles before the view loads and
 * afterwards reads SelectedOption, which starts at 1 and follows the last button activated.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;
using CoreGraphics;

namespace WELVAVIA.Mac
{
    [Register("TwoOptionsViewController")]
    public class TwoOptionsViewController : NSViewController
    {
        #region Computed Properties
        /// <summary>
        /// These are read only in ViewDidLoad, so changes made after loading do not reach the
        /// buttons.
        /// </summary>
        public string Option1Text = "1";
        public string Option2Text = "2";
        public int SelectedOption = 1;
        #endregion

        #region Outlets
        [Outlet]
        NSButton Option1RadioButton { get; set; }

        [Outlet]
        NSButton Option2RadioButton { get; set; }
        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public TwoOptionsViewController(IntPtr handle) : base(handle)
        {   
        }
        #endregion

        #region Public Methods

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Option 1
            Option1RadioButton.Title = Option1Text;
            // Each handler switches the other button off and stores which option was chosen.
            Option1RadioButton.Activated += (o, e) =>
            {
                Option2RadioButton.State = NSCellStateValue.Off;
                SelectedOption = 1;
            };

            // Option 2
            Option2RadioButton.Title = Option2Text;
            Option2RadioButton.Activated += (o, e) =>
            {
                Option1RadioButton.State = NSCellStateValue.Off;
                SelectedOption = 2;
            };
        }
        #endregion

        void ReleaseDesignerOutlets()
        {
            if (Option1RadioButton != null)
            {
                Option1RadioButton.Dispose();
                Option1RadioButton = null;
            }

            if (Option2RadioButton != null)
            {
                Option2RadioButton.Dispose();
                Option2RadioButton = null;
            }
        }
    }
}
