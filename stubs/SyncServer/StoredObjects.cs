// Part of the stand-in for the sync server: store-and-forward. Encrypted file
// versions and messages are kept as opaque blobs for the peers they are meant for, announced
// with FILE Stored="1" / STORED_MESSAGE, and handed out with GetFile / GetMessage.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SyncServer
{
	public static class StoredObjects
	{
		private const int FileHeaderSize = 40;		// StoredFileHeader as marshalled (X/Types.cs)
		private const int MessageHeaderSize = 32;	// StoredMessageHeader, then NumRecipients u64 ids
		private const byte Ok = 1;
		private const byte Received = 42;			// STORED_OBJECT_RECEIVED

		public static void Handle(Link link, string command)
		{
			link.Send("<XML><RESPONSE Status=\"1\"/></XML>");
			if (command == "StoreFile" || command == "StoreMessage")
			{
				while (!link.Wire.AtEnd())
				{
					Receive(link, command == "StoreFile");
				}
			}
			else if (command == "GetFile" || command == "GetMessage")
			{
				while (!link.Wire.AtEnd())
				{
					Deliver(link, command == "GetFile" ? "f" : "m");
				}
			}
		}

		/// <summary>
		/// Bytes kept on the server for the device to fetch (the logon's SafBytes).
		/// </summary>
		public static long BytesFor(Server server, long deviceId)
		{
			long total = 0;
			foreach (StoredFor wanted in server.Db.Table<StoredFor>().Where(s => s.DeviceId == deviceId).ToList())
			{
				Stored stored = server.Db.Find<Stored>(wanted.Name);
				total += stored == null ? 0 : stored.Size;
			}
			return total;
		}

		/// <summary>
		/// One upload: the header (a framed message of its own, or raw bytes), the encrypted OK
		/// with no refused peers, the raw blob of StoredObjectSize bytes, the encrypted 42.
		/// </summary>
		private static void Receive(Link link, bool isFile)
		{
			byte[] header;
			if (link.NextIsSecondaryHeader())
			{
				link.Wire.Read(12);
				link.Decoder = new FrameDecoder(link.Key);
				link.Encoder = new FrameEncoder(link.Key);
				header = link.Decoder.Open(link.Wire);
			}
			else
			{
				header = link.Wire.Read(isFile ? FileHeaderSize : MessageHeaderSize);
				if (!isFile)
				{
					header = header.Concat(link.Wire.Read(8 * (int)BitConverter.ToUInt32(header, 28))).ToArray();
				}
			}
			long id = (long)BitConverter.ToUInt64(header, 0);
			long size = BitConverter.ToInt64(header, isFile ? 24 : 8);
			string name = (isFile ? "f" : "m") + id;
			Item item = null;
			lock (link.Server.Lock)
			{
				item = isFile ? link.Server.Db.Find<Item>(id) : null;
				bool allowed = !isFile || (item != null && link.Server.Membership(item.TeamId, link.DeviceId) != null);
				link.Send(new byte[] { allowed ? Ok : (byte)0, 0, 0, 0, 0 });
				if (!allowed)
				{
					return;
				}
			}

			string path = Path.Combine(link.Server.StoredFolder, name + ".part");
			using (FileStream blob = File.Create(path))
			{
				for (long left = size; left > 0; left -= 65536)
				{
					byte[] chunk = link.Wire.Read((int)Math.Min(left, 65536));
					blob.Write(chunk, 0, chunk.Length);
				}
			}

			lock (link.Server.Lock)
			{
				Server server = link.Server;
				server.DropStored(name);
				item = isFile ? server.Db.Find<Item>(id) : null;
				if (isFile && (item == null || item.Deleted))
				{
					File.Delete(path);
				}
				else if (isFile)
				{
					File.Move(path, Path.Combine(server.StoredFolder, name));
					server.Db.Insert(new Stored { Name = name, UploaderId = link.DeviceId, Version = BitConverter.ToUInt16(header, 16), NumPeers = BitConverter.ToUInt32(header, 32), Size = size });
					foreach (Member member in server.Members(item.TeamId).Where(m => m.DeviceId != link.DeviceId))
					{
						server.Db.Insert(new StoredFor { Name = name, DeviceId = member.DeviceId });
						server.Push(null, member.DeviceId, true, server.FileElement(item, Server.UpdateFile));
					}
				}
				else
				{
					File.Move(path, Path.Combine(server.StoredFolder, name));
					server.Db.Insert(new Stored { Name = name, UploaderId = link.DeviceId, NumPeers = BitConverter.ToUInt32(header, 24), Size = size });
					var recipients = Enumerable.Range(0, (header.Length - MessageHeaderSize) / 8).Select(i => BitConverter.ToUInt64(header, MessageHeaderSize + 8 * i)).ToList();
					XElement notice = new XElement("STORED_MESSAGE", new XAttribute("UniqueId", id), new XAttribute("Sender", BitConverter.ToUInt64(header, 16)),
						new XAttribute("Recipients", string.Concat(recipients.Select(r => r.ToString("X16")))));
					foreach (ulong recipient in recipients)
					{
						server.Db.Insert(new StoredFor { Name = name, DeviceId = (long)recipient });
						server.Push(null, (long)recipient, true, notice);
					}
				}
				link.Send(new byte[] { Received });
			}
		}

		/// <summary>
		/// One download, all raw: the request {u64 id, u64 resume position}, then 1 and the
		/// header {u64 id, u32 NumPeers, pad, i64 size} and the blob from the resume position, or
		/// 0 when the object is not kept for this device. A fetched message is reported to its
		/// sender with SENT_MESSAGE.
		/// </summary>
		private static void Deliver(Link link, string prefix)
		{
			byte[] request = link.Wire.Read(16);
			long id = (long)BitConverter.ToUInt64(request, 0);
			long resume = BitConverter.ToInt64(request, 8);
			string name = prefix + id;
			Stored stored;
			lock (link.Server.Lock)
			{
				stored = link.Server.Db.Find<Stored>(name);
				long deviceId = link.DeviceId;
				if (stored == null || link.Server.Db.Table<StoredFor>().Where(s => s.Name == name && s.DeviceId == deviceId).Count() == 0)
				{
					link.SendRaw(new byte[] { 0 });
					return;
				}
			}

			byte[] header = new byte[25];
			header[0] = 1;
			Buffer.BlockCopy(BitConverter.GetBytes((ulong)id), 0, header, 1, 8);
			Buffer.BlockCopy(BitConverter.GetBytes((uint)stored.NumPeers), 0, header, 9, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(stored.Size), 0, header, 17, 8);
			link.SendRaw(header);
			using (FileStream blob = File.OpenRead(Path.Combine(link.Server.StoredFolder, name)))
			{
				blob.Position = resume;
				byte[] buffer = new byte[65536];
				for (int read = blob.Read(buffer, 0, buffer.Length); read > 0; read = blob.Read(buffer, 0, buffer.Length))
				{
					link.SendRaw(buffer.Take(read).ToArray());
				}
			}

			if (prefix == "m")
			{
				lock (link.Server.Lock)
				{
					long deviceId = link.DeviceId;
					link.Server.Db.Table<StoredFor>().Delete(s => s.Name == name && s.DeviceId == deviceId);
					link.Server.Push(null, stored.UploaderId, true, new XElement("SENT_MESSAGE", new XAttribute("UniqueId", id), new XAttribute("Recipient", deviceId), new XAttribute("SendDate", Server.Now())));
					if (link.Server.Db.Table<StoredFor>().Where(s => s.Name == name).Count() == 0)
					{
						link.Server.DropStored(name);
					}
				}
			}
		}
	}
}
