// Stand-in for appindicator-sharp (namespace AppIndicator), which Debian no longer ships. It hands
// on to Debian's ayatana-appindicator-sharp (namespace AyatanaAppIndicator, package
// libayatana-appindicator0.1-cil), whose enums have the same members in the same order.
namespace AppIndicator
{
	public enum Category
	{
		ApplicationStatus,
		Communications,
		SystemServices,
		Hardware,
		Other
	}

	public enum Status
	{
		Passive,
		Active,
		Attention
	}

	/// <summary>
	/// The tray icon with its menu.
	/// </summary>
	public class ApplicationIndicator
	{
		private AyatanaAppIndicator.ApplicationIndicator indicator;

		/// <summary>
		/// iconName names an icon file (without extension) in iconThemePath or the icon theme.
		/// </summary>
		public ApplicationIndicator(string id, string iconName, Category category, string iconThemePath)
		{
			indicator = new AyatanaAppIndicator.ApplicationIndicator(id, iconName, (AyatanaAppIndicator.AppIndicatorCategory)category, iconThemePath);
		}

		public string IconName
		{
			get { return indicator.IconName; }
			set { indicator.IconName = value; }
		}

		public Gtk.Menu Menu
		{
			get { return indicator.Menu; }
			set { indicator.Menu = value; }
		}

		public Status Status
		{
			get { return (Status)indicator.AppIndicatorStatus; }
			set { indicator.AppIndicatorStatus = (AyatanaAppIndicator.AppIndicatorStatus)value; }
		}
	}
}
