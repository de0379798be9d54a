// Part of the stand-in for the sync server: the file and folder records of the sync folders.
// Ids and versions are assigned here, and every change goes to the other
// members as a FILE push, kept for the offline ones.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SyncServer
{
	public class Files
	{
		private readonly Server _server;

		public Files(Server server)
		{
			_server = server;
			server.Register("AddFiles", AddFiles);
			server.Register("AddFile", AddFile);
			server.Register("UpdateFile", UpdateFile);
			server.Register("DeleteFile", DeleteFile);
			server.Register("DeleteFiles", DeleteFiles);
			server.Register("AddFolder", AddFolder);
			server.Register("RenameFile", RenameFile);
			server.Register("RenameFolder", RenameFolder);
			server.Register("DeleteFolder", DeleteFolder);
			server.Register("FilesSynced", FilesSynced);
			server.Register("ReleaseFiles", ReleaseFiles);
		}

		/// <summary>
		/// Files is CompressEncode("&lt;FILES&gt;&lt;FILE SubRequestId …/&gt;…&lt;/FILES&gt;"); so is the answer, one
		/// FILE per file with its new id and version.
		/// </summary>
		private void AddFiles(Call call)
		{
			StringBuilder answers = new StringBuilder();
			foreach (XElement file in XElement.Parse(Packing.DecodeDecompress(call.Text("Files"))).Elements("FILE"))
			{
				XElement answer = new XElement("FILE", new XAttribute("SubRequestId", (string)file.Attribute("SubRequestId")));
				long teamId = long.Parse((string)file.Attribute("TeamUniqueId"));
				if (_server.Membership(teamId, call.DeviceId) == null)
				{
					answer.Add(new XAttribute("Status", 0), new XAttribute("Error", Refusal.InvalidTeam));
				}
				else
				{
					Item item = AddRecord(call, teamId, (string)file.Attribute("Filename"), (string)file.Attribute("ModifiedDate"),
						long.Parse((string)file.Attribute("FileSize")), (string)file.Attribute("CheckSum"), long.Parse((string)file.Attribute("CreatorPeerUniqueId")));
					answer.Add(new XAttribute("Status", 1), new XAttribute("Version", item.Version), new XAttribute("NewUniqueId", item.Id));
				}
				answers.Append(Server.Text(answer));
			}
			call.Reply.SetAttributeValue("Files", Packing.CompressEncode(answers.ToString()));
		}

		private void AddFile(Call call)
		{
			long teamId = call.Long("TeamUniqueId");
			_server.RequireMember(teamId, call.DeviceId);
			Item item = AddRecord(call, teamId, call.Text("Filename"), call.Text("ModifiedDate"), call.Long("FileSize"), call.Text("CheckSum"), call.DeviceId);
			call.Reply.SetAttributeValue("Version", item.Version);
			call.Reply.SetAttributeValue("NewUniqueId", item.Id);
		}

		/// <summary>
		/// Version is the one the client last had; an older one is a conflict and is refused with
		/// the current Version.
		/// </summary>
		private void UpdateFile(Call call)
		{
			Item item = RequireItem(call, call.Long("FileUniqueId"));
			call.Reply.SetAttributeValue("Version", item.Version);
			if (call.Long("Version") != item.Version)
			{
				throw new Refusal(Refusal.InvalidFile);
			}
			item.Version++;
			item.ModifiedDate = call.Text("ModifiedDate");
			item.FileSize = call.Long("FileSize");
			item.CheckSum = call.Text("CheckSum");
			item.SourceId = call.DeviceId;
			_server.Db.Update(item);
			_server.DropStored("f" + item.Id);
			call.Reply.SetAttributeValue("Version", item.Version);
			Broadcast(call, item, Server.UpdateFile);
		}

		private void DeleteFile(Call call)
		{
			Delete(call, RequireItem(call, call.Long("FileUniqueId")), Server.DeleteFile);
		}

		/// <summary>
		/// Answers ErrorFiles, the ids (16 hex digits each) that could not be deleted.
		/// </summary>
		private void DeleteFiles(Call call)
		{
			StringBuilder errors = new StringBuilder();
			foreach (long id in call.HexIds("Files"))
			{
				try
				{
					Delete(call, RequireItem(call, id), Server.DeleteFile);
				}
				catch (Refusal)
				{
					errors.Append(id.ToString("X16"));
				}
			}
			call.Reply.SetAttributeValue("ErrorFiles", errors.ToString());
		}

		private void AddFolder(Call call)
		{
			long teamId = call.Long("TeamUniqueId");
			_server.RequireMember(teamId, call.DeviceId);
			string name = Normalize(call.Text("Folder"));
			Item folder = Live(teamId, name, true);
			if (folder == null)
			{
				folder = new Item { TeamId = teamId, Filename = name, IsFolder = true, Version = 1, CreatorId = call.DeviceId, SourceId = call.DeviceId };
				_server.Db.Insert(folder);
				Broadcast(call, folder, Server.AddFolder);
			}
			call.Reply.SetAttributeValue("UniqueId", folder.Id);
		}

		private void RenameFile(Call call)
		{
			Item item = RequireItem(call, call.Long("FileUniqueId"));
			item.Filename = Normalize(call.Text("Filename"));
			item.SourceId = call.DeviceId;
			_server.Db.Update(item);
			Broadcast(call, item, Server.UpdateFile);
		}

		/// <summary>
		/// Renames the folder and the records under it; the members get the folder's new name.
		/// </summary>
		private void RenameFolder(Call call)
		{
			Item folder = RequireItem(call, call.Long("UniqueId"));
			string name = Normalize(call.Text("Filename"));
			foreach (Item item in Under(folder))
			{
				item.Filename = name + item.Filename.Substring(folder.Filename.Length);
				_server.Db.Update(item);
			}
			folder.Filename = name;
			_server.Db.Update(folder);
			Broadcast(call, folder, Server.AddFolder);
		}

		/// <summary>
		/// The folder is named by UniqueId, or by Filename when its id is not known (0).
		/// </summary>
		private void DeleteFolder(Call call)
		{
			long id = call.Long("UniqueId");
			Item folder = id != 0 ? _server.Db.Find<Item>(id) : Live(call.Long("TeamUniqueId"), Normalize(call.Text("Filename")), true);
			folder = RequireItem(call, folder == null ? 0 : folder.Id);
			foreach (Item item in Under(folder))
			{
				item.Deleted = true;
				_server.Db.Update(item);
				_server.DropStored("f" + item.Id);
			}
			Delete(call, folder, Server.DeleteFolder);
		}

		/// <summary>
		/// The device has fetched these stored files: it no longer needs them on the server.
		/// </summary>
		private void FilesSynced(Call call)
		{
			foreach (long id in call.HexIds("Files"))
			{
				string name = "f" + id;
				long deviceId = call.DeviceId;
				_server.Db.Table<StoredFor>().Delete(s => s.Name == name && s.DeviceId == deviceId);
				if (_server.Db.Table<StoredFor>().Where(s => s.Name == name).Count() == 0)
				{
					_server.DropStored(name);
				}
			}
		}

		/// <summary>
		/// The uploader withdraws the files it stored for syncing.
		/// </summary>
		private void ReleaseFiles(Call call)
		{
			foreach (long id in call.HexIds("Files"))
			{
				Stored stored = _server.Db.Find<Stored>("f" + id);
				if (stored != null && stored.UploaderId == call.DeviceId)
				{
					_server.DropStored(stored.Name);
				}
			}
		}

		/// <summary>
		/// A new record, or, for a name the folder already has, a new version of that record.
		/// </summary>
		private Item AddRecord(Call call, long teamId, string filename, string modifiedDate, long fileSize, string checkSum, long creatorId)
		{
			string name = Normalize(filename);
			Item item = Live(teamId, name, false);
			if (item != null && item.CheckSum == checkSum)
			{
				return item;
			}
			int operation = Server.UpdateFile;
			if (item == null)
			{
				item = new Item { TeamId = teamId, Filename = name, CreatorId = creatorId == 0 ? call.DeviceId : creatorId };
				_server.Db.Insert(item);
				operation = Server.AddFile;
			}
			item.Version++;
			item.ModifiedDate = modifiedDate;
			item.FileSize = fileSize;
			item.CheckSum = checkSum;
			item.SourceId = call.DeviceId;
			_server.Db.Update(item);
			Broadcast(call, item, operation);
			return item;
		}

		private void Delete(Call call, Item item, int operation)
		{
			item.Deleted = true;
			item.SourceId = call.DeviceId;
			_server.Db.Update(item);
			_server.DropStored("f" + item.Id);
			Broadcast(call, item, operation);
		}

		private void Broadcast(Call call, Item item, int operation)
		{
			_server.PushToTeam(call, item.TeamId, call.DeviceId, true, _server.FileElement(item, operation));
		}

		/// <summary>
		/// A live record of a folder the requester is a member of.
		/// </summary>
		private Item RequireItem(Call call, long id)
		{
			Item item = _server.Db.Find<Item>(id);
			if (item == null || item.Deleted)
			{
				throw new Refusal(Refusal.InvalidFile);
			}
			_server.RequireMember(item.TeamId, call.DeviceId);
			return item;
		}

		private Item Live(long teamId, string name, bool folder)
		{
			return _server.Db.Table<Item>().Where(i => i.TeamId == teamId && i.Filename == name && i.IsFolder == folder && !i.Deleted).FirstOrDefault();
		}

		private List<Item> Under(Item folder)
		{
			long teamId = folder.TeamId;
			string prefix = folder.Filename + "/";
			return _server.Db.Table<Item>().Where(i => i.TeamId == teamId && !i.Deleted).ToList().Where(i => i.Filename.StartsWith(prefix, System.StringComparison.Ordinal)).ToList();
		}

		/// <summary>
		/// Clients send paths with '\' separators; the records keep the '/' the Linux client uses.
		/// </summary>
		private static string Normalize(string path)
		{
			return path.Replace('\\', '/');
		}
	}
}
