using Foundation;
using AppKit;

namespace WELVAVIA.Mac
{
	[Register("CreateSyncFolderPage2ViewController")]
	partial class CreateSyncFolderPage2ViewController
	{
		[Outlet]
		NSButton BackButton { get; set; }

		[Outlet]
		NSButton ExistingFolderBrowseButton { get; set; }

		[Outlet]
		NSButton ExistingFolderRadioButton { get; set; }

		[Outlet]
		NSTextField ExistingFolderText { get; set; }

		[Outlet]
		NSButton FolderDocumentsRadioButton { get; set; }

		[Outlet]
		NSTextField HeaderTitleLabel { get; set; }

		[Outlet]
		NSButton LimitFolderSizeCheckbox { get; set; }

		[Outlet]
		NSButton NewFolderLocationBrowseButton { get; set; }

		[Outlet]
		NSButton NewFolderLocationRadioButton { get; set; }

		[Outlet]
		NSTextField NewFolderLocationText { get; set; }

		[Outlet]
		NSTextField Step1TitleLabel { get; set; }

		[Outlet]
		NSTextField Step2TitleLabel { get; set; }

		[Outlet]
		NSTextField Step3TitleLabel { get; set; }

		void ReleaseDesignerOutlets()
		{
			if (BackButton != null)
			{
				BackButton.Dispose();
				BackButton = null;
			}

			if (ExistingFolderBrowseButton != null)
			{
				ExistingFolderBrowseButton.Dispose();
				ExistingFolderBrowseButton = null;
			}

			if (ExistingFolderRadioButton != null)
			{
				ExistingFolderRadioButton.Dispose();
				ExistingFolderRadioButton = null;
			}

			if (ExistingFolderText != null)
			{
				ExistingFolderText.Dispose();
				ExistingFolderText = null;
			}

			if (FolderDocumentsRadioButton != null)
			{
				FolderDocumentsRadioButton.Dispose();
				FolderDocumentsRadioButton = null;
			}

			if (HeaderTitleLabel != null)
			{
				HeaderTitleLabel.Dispose();
				HeaderTitleLabel = null;
			}

			if (LimitFolderSizeCheckbox != null)
			{
				LimitFolderSizeCheckbox.Dispose();
				LimitFolderSizeCheckbox = null;
			}

			if (NewFolderLocationBrowseButton != null)
			{
				NewFolderLocationBrowseButton.Dispose();
				NewFolderLocationBrowseButton = null;
			}

			if (NewFolderLocationRadioButton != null)
			{
				NewFolderLocationRadioButton.Dispose();
				NewFolderLocationRadioButton = null;
			}

			if (NewFolderLocationText != null)
			{
				NewFolderLocationText.Dispose();
				NewFolderLocationText = null;
			}

			if (Step1TitleLabel != null)
			{
				Step1TitleLabel.Dispose();
				Step1TitleLabel = null;
			}

			if (Step2TitleLabel != null)
			{
				Step2TitleLabel.Dispose();
				Step2TitleLabel = null;
			}

			if (Step3TitleLabel != null)
			{
				Step3TitleLabel.Dispose();
				Step3TitleLabel = null;
			}
		}
	}
}
