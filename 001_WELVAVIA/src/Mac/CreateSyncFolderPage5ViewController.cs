/*
 * Designer-loaded view controller whose only behavior is a Finish action.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;
using CoreGraphics;

namespace WELVAVIA.Mac
{
    [Register("CreateSyncFolderPage5ViewController")]
    public class CreateSyncFolderPage5ViewController : NSViewController
    {
        #region Constructors

        // Called when created from unmanaged code
        public CreateSyncFolderPage5ViewController(IntPtr handle) : base(handle)
        {   
        }

        #endregion

        #region Actions
        [Action("OnFinish:")]
        void OnFinish(NSObject sender)
        {
            // Closes the whole window hosting this view, not just the page.
            View.Window.Close();
        }
        #endregion

        void ReleaseDesignerOutlets()
        {
        }
    }
}
