using Foundation;

namespace WELVAVIA.Mac
{
	[Register ("MainWindow")]
	partial class MainWindow
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
