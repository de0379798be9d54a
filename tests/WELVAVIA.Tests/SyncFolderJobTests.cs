using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SQLite;
using WELVAVIA.Linux;
using WELVAVIA.X;
using Xunit;

namespace WELVAVIA.Tests
{
	/// <summary>
	/// The sync-folder jobs through the calls the assistants, the context menu and the
	/// details view make, with two accounts against the stand-in: Alice owns the folders, Bob is
	/// invited. One program runs at a time, so the other account's data waits beside it.
	/// </summary>
	public class SyncFolderJobTests : IDisposable
	{
		private const string Alice = "alice@test.example";
		private const string Bob = "bob@test.example";
		private readonly ProgramHome _home;
		/// <summary>
		/// Folders made by NewFolder or the folder page, removed in Dispose.
		/// </summary>
		private readonly List<string> _folders = new List<string>();
		/// <summary>
		/// The account whose data lies in ProgramHome.Folder; Become names the folder it sets aside
		/// after it.
		/// </summary>
		private string _running = Alice;

		public SyncFolderJobTests()
		{
			// Widgets and dialogs need GTK initialised before any is built. xUnit makes a new
			// instance for each test, so this runs before each one.
			Gtk.Application.Init();
			_home = new ProgramHome();
			Assert.True(_home.Register("Alice", Alice, "secret1"));
			Assert.True(ProgramHome.Wait(() => App.P2PConnected));
		}

		public void Dispose()
		{
			_home.Dispose();
			// Become sets account data aside beside the program's data as WELVAVIA.<email>; only
			// folders that exist are removed.
			foreach (string folder in _folders.Concat(new[] { ProgramHome.Folder + "." + Alice, ProgramHome.Folder + "." + Bob }).Where(Directory.Exists))
			{
				Directory.Delete(folder, true);
			}
		}

		private static AppManager App
		{
			get { return AppManager.Instance; }
		}

		private static SyncServer.Server Server(ProgramHome home)
		{
			return home.Server.Server;
		}

		private string NewFolder()
		{
			_folders.Add(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavia-folder-" + Guid.NewGuid().ToString("N"))).FullName);
			return _folders.Last();
		}

		private static GuiCacheNetwork Row(string name)
		{
			// Refreshed on each call, so callers polling with Wait see rows that arrive later. The
			// result is null when no row has the name.
			App.UpdateNetworkList();
			return App.TeamTableDataSource.Items.FirstOrDefault(n => n.Name == name);
		}

		/// <summary>
		/// What the New sync folder assistant sets up before its folder page is applied.
		/// </summary>
		private static void NewCacheNetwork(string name)
		{
			// A fresh CacheGeneral clears whatever an earlier assistant left. networkCopy is the
			// folder the assistant builds, here a file-sharing folder in state Ready.
			App.CacheGeneral = new CacheGeneral();
			App.CacheGeneral.networkCopy = new GuiCacheNetwork(name, string.Empty, NetworkType.Filesharing, NetworkStatus.Ready, true, null, string.Empty, string.Empty, true, Role.Unknown, 0, 0, 10, QuotaSizeLimitExceededAction.WarningOnly);
		}

		private GuiCacheNetwork Create(string name)
		{
			NewCacheNetwork(name);
			// The two flags are the folder page's IsFolderInDocuments and IsExistingFolder: not
			// under Documents, and the folder already exists.
			Assert.True(App.CreateNetwork(NewFolder(), false, true));
			return Row(name);
		}

		private static void Invite(GuiCacheNetwork network, string email, Role role)
		{
			// The lists run in parallel, one role per e-mail; the third list stays empty.
			Assert.Equal(ErrorIO.ID.OK, App.InviteUsersToFSNetwork(network.ID, new ArrayList { email }, new ArrayList { role }, new ArrayList()));
		}

		/// <summary>
		/// Sets the running account's data aside and runs the other one's (a fresh device when it
		/// has none yet), as a second computer would.
		/// </summary>
		private void Become(string email)
		{
			// The program must let go of data.db before its folder can be moved.
			ProgramHome.Stop();
			Directory.Move(ProgramHome.Folder, ProgramHome.Folder + "." + _running);
			string kept = ProgramHome.Folder + "." + email;
			if (Directory.Exists(kept))
			{
				// An account seen before gets its data back and starts as after a restart.
				Directory.Move(kept, ProgramHome.Folder);
				_home.Restart();
				// the start's logon (StartSyncAdmin) on a pool thread, as the program's UI timer runs
				// it: run on the test thread it was seen to stall
				System.Threading.Tasks.Task.Run(() => ProgramHome.ProcessUserNotifications());
			}
			else
			{
				_home.NewDevice();
				Assert.True(_home.Register(email.Split('@')[0], email, "secret1"));
			}
			_running = email;
			// Both paths end online, so the steps that follow can reach the server.
			Assert.True(ProgramHome.Wait(() => App.P2PConnected));
		}

		/// <summary>
		/// Alice's folder with Bob invited as a power user; Bob's program runs and shows the row.
		/// </summary>
		private GuiCacheNetwork InvitedBob()
		{
			Invite(Create("Team folder"), Bob, Role.SuperUser);
			Become(Bob);
			// Bob's program learns of the invitation asynchronously, so the row is polled for.
			Assert.True(ProgramHome.Wait(() => Row("Team folder") != null));
			return Row("Team folder");
		}

		/// <summary>
		/// The accept assistant's folder page applied on an empty folder of Bob's.
		/// </summary>
		private string Join(GuiCacheNetwork invited)
		{
			// The folder page's Apply for a join: the invited row becomes the networkCopy, and the
			// flags passed are the same as in Create.
			App.CacheGeneral = new CacheGeneral();
			App.CacheGeneral.networkCopy = invited;
			string folder = NewFolder();
			Assert.True(App.JoinNetwork(folder, false, true));
			return folder;
		}

		/// <summary>
		/// Runs action while the user gives answer to every message the program shows; returns them.
		/// </summary>
		private static List<string> Answering(Gtk.ResponseType answer, Action action)
		{
			// Dialogs other than message dialogs are left open.
			return ProgramHome.Answering(d => d is Gtk.MessageDialog ? answer : Gtk.ResponseType.None, action);
		}

		private static string Text(string key, string network)
		{
			// Fills the placeholders in the localized text so the expected text matches what the
			// dialog shows.
			return L8n.LocalizedString(key).Replace("#NetworkName#", network).Replace("#quot#", "\"");
		}

		/// <summary>
		/// The text of the next licence window the program has queued (ShowLicenseDialog).
		/// </summary>
		private static string LicenceMessage()
		{
			UserNotification next;
			// Queued notifications before the first licence one are taken off and dropped.
			while ((next = App.GUICache.GetNextUserNotification()).Action != UserNotification.ActionType.ShowLicense)
			{
			}
			return next.CustomParameter2;
		}

		private static T Field<T>(object owner, string name)
		{
			// Reads a private instance field declared on the owner's own type, to reach widgets
			// the program keeps private.
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		[Fact]
		public void CreatingASyncFolderMakesItsFolderTeamFileAndRow()
		{
			SyncFoldersWidget list = new SyncFoldersWidget();
			// Invokes the list's private button handler as a click would. The handler opens the
			// assistant, found below as the one visible Gtk.Assistant.
			list.GetType().GetMethod("OnButtonNewSyncFolderClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { null, EventArgs.Empty });
			Gtk.Assistant assistant = Gtk.Window.ListToplevels().OfType<Gtk.Assistant>().Single(a => a.Visible);
			NewSyncFolder1Widget namePage = (NewSyncFolder1Widget)assistant.GetNthPage(0);
			namePage.SyncFolderName = " ab ";
			// A name of " ab " must leave the page incomplete.
			Assert.False(assistant.GetPageComplete(namePage));
			string name = "Projects " + Guid.NewGuid().ToString("N").Substring(0, 6);
			namePage.SyncFolderName = name;
			Assert.True(assistant.GetPageComplete(namePage));
			// The assistant is closed; the folder page is then built on its own, with the state
			// the assistant would have set.
			assistant.Destroy();

			// the folder page with its default choice, a new folder under Documents
			NewCacheNetwork(name);
			NewSyncFolder2Widget folderPage = new NewSyncFolder2Widget();
			// With nothing chosen, the page accepts its default, a new folder under the default
			// path. That folder is recorded so Dispose removes it.
			Assert.True(folderPage.CheckSelectedFolder());
			_folders.Add(folderPage.FolderPath);
			Assert.Equal(Path.Combine(App.GetDefaultFSFoldersPath(), name), folderPage.FolderPath);
			Assert.True(App.CreateNetwork(folderPage.FolderPath, folderPage.IsFolderInDocuments, folderPage.IsExistingFolder));

			Assert.True(Directory.Exists(folderPage.FolderPath));
			GuiCacheNetwork row = Row(name);
			Assert.Equal(NetworkStatus.Ready, row.Status);
			// The created folder has a private team file named after the row's ID, and the
			// server's one team is named name_ID.
			Assert.True(System.IO.File.Exists(Path.Combine(App.IniData.ConfigPath, "FSNetworkPrivate " + row.ID + ".xml")));
			Assert.Equal(name + "_" + row.ID, Server(_home).Db.Table<SyncServer.Team>().Single().Name);
		}

		[Fact]
		public void AFolderAlreadySynchronisedOrNotAllowedIsRefusedWithItsMessage()
		{
			GuiCacheNetwork synced = Create("Synced");
			NewCacheNetwork("Second");
			NewSyncFolder2Widget folderPage = new NewSyncFolder2Widget();
			// Choosing Existing folder makes the page read the path from its entry.
			Field<Gtk.RadioButton>(folderPage, "radiobuttonExistingFolder").Active = true;
			Gtk.Assistant assistant = new Gtk.Assistant();
			// Two refused choices: a folder inside an already synchronised one, and the file
			// system root.
			foreach (string path in new[] { Path.Combine(synced.FSPath, "inside"), "/" })
			{
				Directory.CreateDirectory(path);
				Field<Gtk.Entry>(folderPage, "entryExistingFolder").Text = path;
				// Starts true so the assertion shows that CheckSelectedFolder itself returned
				// false.
				bool accepted = true;
				List<string> shown = Answering(Gtk.ResponseType.Close, () => accepted = folderPage.CheckSelectedFolder(assistant));
				Assert.False(accepted);
				// Each refusal shows exactly one message: the invalid-path text for the root, and
				// the already-watched error for the nested folder.
				Assert.Equal(path == "/" ? L8n.LocalizedString("Key_InvalidFSPath") : ErrorIO.GetErrorTxt(ErrorIO.ID.FolderAlreadyWatched), shown.Single());
			}
			assistant.Destroy();
		}

		[Fact]
		public void AnInvitationFromTheDetailsViewShowsAsPendingAndReachesTheInvitee()
		{
			GuiCacheNetwork network = Create("Team folder");
			// the details view's check before anything is sent (Key_InvalidEmailAddress)
			Assert.False(Utilities.IsEmailAddress("bob@test"));
			Invite(network, Bob, Role.SuperUser);
			// The server now holds one invitation, for Bob.
			Assert.Equal(Bob, Server(_home).Db.Table<SyncServer.Invite>().Single().Email);
			App.UpdateMemberList(network.ID);
			// Before Bob accepts, the owner's member list shows him as invited by e-mail.
			Assert.Contains(App.MemberTableDataSource.Items, m => m.Invited && m.InvitedEmail == Bob);

			// Bob has no data yet, so Become registers him on a fresh device.
			Become(Bob);
			Assert.True(ProgramHome.Wait(() => Row("Team folder") != null));
			GuiCacheNetwork invited = Row("Team folder");
			Assert.Equal(NetworkStatus.Invited, invited.Status);
			// InvitedFrom holds the inviter's registered name, not her e-mail.
			Assert.Equal("Alice", invited.InvitedFrom);
		}

		[Fact]
		public void AcceptingTheInvitationJoinsTheFolder()
		{
			GuiCacheNetwork invited = InvitedBob();
			// the context menu's checks before the assistant opens
			Assert.True(App.P2PProcessor.ServerAvailable && App.CheckLicenseRestrictions(invited));
			string folder = Join(invited);
			GuiCacheNetwork row = Row("Team folder");
			Assert.Equal(NetworkStatus.Ready, row.Status);
			Assert.Equal(folder, row.FSPath);
			Assert.True(System.IO.File.Exists(Path.Combine(App.IniData.ConfigPath, "FSNetworkPrivate " + row.ID + ".xml")));
			// After the join, the server has two members and no open invitation.
			Assert.Equal(2, Server(_home).Db.Table<SyncServer.Member>().Count());
			Assert.Empty(Server(_home).Db.Table<SyncServer.Invite>());
		}

		[Fact]
		public void DecliningTheInvitationAsksAndTellsTheInviter()
		{
			GuiCacheNetwork invited = InvitedBob();
			// For an invited folder, RemoveNetwork asks the decline question; Yes declines it.
			List<string> shown = Answering(Gtk.ResponseType.Yes, () => App.RemoveNetwork(invited.Name, invited.ID, invited.Type, false));
			Assert.Equal(new[] { L8n.LocalizedString("Key_DeclineSFolderInvite") }, shown);
			Assert.Null(Row("Team folder"));
			Assert.Empty(Server(_home).Db.Table<SyncServer.Invite>());
			long alice = Server(_home).DevicesOf(Alice).Single().Id;
			// Alice's program is not running, so the rejection stays on the server as pending XML
			// for her device.
			Assert.Contains(Server(_home).Db.Table<SyncServer.Pending>().Where(p => p.DeviceId == alice).ToList(), p => p.Xml.StartsWith("<INVITE_REJECTED"));
		}

		[Fact]
		public void TheDetailsViewListsMembersWithRoleDeviceAndOnlineState()
		{
			Join(InvitedBob());
			App.UpdateMemberList(Row("Team folder").ID);
			List<GuiCacheNetworkPeer> members = App.MemberTableDataSource.Items.OrderBy(m => m.UserEmail).ToList();
			Assert.Equal(new[] { Alice, Bob }, members.Select(m => m.UserEmail));
			Assert.Equal(new[] { Role.Owner, Role.SuperUser }, members.Select(m => m.Role).ToArray());
			// Both programs run on this machine, so both members carry the same device name.
			Assert.Equal(new[] { Utilities.GetDeviceName(), Utilities.GetDeviceName() }, members.Select(m => m.PeerName));
			// Alice's program is not running
			Assert.Equal(new[] { false, true }, members.Select(m => m.OnlineState));
		}

		[Fact]
		public void AMemberIsRemovedAndAPendingInvitationWithdrawnAfterTheirQuestions()
		{
			Join(InvitedBob());
			Become(Alice);
			GuiCacheNetwork network = Row("Team folder");
			// Alice's program needs time to learn of Bob's membership, so the list is refreshed
			// until he appears.
			Assert.True(ProgramHome.Wait(() => { App.UpdateMemberList(network.ID); return App.MemberTableDataSource.Items.Any(m => m.UserEmail == Bob); }));
			GuiCacheNetworkPeer bob = App.MemberTableDataSource.Items.Single(m => m.UserEmail == Bob);
			// One question answered Yes removes Bob, leaving Alice as the only member.
			List<string> shown = Answering(Gtk.ResponseType.Yes, () => Assert.True(App.RemovePeerFromNetwork(network.ID, bob.InvitedEmail, bob.PeerName, bob.PeerID, false)));
			Assert.Single(shown);
			Assert.Single(Server(_home).Db.Table<SyncServer.Member>());

			// Carol has no account; the invitation only waits on the server.
			Invite(network, "carol@test.example", Role.Guest);
			Assert.True(App.RemoveSentInvitation(network.ID, "carol@test.example"));
			Assert.Empty(Server(_home).Db.Table<SyncServer.Invite>());
			// nothing left to withdraw: the details view shows Key_SentInvitationCouldNotBeDeleted
			Assert.False(App.RemoveSentInvitation(network.ID, "carol@test.example"));

			// removing the last manager asks before the folder goes for all
			App.UpdateMemberList(network.ID);
			GuiCacheNetworkPeer alice = App.MemberTableDataSource.Items.Single(m => m.UserEmail == Alice);
			// Answering No keeps Alice: RemovePeerFromNetwork returns false, and only the
			// last-manager question is shown.
			shown = Answering(Gtk.ResponseType.No, () => Assert.False(App.RemovePeerFromNetwork(network.ID, alice.InvitedEmail, alice.PeerName, alice.PeerID, false)));
			Assert.Equal(new[] { Text("Key_LastManagerForSFolderDelete", network.Name) }, shown);
		}

		[Fact]
		public void APowerUserLeavesAndTheOwnerDeletesForAll()
		{
			Join(InvitedBob());
			GuiCacheNetwork network = Row("Team folder");
			// closing the question (Escape) answers No
			Answering(Gtk.ResponseType.DeleteEvent, () => App.RemoveNetwork(network.Name, network.ID, network.Type, false));
			// No was given, so both members stay.
			Assert.Equal(2, Server(_home).Db.Table<SyncServer.Member>().Count());
			List<string> shown = Answering(Gtk.ResponseType.Yes, () => App.RemoveNetwork(network.Name, network.ID, network.Type, false));
			// A power user is asked to leave, not to delete the folder for all.
			Assert.Equal(new[] { Text("Key_LeaveSFolder", network.Name) }, shown);
			Assert.True(ProgramHome.Wait(() => Row("Team folder") == null));
			Assert.Single(Server(_home).Db.Table<SyncServer.Member>());

			// Alice's data was set aside by Become in InvitedBob, so her program restarts on it.
			Become(Alice);
			network = Row("Team folder");
			Answering(Gtk.ResponseType.DeleteEvent, () => App.RemoveNetwork(network.Name, network.ID, network.Type, false));
			// Closing the question again leaves the team on the server.
			Assert.Single(Server(_home).Db.Table<SyncServer.Team>());
			shown = Answering(Gtk.ResponseType.Yes, () => App.RemoveNetwork(network.Name, network.ID, network.Type, false));
			Assert.Equal(new[] { Text("Key_DeleteSFolderConfirm", network.Name) }, shown);
			Assert.True(ProgramHome.Wait(() => Row("Team folder") == null));
			// Yes deletes the folder for everyone, so the server's team table ends empty.
			Assert.Empty(Server(_home).Db.Table<SyncServer.Team>());
		}

		[Fact]
		public void OpenFolderHandsTheFolderToTheDesktopOpener()
		{
			GuiCacheNetwork network = Create("Opened");
			SyncFolderDetailsWidget details = new SyncFolderDetailsWidget();
			details.SyncFolder = network;
			Assert.Equal("file://" + network.FSPath, ProgramHome.Opened(NewFolder(), () => Field<Gtk.LinkButton>(details, "_buttonSyncFolderLink").Click()));
		}

		[Fact]
		public void MarkUnreadAndReadChangeEveryFileAndTheRow()
		{
			NewCacheNetwork("Notes");
			string folder = NewFolder();
			System.IO.File.WriteAllText(Path.Combine(folder, "notes.txt"), "hello");
			Assert.True(App.CreateNetwork(folder, false, true));
			GuiCacheNetwork network = Row("Notes");
			// Counts rows in the program's own database, opening data.db beside the running
			// engine.
			Func<string, long> files = where =>
			{
				using (SQLiteConnection db = new SQLiteConnection(Path.Combine(App.IniData.ConfigPath, "data.db")))
				{
					return db.ExecuteScalar<long>("select count(*) from File where " + where);
				}
			};
			// The engine's scan of notes.txt takes time; the file must then be recorded as read.
			Assert.True(ProgramHome.Wait(() => files("Unread = 0") == 1));
			Assert.True(App.MarkUnread(network.ID));
			// The file table changes at once, but the row's flag follows later and is polled.
			Assert.Equal(1, files("Unread = 1"));
			Assert.True(ProgramHome.Wait(() => Row("Notes").Unread));
			Assert.True(App.MarkRead(network.ID));
			Assert.Equal(0, files("Unread = 1"));
			Assert.True(ProgramHome.Wait(() => !Row("Notes").Unread));
		}

		[Fact]
		public void TheSizeLimitIsShownAsSetWhenTheFolderWasMade()
		{
			// the limit page's Apply: 500 MB, warn at 20 % left, move new files to the recycle bin
			NewCacheNetwork("Limited");
			// 500 MB in bytes: 500 × 1024 × 1024 = 524288000.
			App.CacheGeneral.networkCopy.QuotaSize = 500L * 1024 * 1024;
			App.CacheGeneral.networkCopy.QuotaWarningLimit = 20;
			App.CacheGeneral.networkCopy.QuotaSizeExceededAction = QuotaSizeLimitExceededAction.MoveFile;
			// Marks the limit page as checked, as its Apply does, so CreateNetwork takes the limit
			// with the folder.
			App.CacheGeneral.curQuotaTask = QuotaTask.ValidationComplete;
			Assert.True(App.CreateNetwork(NewFolder(), false, true));
			Assert.Equal(500L * 1024 * 1024, Server(_home).Db.Table<SyncServer.Team>().Single().SizeLimit);

			// the context menu's View size limit
			App.CacheGeneral = new CacheGeneral();
			App.CacheGeneral.networkCopy = Row("Limited");
			// The context menu measures the folder's current size before the dialog opens.
			App.CacheGeneral.networkCopy.CurrentSFolderSize = DiskData.GetCurrentDirectorySize(App.CacheGeneral.networkCopy.FSPath);
			LimitSizeDialog dialog = new LimitSizeDialog();
			dialog.Mode = LimitSizeDialog.ViewMode.View;
			NewSyncFolder3Widget shown = Field<NewSyncFolder3Widget>(dialog, "limitSizeWidget");
			// 524288000 bytes shows as the text "500" in unit 0, with warning 20 and action index
			// 1 for MoveFile.
			Assert.Equal(new object[] { "500", 0, 20, 1 }, new object[] { shown.SizeLimit, shown.SizeUnit, shown.RemainingWarning, shown.QuotaExceededAction });
			dialog.Destroy();
		}

		[Fact]
		public void OnlyOwnersAndAdministratorsMayDeleteAFolderOrRemoveMembers()
		{
			Role[] managers = { Role.Administrator, Role.StaticAdministrator, Role.Owner };
			// Every role value from 0 below Role.Number is checked; FSPermissions is indexed by
			// that value.
			foreach (Role role in Enum.GetValues(typeof(Role)).Cast<Role>().Where(r => r >= 0 && r < Role.Number))
			{
				FSNetworkPermissions rights = App.FSPermissions[(int)role];
				// Deleting, inviting and uninviting all hold for managers and none holds for any
				// other role.
				Assert.Equal(managers.Contains(role), rights.DeleteNetworkAllowed && rights.UninviteAllowed && rights.InviteAllowed);
				Assert.Equal(role != Role.Guest, rights.AddAllowed);
				Assert.Equal(role != Role.Guest && role != Role.User, rights.DeleteAllowed);
			}
		}

		[Fact]
		public void TheLicenceLimitsFoldersAndMembersBeforeAJoin()
		{
			GuiCacheNetwork invited = InvitedBob();
			// The three editions differ only in their last two arguments. The first is refused for
			// folders, the second for members, and the third is accepted.
			App.LicenseLogic.Edition = new SNEdition(EditionType.Business, DurationType.Perpetual, "Business", -1, 0, 0, 0, 1, 5, 0);
			Assert.False(App.CheckLicenseRestrictions(invited));
			// Only the text before the first # is compared, since the message's placeholders are
			// filled.
			Assert.StartsWith(L8n.LocalizedString("Key_LicenseWarningFSNetworksExceeded").Split('#')[0], LicenceMessage());
			// the invitation itself counts as a folder; Alice is already the one member allowed
			App.LicenseLogic.Edition = new SNEdition(EditionType.Business, DurationType.Perpetual, "Business", -1, 0, 0, 0, 1, 1, 2);
			Assert.False(App.CheckLicenseRestrictions(invited));
			// Both numbers are 1: the allowed count and the count already reached.
			Assert.Equal(L8n.LocalizedString("Key_LicenseWarningFSPeersExceeded").Replace("#maxNumber#", "1").Replace("#existingNumber#", "1"), LicenceMessage());
			App.LicenseLogic.Edition = new SNEdition(EditionType.Business, DurationType.Perpetual, "Business", -1, 0, 0, 0, 1, 2, 2);
			// Two allowed members leave room for Bob, so the join may go ahead.
			Assert.True(App.CheckLicenseRestrictions(invited));
		}
	}
}
