/*
 * Sends a SaveStats command carrying a list of statistics for one peer, with each statistic
 * written as a child element, and ignores the response. SaveStatisticBase builds the request.
 * SaveStatisticNew, built on a string, and SaveStatisticPersistent, built on an existing
 * ServerConnection, pass their calls through to it after filling its fields in their constructors.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace WELVAVIA.X {
	class SaveStatisticBase {
		public ulong _userUniqueId;
		/// <summary>
		/// Each tuple is sent as Method, Key and Desc, in that order.
		/// </summary>
		public List<Tuple<String, String, String>> _stats;
		
		public void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "SaveStats");
			// The same user id is sent here under the attribute name "PeerUniqueId", not
			// "UserUniqueId".
			request.SetAttribute ("PeerUniqueId", _userUniqueId.ToString ());
			
			// One Stat child is added per tuple, in list order. An empty list sends the command
			// with no children, and a null list throws when it is enumerated.
			foreach (Tuple<String, String, String> stat in _stats) {
				XmlElement statElement = request.OwnerDocument.CreateElement ("Stat");
				
				statElement.SetAttribute ("Method", stat.Item1);				
				statElement.SetAttribute ("Key", stat.Item2);
				statElement.SetAttribute ("Desc", stat.Item3);
				request.AppendChild (statElement);
			}
		}
		
		/// <summary>
		/// The response carries nothing this code uses.
		/// </summary>
		public void ProcessXmlResponse (XmlElement response) {
		}
	}
	
	public class SaveStatisticNew : NewServerConnection {
		SaveStatisticBase _baseObject = new SaveStatisticBase();

		public SaveStatisticNew (string baseParameter, ulong userUniqueId, List<Tuple<String, String, String>> stats) : base (baseParameter){
			_baseObject._userUniqueId = userUniqueId;
			_baseObject._stats = stats;
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			_baseObject.PopulateXmlRequest (request);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			_baseObject.ProcessXmlResponse (response);
		}
	}
	
	public class SaveStatisticPersistent : PersistentServerConnection {
		SaveStatisticBase _baseObject = new SaveStatisticBase();

		public SaveStatisticPersistent (ServerConnection baseParameter, ulong userUniqueId, List<Tuple<String, String, String>> stats) : base (baseParameter){
			_baseObject._userUniqueId = userUniqueId;
			_baseObject._stats = stats;
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			_baseObject.PopulateXmlRequest (request);
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			_baseObject.ProcessXmlResponse (response);
		}
	}
}
