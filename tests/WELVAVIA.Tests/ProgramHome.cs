using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using SQLite;
using SyncServer;
using WELVAVIA.Linux;
using WELVAVIA.X;
using Xunit;

namespace WELVAVIA.Tests
{
	/// <summary>
	/// The stand-in sync server (stubs/SyncServer), run in this process on a loopback port, with
	/// its state in its own folder. Dispose is a server going down: it stops listening and drops
	/// every connection; a new StandInServer on the same folder and port brings it back.
	/// </summary>
	public sealed class StandInServer : IDisposable
	{
		public readonly string DataFolder;
		public readonly int Port;
		public readonly Server Server;

		private readonly TcpListener _listener;
		private readonly List<TcpClient> _clients = new List<TcpClient>();
		private readonly List<Thread> _links = new List<Thread>();

		public StandInServer(string dataFolder, int port = 0)
		{
			DataFolder = dataFolder;
			Directory.CreateDirectory(dataFolder);
			Server = new Server(dataFolder, new KeyBlock(Path.Combine(Path.GetDirectoryName(typeof(StandInServer).Assembly.Location), "serverPrivateKey.pem")));
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
			new Thread(Accept) { IsBackground = true }.Start();
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = _listener.AcceptTcpClient();
					client.NoDelay = true;
					Thread link = new Thread(new Link(Server, client).Run) { IsBackground = true };
					lock (_clients)
					{
						_clients.Add(client);
						_links.Add(link);
					}
					link.Start();
				}
			}
			catch (SocketException)
			{
				// the listener was stopped
			}
		}

		public void Dispose()
		{
			_listener.Stop();
			lock (_clients)
			{
				_clients.ForEach(c => c.Close());
			}
			// each connection ends with the server's own bookkeeping (Server.Offline)
			_links.ForEach(l => l.Join(5000));
		}
	}

	/// <summary>
	/// The program's own data ($HOME/WELVAVIA) made fresh from the account template, pointed at a
	/// stand-in server, and the program's AppManager started on it as MainClass.Main does
	/// (AppManager.Instance.Init; no window); Dispose stops both and removes the data.
	/// HOME, AppManager.Instance and the engine's database are process-wide, and Mono reads HOME
	/// once when the process starts: one ProgramHome runs at a time (xunit.runner.json turns off
	/// parallel runs and the test AppDomain, in which the engine finds no entry assembly), and the
	/// runner must be started with HOME set to a scratch folder, e.g.
	/// HOME=/tmp/me/testhome mono xunit.console.exe WELVAVIA.Tests.dll -noshadow -parallel none.
	/// A WELVAVIA folder there that this class did not make is refused, not touched.
	/// A second device or account: NewDevice() starts the program afresh on new data against the
	/// same server (what was registered before stays on the server), then Register or sign in.
	/// Two programs running at once need a second process with its own HOME (Stop() first, then
	/// move Folder there).
	/// </summary>
	public sealed class ProgramHome : IDisposable
	{
		public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WELVAVIA");
		private static readonly string Mark = Path.Combine(Folder, "made-by-tests");

		public StandInServer Server;

		public ProgramHome()
		{
			Server = new StandInServer(Path.Combine(Path.GetTempPath(), "welvavia-tests-" + Guid.NewGuid().ToString("N")));
			NewDevice();
		}

		public static AppManager App
		{
			get { return AppManager.Instance; }
		}

		/// <summary>
		/// Stops the running program, writes its data afresh and starts it (no account yet).
		/// </summary>
		public void NewDevice()
		{
			Stop();
			if (Directory.Exists(Folder))
			{
				if (!System.IO.File.Exists(Mark))
				{
					throw new InvalidOperationException(Folder + " holds data not made by the tests: run them with HOME set to a scratch folder");
				}
				Directory.Delete(Folder, true);
			}
			string config = Utilities.GetConfigFolder();
			Directory.CreateDirectory(config);
			System.IO.File.WriteAllText(Mark, string.Empty);
			using (Stream template = typeof(AppManager).Assembly.GetManifestResourceStream("WELVAVIA.Linux.Resources.AccountFiles.data.db"))
			using (Stream data = System.IO.File.Create(Path.Combine(config, "data.db")))
			{
				template.CopyTo(data);
			}
			using (SQLiteConnection db = new SQLiteConnection(Path.Combine(config, "data.db")))
			{
				db.Execute("update Options set Value = ? where Name = 'ServerPort'", Server.Port.ToString());
				db.Execute("update Options set Value = ? where Name = 'PeerListeningPort'", FreePort().ToString());
			}
			StartProgram();
		}

		/// <summary>
		/// Ends the program and starts it again on its data, as a restart does up to the window:
		/// MainClass.Main's steps for a known account, with StartSyncAdmin queued.
		/// </summary>
		public void Restart()
		{
			Stop();
			StartProgram();
			App.InitNetworks();
			App.StopSyncing();
			App.LicenseLogic.CheckLicense();
			App.RaiseEventAccountDataChanged();
			App.RaiseEventNetworkListChanged();
			App.GUICache.AddUserNotificationToGUICache(new UserNotification(UserNotification.ActionType.StartSyncAdmin, UserNotification.NotificationButtons.OK, string.Empty, string.Empty));
		}

		/// <summary>
		/// One tick of the program's UI timer: MainClass handles the next queued notification.
		/// </summary>
		public static void ProcessUserNotifications()
		{
			typeof(AppManager).Assembly.GetType("WELVAVIA.Linux.MainClass").GetMethod("ProcessUserNotifications", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
		}

		/// <summary>
		/// Registers a new account as the first-start assistant does; true when it is made.
		/// </summary>
		public bool Register(string name, string email, string password)
		{
			if (App.P2PProcessor.DoesUserExist(email) || !App.P2PProcessor.CreateUserAccount(email, name, Utilities.GetDeviceName(), password, false, false))
			{
				return false;
			}
			App.SavePeerInfo(true, name, email);
			App.RaiseEventAccountDataChanged();
			// CreateUserAccount logs on; the program is online once the engine reports the connection
			return Wait(() => App.P2PConnected);
		}

		/// <summary>
		/// Waits up to seconds for condition; returns its last value.
		/// </summary>
		public static bool Wait(Func<bool> condition, int seconds = 30)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition() && DateTime.Now < end)
			{
				Thread.Sleep(100);
			}
			return condition();
		}

		/// <summary>
		/// Runs action while a user answers every dialog the program opens (None: not yet);
		/// returns the texts of the dialogs answered.
		/// </summary>
		public static List<string> Answering(Func<Gtk.Dialog, Gtk.ResponseType> answer, Action action)
		{
			List<string> texts = new List<string>();
			uint timer = GLib.Timeout.Add(100, () =>
			{
				foreach (Gtk.Dialog dialog in Gtk.Window.ListToplevels().OfType<Gtk.Dialog>().Where(d => d.Visible))
				{
					Gtk.ResponseType response = answer(dialog);
					if (response != Gtk.ResponseType.None)
					{
						Gtk.MessageDialog message = dialog as Gtk.MessageDialog;
						Gtk.AboutDialog about = dialog as Gtk.AboutDialog;
						texts.Add(message != null ? message.Text : about != null ? about.ProgramName + " " + about.Version : dialog.Title);
						dialog.Respond(response);
					}
				}
				return true;
			});
			try
			{
				action();
			}
			finally
			{
				GLib.Source.Remove(timer);
			}
			return texts;
		}

		/// <summary>
		/// Runs a link handler with an xdg-open in bin standing for the desktop's opener; returns
		/// what it got.
		/// </summary>
		public static string Opened(string bin, Action action)
		{
			string log = Path.Combine(bin, "opened");
			System.IO.File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nprintf '%s' \"$1\" > " + log + ".tmp && mv " + log + ".tmp " + log + "\n");
			System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try
			{
				action();
				Assert.True(Wait(() => System.IO.File.Exists(log)));
				return System.IO.File.ReadAllText(log);
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		public void Dispose()
		{
			Stop();
			Server.Dispose();
			Directory.Delete(Server.DataFolder, true);
			if (Directory.Exists(Folder))
			{
				Directory.Delete(Folder, true);
			}
		}

		private static void StartProgram()
		{
			// The engine holds a named mutex per data.db, owned by the thread that starts it; a
			// thread that ends lets it go, so the next start in this process can take it again.
			Thread start = new Thread(() => App.Init());
			start.Start();
			start.Join();
		}

		/// <summary>
		/// Ends the running program (log off, engine stopped, data.db let go); the data stays.
		/// </summary>
		public static void Stop()
		{
			if (App.P2PProcessor != null)
			{
				App.P2PProcessor.Logoff();
				App.P2PProcessor.Stop();
				// the engine's worker threads (notify, checksum, folder watchers) outlive Stop, as the
				// program ends with Environment.Exit: they must not keep the test run from ending
				LetThreadsGo(App, new HashSet<object>(new SameObject()));
				// the engine log of the next start goes into its own data, not on into this one
				Logger.Stop();
				Logger.Start();
			}
			// the engine's thread lets go of data.db (EventManager.CleanUp) after Stop returns
			Wait(() => !Database.Connected());
			typeof(AppManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}

		/// <summary>
		/// Makes every thread reachable from the program's objects a background thread.
		/// </summary>
		private static void LetThreadsGo(object owner, HashSet<object> seen)
		{
			if (owner == null || owner is string || owner.GetType().IsPrimitive || !seen.Add(owner))
			{
				return;
			}
			if (owner is Thread)
			{
				if (((Thread)owner).IsAlive)
				{
					((Thread)owner).IsBackground = true;
				}
			}
			else if (owner is IDictionary)
			{
				LetThreadsGo(((IDictionary)owner).Values, seen);
			}
			else if (owner is ICollection)
			{
				foreach (object item in ((ICollection)owner).Cast<object>().ToArray())
				{
					LetThreadsGo(item, seen);
				}
			}
			else if (owner.GetType().Namespace?.StartsWith("WELVAVIA") == true)
			{
				for (Type type = owner.GetType(); type != null; type = type.BaseType)
				{
					foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
					{
						LetThreadsGo(field.GetValue(owner), seen);
					}
				}
			}
		}

		private sealed class SameObject : IEqualityComparer<object>
		{
			public new bool Equals(object x, object y)
			{
				return ReferenceEquals(x, y);
			}

			public int GetHashCode(object obj)
			{
				return RuntimeHelpers.GetHashCode(obj);
			}
		}

		private static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
