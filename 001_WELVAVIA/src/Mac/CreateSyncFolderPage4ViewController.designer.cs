#pragma warning disable 1591

namespace WELVAVIA.Mac
{
	[Foundation.Register ("CreateSyncFolderPage4ViewController")]
	partial class CreateSyncFolderPage4ViewController
	{
		[Foundation.Action ("OnFinish:")]
		partial void OnFinish (Foundation.NSObject sender);
		
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
