using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using SQLite;
using WELVAVIA.Linux;
using WELVAVIA.X;
using Xunit;

namespace WELVAVIA.Tests
{
	/// <summary>
	/// Preferences, devices, account removal, licence, shop and report links, about, quit, a
	/// missing sync folder at start, and the licence and log timers,
	/// through the calls the program's widgets and timers make, on a fresh account.
	/// </summary>
	public class RemainingJobTests : IDisposable
	{
		/// <summary>
		/// xunit builds a new class instance per test, so every test gets its own server, program
		/// data and account.
		/// </summary>
		private readonly ProgramHome _home;
		/// <summary>
		/// Scratch folders from NewFolder, plus the temporary sync folder one test finds in
		/// data.db; Dispose deletes the ones still present.
		/// </summary>
		private readonly List<string> _folders = new List<string>();

		public RemainingJobTests()
		{
			// GTK must be initialised before any dialog or widget is built; a failed registration
			// fails every test here, in the constructor.
			Gtk.Application.Init();
			_home = new ProgramHome();
			Assert.True(_home.Register("Pia Test", "pia@test.example", "secret1"));
		}

		public void Dispose()
		{
			// The program is stopped and its data removed before the scratch folders go.
			_home.Dispose();
			// Some tests delete their folder themselves, so only folders that still exist are
			// removed.
			_folders.Where(Directory.Exists).ToList().ForEach(f => Directory.Delete(f, true));
		}

		private static AppManager App
		{
			get { return AppManager.Instance; }
		}

		/// <summary>
		/// ConfigPath is read from the current AppManager on each call, so it follows the data
		/// after NewDevice or Restart.
		/// </summary>
		private static string Config(string file)
		{
			return Path.Combine(App.IniData.ConfigPath, file);
		}

		private static string Option(string name)
		{
			using (SQLiteConnection db = new SQLiteConnection(Config("data.db")))
			{
				return db.ExecuteScalar<string>("select Value from Options where Name = ?", name);
			}
		}

		private string NewFolder()
		{
			// The GUID in "N" form keeps names unique between tests; Last is the folder just
			// added.
			_folders.Add(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavia-remaining-" + Guid.NewGuid().ToString("N"))).FullName);
			return _folders.Last();
		}

		/// <summary>
		/// A sync folder on an existing directory, as the New sync folder assistant makes it.
		/// </summary>
		private static bool NewSyncFolder(string name, string folder)
		{
			// A fresh CacheGeneral keeps nothing from an earlier folder; networkCopy holds the new
			// folder's settings, and tests read its ID from there after CreateNetwork.
			App.CacheGeneral = new CacheGeneral();
			App.CacheGeneral.networkCopy = new GuiCacheNetwork(name, string.Empty, NetworkType.Filesharing, NetworkStatus.Ready, true, null, string.Empty, string.Empty, true, Role.Unknown, 0, 0, 10, QuotaSizeLimitExceededAction.WarningOnly);
			return App.CreateNetwork(folder, false, true);
		}

		/// <summary>
		/// Takes the notifications queued for the program's UI timer.
		/// </summary>
		private static List<UserNotification> Notices()
		{
			List<UserNotification> notices = new List<UserNotification>();
			// Reads until the queue returns null, so the notices taken are gone; a later call sees
			// only ones queued since.
			for (UserNotification n = App.GUICache.GetNextUserNotification(); n != null; n = App.GUICache.GetNextUserNotification())
			{
				notices.Add(n);
			}
			return notices;
		}

		private static void Handle(object widget, string handler)
		{
			// GTK handlers take (sender, EventArgs); the handler must be a non-public instance
			// method, else GetMethod returns null and the call throws.
			widget.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(widget, new object[] { null, EventArgs.Empty });
		}

		/// <summary>
		/// The main window's menu handlers use no window state; the window itself is not built, as
		/// its one-second timer would outlive the test.
		/// </summary>
		private static void MenuItem(string handler)
		{
			// GetUninitializedObject runs no constructor, so no widgets and no timer exist; the
			// handler must not read the window's fields.
			Handle(FormatterServices.GetUninitializedObject(typeof(MainWindow)), handler);
		}

		[Fact]
		public void PreferencesAreSavedToDataDbAndGConfAndKeptOverARestart()
		{
			// a cleared proxy port is not saved, and OK still stores the settings after it
			bool popup = !App.IniData.ShowUnreadPopup;
			SettingsDialog dialog = new SettingsDialog();
			dialog.ManualProxyPort = string.Empty;
			dialog.ShowPopupOnChanges = popup;
			Handle(dialog, "OnButtonOkClicked");
			dialog.Destroy();
			// The empty port entry leaves the stored port at 0.
			Assert.Equal(0, App.IniData.ManualProxyPort);
			Assert.Equal(popup, App.IniData.ShowUnreadPopup);
			// One setting goes through the engine into data.db, the other through IniData into
			// gconf.xml; the restart must show both.
			App.P2PProcessor.SetAndSaveSetting("Connections", "3");
			App.IniData.OverAllLogSize = 25;
			// only the English language file ships: German shows its texts
			string quit = L8n.LocalizedString("Key_Exit");
			Assert.True(App.LangIO.SetActiveLanguage("german"));
			Assert.Equal(quit, L8n.LocalizedString("Key_Exit"));
			_home.Restart();
			Assert.Equal("3", Option("Connections"));
			Assert.Equal("3", App.P2PProcessor.Settings["Connections"]);
			XElement entry = XDocument.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welvavia", "gconf.xml")).Root.Elements().Single(e => (string)e.Attribute("key") == "/apps/welvavia/OverAllLogSize");
			Assert.Equal("25", (string)entry.Attribute("value"));
		}

		[Fact]
		public void AnotherDeviceOfTheAccountIsRemoved()
		{
			string first = App.ThisPeer.PeerName;
			// Fresh data on the same server: the account registered by the constructor stays
			// there, and this device signs in to it.
			_home.NewDevice();
			// signing in on a second computer of the same name gives it the next free name
			Assert.True(App.P2PProcessor.CreateUserAccount("pia@test.example", "Pia Test", first + "1", "secret1", true, false));
			App.SavePeerInfo(false, "Pia Test", "pia@test.example");
			Assert.True(ProgramHome.Wait(() => App.P2PConnected));
			App.GetAccountInfo();
			// Sorted, the name with the appended "1" follows the first name it extends.
			Assert.Equal(new[] { first, first + "1" }, App.OwnDevices.Values.Cast<string>().OrderBy(n => n));
			// The second device removes the first one by the ID looked up from its name.
			Assert.True(App.RemovePeerFromServer(App.GetUniquePeerIDFromName(first)));
			App.GetAccountInfo();
			Assert.Equal(new[] { first + "1" }, App.OwnDevices.Values.Cast<string>());
		}

		[Fact]
		public void TheAccountIsRemovedOnlyOnceTheDeviceLeftItsSyncFolders()
		{
			string name = App.ThisPeer.PeerName;
			Assert.True(NewSyncFolder("Shared", NewFolder()));
			// Joining and leaving the folder reach the server asynchronously, hence the waits.
			Assert.True(ProgramHome.Wait(() => App.IsPeerInNetwork(name)));
			Assert.True(App.RemoveNetwork(App.CacheGeneral.networkCopy.ID, true));
			Assert.True(ProgramHome.Wait(() => !App.IsPeerInNetwork(name)));
			App.GetAccountInfo();
			Assert.True(App.RemovePeerFromServer(App.GetUniquePeerIDFromName(name)));
			// Every dialog is closed; the shutting-down message is expected to be the only one.
			List<string> shown = ProgramHome.Answering(d => Gtk.ResponseType.Close, App.TidyUpAccount);
			Assert.Equal(new[] { L8n.LocalizedString("Key_ShuttingDown") }, shown);
			Assert.Contains(Notices(), n => n.Action == UserNotification.ActionType.CloseApp);
			Assert.Equal(string.Empty, Option("Email"));
			Assert.False(System.IO.File.Exists(Config(AppManager.PeerFileName)));
			// the next start finds no account and opens the first-start assistant
			Assert.Equal(0UL, new SNThisPeer(Config(AppManager.PeerFileName)).p2pPeerID);
		}

		[Fact]
		public void FirstStartMakesAFourteenDayTrial()
		{
			Assert.True(App.License.IsTrial);
			Assert.Equal(14, App.License.Length);
			Assert.Equal(14, App.LicenseInfo.DaysLeft());
			Assert.False(App.LicenseInfo.IsExpired());
			Assert.True(System.IO.File.Exists(Config(LicenseInfo.localLicenseFileName)));
		}

		[Fact]
		public void ActivationIsRefusedWithoutALicenceServerAndTheTrialStays()
		{
			byte[] licence = System.IO.File.ReadAllBytes(Config(LicenseInfo.localLicenseFileName));
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			// a closed loopback port: the request reaches no licence server and no name lookup
			WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", 9);
			try
			{
				ErrorIO.ID result = ErrorIO.ID.OK;
				// result starts as OK, so the assert shows ActivateLicense really returned
				// ServerNotConnected.
				List<string> shown = ProgramHome.Answering(d => Gtk.ResponseType.Close, () => result = App.ActivateLicense("ABCD-EFGH-IJKL-MNOP"));
				Assert.Equal(ErrorIO.ID.ServerNotConnected, result);
				Assert.Equal(new[] { L8n.LocalizedString("Key_ServerNotAvailable") }, shown);
			}
			finally
			{
				WebRequest.DefaultWebProxy = proxy;
			}
			Assert.True(App.License.IsTrial);
			Assert.Equal(string.Empty, App.License.LicenseKey);
			// The local licence file is byte for byte what it was before the attempt.
			Assert.Equal(licence, System.IO.File.ReadAllBytes(Config(LicenseInfo.localLicenseFileName)));
		}

		[Fact]
		public void BuyOpensTheShopPageOfTheLanguageFile()
		{
			LicenseActivationWidget widget = new LicenseActivationWidget();
			Assert.Equal(L8n.LocalizedString("Key_URLLicenceInfoButtonBuy"), ProgramHome.Opened(NewFolder(), () => Handle(widget, "OnButtonBuyClicked")));
			widget.Destroy();
		}

		[Fact]
		public void ReportAProblemWritesAMailToSupport()
		{
			// The mailto link is percent-encoded; decoding it lets the subject and body be matched
			// as plain text.
			string mail = Uri.UnescapeDataString(ProgramHome.Opened(NewFolder(), () => MenuItem("OnReportAProblemActionActivated")));
			Assert.StartsWith("mailto:support@vendor.example?subject=WELVAVIA.Linux Problem Report - " + App.ThisPeer.PeerName, mail);
			Assert.Contains("Account: pia@test.example", mail);
		}

		[Fact]
		public void AboutNamesTheProgramAndItsVersion()
		{
			// Answering records an About dialog as its program name and version.
			List<string> shown = ProgramHome.Answering(d => Gtk.ResponseType.Cancel, () => MenuItem("OnDialogInfoActionActivated"));
			Assert.Equal(new[] { "WELVAVIA.Linux " + typeof(MainWindow).Assembly.GetName().Version }, shown);
		}

		[Fact]
		public void QuitLogsOffAndStops()
		{
			Assert.True(ProgramHome.Wait(() => App.P2PConnected));
			App.P2PProcessor.Logoff();
			App.P2PProcessor.Stop();
			Assert.True(ProgramHome.Wait(() => !App.P2PConnected));
			// the process ends here (Environment.Exit): nothing is left to stop when the test ends
			typeof(AppManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}

		[Fact]
		public void AMissingSyncFolderIsChosenAgainAtTheNextStart()
		{
			string folder = NewFolder();
			string moved = NewFolder();
			Assert.True(NewSyncFolder("Projects", folder));
			Directory.Delete(folder);
			// A dialog that is not a file chooser is answered Yes; the chooser is pointed at moved
			// and left open (None) until a later tick sees its Filename equal moved, and only then
			// accepted.
			List<string> shown = ProgramHome.Answering(d =>
			{
				Gtk.FileChooserDialog chooser = d as Gtk.FileChooserDialog;
				if (chooser == null)
				{
					return Gtk.ResponseType.Yes;
				}
				if (chooser.Filename != moved)
				{
					chooser.SetCurrentFolder(moved);
					return Gtk.ResponseType.None;
				}
				return Gtk.ResponseType.Accept;
			}, _home.Restart);
			// The first dialog answered is the one naming the missing folder.
			Assert.Contains(folder, shown[0]);
			using (SQLiteConnection db = new SQLiteConnection(Config("data.db")))
			{
				Assert.Equal(moved, db.ExecuteScalar<string>("select SharePath from Team"));
			}
			// Accepting closed the chooser, and no second one was opened.
			Assert.DoesNotContain(Gtk.Window.ListToplevels(), w => w is Gtk.FileChooserDialog && w.Visible);
		}

		[Fact]
		public void AMissingSyncFolderTheServerWillNotDeleteStaysOnItsTemporaryFolder()
		{
			string folder = NewFolder();
			Assert.True(NewSyncFolder("Projects", folder));
			Directory.Delete(folder);
			// a member without full access may not delete the sync folder for everyone
			lock (_home.Server.Server.Lock)
			{
				// The update has no WHERE clause, so every member row loses its rights.
				_home.Server.Server.Db.Execute("update Member set Rights = 0");
			}
			// DeleteEvent answers each dialog as if its window were closed.
			List<string> shown = ProgramHome.Answering(d => Gtk.ResponseType.DeleteEvent, _home.Restart);
			string temporary;
			using (SQLiteConnection db = new SQLiteConnection(Config("data.db")))
			{
				// SharePath now holds the temporary folder the program fell back to; it is added
				// to _folders so Dispose removes it.
				temporary = db.ExecuteScalar<string>("select SharePath from Team");
			}
			_folders.Add(temporary);
			Assert.Contains(L8n.LocalizedString("Key_LeaveTeamFailed").Replace("#folder#", temporary), shown);
			Assert.True(Directory.Exists(temporary));
			// The server still holds exactly one team, so the folder was not deleted there.
			Assert.Single(_home.Server.Server.Db.Table<SyncServer.Team>());
		}

		[Fact]
		public void LicenceCheckStartsTheTrialAndStopsSyncingOverTheEditionLimit()
		{
			// On a fresh account the check queues StartSyncAdmin, which starts syncing under the
			// trial.
			App.LicenseLogic.CheckLicense();
			Assert.Contains(Notices(), n => n.Action == UserNotification.ActionType.StartSyncAdmin);
			Assert.True(NewSyncFolder("One", NewFolder()));
			Assert.True(NewSyncFolder("Two", NewFolder()));
			// the free edition allows one sync folder
			App.LicenseLogic.Edition = App.LicenseInfo.Editions.Free;
			// The third folder is refused, with a would-exceed notice; the next check finds two
			// folders over the limit of one and stops syncing.
			Assert.False(NewSyncFolder("Three", NewFolder()));
			Assert.Contains(Notices(), n => n.CustomParameter1 == LicenseDialogType.LicenseLimitsWouldExceeded.ToString());
			App.LicenseLogic.CheckLicense();
			Assert.True(App.SyncingStopped);
			Assert.Contains(Notices(), n => n.CustomParameter1 == LicenseDialogType.LicenseLimitsExceeded.ToString());
		}

		[Fact]
		public void AnExpiredLicenceIsReportedOnEveryCheck()
		{
			// ExpiresOn is kept as a yyyyMMddHHmmss string; one day back is already expired.
			App.LicenseInfo.ExpiresOn = DateTime.Now.AddDays(-1).ToString("yyyyMMddHHmmss");
			Assert.True(App.LicenseInfo.IsExpired());
			App.LicenseLogic.CheckLicense();
			Assert.Contains(Notices(), n => n.CustomParameter1 == LicenseDialogType.LicenseIsExpired.ToString());
		}

		[Fact]
		public void LogCleanupRemovesTheOldestLogsPastTheSizeLimit()
		{
			string older = Path.Combine(App.IniData.LogPath, "p2p_20200101.log");
			string newer = Path.Combine(App.IniData.LogPath, "x_guilog_1.snlog");
			// twice a category's share of the total log size
			System.IO.File.WriteAllBytes(older, new byte[App.InfoLog.overAllLogSize / LogIO.logParts * 2]);
			// Backdated two days so it is the oldest log and goes first.
			System.IO.File.SetLastWriteTime(older, DateTime.Now.AddDays(-2));
			// A second file, in the other log name form, is expected to survive the cleanup.
			System.IO.File.WriteAllBytes(newer, new byte[1000000]);
			App.RemoveLogs();
			Assert.False(System.IO.File.Exists(older));
			Assert.True(System.IO.File.Exists(newer));
		}
	}
}
