using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SyncServer;
using WELVAVIA.Linux;
using WELVAVIA.X;
using Xunit;

namespace WELVAVIA.Tests
{
	/// <summary>
	/// Two members of one sync folder: Alice's program runs as a second process (the built
	/// WELVAVIA.Linux.exe with its own HOME), Bob's in this process through ProgramHome. Alice
	/// made "Project" (Bob a power user) and "Readonly" (Bob a guest); both joined and in sync.
	/// </summary>
	public sealed class FileSyncPair : IDisposable
	{
		public const string Alice = "alice@sync.example";
		public const string Bob = "bob@sync.example";
		public readonly ProgramHome Home;
		/// <summary>
		/// Field initializers run before the constructor body, so all five temporary folders exist
		/// before anything is shared; Dispose deletes them recursively.
		/// </summary>
		public readonly string AliceHome = NewFolder();
		public readonly string AliceProject = NewFolder();
		public readonly string AliceReadonly = NewFolder();
		public readonly string BobProject = NewFolder();
		public readonly string BobReadonly = NewFolder();
		/// <summary>
		/// The child process; StartAlice replaces it on every restart.
		/// </summary>
		private Process _alice;

		public FileSyncPair()
		{
			// GTK is initialised before any dialog or event loop is used; Wait and Dialogs pump
			// its events.
			Gtk.Application.Init();
			Home = new ProgramHome();
			Assert.True(Home.Register("Alice", Alice, "secret1"));
			Assert.True(ProgramHome.Wait(() => App.P2PConnected));
			System.IO.File.WriteAllText(Path.Combine(AliceProject, "a.txt"), "hello");
			Directory.CreateDirectory(Path.Combine(AliceProject, "sub"));
			// Random is seeded by its size, so these 600000 bytes are the same on every run; the
			// diff tests use this file.
			System.IO.File.WriteAllBytes(Path.Combine(AliceProject, "sub", "big.bin"), Random(600000));
			System.IO.File.WriteAllText(Path.Combine(AliceReadonly, "doc.txt"), "the owner's text");
			Share("Project", AliceProject, Role.SuperUser);
			Share("Readonly", AliceReadonly, Role.Guest);
			// Three files are expected: a.txt and sub/big.bin in Project and doc.txt in Readonly;
			// folder records are not counted.
			Assert.True(ProgramHome.Wait(() => Items().Count(i => !i.IsFolder) == 3));

			// Alice's data moves to her own HOME, where her program runs from now on
			// (a stopped engine is dropped: a second Logoff would wait for its ended event thread)
			App.P2PProcessor.Logoff();
			App.P2PProcessor.Stop();
			typeof(AppManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			// The data lands in AliceHome/WELVAVIA, where the child started with HOME=AliceHome
			// reads it, and ProgramHome.Folder is free again for Bob's new device.
			Directory.Move(ProgramHome.Folder, Path.Combine(AliceHome, "WELVAVIA"));
			// the engine's log writer stays open on the moved file until it is stopped
			Logger.Stop();
			Logger.Start();
			// Alice is started before Bob registers, and StartAlice only returns once the server
			// holds her session.
			StartAlice();
			Home.NewDevice();
			Assert.True(Home.Register("Bob", Bob, "secret1"));
			Join("Project", BobProject);
			Join("Readonly", BobReadonly);
			// Up to 60 s for both folders' files to arrive byte for byte on Bob's side.
			Assert.True(Wait(() => Same("a.txt") && Same(Path.Combine("sub", "big.bin")) && Same(AliceReadonly, BobReadonly, "doc.txt"), 60));
		}

		public static AppManager App
		{
			get { return AppManager.Instance; }
		}

		public Server Server
		{
			get { return Home.Server.Server; }
		}

		public long AliceId
		{
			// Single throws unless the account has exactly one device.
			get { return Server.DevicesOf(Alice).Single().Id; }
		}

		public void StartAlice()
		{
			// the exe built beside this assembly: tests/WELVAVIA.Tests/bin/<configuration>/net48
			string bin = Path.GetDirectoryName(typeof(FileSyncPair).Assembly.Location);
			// From bin = <root>/tests/WELVAVIA.Tests/bin/Debug/net48, the five ".." reach <root>,
			// and GetFileName of bin's parent gives "Debug", so the path becomes
			// <root>/build/WELVAVIA.Linux/bin/Debug/net48/WELVAVIA.Linux.exe.
			string exe = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "..", "build", "WELVAVIA.Linux", "bin", Path.GetFileName(Path.GetDirectoryName(bin)), "net48", "WELVAVIA.Linux.exe"));
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			// The child's HOME decides where its program data and log are looked for.
			start.EnvironmentVariables["HOME"] = AliceHome;
			_alice = Process.Start(start);
			// Both redirected streams are read asynchronously so the child never blocks on a full
			// output pipe.
			_alice.BeginOutputReadLine();
			_alice.BeginErrorReadLine();
			// Started means the server holds a session for Alice's device, read under Server.Lock,
			// within 60 s.
			Assert.True(ProgramHome.Wait(() => Locked(() => Server.Session(AliceId) != null), 60));
		}

		public void StopAlice()
		{
			_alice.Kill();
			_alice.WaitForExit();
			// Kill alone is not enough: the wait lasts until the server has also dropped her
			// session.
			Assert.True(ProgramHome.Wait(() => Locked(() => Server.Session(AliceId) == null)));
		}

		/// <summary>
		/// Both programs online, Bob seeing Alice online and directly reachable.
		/// </summary>
		public void Ready()
		{
			// Runs before each test and undoes what an earlier test left: a stopped child or a
			// logged-off Bob.
			if (_alice.HasExited)
			{
				StartAlice();
			}
			if (!App.P2PConnected)
			{
				App.P2PProcessor.Login();
			}
			// A Direct connection is required, so a test that pushes an unreachable port must
			// restore it for later tests.
			Assert.True(Wait(() => App.P2PConnected && App.P2PProcessor.GetPeer((ulong)AliceId) != null
				&& App.P2PProcessor.GetPeer((ulong)AliceId).Online && App.P2PProcessor.GetPeer((ulong)AliceId).ConnectionType == PeerConnectionType.Direct, 60));
		}

		/// <summary>
		/// Server tables are also used by its connection threads, so reads go under Server.Lock;
		/// callers with nothing to return pass a lambda that returns 0.
		/// </summary>
		public T Locked<T>(Func<T> read)
		{
			lock (Server.Lock)
			{
				return read();
			}
		}

		public List<Item> Items()
		{
			// Deleted records are left out, so a null Item means the record was never made or is
			// deleted.
			return Locked(() => Server.Db.Table<Item>().Where(i => !i.Deleted).ToList());
		}

		public Item Item(string name)
		{
			// Items spans every team, so names such as "/sub/big.bin" are folder-relative with '/'
			// and SingleOrDefault throws if two live records in different folders share one.
			return Items().SingleOrDefault(i => i.Filename == name);
		}

		public bool Same(string relative)
		{
			return Same(AliceProject, BobProject, relative);
		}

		public static bool Same(string folder1, string folder2, string relative)
		{
			string one = Path.Combine(folder1, relative), two = Path.Combine(folder2, relative);
			// False when either copy is missing; otherwise every byte is compared.
			return System.IO.File.Exists(one) && System.IO.File.Exists(two) && System.IO.File.ReadAllBytes(one).SequenceEqual(System.IO.File.ReadAllBytes(two));
		}

		/// <summary>
		/// Waits as ProgramHome.Wait does while the GTK loop runs, as it does under the window.
		/// </summary>
		public static bool Wait(Func<bool> condition, int seconds = 60)
		{
			// Each poll first runs all pending GTK events, so GLib timers and idle handlers, such
			// as the one Dialogs adds, get to run.
			return ProgramHome.Wait(() =>
			{
				while (Gtk.Application.EventsPending())
				{
					Gtk.Application.RunIteration();
				}
				return condition();
			}, seconds);
		}

		/// <summary>
		/// The engine's own record of what it did (its log in $HOME/WELVAVIA/log).
		/// </summary>
		public static string Log()
		{
			// Reads Bob's log, since ProgramHome.Folder is his after the move; files are taken in
			// name order and opened with FileShare.ReadWrite because the engine keeps its writer
			// open.
			return string.Concat(Directory.GetFiles(Path.Combine(ProgramHome.Folder, "log"), "p2p_*.log").OrderBy(f => f).Select(f =>
			{
				using (StreamReader reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					return reader.ReadToEnd();
				}
			}));
		}

		public static byte[] Random(int size)
		{
			byte[] data = new byte[size];
			// Seeding with size makes equal sizes give equal bytes, e.g. every Random(777) call
			// returns the same 777 bytes.
			new System.Random(size).NextBytes(data);
			return data;
		}

		public static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavia-sync-" + Guid.NewGuid().ToString("N"))).FullName;
		}

		public static GuiCacheNetwork Row(string name)
		{
			// The list is refreshed first; null means no row of that name yet, which Join waits
			// out for an invitation.
			App.UpdateNetworkList();
			return App.TeamTableDataSource.Items.FirstOrDefault(n => n.Name == name);
		}

		/// <summary>
		/// The New sync folder assistant on an existing folder, with one invitation.
		/// </summary>
		public static void Share(string name, string folder, Role role, long sizeLimit = 0, QuotaSizeLimitExceededAction action = QuotaSizeLimitExceededAction.WarningOnly)
		{
			// A fresh CacheGeneral keeps values of an earlier assistant run from carrying over.
			App.CacheGeneral = new CacheGeneral();
			App.CacheGeneral.networkCopy = new GuiCacheNetwork(name, string.Empty, NetworkType.Filesharing, NetworkStatus.Ready, true, null, string.Empty, string.Empty, true, Role.Unknown, 0, 0, 10, action);
			if (sizeLimit > 0)
			{
				// Set only when sizeLimit is positive; 0 leaves the folder without a quota.
				App.CacheGeneral.networkCopy.QuotaSize = sizeLimit;
				App.CacheGeneral.curQuotaTask = QuotaTask.ValidationComplete;
			}
			Assert.True(App.CreateNetwork(folder, false, true));
			// Role.Unknown creates the folder with no invitation, as the size-limit test does for
			// a folder of Bob's own.
			if (role != Role.Unknown)
			{
				Assert.Equal(ErrorIO.ID.OK, App.InviteUsersToFSNetwork(Row(name).ID, new ArrayList { Bob }, new ArrayList { role }, new ArrayList()));
			}
		}

		/// <summary>
		/// The accept assistant's folder page applied on an empty folder.
		/// </summary>
		private static void Join(string name, string folder)
		{
			// Bob's row for the folder appears only once the invitation has reached him.
			Assert.True(Wait(() => Row(name) != null));
			App.CacheGeneral = new CacheGeneral();
			App.CacheGeneral.networkCopy = Row(name);
			Assert.True(App.JoinNetwork(folder, false, true));
		}

		public void Dispose()
		{
			// Kills the child only if it still runs, as a test may have stopped it already.
			if (!_alice.HasExited)
			{
				_alice.Kill();
			}
			Home.Dispose();
			foreach (string folder in new[] { AliceHome, AliceProject, AliceReadonly, BobProject, BobReadonly })
			{
				Directory.Delete(folder, true);
			}
		}
	}

	/// <summary>
	/// The file-sync jobs (changes sent and pulled, the relay, store-and-forward, the transfer status, the unpermitted-change and size-limit dialogs) between the two members
	/// of FileSyncPair, and the rules the transfers rest on.
	/// </summary>
	public class FileSyncJobTests : IClassFixture<FileSyncPair>
	{
		private readonly FileSyncPair _pair;

		public FileSyncJobTests(FileSyncPair pair)
		{
			_pair = pair;
			// xUnit builds a new instance for each test, so Ready runs before every one.
			_pair.Ready();
		}

		private static AppManager App
		{
			get { return AppManager.Instance; }
		}

		private static string Md5(string path)
		{
			using (MD5 md5 = MD5.Create())
			{
				// Lower-case hex without dashes, the form compared with Item.CheckSum.
				return BitConverter.ToString(md5.ComputeHash(System.IO.File.ReadAllBytes(path))).Replace("-", string.Empty).ToLower();
			}
		}

		private static int Diffs(long fileId)
		{
			// Each such log line is one diff Bob received for that file, so tests compare the
			// count before and after a change.
			return Regex.Matches(FileSyncPair.Log(), "Got SYNC_RESPONSE64, file is " + fileId + ",").Count;
		}

		private static T Field<T>(object owner, string name)
		{
			// Reads a private instance field by reflection; a missing name gives a null FieldInfo
			// and throws.
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		/// <summary>
		/// Runs MainClass's notification pump until done holds for the texts of the
		/// unpermitted-operation dialogs it showed, pressing each dialog's button; returns them.
		/// </summary>
		private static List<string> Dialogs(Func<List<string>, bool> done)
		{
			Type main = typeof(AppManager).Assembly.GetType("WELVAVIA.Linux.MainClass");
			FieldInfo window = main.GetField("_unpermittedOperationWindow", BindingFlags.NonPublic | BindingFlags.Static);
			// The main window's unpermitted-operation dialog is created here when no window exists
			// yet in this process.
			if (window.GetValue(null) == null)
			{
				window.SetValue(null, new UnpermittedOperationDialog());
			}
			List<string> texts = new List<string>();
			// Every 100 ms, each visible dialog's label text is recorded and its button pressed;
			// returning true keeps the timer running.
			uint timer = GLib.Timeout.Add(100, () =>
			{
				foreach (UnpermittedOperationDialog dialog in Gtk.Window.ListToplevels().OfType<UnpermittedOperationDialog>().Where(d => d.Visible))
				{
					texts.Add(Field<Gtk.Label>(dialog, "labelOperation").Text);
					Field<Gtk.Button>(dialog, "buttonAction").Click();
				}
				return true;
			});
			try
			{
				// The result of Wait is ignored: whatever texts were collected are returned and
				// the caller asserts on them.
				FileSyncPair.Wait(() =>
				{
					ProgramHome.ProcessUserNotifications();
					return done(texts);
				});
			}
			finally
			{
				// The timer is removed even when the wait throws, so it cannot press buttons in
				// later tests.
				GLib.Source.Remove(timer);
			}
			return texts;
		}

		[Fact]
		public void AddsChangesMovesAndDeletesInASubFolderAreReportedToTheServer()
		{
			string file = Path.Combine(_pair.BobProject, "notes", "new.txt");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			System.IO.File.WriteAllText(file, "first");
			// The file's parent folder gets a record of its own too.
			Assert.True(ProgramHome.Wait(() => _pair.Item("/notes/new.txt") != null && _pair.Item("/notes") != null));
			Item added = _pair.Item("/notes/new.txt");
			// Version 1, 5 bytes ("first"), the file's MD5 and Bob's device as creator.
			Assert.Equal(new object[] { 1L, 5L, Md5(file), _pair.Server.DevicesOf(FileSyncPair.Bob).Single().Id }, new object[] { added.Version, added.FileSize, added.CheckSum, added.CreatorId });

			System.IO.File.WriteAllText(file, "second text");
			// Rewriting the file raises the server's version to 2.
			Assert.True(ProgramHome.Wait(() => _pair.Item("/notes/new.txt").Version == 2));
			Assert.Equal(Md5(file), _pair.Item("/notes/new.txt").CheckSum);
			Assert.True(FileSyncPair.Wait(() => FileSyncPair.Same(_pair.AliceProject, _pair.BobProject, Path.Combine("notes", "new.txt"))));

			// moved to another folder: the same record under its new name
			System.IO.File.Move(file, Path.Combine(_pair.BobProject, "sub", "new.txt"));
			Assert.True(ProgramHome.Wait(() => _pair.Item("/sub/new.txt") != null && _pair.Item("/notes/new.txt") == null));
			// A move keeps the record's Id and changes only its name.
			Assert.Equal(added.Id, _pair.Item("/sub/new.txt").Id);

			System.IO.File.Delete(Path.Combine(_pair.BobProject, "sub", "new.txt"));
			Assert.True(ProgramHome.Wait(() => _pair.Item("/sub/new.txt") == null));

			// a folder deleted with a folder and a file in it goes to the server as that folder alone
			string deep = Path.Combine(_pair.BobProject, "notes", "inner", "deep.txt");
			Directory.CreateDirectory(Path.GetDirectoryName(deep));
			System.IO.File.WriteAllText(deep, "deep");
			Assert.True(ProgramHome.Wait(() => _pair.Item("/notes/inner/deep.txt") != null));
			Directory.Delete(Path.Combine(_pair.BobProject, "notes"), true);
			Assert.True(ProgramHome.Wait(() => _pair.Item("/notes") == null && _pair.Item("/notes/inner") == null && _pair.Item("/notes/inner/deep.txt") == null));
			// Three seconds with no "Server failed to delete folder" in the log; the Wait is
			// expected to time out.
			Assert.False(ProgramHome.Wait(() => FileSyncPair.Log().Contains("Server failed to delete folder"), 3));
		}

		[Fact]
		public void TheOtherMemberPullsAddsChangesAsDiffRenamesAndDeletes()
		{
			string added = Path.Combine("sub", "added.bin");
			System.IO.File.WriteAllBytes(Path.Combine(_pair.AliceProject, added), FileSyncPair.Random(70000));
			Assert.True(FileSyncPair.Wait(() => _pair.Same(added)));

			// a few bytes changed in the middle of a big file come as a diff
			string big = Path.Combine(_pair.AliceProject, "sub", "big.bin");
			long id = _pair.Item("/sub/big.bin").Id;
			int diffs = Diffs(id);
			using (FileStream stream = new FileStream(big, FileMode.Open))
			{
				// Eight bytes overwritten at 300000 of 600000 leave the size unchanged, so only a
				// small diff has to travel.
				stream.Position = 300000;
				stream.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0, 8);
			}
			Assert.True(FileSyncPair.Wait(() => _pair.Same(Path.Combine("sub", "big.bin"))));
			// Exactly one more SYNC_RESPONSE64 for this file shows it came as a diff rather than
			// in full.
			Assert.Equal(diffs + 1, Diffs(id));

			System.IO.File.Move(Path.Combine(_pair.AliceProject, "a.txt"), Path.Combine(_pair.AliceProject, "b.txt"));
			Assert.True(FileSyncPair.Wait(() => _pair.Same("b.txt") && !System.IO.File.Exists(Path.Combine(_pair.BobProject, "a.txt"))));

			System.IO.File.Delete(Path.Combine(_pair.AliceProject, added));
			Assert.True(FileSyncPair.Wait(() => !System.IO.File.Exists(Path.Combine(_pair.BobProject, added))));
			// a deleted folder goes on the other side too, not only its files
			Directory.CreateDirectory(Path.Combine(_pair.AliceProject, "gone"));
			System.IO.File.WriteAllText(Path.Combine(_pair.AliceProject, "gone", "f.txt"), "f");
			Assert.True(FileSyncPair.Wait(() => _pair.Same(Path.Combine("gone", "f.txt"))));
			Directory.Delete(Path.Combine(_pair.AliceProject, "gone"), true);
			Assert.True(FileSyncPair.Wait(() => !Directory.Exists(Path.Combine(_pair.BobProject, "gone"))));
			// The rename is undone because the fixture's checks and other tests use a.txt.
			System.IO.File.Move(Path.Combine(_pair.AliceProject, "b.txt"), Path.Combine(_pair.AliceProject, "a.txt"));
			Assert.True(FileSyncPair.Wait(() => _pair.Same("a.txt")));
		}

		[Fact]
		public void WithoutADirectRouteTheFileComesThroughTheRelay()
		{
			// the server now gives a port where nothing listens as Alice's address
			Device alice = _pair.Locked(() => _pair.Server.Db.Find<Device>(_pair.AliceId));
			long port = alice.Port;
			// No Db.Update follows, so the changed Port reaches Bob only through the presence
			// push.
			alice.Port = 1;
			_pair.Locked(() => { _pair.Server.PushPresence(null, alice); return 0; });
			try
			{
				// each of Alice's two addresses is given up after the 15 s connect time-out
				Assert.True(FileSyncPair.Wait(() => App.P2PProcessor.GetPeer((ulong)alice.Id).ConnectionType == PeerConnectionType.Proxy, 60));
				System.IO.File.WriteAllBytes(Path.Combine(_pair.AliceProject, "relayed.bin"), FileSyncPair.Random(90000));
				Assert.True(FileSyncPair.Wait(() => _pair.Same("relayed.bin"), 60));
				// The finished copy alone does not prove the route; the transfer list must show a
				// ProxyTransfer for Bob's file.
				Assert.Contains(App.P2PProcessor.ActiveTransfers, t => t.ActiveTransfer.Filename == Path.Combine(_pair.BobProject, "relayed.bin") && t.ActiveTransfer.ConnectionType == TransferType.ProxyTransfer);
			}
			finally
			{
				// Restoring the port lets Ready find a Direct connection again before the next
				// test.
				alice.Port = port;
				_pair.Locked(() => { _pair.Server.PushPresence(null, alice); return 0; });
			}
		}

		[Fact]
		public void AFileAddedWhileTheMemberIsOfflineIsStoredAndFetchedFromTheServer()
		{
			long bob = _pair.Server.DevicesOf(FileSyncPair.Bob).Single().Id;
			App.P2PProcessor.Logoff();
			// The server must have dropped Bob's session, so Alice's program sees him offline.
			Assert.True(ProgramHome.Wait(() => _pair.Locked(() => _pair.Server.Session(bob) == null)));
			System.IO.File.WriteAllBytes(Path.Combine(_pair.AliceProject, "stored.bin"), FileSyncPair.Random(120000));
			// A Stored row "f<item id>" shows Alice uploaded the file for store-and-forward; up to
			// 30 s.
			Assert.True(ProgramHome.Wait(() => _pair.Item("/stored.bin") != null && _pair.Locked(() => _pair.Server.Db.Find<Stored>("f" + _pair.Item("/stored.bin").Id)) != null, 30));
			// With Alice stopped, the server is the only source left; the next test's Ready
			// restarts her.
			_pair.StopAlice();

			App.P2PProcessor.Login();
			Assert.True(FileSyncPair.Wait(() => _pair.Same("stored.bin")));
			// Alice is offline: the bytes came from the server
			Assert.Contains(App.P2PProcessor.ActiveTransfers, t => t.ActiveTransfer.Filename == Path.Combine(_pair.BobProject, "stored.bin") && t.ActiveTransfer.ConnectionType == TransferType.ServerRelayTransfer && t.ActiveTransfer.Finished);
		}

		[Fact]
		public void TheTransferStatusShowsTheRunningAndFinishedTransfer()
		{
			TransferStatusDialog dialog = new TransferStatusDialog();
			dialog.Show();
			List<TransferStatusItem> rows = new List<TransferStatusItem>();
			string name = Path.Combine(_pair.BobProject, "large.bin");
			Func<TransferStatusItem> row = () =>
			{
				rows.Clear();
				// Collects column 0 of every row; returning false lets Foreach go on to the next
				// row.
				Field<Gtk.TreeView>(dialog, "treeviewTransferStatus").Model.Foreach((model, path, iter) => { rows.Add((TransferStatusItem)model.GetValue(iter, 0)); return false; });
				return rows.FirstOrDefault(r => r.Filename == name);
			};
			try
			{
				ulong speed = 0;
				System.IO.File.WriteAllBytes(Path.Combine(_pair.AliceProject, "large.bin"), FileSyncPair.Random(40000000));
				// The highest DownloadSpeed seen is kept, because the speed can drop back to 0
				// before the row shows a percentage.
				Assert.True(FileSyncPair.Wait(() => (speed = Math.Max(speed, App.P2PProcessor.DownloadSpeed)) > 0 && row() != null && row().Progress.Contains("%"), 60));
				TransferStatusItem running = row();
				Assert.Equal(TransferDirection.DownloadTransfer, running.Direction);
				Assert.Equal("Project", running.TeamName);
				Assert.Contains(FileSyncPair.Alice, running.Sender);
				Assert.DoesNotContain(FileSyncPair.Alice, running.Recipient);
				// 40000000 bytes / 1024 = 39062.5, shown as 39062 KB.
				Assert.Matches(@"^\d+% \(\d+/39062 KB\)$", running.Progress);
				Assert.EndsWith(" (KB/s)", running.Speed);
				Assert.Equal(TransferType.DirectTransfer.ToString(), running.ConnectionType);
				// The same row ends with the localised Key_Finished text in place of a percentage.
				Assert.True(FileSyncPair.Wait(() => row().Progress == L8n.LocalizedString("Key_Finished"), 60));
				Assert.True(FileSyncPair.Wait(() => _pair.Same("large.bin")));
			}
			finally
			{
				dialog.Destroy();
				// Alice's copy is deleted so the 40 MB file does not stay in the shared folder.
				System.IO.File.Delete(Path.Combine(_pair.AliceProject, "large.bin"));
			}
		}

		[Fact]
		public void AGuestsChangeShowsTheUnpermittedDialogAndIsUndone()
		{
			string doc = Path.Combine(_pair.BobReadonly, "doc.txt");
			long version = _pair.Item("/doc.txt").Version;
			// Attributes are cleared first so that a read-only flag cannot make the write fail.
			System.IO.File.SetAttributes(doc, System.IO.FileAttributes.Normal);
			System.IO.File.WriteAllText(doc, "the guest's longer text");
			string text = L8n.LocalizedString("Key_UOFSChangeText").Replace("#Folder#", _pair.BobReadonly);
			// Waits until the dialog has shown and Bob's copy is back to the owner's bytes.
			List<string> shown = Dialogs(texts => texts.Contains(text) && FileSyncPair.Same(_pair.AliceReadonly, _pair.BobReadonly, "doc.txt"));
			Assert.Contains(text, shown);
			Assert.True(FileSyncPair.Same(_pair.AliceReadonly, _pair.BobReadonly, "doc.txt"));
			// An unchanged server version shows the guest's change was never accepted.
			Assert.Equal(version, _pair.Item("/doc.txt").Version);
		}

		[Fact]
		public void PassingTheSizeLimitWarnsAndMovesTheFileOutWithItsDialogs()
		{
			// Bob's own folder of 1 MB, warning with 10 % left, files over the limit are moved out
			string folder = FileSyncPair.NewFolder();
			FileSyncPair.Share("Limited", folder, Role.Unknown, 1048576, QuotaSizeLimitExceededAction.MoveFile);
			// 960000 bytes is over 90 % of 1048576 (943718.4), so only the warning dialog is
			// expected.
			System.IO.File.WriteAllBytes(Path.Combine(folder, "w.bin"), FileSyncPair.Random(960000));
			List<string> shown = Dialogs(texts => texts.Count == 1 && _pair.Item("/w.bin") != null);
			// 960000 + 200000 = 1160000 passes 1048576, so x.bin goes over the limit and is moved
			// out.
			System.IO.File.WriteAllBytes(Path.Combine(folder, "x.bin"), FileSyncPair.Random(200000));
			shown.AddRange(Dialogs(texts => texts.Count == 1 && !System.IO.File.Exists(Path.Combine(folder, "x.bin"))));
			Assert.Equal(new[] { "Key_QuotaWarningExceededText", "Key_QuotaLimitExceededWillNotSyncText" }.Select(k => L8n.LocalizedString(k).Replace("#Folder#", folder)), shown);
			Assert.Null(_pair.Item("/x.bin"));
			// The freedesktop trash under the Personal folder, which is HOME on Linux.
			Assert.True(System.IO.File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".local", "share", "Trash", "files", "x.bin")));
		}

		[Fact]
		public void AnInsertedAndCutBigFileIsRebuiltFromItsDiff()
		{
			string big = Path.Combine(_pair.AliceProject, "sub", "big.bin");
			long id = _pair.Item("/sub/big.bin").Id;
			int diffs = Diffs(id);
			byte[] data = System.IO.File.ReadAllBytes(big);
			// From a 600000-byte file: 777 new bytes in front, 12000 cut at 250000 and the last
			// 8000 dropped, 580777 bytes in all.
			System.IO.File.WriteAllBytes(big, FileSyncPair.Random(777).Concat(data.Take(250000)).Concat(data.Skip(262000).Take(data.Length - 270000)).ToArray());
			Assert.True(FileSyncPair.Wait(() => _pair.Same(Path.Combine("sub", "big.bin"))));
			// However much the file moved, one diff is expected rather than a full transfer.
			Assert.Equal(diffs + 1, Diffs(id));
		}

		[Fact]
		public void AFileThatDoesNotMatchItsChecksumIsNotTakenAndTheSourceRepairsIt()
		{
			// the server announces a checksum that the file Alice sends cannot have
			Item item = _pair.Item("/sub/big.bin");
			// Only the local copy is changed here; the Db.Update and the push to Bob alone follow
			// under the lock.
			item.CheckSum = "0123456789abcdef0123456789abcdef";
			long bob = _pair.Server.DevicesOf(FileSyncPair.Bob).Single().Id;
			_pair.Locked(() => { _pair.Server.Db.Update(item); _pair.Server.Push(null, bob, false, _pair.Server.FileElement(item, Server.UpdateFile)); return 0; });
			string local = Path.Combine(_pair.BobProject, "sub", "big.bin");
			// The repair ends as a new version on the server carrying the real MD5 of Alice's
			// file.
			Assert.True(FileSyncPair.Wait(() => _pair.Item("/sub/big.bin").Version == item.Version + 1, 60));
			Assert.Equal(Md5(Path.Combine(_pair.AliceProject, "sub", "big.bin")), _pair.Item("/sub/big.bin").CheckSum);
			Assert.True(FileSyncPair.Wait(() => _pair.Same(Path.Combine("sub", "big.bin"))));
			// No leftover ".syn" file is expected beside Bob's copy.
			Assert.False(System.IO.File.Exists(local + ".syn"));
			Assert.Contains("Md5 Checksums don't match for file " + local + ", should be '" + item.CheckSum + "'", FileSyncPair.Log());
		}
	}
}
