/*
 * Holds one outgoing invitation (kind, receiver, role) and converts it to and from an Invitation
 * XML element whose type, receiver and role attributes AppendToXml writes and the XmlNode
 * constructor reads.
 */
using System;
using System.Xml;

namespace WELVAVIA.Mac
{
	public class InvitationOutgoing
	{
		public enum InvitationType
		{
			Username,
			EMail,
			OwnComputers,
		}
		private InvitationType type;
		private String receiver;
		private Role role;

		public InvitationOutgoing(InvitationType t, String rec, Role ro)
		{
			type = t;
			receiver = rec;
			role = ro;
		}
		public InvitationOutgoing(XmlNode node)
		{
			// A missing type or receiver attribute makes GetNamedItem return null and throws; an
			// unknown type leaves the enum default, Username.
			String invType = node.Attributes.GetNamedItem("type").Value.ToString();
			if(invType == "EMail")
				type = InvitationType.EMail;
			if(invType == "Username")
				type = InvitationType.Username;
			if(invType == "OwnComputers")
				type = InvitationType.OwnComputers;
			receiver = node.Attributes.GetNamedItem("receiver").Value.ToString();
			if (node.Attributes.GetNamedItem ("role") != null) 
			{
				// Enum.Parse is case-sensitive and throws on a name that is not a Role member.
				role = (Role)Enum.Parse(typeof(Role), node.Attributes.GetNamedItem("role").Value);
			} 
			else 
			{
				role = Role.Unknown;
			}
		}
		public void AppendToXml(XmlNode node)
		{
			String strType;
			if(type == InvitationType.EMail)
				strType = "EMail";
			else if(type == InvitationType.Username)
				strType = "Username";
			else
				strType = "OwnComputers";
			// The node must belong to a document, since OwnerDocument creates the element.
			XmlNode newNode = node.OwnerDocument.CreateElement("Invitation");
			((XmlElement)newNode).SetAttribute("type", strType);
			((XmlElement)newNode).SetAttribute("receiver", receiver);
			((XmlElement)newNode).SetAttribute("role", role.ToString());
			node.AppendChild(newNode);
		}

		public InvitationType Type
		{
			get { return type; }
		}
		public String Receiver
		{
			get { return receiver; }
		}
		public Role Role
		{
			get { return role; }
		}
	}
}
