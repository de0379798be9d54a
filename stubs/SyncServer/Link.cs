// Part of the stand-in for the sync server: one TCP connection from a client. It tells the
// connection kinds apart: an RSA opening block starts the main session or an
// own-connection command; the clear header {5, user id} starts a proxySync connection keyed with
// that user's session key (relay and store-and-forward).
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace SyncServer
{
	public class Link
	{
		private static readonly byte[] ProxyMark = { 5, 0, 0, 0 };
		private static readonly byte[] XmlMark = Encoding.UTF8.GetBytes("<XML>");

		public readonly Server Server;
		public readonly Wire Wire;
		public readonly string RemoteIp;
		public long DeviceId;
		public byte[] Key;
		public FrameDecoder Decoder;
		public FrameEncoder Encoder;

		private readonly TcpClient _client;
		private readonly object _sendLock = new object();

		public Link(Server server, TcpClient client)
		{
			Server = server;
			_client = client;
			Wire = new Wire(client.GetStream());
			RemoteIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
		}

		public void Run()
		{
			try
			{
				if (Wire.StartsWith(ProxyMark))
				{
					RunSecondary();
				}
				else
				{
					RunPrimary();
				}
			}
			catch (Exception e)
			{
				if (!(e is System.IO.IOException) && !(e is ObjectDisposedException))
				{
					Console.WriteLine("connection from device {0} ended: {1}", DeviceId, e.Message);
				}
			}
			finally
			{
				Close();
				Server.Offline(this);
			}
		}

		/// <summary>
		/// Encrypts text as one message and writes it.
		/// </summary>
		public void Send(string text)
		{
			Send(Encoding.UTF8.GetBytes(text));
		}

		public void Send(byte[] plain)
		{
			lock (_sendLock)
			{
				SendRaw(Encoder.Seal(plain));
			}
		}

		public void SendRaw(byte[] data)
		{
			lock (_sendLock)
			{
				try
				{
					Wire.Stream.Write(data, 0, data.Length);
				}
				catch (Exception)
				{
					Close();
				}
			}
		}

		public void Close()
		{
			_client.Close();
		}

		public void ShutdownSend()
		{
			_client.Client.Shutdown(SocketShutdown.Send);
		}

		/// <summary>
		/// Main session or own-connection command: requests come as encrypted messages, or as
		/// clear "&lt;XML&gt;…&lt;/XML&gt;" between two messages; the client's "KPALV" is skipped.
		/// </summary>
		private void RunPrimary()
		{
			ulong userId;
			Key = Server.Keys.Open(Wire.Read(KeyBlock.Size), out userId);
			DeviceId = (long)userId;
			Decoder = new FrameDecoder(Key);
			Encoder = new FrameEncoder(Key);
			while (!Wire.AtEnd())
			{
				string text = Wire.StartsWith(XmlMark) ? Wire.ReadUntil("</XML>") : Encoding.UTF8.GetString(Decoder.Open(Wire));
				for (int end = text.IndexOf("</XML>"); end != -1; end = text.IndexOf("</XML>"))
				{
					XElement request = XElement.Parse(text.Substring(0, end + 6)).Element("REQUEST");
					text = text.Substring(end + 6);
					if (request != null)
					{
						Server.Answer(new Call(request, this));
					}
				}
			}
		}

		/// <summary>
		/// A proxySync connection: one framed request with the session key of the user named in
		/// the clear header, then the relay or the stored-object exchange.
		/// </summary>
		private void RunSecondary()
		{
			XElement request = ReadSecondaryRequest();
			string command = request.Attribute("Command").Value;
			if (command == "ProxySync" || command == "ProxySyncResponse")
			{
				Relay.Handle(this, request);
			}
			else
			{
				StoredObjects.Handle(this, command);
			}
		}

		/// <summary>
		/// Reads the 12-byte clear header and the framed message after it; the reply to it starts
		/// a fresh frame (IV first), as the client resets its decryptor for each such send.
		/// </summary>
		private XElement ReadSecondaryRequest()
		{
			Wire.Read(4);
			DeviceId = (long)BitConverter.ToUInt64(Wire.Read(8), 0);
			lock (Server.Lock)
			{
				Link session = Server.Session(DeviceId);
				if (session == null)
				{
					throw new InvalidOperationException("no session for device " + DeviceId);
				}
				Key = session.Key;
			}
			Decoder = new FrameDecoder(Key);
			Encoder = new FrameEncoder(Key);
			string text = Encoding.UTF8.GetString(Decoder.Open(Wire));
			return XElement.Parse(text.Substring(0, text.IndexOf("</XML>") + 6)).Element("REQUEST");
		}

		public bool NextIsSecondaryHeader()
		{
			byte[] header = new byte[12];
			Buffer.BlockCopy(ProxyMark, 0, header, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes((ulong)DeviceId), 0, header, 4, 8);
			return Wire.StartsWith(header);
		}
	}
}
