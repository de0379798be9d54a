// Part of the stand-in for the sync server: sync folders (teams), their members and invitations
// and the pushes about them.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SyncServer
{
	public class Teams
	{
		private const long FullAccess = 2;

		private readonly Server _server;

		public Teams(Server server)
		{
			_server = server;
			server.Register("AddTeam", AddTeam);
			server.Register("InviteUser", InviteUser);
			server.Register("InviteResponse", InviteResponse);
			server.Register("CancelInvitation", CancelInvitation);
			server.Register("RemoveUser", RemoveUser);
			server.Register("RemovePeer", RemovePeer);
			server.Register("LeaveTeam", LeaveTeam);
			server.Register("DeleteTeam", DeleteTeam);
			server.Register("UpdateTeam", UpdateTeam);
			server.Register("UpdateTeamPeer", UpdateTeamPeer);
			server.Register("SetRights", SetRights);
			server.Register("MarkUnread", MarkUnread);
			server.Register("CompareTeamChecksums", CompareTeamChecksums);
			server.Register("AssociateEmailInvitation", AssociateEmailInvitation);
		}

		private void AddTeam(Call call)
		{
			Device device = _server.RequireDevice(call.DeviceId);
			Team team = new Team { Name = call.Text("Team"), CustomData = call.Text("CustomData"), NetworkType = call.Long("NetworkType") };
			SetLimits(team, call);
			_server.Db.Insert(team);
			Member member = new Member { TeamId = team.Id, DeviceId = device.Id, Rights = FullAccess, CustomData = call.Text("TeamUserCustomData") };
			_server.Db.Insert(member);
			call.Reply.SetAttributeValue("UniqueId", team.Id);
			_server.Push(call, device.Id, false, _server.PeerElement(device, member));
		}

		private void InviteUser(Call call)
		{
			long teamId = call.Long("TeamUniqueId");
			_server.RequireMember(teamId, call.DeviceId);
			string email = call.Text("Email");
			var devices = _server.DevicesOf(email);
			if (devices.Count > 0 && devices.All(d => _server.Membership(teamId, d.Id) != null))
			{
				throw new Refusal(Refusal.UserAlreadyOnTeam);
			}
			if (_server.FindInvite(teamId, email) != null)
			{
				throw new Refusal(Refusal.UserAlreadyInvited);
			}
			Invite invite = new Invite
			{
				TeamId = teamId,
				Email = email,
				InviterId = call.DeviceId,
				Rights = call.Long("UserRights"),
				CustomData = call.Text("CustomData"),
				SizeLimit = call.Long("SizeLimit"),
				SizeUsed = call.Long("SizeUsed"),
				SizeWarningPercent = call.Long("SizeWarningPercent"),
				SizeLimitAction = call.Long("SizeLimitAction")
			};
			_server.Db.Insert(invite);
			foreach (Device device in devices)
			{
				_server.Push(call, device.Id, false, _server.InviteElement(invite));
			}
		}

		/// <summary>
		/// Accepting adds the device with the invitation's rights and sends it, after the reply,
		/// the folder's name, its members and its files, then TEAM_META_DATA_SENT and
		/// TEAM_DATA_SENT, which the accepting client waits for. The invitation stays for the
		/// account's other devices that are not in the folder yet (an e-mail may be invited to
		/// sync its own devices).
		/// </summary>
		private void InviteResponse(Call call)
		{
			Device device = _server.RequireDevice(call.DeviceId);
			long teamId = call.Long("TeamUniqueId");
			Invite invite = _server.FindInvite(teamId, device.Email);
			if (invite == null)
			{
				throw new Refusal(Refusal.UserNotInvited);
			}
			XAttribute team = new XAttribute("TeamUniqueId", teamId);
			if (call.Text("AcceptInvitation") != "1")
			{
				_server.Db.Delete(invite);
				_server.Push(call, invite.InviterId, true, new XElement("INVITE_REJECTED", new XAttribute("Email", device.Email), team));
				return;
			}

			Member joined = _server.Membership(teamId, device.Id);
			if (joined == null)
			{
				joined = new Member { TeamId = teamId, DeviceId = device.Id, Rights = invite.Rights, CustomData = call.Text("TeamPeerCustomData") };
				_server.Db.Insert(joined);
			}
			if (_server.DevicesOf(device.Email).All(d => _server.Membership(teamId, d.Id) != null))
			{
				_server.Db.Delete(invite);
			}
			call.Reply.SetAttributeValue("TeamUniqueId", teamId);
			_server.PushToTeam(call, teamId, device.Id, false, _server.PeerElement(device, joined));

			_server.Push(call, device.Id, false, Server.TeamElement(_server.Db.Find<Team>(teamId)));
			_server.Push(call, device.Id, true, Server.TeamUserElement(joined));
			foreach (Member member in _server.Members(teamId))
			{
				_server.Push(call, device.Id, false, _server.PeerElement(_server.Db.Find<Device>(member.DeviceId), member));
			}
			var items = _server.Db.Table<Item>().Where(i => i.TeamId == teamId && !i.Deleted).ToList();
			foreach (Item item in items.OrderBy(i => !i.IsFolder).ThenBy(i => i.Filename, StringComparer.Ordinal))
			{
				_server.Push(call, device.Id, true, _server.FileElement(item, item.IsFolder ? Server.AddFolder : Server.AddFile));
			}
			_server.Push(call, device.Id, false, new XElement("TEAM_META_DATA_SENT", team));
			_server.Push(call, device.Id, false, new XElement("TEAM_DATA_SENT", team));
		}

		/// <summary>
		/// CancelInvitation (and RemoveUser of an e-mail that is only invited): withdraws the
		/// invitation of an e-mail.
		/// </summary>
		private void CancelInvitation(Call call)
		{
			long teamId = call.Long("TeamUniqueId");
			_server.RequireMember(teamId, call.DeviceId);
			Invite invite = _server.FindInvite(teamId, call.Text("Email"));
			if (invite == null)
			{
				throw new Refusal(Refusal.UserNotInvited);
			}
			_server.Db.Delete(invite);
			foreach (Device device in _server.DevicesOf(invite.Email))
			{
				_server.Push(call, device.Id, true, new XElement("INVITE_DELETED", new XAttribute("TeamUniqueId", teamId)));
			}
		}

		/// <summary>
		/// RemoveUser: takes every device of the e-mail out of the folder, each told by
		/// USER_REMOVED (the caller too, when it leaves this way: the client ignores the reply),
		/// and drops the e-mail's invitation.
		/// </summary>
		private void RemoveUser(Call call)
		{
			long teamId = call.Long("TeamUniqueId");
			_server.RequireMember(teamId, call.DeviceId);
			var members = _server.DevicesOf(call.Text("Email")).Select(d => _server.Membership(teamId, d.Id)).Where(m => m != null).ToList();
			if (members.Count == 0)
			{
				CancelInvitation(call);
				return;
			}
			Invite invite = _server.FindInvite(teamId, call.Text("Email"));
			if (invite != null)
			{
				_server.Db.Delete(invite);
			}
			foreach (Member member in members)
			{
				_server.RemoveMember(call, member, true);
			}
		}

		private void RemovePeer(Call call)
		{
			long teamId = call.Long("TeamUniqueId");
			_server.RequireMember(teamId, call.DeviceId);
			Member removed = _server.Membership(teamId, call.Long("RemovePeerUniqueId"));
			if (removed == null)
			{
				throw new Refusal(Refusal.UnknownUser);
			}
			_server.RemoveMember(call, removed, removed.DeviceId != call.DeviceId);
		}

		private void LeaveTeam(Call call)
		{
			_server.RemoveMember(call, _server.RequireMember(call.Long("TeamUniqueId"), call.DeviceId), false);
		}

		/// <summary>
		/// Every other member is told it was removed (its client then drops the folder), and the
		/// invited e-mails that their invitation is gone. Only a member with full access may do it.
		/// </summary>
		private void DeleteTeam(Call call)
		{
			long teamId = call.Long("TeamUniqueId");
			if (_server.RequireMember(teamId, call.DeviceId).Rights != FullAccess)
			{
				throw new Refusal(Refusal.InvalidTeam);
			}
			foreach (Member member in _server.Members(teamId).Where(m => m.DeviceId != call.DeviceId))
			{
				_server.Push(call, member.DeviceId, true, new XElement("USER_REMOVED", new XAttribute("TeamUniqueId", teamId), new XAttribute("UserUniqueId", member.DeviceId)));
			}
			foreach (Invite invite in _server.Db.Table<Invite>().Where(i => i.TeamId == teamId).ToList())
			{
				foreach (Device device in _server.DevicesOf(invite.Email))
				{
					_server.Push(call, device.Id, true, new XElement("INVITE_DELETED", new XAttribute("TeamUniqueId", teamId)));
				}
			}
			_server.DeleteTeam(teamId);
		}

		private void UpdateTeam(Call call)
		{
			long teamId = call.Long("TeamUniqueId");
			_server.RequireMember(teamId, call.DeviceId);
			Team team = _server.Db.Find<Team>(teamId);
			team.Name = call.Text("Team");
			team.CustomData = call.Text("CustomData");
			SetLimits(team, call);
			_server.Db.Update(team);
			_server.PushToTeam(call, teamId, call.DeviceId, false, Server.TeamElement(team));
		}

		private void UpdateTeamPeer(Call call)
		{
			Member member = _server.RequireMember(call.Long("TeamUniqueId"), call.Long("PeerUniqueId"));
			member.CustomData = call.Text("CustomData");
			_server.Db.Update(member);
			_server.PushToTeam(call, member.TeamId, member.DeviceId, true, Server.TeamUserElement(member));
		}

		/// <summary>
		/// Sets the rights of every device of the e-mail in the folder, and of its invitation.
		/// </summary>
		private void SetRights(Call call)
		{
			long teamId = call.Long("TeamUniqueId");
			_server.RequireMember(teamId, call.DeviceId);
			long rights = call.Long("Rights");
			bool found = false;
			foreach (Device device in _server.DevicesOf(call.Text("Email")))
			{
				Member member = _server.Membership(teamId, device.Id);
				if (member != null)
				{
					member.Rights = rights;
					_server.Db.Update(member);
					_server.PushToTeam(call, teamId, 0, true, Server.TeamUserElement(member));
					found = true;
				}
			}
			Invite invite = _server.FindInvite(teamId, call.Text("Email"));
			if (invite != null)
			{
				invite.Rights = rights;
				_server.Db.Update(invite);
				found = true;
			}
			if (!found)
			{
				throw new Refusal(Refusal.UserNotInvited);
			}
		}

		private void MarkUnread(Call call)
		{
			string email = call.Text("Email");
			foreach (long id in call.HexIds("Files").Concat(call.HexIds("Folders")))
			{
				_server.Db.Table<Unread>().Delete(u => u.Email == email && u.ItemId == id);
				if (call.Text("Status") == "1")
				{
					_server.Db.Insert(new Unread { Email = email, ItemId = id });
				}
			}
		}

		/// <summary>
		/// Recomputes the client's two running sums over the folder's files (X/Team.cs
		/// RecalculateNetworkChecksums); a mismatch answers Status 2 (records) and/or 4 (versions).
		/// </summary>
		private void CompareTeamChecksums(Call call)
		{
			long teamId = call.Long("TeamUniqueId");
			_server.RequireMember(teamId, call.DeviceId);
			ulong records = 0;
			ulong versions = 0;
			foreach (Item item in _server.Db.Table<Item>().Where(i => i.TeamId == teamId && !i.IsFolder && !i.Deleted).ToList())
			{
				records = WrappingAdd(records, (ulong)item.Id);
				long fileTime = DateTime.Parse(item.ModifiedDate, CultureInfo.InvariantCulture).ToFileTime() % 31536000;
				versions = WrappingAdd(versions, (ulong)(item.Version + fileTime));
			}
			int status = (records == (ulong)call.Long("RecordsChecksum") ? 0 : 2) | (versions == (ulong)call.Long("VersionChecksum") ? 0 : 4);
			if (status != 0)
			{
				call.Reply.SetAttributeValue("Status", status);
				call.Reply.SetAttributeValue("Error", Refusal.InvalidFile);
			}
		}

		private void AssociateEmailInvitation(Call call)
		{
			Device device = _server.RequireDevice(call.DeviceId);
			Invite invite = _server.Db.Find<Invite>(call.Long("InviteId"));
			if (invite == null)
			{
				throw new Refusal(Refusal.UserNotInvited);
			}
			invite.Email = device.Email;
			_server.Db.Update(invite);
			Team team = _server.Db.Find<Team>(invite.TeamId);
			Device host = _server.Db.Find<Device>(invite.InviterId);
			call.Reply.SetAttributeValue("TeamCustomData", team.CustomData);
			call.Reply.SetAttributeValue("Team", team.Name);
			call.Reply.SetAttributeValue("TeamUniqueId", team.Id);
			call.Reply.SetAttributeValue("HostUser", host == null ? string.Empty : host.Name);
		}

		private static void SetLimits(Team team, Call call)
		{
			team.SizeLimit = call.Long("SizeLimit");
			team.SizeWarning = call.Long("SizeWarning");
			team.SizeWarningPercent = call.Long("SizeWarningPercent");
			team.SizeLimitAction = call.Long("SizeLimitAction");
		}

		/// <summary>
		/// The client's sum that wraps past the top to the small end (X/Team.cs).
		/// </summary>
		private static ulong WrappingAdd(ulong sum, ulong value)
		{
			ulong roomLeft = ulong.MaxValue - sum;
			return value > roomLeft ? value - roomLeft : sum + value;
		}
	}
}
