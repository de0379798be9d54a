using System;
using System.Xml;
using System.Collections.Generic;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------

	// This is a base class for all classes that represent an actual request.
	// It has all the actual logic for sending usage statistics
	//
	class SaveStatisticBase
	{
		public ulong									_userUniqueId;
		public List<Tuple<string, string, string>>		_stats;

		public SaveStatisticBase()
		{
		}

		public void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "SaveStats");
			// Sent as PeerUniqueId, not the UserUniqueId used by most other requests.
			request.SetAttribute("PeerUniqueId", _userUniqueId.ToString());

			// Writes one Stat child per tuple, with Item1 as Method, Item2 as Key and Item3 as
			// Desc. An empty list sends none.
			foreach (var state in _stats) {
				XmlElement item = request.OwnerDocument.CreateElement("Stat");
				item.SetAttribute("Method", state.Item1);
				item.SetAttribute("Key", state.Item2);
				item.SetAttribute("Desc", state.Item3);
				request.AppendChild(item);
			}
		}

		public void ProcessXmlResponse(XmlElement response)
		{
		}
	}
	//-----------------------------------------------------------------------------
	// This class wraps the base class and exposes the way of 
	// instantiating and usage (in our case it's just an initializer)
	//
	public class SaveStatisticNew : NewServerConnection
	{
		SaveStatisticBase			_baseObject = new SaveStatisticBase();

		public SaveStatisticNew(
			string baseParameter, 
			ulong userUniqueId, 
			List<Tuple<string, string, string>> stats)
		: base(baseParameter)
		{
			_baseObject._userUniqueId = userUniqueId;
			// The list is read when the request is built, so later changes by the caller are
			// included.
			_baseObject._stats = stats;
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}
	}
	//-----------------------------------------------------------------------------
	// Same for the "Persistent" server connection.
	//
	public class SaveStatisticPersistent : PersistentServerConnection
	{
		SaveStatisticBase			_baseObject = new SaveStatisticBase();

		public SaveStatisticPersistent(
			ServerConnection baseParameter, 
			ulong userUniqueId,
			List<Tuple<string, string, string>> stats)
		: base(baseParameter)
		{
			_baseObject._userUniqueId = userUniqueId;
			_baseObject._stats = stats;
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}
	}
	//-----------------------------------------------------------------------------
}
