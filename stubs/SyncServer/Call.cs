// Part of the stand-in for the sync server: one request being answered, with its reply and the
// pushes that must reach the requester's own session after the reply.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace SyncServer
{
	public class Call
	{
		public readonly XElement Request;
		public readonly Link Link;
		public readonly XElement Reply = new XElement("RESPONSE");
		public readonly List<string> Later = new List<string>();
		public bool EndBatch;

		public Call(XElement request, Link link)
		{
			Request = request;
			Link = link;
			if (request.Attribute("RequestId") != null)
			{
				Reply.SetAttributeValue("ResponseId", request.Attribute("RequestId").Value);
			}
			Reply.SetAttributeValue("Status", 1);
		}

		/// <summary>
		/// The requesting device: the request's UserUniqueId, else the id the connection gave.
		/// </summary>
		public long DeviceId
		{
			get { return Request.Attribute("UserUniqueId") != null ? Long("UserUniqueId") : Link.DeviceId; }
		}

		public string Text(string name)
		{
			XAttribute attribute = Request.Attribute(name);
			return attribute == null ? string.Empty : attribute.Value;
		}

		public long Long(string name)
		{
			string text = Text(name);
			if (text.Length == 0)
			{
				return 0;
			}
			return text[0] == '-' ? long.Parse(text, CultureInfo.InvariantCulture) : (long)ulong.Parse(text, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Ids sent as a run of 16-digit hex numbers, e.g. DeleteFiles' Files.
		/// </summary>
		public List<long> HexIds(string name)
		{
			List<long> ids = new List<long>();
			string text = Text(name);
			for (int i = 0; i + 16 <= text.Length; i += 16)
			{
				ids.Add((long)Convert.ToUInt64(text.Substring(i, 16), 16));
			}
			return ids;
		}
	}

	/// <summary>
	/// Ends a request with Status="0" and Error set to a P2PError number (X/Types.cs).
	/// </summary>
	public class Refusal : Exception
	{
		public const int UsernameExists = 1;
		public const int UnknownUser = 2;
		public const int InvalidTeam = 4;
		public const int InvalidFile = 5;
		public const int UserAlreadyInvited = 7;
		public const int UserNotInvited = 8;
		public const int UserAlreadyOnTeam = 9;
		public const int InvalidLogon = 10;
		public const int InvalidParameter = 16;

		public readonly int Error;

		public Refusal(int error)
			: base("P2PError " + error)
		{
			Error = error;
		}
	}
}
