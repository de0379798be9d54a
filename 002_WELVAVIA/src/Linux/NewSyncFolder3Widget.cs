/*
 * Shows and checks a sync folder's quota settings: SetControlValues fills the labels, size entry,
 * unit combo, warning spin button and action combo from
 * AppManager.Instance.CacheGeneral.networkCopy and the free space on the folder's volume. Validate
 * then turns the entered limit and unit back into bytes. SetControlValues must run before
 * Validate, because only it fills _availableDiskSpace; left at 0, every non-negative limit fails
 * Validate. Edits to the size entry are passed on through SizeLimitChanged.
 */
using System;
using System.IO;

// ReSharper disable once CheckNamespace
namespace WELVAVIA.Linux
{
    [System.ComponentModel.ToolboxItem(true)]
	public partial class NewSyncFolder3Widget : Gtk.Bin
	{
		public NewSyncFolder3Widget()
		{
			Build ();
			Translate ();
		}

		/// <summary>
		/// Raised on every change of the size entry, including assignments through SizeLimit,
		/// because Build wires the handler in the constructor.
		/// </summary>
		public event EventHandler SizeLimitChanged;

		public string SizeLimit
		{
			get
			{
				return entrySizeLimit.Text;
			}
			set
			{
				entrySizeLimit.Text = value;
			}
		}

		public string CurrentFolderSize
		{
			get
			{
				return labelCurrentFolderSize.Text;
			}
			set
			{
				labelCurrentFolderSize.Text = value;
			}
		}

		public string AvailableDiskSpace
		{
			get
			{
				return labelAvailableDiskSpace.Text;
			}
			set
			{
				labelAvailableDiskSpace.Text = value;
			}
		}

		public long AvailableDiskSpaceValue
		{
			get
			{
				return _availableDiskSpace;
			}
		}

		/// <summary>
		/// Index into the unit combo: 0 is MB, 1 is GB, 2 is TB, the mapping SetControlValues
		/// writes and Validate reads.
		/// </summary>
		public int SizeUnit
		{
			get
			{
				return comboboxSizeUnit.Active;
			}
			set
			{
				comboboxSizeUnit.Active = value;
			}
		}

		public int RemainingWarning
		{
			get
			{
				return spinbuttonRemainingWarning.ValueAsInt;
			}
			set
			{
				spinbuttonRemainingWarning.Value = value;
			}
		}

		public int QuotaExceededAction
		{
			get
			{
				return comboboxQuotaExceededAction.Active;
			}
			set
			{
				comboboxQuotaExceededAction.Active = value;
			}
		}

		/// <summary>
		/// Byte limit from the last Validate call; it is assigned before the range checks, so after
		/// a false result it can hold a rejected value.
		/// </summary>
		public double FolderSizeLimit
		{
			get
			{
				return folderSizeLimit;
			}
		}

		public int RemainingSizeWarning
		{
			get
			{
				return remainingSizeWarning;
			}
		}

		public double folderSizeLimit;
		private int remainingSizeWarning;
		private long _availableDiskSpace;

		/// <summary>
		/// Headings are set as Pango markup, so UseMarkup is switched on before each Markup
		/// assignment.
		/// </summary>
		private void Translate()
		{
			labelCurrentFolderSize1.UseMarkup = true;
			labelCurrentFolderSize1.Markup = $"<b>{L8n.LocalizedString("Key_QuotaFolderCurrentSize")}</b>";
			labelAvailableDiskSpace1.UseMarkup = true;
			labelAvailableDiskSpace1.Markup = $"<b>{L8n.LocalizedString("Key_QuotaAvailableDiskSpace")}</b>";
			labelFolderSizeLimit.UseMarkup = true;
			labelFolderSizeLimit.Markup = $"<b>{L8n.LocalizedString("Key_QuotaSizeLimit")}</b>";
			labelRemainingSizeWarning.UseMarkup = true;
			labelRemainingSizeWarning.Markup = $"<b>{L8n.LocalizedString("Key_QuotaSizeWarning")}</b>";
			labelActionSizeExceeded.UseMarkup = true;
			labelActionSizeExceeded.Markup = $"<b>{L8n.LocalizedString("Key_QuotaExccedActionToPerform")}</b>";
			labelRemainingAvailable.Text = L8n.LocalizedString("Key_RemainingPercentAvailable");
			labelActionSizeExceeded.UseMarkup = true;
			labelActionSizeExceeded.Markup = $"<b>{L8n.LocalizedString("Key_QuotaExccedActionToPerform")}</b>";
			labelActionDescription.UseMarkup = true;
			labelActionDescription.Markup =
				$"<span size=\"9000\">{L8n.LocalizedString("Key_QuotaWarningMessage")}</span>";
		}

		/// <summary>
		/// Order matters: RemainingWarning is written before the server-managed branch reads it
		/// back, and _availableDiskSpace is read from disk before the lock and red checks compare
		/// the folder size with it.
		/// </summary>
		public void SetControlValues()
		{
			bool isServerManaged = false;
			bool isFree = false;

			#region condition checks

			if (AppManager.Instance.License.AdminAllowed)
			{
				if (AppManager.Instance.CacheGeneral.networkCopy.Role == Role.Administrator)
				{
					if (AppManager.Instance.License.AdminAllowed)
					{
						isServerManaged = true;
						isFree = false;
					}
				}
			}

			// A free license overrides the branch above, so the limit comes from the folder size
			// and the controls end up locked.
			if (AppManager.Instance.License.IsFree)
			{
				isServerManaged = true;
				isFree = true;
			}
			#endregion condition checks

			string folderPath = AppManager.Instance.CacheGeneral.networkCopy.FSPath;
			var folderSize = AppManager.Instance.CacheGeneral.networkCopy.CurrentSFolderSize;

			if (folderSize > 0)
			{
				string sFolderSize = string.Empty;
				ByteConverterForDisplay bcFolderSize = new ByteConverterForDisplay(folderSize);

				// Below 1 GiB the size shows in megabytes, below 1 TiB in gigabytes, otherwise in
				// terabytes; the TiB constant needs long operands because 1024 to the fourth power
				// overflows int, while 1 GiB still fits.
				if (folderSize < 1024 * 1024 * 1024)
					sFolderSize = bcFolderSize.ConvertForDisplay(
						ByteConverterForDisplay.ByteFormat.megabytes);
				else if (folderSize < 1024L * 1024L * 1024L * 1024L)
					sFolderSize = bcFolderSize.ConvertForDisplay(
						ByteConverterForDisplay.ByteFormat.gigabytes);
				else if (folderSize >= 1024L * 1024L * 1024L * 1024L)
					sFolderSize = bcFolderSize.ConvertForDisplay(
						ByteConverterForDisplay.ByteFormat.terabytes);
				CurrentFolderSize = sFolderSize;
			}
			else
				CurrentFolderSize = "0 Bytes";

			var quotaSize = AppManager.Instance.CacheGeneral.networkCopy.QuotaSize;

			// A stored quota is shown as is; with no quota but a non-empty folder the proposal is
			// 110 percent of the folder size, so 500 MB gives 550 MB; with neither, 0 bytes falls
			// to the megabyte branch.
			if (!isServerManaged)
			{
				double quotaSizeP = 0;
				if (quotaSize > 0)
				{
					quotaSizeP = quotaSize;
				}
				else if (quotaSize == 0 && folderSize > 0)
				{
					quotaSizeP = Convert.ToDouble(folderSize) * 1.1;
				}


				ByteConverterForDisplay bcAvailable = new ByteConverterForDisplay(Convert.ToInt64(quotaSizeP));
				var finalValue = Convert.ToUInt64(quotaSizeP);
				if (finalValue < 1024 * 1024 * 1024)
				{
					SizeLimit = bcAvailable.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.megabytes)
						.ToString();
					SizeUnit = 0;
				}
				else if (finalValue >= 1024 * 1024 * 1024 && finalValue < 1024L * 1024L * 1024L * 1024L)
				{
					SizeLimit = bcAvailable.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.gigabytes)
						.ToString();
					SizeUnit = 1;
				}
				else if (finalValue >= 1024L * 1024L * 1024L * 1024L)
				{
					SizeLimit = bcAvailable.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.terabytes)
						.ToString();
					SizeUnit = 2;
				}
			}


			var quotaWarningLimit = AppManager.Instance.CacheGeneral.networkCopy.QuotaWarningLimit;

			int remainingPercent = 0;
			// A stored 0 becomes 10 percent and values above 95 are cut to 95, the top of the spin
			// button range.
			if (quotaWarningLimit == 0)
			{
				remainingPercent = 10;
			}
			else if (quotaWarningLimit > 95)
			{
				remainingPercent = 95;
			}
			else
			{
				remainingPercent = quotaWarningLimit;
			}

			RemainingWarning = remainingPercent;

			// The free space is read for the volume that holds the folder, once it exists.
			string folderRoot = Directory.Exists(folderPath) ? folderPath : Directory.GetDirectoryRoot(folderPath);
			_availableDiskSpace = DiskData.GetFreeDiskSpace(folderRoot);

			// Same GiB and TiB limits as the folder size; DiskData formats the text itself.
			if (_availableDiskSpace < 1024 * 1024 * 1024)
			{
				AvailableDiskSpace = DiskData.GetFreeDiskSpaceAsMB(folderRoot);
			}
			else if (_availableDiskSpace < 1024L * 1024L * 1024L * 1024L)
			{
				AvailableDiskSpace = DiskData.GetFreeDiskSpaceAsGB(folderRoot);
			}
			else if (_availableDiskSpace >= 1024L * 1024L * 1024L * 1024L)
			{
				AvailableDiskSpace = DiskData.GetFreeDiskSpaceAsTB(folderRoot);
			}

			// A fresh ListStore replaces the entries Build added, so repeated calls leave only the
			// two localized actions at indices 0 and 1.
			Gtk.ListStore applistore = new Gtk.ListStore(typeof(string));
			comboboxQuotaExceededAction.Model = applistore;
			comboboxQuotaExceededAction.AppendText(L8n.LocalizedString("Key_QuotaExceededActionWarningOnly"));
			comboboxQuotaExceededAction.AppendText(L8n.LocalizedString("Key_QuotaMoveToRecycleBin"));

			// A stored MoveFile selects index 1 (move to recycle bin); any other stored action
			// selects index 0.
			if (AppManager.Instance.CacheGeneral.networkCopy.QuotaSizeExceededAction ==
			    QuotaSizeLimitExceededAction.MoveFile)
			{
				QuotaExceededAction = 1;
			}
			else
			{
				QuotaExceededAction = 0;
			}

			// Here the limit is the stored quota while the folder is still below it, otherwise the
			// folder size raised by the warning percent: a 2 GiB folder with a 10 percent warning
			// gets 2.2 GiB, shown as GB.
			if (isServerManaged)
			{
				double calcFolderLimit = 0;
				double remainingWarningPercent = Convert.ToDouble(RemainingWarning);
				double availablePercentWarning = 1.0 + remainingWarningPercent / 100.0;
				double fSize = Convert.ToDouble(folderSize);

				if (quotaSize > 0)
				{
					if (folderSize < quotaSize)
					{
						calcFolderLimit = quotaSize;
					}
					else
					{
						calcFolderLimit = fSize * availablePercentWarning;
					}
				}
				else
				{
					calcFolderLimit = fSize * availablePercentWarning;
				}

				ByteConverterForDisplay bcAvailable = new ByteConverterForDisplay(Convert.ToInt64(calcFolderLimit));

				Int64 finalValue = Convert.ToInt64(calcFolderLimit);
				if (finalValue < 1024 * 1024 * 1024)
				{
					SizeLimit = bcAvailable.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.megabytes)
						.ToString();
					SizeUnit = 0;
				}
				else if (finalValue >= 1024 * 1024 * 1024 && finalValue < 1024L * 1024L * 1024L * 1024L)
				{
					SizeLimit = bcAvailable.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.gigabytes)
						.ToString();
					SizeUnit = 1;
				}
				else if (finalValue >= 1024L * 1024L * 1024L * 1024L)
				{
					SizeLimit = bcAvailable.ConvertForCalculations(ByteConverterForDisplay.ByteFormat.terabytes)
						.ToString();
					SizeUnit = 2;
				}

			}

			// LockControls with no argument makes the four inputs insensitive.
			if (isFree || folderSize >= Convert.ToInt64(_availableDiskSpace))
			{
				LockControls();
			}

			if (folderSize >= _availableDiskSpace)
				SetRedAvailableDiskSpace();
		}

		/// <summary>
		/// Returns false when the text is not a double, when the byte limit is negative, reaches
		/// Int64.MaxValue or reaches the free disk space, or when the warning lies outside 5 to 95.
		/// Example: "2.5" with unit 1 gives 2.5 × 1073741824 = 2684354560 bytes.
		/// </summary>
		public bool Validate()
		{
			try
			{
				folderSizeLimit = double.Parse(SizeLimit);
				switch (SizeUnit)
				{
					case 0:
						folderSizeLimit *= (Double)1024 * 1024;
						break;
					case 1:
						folderSizeLimit *= (Double)1024 * (1024 * 1024);
						break;
					case 2:
						folderSizeLimit *= (Double)1024 * (1024 * 1024);
						// The last factor of 1024 is applied only while the product stays below
						// Double.MaxValue; otherwise the catch returns false.
						if (folderSizeLimit * 1024 < Double.MaxValue)
						{
							folderSizeLimit *= 1024;
						}
						else
						{
							throw new Exception();
						}

						break;
				}

				if (folderSizeLimit < 0 ||
				    folderSizeLimit >= Int64.MaxValue ||
				    folderSizeLimit >= _availableDiskSpace)
				{
					throw new Exception();
				}
			}
			catch
			{
				return false;
			}

			remainingSizeWarning = RemainingWarning;
			if (remainingSizeWarning < 5 ||
			    remainingSizeWarning > 95)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The entry's sender is passed on unchanged, so SizeLimitChanged handlers see the entry,
		/// not this widget.
		/// </summary>
		protected void OnEntrySizeLimitChanged(object sender, EventArgs e)
		{
			if (SizeLimitChanged != null)
				SizeLimitChanged(sender, e);
		}

		/// <summary>
		/// The default false locks the four inputs and true unlocks them; labels are untouched.
		/// </summary>
		public void LockControls(bool enable = false)
		{
			entrySizeLimit.Sensitive = enable;
			comboboxSizeUnit.Sensitive = enable;
			spinbuttonRemainingWarning.Sensitive = enable;
			comboboxQuotaExceededAction.Sensitive = enable;
		}

		/// <summary>
		/// Wraps the label's current text in a red Pango span.
		/// </summary>
		public void SetRedAvailableDiskSpace()
		{
			labelAvailableDiskSpace.UseMarkup = true;
			labelAvailableDiskSpace.Markup = $"<span color=\"#FF0000\">{labelAvailableDiskSpace.Text}</span>";
		}
	}
}
