#pragma warning disable 1591

namespace WELVAVIA.Mac
{
    [Foundation.Register ("FirstStartGuideViewController")]
    partial class FirstStartGuideViewController
    {
        [Foundation.Outlet]
        AppKit.NSButton ChooseFolderRadioButton { get; set; }
        
        [Foundation.Outlet]
        AppKit.NSButton DoNothingRadioButton { get; set; }
        
        [Foundation.Action ("OnNext:")]
        partial void OnNext (Foundation.NSObject sender);
        
        void ReleaseDesignerOutlets ()
        {
            if (ChooseFolderRadioButton != null) {
                ChooseFolderRadioButton.Dispose ();
                ChooseFolderRadioButton = null;
            }
            
            if (DoNothingRadioButton != null) {
                DoNothingRadioButton.Dispose ();
                DoNothingRadioButton = null;
            }
        }
    }
}
