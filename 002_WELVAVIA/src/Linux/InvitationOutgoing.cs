using System;
using System.Xml;


namespace WELVAVIA.Linux
{
	/// This class represents one out-going invitation which was sent for a shared folder.
	/// Possible invitation types are: - invitation at E-Mail address
	/// - invitation for a user name
	/// - invitation for the own computers of the user
	public class InvitationOutgoing
	{
		#region Attributes

		public enum InvitationType { Username, EMail, OwnComputers };
		private InvitationOutgoing.InvitationType type;
		
		/// The receiver of the invitation, the type is defined by the
		/// invitationType attribute.
		private System.String receiver;
		
		/// The role defines, what tasks the receiver is allowed to do.
		private Role role; 
		
		#endregion
		
		#region Constructors
		
		/// Creates an invitation for an e-mail address or a user name.
		public InvitationOutgoing(InvitationOutgoing.InvitationType t, String rec, Role ro)
		{
			type = t;
			receiver = rec;
			role = ro;
		}
		
		/// Translation of an outgoing invitation from XML to the class attributes.
		///
		/// Use only for XML! Otherwise you'll get some format problems.
		public InvitationOutgoing(System.Xml.XmlNode node)
		{
			// The three checks are independent and none throws, so an unrecognised type string
			// leaves type at its default, Username, the first enum member. A missing "type" or
			// "receiver" attribute makes GetNamedItem return null and the .Value access throw.
			String imptype = node.Attributes.GetNamedItem("type").Value;
			if (imptype == "EMail")
			{
				type = InvitationType.EMail;
			}
			if (imptype == "Username")
			{
				type = InvitationType.Username;
			}
			if (imptype == "OwnComputers")
			{
				type = InvitationType.OwnComputers;
			}
			
			receiver = node.Attributes.GetNamedItem("receiver").Value;
			if (node.Attributes.GetNamedItem("role") != null)
			{
				// Enum.Parse is case-sensitive here and throws on a name that is not a Role
				// member; only a missing attribute falls back to Unknown.
				role = (Role) Enum.Parse(typeof(Role), node.Attributes.GetNamedItem("role").Value);
			}
			else
			{
				role = Role.Unknown;
			}
		}

		#endregion

		#region Methodes

		/// Convert an OutgoingInvitation's properties to a valid XML tree.
		///
		/// node is an empty OutgoingInvitation node
		public void AppendToXml(System.Xml.XmlNode node)
		{
			String typeName;
			// Any value other than EMail or Username is written as "OwnComputers", so the strings
			// must stay in step with the reader's checks.
			if (type == InvitationType.EMail)
			{
				typeName = "EMail";
			}
			else
			{
				if (type == InvitationType.Username)
				{
					typeName = "Username";
				}
				else
				{
					typeName = "OwnComputers";
				}
			}
			// The element is named "Invitation" and appended as a child of node rather than
			// filling node itself.
			System.Xml.XmlElement elem = node.OwnerDocument.CreateElement("Invitation");
			
			elem.SetAttribute("type", typeName);
			
			elem.SetAttribute("receiver", receiver);
			
			elem.SetAttribute("role", role.ToString());
			
			node.AppendChild(elem);
		}

		#endregion

		#region Getter and Setter

		/// The type of the invitation
		public InvitationOutgoing.InvitationType Type
		{
			get
			{
				return this.type;
			}
			
		}
		
		/// The receiver of the invitation
		public System.String Receiver
		{
			get
			{
				return this.receiver;
			}
			
		}
		
		/// The role of the invitation
		public Role Role
		{
			get
			{
				return this.role;
			}
			
		}

		#endregion
	}
}
