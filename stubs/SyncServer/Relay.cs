// Part of the stand-in for the sync server: the ProxySync relay. A asks for
// peer B with ProxySync, B is told with a PROXY_REQUEST push and answers on its own connection
// with ProxySyncResponse; both get Status 1 and from then on their bytes are piped unchanged.
using System.Collections.Generic;
using System.Threading;
using System.Xml.Linq;

namespace SyncServer
{
	public static class Relay
	{
		private class Pairing
		{
			public Link Requester;
			public Link Responder;
			public readonly ManualResetEvent Paired = new ManualResetEvent(false);
			public readonly ManualResetEvent Done = new ManualResetEvent(false);
		}

		private const string Accepted = "<XML><RESPONSE Status=\"1\"/></XML>";
		private const string Refused = "<XML><RESPONSE Status=\"0\" Error=\"2\"/></XML>";

		private static readonly Dictionary<long, Pairing> Pairings = new Dictionary<long, Pairing>();
		private static long _lastId;

		public static void Handle(Link link, XElement request)
		{
			if ((string)request.Attribute("Command") == "ProxySync")
			{
				Request(link, long.Parse((string)request.Attribute("ProxyUserUniqueId")));
			}
			else
			{
				Respond(link, long.Parse((string)request.Attribute("ConnectionUniqueId")), long.Parse((string)request.Attribute("ProxyUserUniqueId")), (string)request.Attribute("Status"));
			}
		}

		/// <summary>
		/// The requester waits (its client gives up after 120 s) for the target's answer; an
		/// offline target is answered Status 0, which the client takes as "peer offline".
		/// </summary>
		private static void Request(Link requester, long targetId)
		{
			Pairing pairing = new Pairing { Requester = requester };
			long id;
			lock (requester.Server.Lock)
			{
				Link target = requester.Server.Session(targetId);
				if (target == null)
				{
					requester.Send(Refused);
					return;
				}
				id = ++_lastId;
				Pairings[id] = pairing;
				target.Send("<XML>" + Server.Text(new XElement("PROXY_REQUEST", new XAttribute("ConnectionUniqueId", id), new XAttribute("UserUniqueId", requester.DeviceId))) + "</XML>");
			}
			pairing.Paired.WaitOne(120000);
			lock (requester.Server.Lock)
			{
				Pairings.Remove(id);
				if (pairing.Responder == null)
				{
					return;
				}
			}
			requester.Send(Accepted);
			Thread back = new Thread(() => Copy(pairing.Responder, requester));
			back.Start();
			Copy(requester, pairing.Responder);
			back.Join();
			pairing.Done.Set();
		}

		/// <summary>
		/// The responder's answer is written before the requester hears of the pairing, so no
		/// relayed byte can reach it first.
		/// </summary>
		private static void Respond(Link responder, long id, long requesterId, string status)
		{
			Pairing pairing;
			lock (responder.Server.Lock)
			{
				if (!Pairings.TryGetValue(id, out pairing) || pairing.Responder != null || pairing.Requester.DeviceId != requesterId || status != "1")
				{
					responder.Send(Refused);
					return;
				}
				responder.Send(Accepted);
				pairing.Responder = responder;
			}
			pairing.Paired.Set();
			pairing.Done.WaitOne();
		}

		/// <summary>
		/// Copies one direction; its end half-closes the other side, a failure closes both.
		/// </summary>
		private static void Copy(Link from, Link to)
		{
			try
			{
				to.SendRaw(from.Wire.TakeBuffered());
				byte[] buffer = new byte[16384];
				for (int read = from.Wire.Stream.Read(buffer, 0, buffer.Length); read > 0; read = from.Wire.Stream.Read(buffer, 0, buffer.Length))
				{
					byte[] chunk = new byte[read];
					System.Buffer.BlockCopy(buffer, 0, chunk, 0, read);
					to.SendRaw(chunk);
				}
				to.ShutdownSend();
			}
			catch (System.Exception)
			{
				from.Close();
				to.Close();
			}
		}
	}
}
