// Part of the stand-in for the sync server: its state (the SQLite file), the table of command
// handlers, the live sessions by device id, and the pushes to devices (sent to a live session,
// and kept by MessageId for an offline device until its next logon).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SQLite;

namespace SyncServer
{
	public class Server
	{
		public const int AddFile = 0;
		public const int UpdateFile = 1;
		public const int DeleteFile = 5;
		public const int DeleteFolder = 8;
		public const int AddFolder = 31;

		/// <summary>
		/// Every request, and every change of the sessions, runs under this lock.
		/// </summary>
		public readonly object Lock = new object();
		public readonly SQLiteConnection Db;
		public readonly KeyBlock Keys;
		public readonly string StoredFolder;

		private readonly Dictionary<string, Action<Call>> _commands = new Dictionary<string, Action<Call>>();
		private readonly Dictionary<long, Link> _sessions = new Dictionary<long, Link>();

		public Server(string dataFolder, KeyBlock keys)
		{
			Keys = keys;
			StoredFolder = Path.Combine(dataFolder, "stored");
			Directory.CreateDirectory(StoredFolder);
			Db = new SQLiteConnection(Path.Combine(dataFolder, "server.db"));
			Db.CreateTable<Device>();
			Db.CreateTable<Team>();
			Db.CreateTable<Member>();
			Db.CreateTable<Invite>();
			Db.CreateTable<Item>();
			Db.CreateTable<Pending>();
			Db.CreateTable<Stored>();
			Db.CreateTable<StoredFor>();
			Db.CreateTable<Stat>();
			Db.CreateTable<Unread>();
			new Accounts(this);
			new Teams(this);
			new Files(this);
		}

		public void Register(string command, Action<Call> handler)
		{
			_commands[command] = handler;
		}

		/// <summary>
		/// Runs the request's handler, sends the reply and then the pushes meant for the requester.
		/// </summary>
		public void Answer(Call call)
		{
			lock (Lock)
			{
				try
				{
					Action<Call> handler;
					if (!_commands.TryGetValue(call.Text("Command"), out handler))
					{
						throw new Refusal(Refusal.InvalidParameter);
					}
					handler(call);
				}
				catch (Exception e)
				{
					Refusal refusal = e as Refusal;
					if (refusal == null)
					{
						Console.WriteLine("{0} failed: {1}", call.Text("Command"), e);
					}
					call.Reply.SetAttributeValue("Status", 0);
					call.Reply.SetAttributeValue("Error", refusal == null ? Refusal.InvalidParameter : refusal.Error);
					call.Later.Clear();
				}
				Console.WriteLine("device {0}: {1} -> Status {2}", call.DeviceId, call.Text("Command"), call.Reply.Attribute("Status").Value);
				call.Link.Send("<XML>" + Text(call.Reply) + "</XML>");
				if (call.Later.Count > 0 || call.EndBatch)
				{
					call.Link.Send("<XML>" + string.Concat(call.Later) + "</XML>" + (call.EndBatch ? "\r\n\r\n" : string.Empty));
				}
			}
		}

		public Link Session(long deviceId)
		{
			Link link;
			return _sessions.TryGetValue(deviceId, out link) ? link : null;
		}

		public void Online(Link link, Device device)
		{
			Link old = Session(device.Id);
			_sessions[device.Id] = link;
			if (old != null && old != link)
			{
				old.Close();
			}
		}

		/// <summary>
		/// Ends the session of a deleted device, unless it is the one asking (it logs off itself).
		/// </summary>
		public void Disconnect(Call call, long deviceId)
		{
			Link session = Session(deviceId);
			if (session != null && session != call.Link)
			{
				_sessions.Remove(deviceId);
				session.Close();
			}
		}

		/// <summary>
		/// Called when a connection ends; a session that ends takes its device offline.
		/// </summary>
		public void Offline(Link link)
		{
			lock (Lock)
			{
				if (Session(link.DeviceId) != link)
				{
					return;
				}
				_sessions.Remove(link.DeviceId);
				Device device = Db.Find<Device>(link.DeviceId);
				if (device != null)
				{
					device.LastOnline = Now();
					Db.Update(device);
					PushPresence(null, device);
				}
			}
		}

		/// <summary>
		/// Sends element to the device's live session; with keep, it is also kept under a new
		/// MessageId until the device's next logon reports having seen it.
		/// </summary>
		public void Push(Call call, long deviceId, bool keep, XElement element)
		{
			if (keep)
			{
				Pending pending = new Pending { DeviceId = deviceId, Xml = Text(element) };
				Db.Insert(pending);
				element = new XElement(element);
				element.SetAttributeValue("MessageId", pending.Id);
			}
			Link session = Session(deviceId);
			if (session == null)
			{
				return;
			}
			if (call != null && call.Link == session)
			{
				call.Later.Add(Text(element));
			}
			else
			{
				session.Send("<XML>" + Text(element) + "</XML>");
			}
		}

		public void PushToTeam(Call call, long teamId, long exceptDeviceId, bool keep, XElement element)
		{
			foreach (Member member in Members(teamId))
			{
				if (member.DeviceId != exceptDeviceId)
				{
					Push(call, member.DeviceId, keep, element);
				}
			}
		}

		/// <summary>
		/// Tells the members of the device's sync folders its current PEER record.
		/// </summary>
		public void PushPresence(Call call, Device device)
		{
			foreach (Member member in Db.Table<Member>().Where(m => m.DeviceId == device.Id).ToList())
			{
				PushToTeam(call, member.TeamId, device.Id, false, PeerElement(device, member));
			}
		}

		public List<Member> Members(long teamId)
		{
			return Db.Table<Member>().Where(m => m.TeamId == teamId).ToList();
		}

		public Member Membership(long teamId, long deviceId)
		{
			return Db.Table<Member>().Where(m => m.TeamId == teamId && m.DeviceId == deviceId).FirstOrDefault();
		}

		public Member RequireMember(long teamId, long deviceId)
		{
			Member member = Membership(teamId, deviceId);
			if (member == null)
			{
				throw new Refusal(Refusal.InvalidTeam);
			}
			return member;
		}

		public Device RequireDevice(long deviceId)
		{
			Device device = Db.Find<Device>(deviceId);
			if (device == null)
			{
				throw new Refusal(Refusal.UnknownUser);
			}
			return device;
		}

		public List<Device> DevicesOf(string email)
		{
			string lower = email.ToLowerInvariant();
			return Db.Table<Device>().Where(d => d.Email.ToLower() == lower).ToList();
		}

		public List<Invite> InvitesOf(string email)
		{
			string lower = email.ToLowerInvariant();
			return Db.Table<Invite>().Where(i => i.Email.ToLower() == lower).ToList();
		}

		public Invite FindInvite(long teamId, string email)
		{
			return InvitesOf(email).FirstOrDefault(i => i.TeamId == teamId);
		}

		/// <summary>
		/// Takes the device out of the sync folder and tells the others; a folder left without
		/// members is deleted.
		/// </summary>
		public void RemoveMember(Call call, Member member, bool tellRemoved)
		{
			Db.Delete(member);
			XElement removed = new XElement("USER_REMOVED", new XAttribute("TeamUniqueId", member.TeamId), new XAttribute("UserUniqueId", member.DeviceId));
			PushToTeam(call, member.TeamId, 0, true, removed);
			if (tellRemoved)
			{
				Push(call, member.DeviceId, true, removed);
			}
			if (Members(member.TeamId).Count == 0)
			{
				DeleteTeam(member.TeamId);
			}
		}

		public void DeleteTeam(long teamId)
		{
			Db.Delete<Team>(teamId);
			Db.Table<Member>().Delete(m => m.TeamId == teamId);
			Db.Table<Invite>().Delete(i => i.TeamId == teamId);
			foreach (Item item in Db.Table<Item>().Where(i => i.TeamId == teamId).ToList())
			{
				DropStored("f" + item.Id);
				Db.Delete(item);
			}
		}

		public void DropStored(string name)
		{
			Db.Delete<Stored>(name);
			Db.Table<StoredFor>().Delete(s => s.Name == name);
			File.Delete(Path.Combine(StoredFolder, name));
		}

		public XElement PeerElement(Device device, Member member)
		{
			return new XElement("PEER",
				new XAttribute("UniqueId", device.Id),
				new XAttribute("TeamUniqueId", member.TeamId),
				new XAttribute("Email", device.Email ?? string.Empty),
				new XAttribute("Name", device.Name ?? string.Empty),
				new XAttribute("Device", device.DeviceName ?? string.Empty),
				new XAttribute("IP1", device.Ip1 ?? string.Empty),
				new XAttribute("IP2", device.Ip2 ?? string.Empty),
				new XAttribute("IP3", device.Ip3 ?? string.Empty),
				new XAttribute("Port", device.Port),
				new XAttribute("PublicKey", device.PublicKey ?? string.Empty),
				new XAttribute("Online", Session(device.Id) != null ? 1 : 0),
				new XAttribute("Version", device.Version ?? string.Empty),
				new XAttribute("CustomData", device.CustomData ?? string.Empty),
				new XAttribute("SFEnabled", device.SFEnabled),
				new XAttribute("LastOnline", device.LastOnline ?? string.Empty),
				new XAttribute("TeamPeerCustomData", member.CustomData ?? string.Empty));
		}

		public static XElement TeamElement(Team team)
		{
			return new XElement("TEAM",
				new XAttribute("UniqueId", team.Id),
				new XAttribute("Name", team.Name ?? string.Empty),
				new XAttribute("CustomData", team.CustomData ?? string.Empty),
				new XAttribute("SizeLimit", team.SizeLimit),
				new XAttribute("SizeWarningPercent", team.SizeWarningPercent),
				new XAttribute("SizeWarning", team.SizeWarning),
				new XAttribute("SizeLimitAction", team.SizeLimitAction));
		}

		public XElement InviteElement(Invite invite)
		{
			Team team = Db.Find<Team>(invite.TeamId);
			Device host = Db.Find<Device>(invite.InviterId);
			return new XElement("INVITE",
				new XAttribute("TeamUniqueId", invite.TeamId),
				new XAttribute("Team", team.Name ?? string.Empty),
				new XAttribute("User", host == null ? string.Empty : host.Name ?? host.Email),
				new XAttribute("TeamCustomData", team.CustomData ?? string.Empty),
				new XAttribute("CustomData", invite.CustomData ?? string.Empty),
				new XAttribute("SizeLimit", invite.SizeLimit),
				new XAttribute("SizeUsed", invite.SizeUsed),
				new XAttribute("SizeWarningPercent", invite.SizeWarningPercent),
				new XAttribute("SizeLimitAction", invite.SizeLimitAction));
		}

		public static XElement TeamUserElement(Member member)
		{
			return new XElement("TEAM_USER",
				new XAttribute("TeamUniqueId", member.TeamId),
				new XAttribute("UserUniqueId", member.DeviceId),
				new XAttribute("CustomData", member.CustomData ?? string.Empty),
				new XAttribute("Rights", member.Rights));
		}

		public XElement FileElement(Item item, int operation)
		{
			Device creator = Db.Find<Device>(item.CreatorId);
			Stored stored = Db.Find<Stored>("f" + item.Id);
			return new XElement("FILE",
				new XAttribute("UniqueId", item.Id),
				new XAttribute("TeamUniqueId", item.TeamId),
				new XAttribute("Filename", item.Filename),
				new XAttribute("Operation", operation),
				new XAttribute("Version", item.Version),
				new XAttribute("FileSize", item.FileSize),
				new XAttribute("ModifiedDate", item.ModifiedDate ?? string.Empty),
				new XAttribute("CheckSum", item.CheckSum ?? string.Empty),
				new XAttribute("OwnerUser", creator == null ? string.Empty : creator.Email),
				new XAttribute("SourcePeerUniqueId", item.SourceId),
				new XAttribute("CreatorPeerUniqueId", item.CreatorId),
				new XAttribute("Stored", stored != null && stored.Version == item.Version ? 1 : 0));
		}

		public static string Text(XElement element)
		{
			return element.ToString(SaveOptions.DisableFormatting);
		}

		public static string Now()
		{
			return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
		}
	}
}
