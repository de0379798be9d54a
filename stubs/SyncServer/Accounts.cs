// Part of the stand-in for the sync server: accounts, devices and the logon of the main session.
using System.Linq;
using System.Xml.Linq;

namespace SyncServer
{
	public class Accounts
	{
		private readonly Server _server;

		public Accounts(Server server)
		{
			_server = server;
			server.Register("DoesUserExist", DoesUserExist);
			server.Register("CheckUserAccount", CheckUserAccount);
			server.Register("AddUser", AddUser);
			server.Register("GetTeamsAndDevices", GetTeamsAndDevices);
			server.Register("Logon", Logon);
			server.Register("DeletePeer", DeletePeer);
			server.Register("SendConfirmationEmail", SendConfirmationEmail);
			server.Register("UpdatePeer", UpdatePeer);
			server.Register("SetLicenseKey", SetLicenseKey);
			server.Register("SaveStats", SaveStats);
			server.Register("GetStoredFileSize", GetStoredFileSize);
		}

		private void DoesUserExist(Call call)
		{
			if (_server.DevicesOf(call.Text("Email")).Count == 0)
			{
				throw new Refusal(Refusal.UnknownUser);
			}
		}

		private void CheckUserAccount(Call call)
		{
			SignIn(call);
		}

		/// <summary>
		/// A new account, or (ExistingUser="1") a new device of an account, which may replace the
		/// device of the same name (DeletePrevious="1").
		/// </summary>
		private void AddUser(Call call)
		{
			Device previous = _server.DevicesOf(call.Text("Email")).FirstOrDefault();
			if (call.Text("ExistingUser") == "1")
			{
				SignIn(call);
				if (call.Text("DeletePrevious") == "1")
				{
					foreach (Device same in _server.DevicesOf(call.Text("Email")).Where(d => d.DeviceName == call.Text("Device")))
					{
						DeleteDevice(call, same);
					}
				}
			}
			else if (previous != null)
			{
				throw new Refusal(Refusal.UsernameExists);
			}

			Device device = new Device
			{
				Email = call.Text("Email"),
				Password = call.Text("Password"),
				Name = call.Text("Name").Length == 0 && previous != null ? previous.Name : call.Text("Name"),
				DeviceName = call.Text("Device"),
				MacAddress = call.Text("MacAddress"),
				PublicKey = call.Text("PublicKey"),
				Version = call.Text("Version")
			};
			_server.Db.Insert(device);
			call.Reply.SetAttributeValue("UniqueId", device.Id);
			// each device numbers its messages in its own range
			call.Reply.SetAttributeValue("NextMessageUniqueId", (device.Id << 32) + 1);
		}

		private void GetTeamsAndDevices(Call call)
		{
			string email = call.Request.Attribute("UserUniqueId") != null ? _server.RequireDevice(call.DeviceId).Email : SignIn(call).Email;
			var devices = _server.DevicesOf(email);
			call.Reply.Add(new XElement("USER", new XAttribute("Name", devices[0].Name ?? string.Empty), new XAttribute("Email", email)));
			foreach (Device device in devices)
			{
				call.Reply.Add(new XElement("DEVICE", new XAttribute("UniqueId", device.Id), new XAttribute("Name", device.DeviceName ?? string.Empty), new XAttribute("MacAddress", device.MacAddress ?? string.Empty)));
			}

			var teamIds = devices.SelectMany(d => _server.Db.Table<Member>().Where(m => m.DeviceId == d.Id).ToList()).Select(m => m.TeamId).Distinct();
			foreach (long teamId in teamIds)
			{
				Team team = _server.Db.Find<Team>(teamId);
				XElement element = TeamSummary("TEAM", team);
				if (call.Text("ReturnCustomData") == "1")
				{
					element.SetAttributeValue("CustomData", team.CustomData);
				}
				if (call.Text("ReturnInvitedTeamUsers") == "1")
				{
					foreach (Invite invite in _server.Db.Table<Invite>().Where(i => i.TeamId == teamId).ToList())
					{
						element.Add(new XElement("USER", new XAttribute("Email", invite.Email), new XAttribute("Invited", 1)));
					}
				}
				call.Reply.Add(element);
			}
			foreach (Invite invite in _server.InvitesOf(email))
			{
				call.Reply.Add(TeamSummary("INVITATION", _server.Db.Find<Team>(invite.TeamId)));
			}
		}

		/// <summary>
		/// Opens the main session: the reply, then the batch of PEER, TEAM, kept pushes and
		/// pending INVITE records, then the end mark; the device's peers learn it is online.
		/// </summary>
		private void Logon(Call call)
		{
			Device device = _server.RequireDevice(call.DeviceId);
			device.Version = call.Text("Version");
			device.SFEnabled = (int)call.Long("SFEnabled");
			device.Port = call.Long("Port");
			device.Ip1 = call.Link.RemoteIp;
			device.Ip2 = call.Text("IP2");
			device.Ip3 = call.Text("IP3");
			device.LastOnline = Server.Now();
			_server.Db.Update(device);
			call.Link.DeviceId = device.Id;
			_server.Online(call.Link, device);

			call.Reply.SetAttributeValue("SafBytes", StoredObjects.BytesFor(_server, device.Id));
			call.Reply.SetAttributeValue("ExternalIp", call.Link.RemoteIp);

			var memberships = _server.Db.Table<Member>().Where(m => m.DeviceId == device.Id).ToList();
			foreach (Member membership in memberships)
			{
				foreach (Member member in _server.Members(membership.TeamId))
				{
					call.Later.Add(Server.Text(_server.PeerElement(_server.Db.Find<Device>(member.DeviceId), member)));
				}
				call.Later.Add(Server.Text(Server.TeamElement(_server.Db.Find<Team>(membership.TeamId))));
			}
			long seen = call.Long("LastMessageId");
			_server.Db.Table<Pending>().Delete(p => p.DeviceId == device.Id && p.Id <= seen);
			foreach (Pending pending in _server.Db.Table<Pending>().Where(p => p.DeviceId == device.Id).OrderBy(p => p.Id).ToList())
			{
				XElement element = XElement.Parse(pending.Xml);
				element.SetAttributeValue("MessageId", pending.Id);
				call.Later.Add(Server.Text(element));
			}
			foreach (Invite invite in _server.InvitesOf(device.Email))
			{
				call.Later.Add(Server.Text(_server.InviteElement(invite)));
			}
			call.EndBatch = true;
			_server.PushPresence(call, device);
		}

		/// <summary>
		/// Removes a device of the requester's account; a session of that device is closed.
		/// </summary>
		private void DeletePeer(Call call)
		{
			Device requester = _server.RequireDevice(call.DeviceId);
			Device device = _server.RequireDevice(call.Long("DeletePeerUniqueId"));
			if (device.Email.ToLowerInvariant() != requester.Email.ToLowerInvariant())
			{
				throw new Refusal(Refusal.UnknownUser);
			}
			DeleteDevice(call, device);
		}

		private void SendConfirmationEmail(Call call)
		{
			// no e-mail is sent here; the request is only checked
			_server.RequireDevice(call.DeviceId);
		}

		private void UpdatePeer(Call call)
		{
			Device device = _server.RequireDevice(call.DeviceId);
			device.CustomData = call.Text("CustomData");
			_server.Db.Update(device);
			_server.PushPresence(call, device);
		}

		private void SetLicenseKey(Call call)
		{
			Device device = _server.RequireDevice(call.DeviceId);
			device.LicenseKey = call.Text("LicenseKey");
			device.DateExpires = call.Text("DateExpires");
			_server.Db.Update(device);
		}

		private void SaveStats(Call call)
		{
			long deviceId = call.Long("PeerUniqueId");
			foreach (XElement stat in call.Request.Elements("Stat"))
			{
				_server.Db.Insert(new Stat { DeviceId = deviceId, Method = (string)stat.Attribute("Method"), StatKey = (string)stat.Attribute("Key"), Description = (string)stat.Attribute("Desc") });
			}
		}

		private void GetStoredFileSize(Call call)
		{
			call.Reply.SetAttributeValue("Value", StoredObjects.BytesFor(_server, call.DeviceId));
		}

		/// <summary>
		/// Checks Email and Password against the account; returns one of its devices.
		/// </summary>
		private Device SignIn(Call call)
		{
			Device device = _server.DevicesOf(call.Text("Email")).FirstOrDefault();
			if (device == null || device.Password != call.Text("Password"))
			{
				throw new Refusal(Refusal.InvalidLogon);
			}
			return device;
		}

		private XElement TeamSummary(string name, Team team)
		{
			var members = _server.Members(team.Id);
			// the client reads TEAM@Name but INVITATION@Team (P2PProcessor.GetInfoAboutInvitation)
			XElement element = new XElement(name, new XAttribute(name == "INVITATION" ? "Team" : "Name", team.Name ?? string.Empty), new XAttribute("NumPeers", members.Count));
			foreach (string email in members.Select(m => _server.Db.Find<Device>(m.DeviceId).Email).Distinct())
			{
				element.Add(new XElement("USER", new XAttribute("Email", email)));
			}
			return element;
		}

		private void DeleteDevice(Call call, Device device)
		{
			foreach (Member member in _server.Db.Table<Member>().Where(m => m.DeviceId == device.Id).ToList())
			{
				_server.RemoveMember(call, member, false);
			}
			_server.Db.Table<Pending>().Delete(p => p.DeviceId == device.Id);
			_server.Db.Table<StoredFor>().Delete(s => s.DeviceId == device.Id);
			_server.Db.Delete(device);
			_server.Disconnect(call, device.Id);
		}
	}
}
