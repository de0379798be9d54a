using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WELVAVIA.Linux;
using WELVAVIA.X;
using Xunit;

namespace WELVAVIA.Tests
{
	/// <summary>
	/// The account jobs (register and sign in, the account header, the logon at start, the online
	/// state) through the calls the first-start assistant and MainClass make, against the stand-in.
	/// </summary>
	public class AccountJobTests
	{
		private const string Email = "alice@example.org";
		private const string Password = "secret1";

		/// <summary>
		/// Read afresh on each use: Stop clears AppManager's instance field, and NewDevice and
		/// Restart start a new program with a new processor.
		/// </summary>
		private static P2PProcessor P2P
		{
			get { return ProgramHome.App.P2PProcessor; }
		}

		[Fact]
		public void RegisterCreatesTheAccountAndGoesOnline()
		{
			using (ProgramHome home = new ProgramHome())
			{
				string device = Utilities.GetDeviceName();
				Assert.False(P2P.DoesUserExist(Email));
				Assert.True(P2P.ServerAvailable);
				Assert.True(P2P.CreateUserAccount(Email, "Alice", device, Password, false, false));
				// The step the assistant takes after the account is made. The peer file read below
				// is then checked against the processor's id.
				ProgramHome.App.SavePeerInfo(true, "Alice", Email);

				string config = Utilities.GetConfigFolder();
				// The peer id in the config folder's peer file must equal the processor's id. The
				// server's device record must carry the same id and the key from publicKey.pem.
				Assert.Equal(P2P.PeerUniqueId, new SNThisPeer(Path.Combine(config, AppManager.PeerFileName)).p2pPeerID);
				SyncServer.Device stored = home.Server.Server.DevicesOf(Email).Single();
				Assert.Equal((long)P2P.PeerUniqueId, stored.Id);
				Assert.Equal(Encryptor.GetPublicKey(Path.Combine(config, "publicKey.pem")), stored.PublicKey);
				Assert.Equal(new[] { "Alice", device, Email }, new[] { P2P.Username, P2P.Device, P2P.Email });
				Assert.True(ProgramHome.Wait(() => ProgramHome.App.P2PConnected));
			}
		}

		[Fact]
		public void SignInFromASecondDeviceTakesAFreeDeviceName()
		{
			using (ProgramHome home = new ProgramHome())
			{
				Assert.True(home.Register("Alice", Email, Password));
				// NewDevice keeps the server but gives the program fresh data, so the following
				// calls are a second computer signing in to an existing account.
				home.NewDevice();
				// the registration path of the assistant refuses this e-mail (Key_EmailAlreadyExists)
				Assert.True(P2P.DoesUserExist(Email));
				Assert.True(P2P.IsValidAccount(Email, Password));
				// both devices have this machine's name: the assistant picks MachineName1
				Assert.Contains("Name=\"" + Utilities.GetDeviceName() + "\"", P2P.GetAccountInfo2(Email, Password));
				string device = Environment.MachineName + "1";
				Assert.True(P2P.CreateUserAccount(Email, string.Empty, device, Password, true, false));
				// The first device keeps its name and the second is stored under the new one, in
				// that order.
				Assert.Equal(new[] { Utilities.GetDeviceName(), device }, home.Server.Server.DevicesOf(Email).Select(d => d.DeviceName));
				Assert.True(ProgramHome.Wait(() => ProgramHome.App.P2PConnected));
			}
		}

		[Fact]
		public void SignInWithAWrongPasswordIsRefused()
		{
			using (ProgramHome home = new ProgramHome())
			{
				Assert.True(home.Register("Alice", Email, Password));
				home.NewDevice();
				Assert.False(P2P.IsValidAccount(Email, "secret2"));
				// the refusal is Key_IncorrectEmailPassword, not Key_ServerNotAvailable
				Assert.True(P2P.ServerAvailable);
			}
		}

		[Fact]
		public void AssistantChecksTheFormBeforeAnyNetworkCall()
		{
			// These checks need no ProgramHome, server or running program. Each row's inputs map
			// in order to the expected results.
			Assert.Equal(new[] { false, false, true }, new[] { "", "alice@example", Email }.Select(Utilities.IsEmailAddress));
			Assert.Equal(new[] { false, false, true }, new[] { "abc", "secret!", Password }.Select(Utilities.IsValidPassword));
			Assert.Equal(new[] { false, true }, new[] { "Al", "Alice Smith" }.Select(Utilities.IsValidUserName));
		}

		[Fact]
		public void AssistantReportsAStoppedServer()
		{
			using (ProgramHome home = new ProgramHome())
			{
				home.Server.Dispose();
				P2P.DoesUserExist(Email);
				Assert.False(P2P.ServerAvailable);
			}
		}

		[Fact]
		public void RestartLogsOnByItself()
		{
			using (ProgramHome home = new ProgramHome())
			{
				Assert.True(home.Register("Alice", Email, Password));
				// Restart queues StartSyncAdmin but nothing handles it yet, so right after it the
				// program is still offline.
				home.Restart();
				Assert.False(ProgramHome.App.P2PConnected);
				// One UI tick handles the queued StartSyncAdmin, which starts the logon.
				ProgramHome.ProcessUserNotifications();
				Assert.True(ProgramHome.Wait(() => ProgramHome.App.P2PConnected));
				Assert.False(ProgramHome.App.SyncingStopped);
			}
		}

		[Fact]
		public void ServerGoingDownAndBackTakesTheProgramOfflineAndOnline()
		{
			using (ProgramHome home = new ProgramHome())
			{
				Assert.True(home.Register("Alice", Email, Password));
				Assert.True(ProgramHome.Wait(() => ProgramHome.App.P2PConnected));
				// Dropping every connection must be noticed by the engine, which is waited for
				// below.
				home.Server.Dispose();
				Assert.True(ProgramHome.Wait(() => !ProgramHome.App.P2PConnected));
				// a logon while the server is down is refused; the engine tries again 30 s later
				Task.Run(() => P2P.Login());
				System.Threading.Thread.Sleep(1000);
				// The same data folder and port, so the stored account and the program's
				// configured ServerPort still fit.
				home.Server = new StandInServer(home.Server.DataFolder, home.Server.Port);
				// 45 seconds leaves room for the 30 second retry plus the reconnection.
				Assert.True(ProgramHome.Wait(() => ProgramHome.App.P2PConnected, 45));
			}
		}
	}
}
