using System.Xml;
#if __MOBILE__
using Foundation;
#else
#endif


namespace WELVAVIA.Mac
{
	public class OLNetworkPermissions
	{
		bool invite;
		bool uninvite;
		bool addFolder;
		bool removeFolder;
		bool modifyPermissions;
		bool assignRole;
		bool add;
		bool modify;
		bool delete;
		bool modifyOwn;
		bool deleteOwn;
		
		public OLNetworkPermissions ()
		{
		}
		
		/// <summary>
		/// Initialize the network permissions with a role
		/// </summary>
		public OLNetworkPermissions (Role role)
		{
			switch (role) {
			case Role.Administrator:
				this.invite = true;
				this.uninvite = true;
				this.addFolder = true;
				this.removeFolder = true;
				this.modifyPermissions = true;
				this.assignRole = true;
				this.add = true;
				this.modify = true;
				this.delete = true;
				this.modifyOwn = true;
				this.deleteOwn = true;
				break;
				
			case Role.SuperUser:
				this.invite = false;
				this.uninvite = false;
				this.addFolder = false;
				this.removeFolder = false;
				this.modifyPermissions = false;
				this.assignRole = false;
				this.add = true;
				this.modify = true;
				this.delete = true;
				this.modifyOwn = true;
				this.deleteOwn = true;
				break;
				
			case Role.User:
				this.invite = false;
				this.uninvite = false;
				this.addFolder = false;
				this.removeFolder = false;
				this.modifyPermissions = false;
				this.assignRole = false;
				this.add = true;
				this.modify = false;
				this.delete = false;
				this.modifyOwn = true;
				this.deleteOwn = true;
				break;
				
			case Role.Guest:
				this.invite = false;
				this.uninvite = false;
				this.addFolder = false;
				this.removeFolder = false;
				this.modifyPermissions = false;
				this.assignRole = false;
				this.add = false;
				this.modify = false;
				this.delete = false;
				this.modifyOwn = false;
				this.deleteOwn = false;
				break;
				
			case Role.StaticAdministrator:
				this.invite = true;
				this.uninvite = true;
				this.addFolder = true;
				this.removeFolder = true;
				this.modifyPermissions = false;
				this.assignRole = false;
				this.add = true;
				this.modify = true;
				this.delete = true;
				this.modifyOwn = true;
				this.deleteOwn = true;
				break;
				
			case Role.StaticSuperUser:
				this.invite = false;
				this.uninvite = false;
				this.addFolder = false;
				this.removeFolder = false;
				this.modifyPermissions = false;
				this.assignRole = false;
				this.add = true;
				this.modify = true;
				this.delete = true;
				this.modifyOwn = true;
				this.deleteOwn = true;
				break;
				
			case Role.Owner:
				this.invite = true;
				this.uninvite = true;
				this.addFolder = true;
				this.removeFolder = true;
				this.modifyPermissions = false;
				this.assignRole = false;
				this.add = true;
				this.modify = true;
				this.delete = true;
				this.modifyOwn = true;
				this.deleteOwn = true;
				break;
				
			default:
				this.invite = false;
				this.uninvite = false;
				this.addFolder = false;
				this.removeFolder = false;
				this.modifyPermissions = false;
				this.assignRole = false;
				this.add = false;
				this.modify = false;
				this.delete = false;
				this.modifyOwn = false;
				this.deleteOwn = false;
				break;
			}
		}
		
		/// <summary>
		/// read xml node
		/// </summary>
		public void ReadFromXmlNode(XmlNode node)
		{
			if (node == null) {
				return;
			}
			
			this.invite = node.Attributes.GetNamedItem("invite").Value == "1";
			this.uninvite = node.Attributes.GetNamedItem("uninvite").Value == "1";
			this.addFolder = node.Attributes.GetNamedItem("addFolder").Value == "1";
			this.removeFolder = node.Attributes.GetNamedItem("removeFolder").Value == "1";
			this.modifyPermissions = node.Attributes.GetNamedItem("modifyPermissions").Value == "1";
			this.assignRole = node.Attributes.GetNamedItem("assignRole").Value == "1";
			this.add = node.Attributes.GetNamedItem("add").Value == "1";
			this.modify = node.Attributes.GetNamedItem("modify").Value == "1";
			this.delete = node.Attributes.GetNamedItem("delete").Value == "1";
			this.modifyOwn = node.Attributes.GetNamedItem("modifyOwn").Value == "1";
			this.deleteOwn = node.Attributes.GetNamedItem("deleteOwn").Value == "1";
		}
		
		/// <summary>
		/// write xml node
		/// </summary>
		public void WriteToXmlNode(XmlElement node)
		{
			if (node == null) {
				return;
			}
			
			node.SetAttribute("invite", this.invite ? "1" : "0");
			node.SetAttribute("uninvite", this.uninvite ? "1" : "0");
			node.SetAttribute("addFolder", this.addFolder ? "1" : "0");
			node.SetAttribute("removeFolder", this.removeFolder ? "1" : "0");
			node.SetAttribute("modifyPermissions", this.modifyPermissions ? "1" : "0");
			node.SetAttribute("assignRole", this.assignRole ? "1" : "0");
			node.SetAttribute("add", this.add ? "1" : "0");
			node.SetAttribute("modify", this.modify ? "1" : "0");
			node.SetAttribute("delete", this.delete ? "1" : "0");
			node.SetAttribute("modifyOwn", this.modifyOwn ? "1" : "0");
			node.SetAttribute("deleteOwn", this.deleteOwn ? "1" : "0");
		}
		
		/// <summary>
		/// Check for difference in permissions
		/// </summary>
		public bool Differ (OLNetworkPermissions permissions)
		{
			if (this.invite != permissions.invite ||
				this.uninvite != permissions.uninvite ||
				this.modifyPermissions != permissions.modifyPermissions ||
				this.assignRole != permissions.assignRole ||
				this.addFolder != permissions.addFolder ||
				this.removeFolder != permissions.removeFolder ||
				this.add != permissions.add ||
				this.modify != permissions.modify ||
				this.delete != permissions.delete ||
				this.modifyOwn != permissions.modifyOwn ||
				this.deleteOwn != permissions.deleteOwn) {
				return true;
			}
			
			return false;
		}
		
		#region Properties
		
		public bool InviteAllowed
		{
			get { return this.invite; }
			set { this.invite = value; }
		}

		
		public bool ExportDataAllowed
		{
			get { return this.invite; }
		}
		
		public bool DeleteNetworkAllowed
		{
			get { return this.uninvite; }
		}
		
		public bool UninviteAllowed
		{
			get { return this.uninvite; }
			set { this.uninvite = value; }
		}
		
		public bool AddFolderAllowed
		{
			get { return this.addFolder; }
			set { this.addFolder = value; }
		}
		
		public bool RemoveFolderAllowed
		{
			get { return this.removeFolder; }
			set { this.removeFolder = value; }
		}
		
		public bool ModifyPermissionsAllowed
		{
			get { return this.modifyPermissions; }
			set { this.modifyPermissions = value; }
		}
		
		public bool AssignRoleAllowed
		{
			get { return this.assignRole; }
			set { this.assignRole = value; }
		}
				
		public bool AddAllowed
		{
			get { return this.add; }
			set { this.add = value; }
			}
		
		public bool ModifyAllowed
		{
			get { return this.modify; }
			set { this.modify = value; }
		}
		
		public bool DeleteAllowed
		{
			get { return this.delete; }
			set { this.delete = value; }
		}
		
		public bool ModifyOwnAllowed
		{
			get { return this.modifyOwn; }
			set { this.modifyOwn = value; }
		}
		
		public bool DeleteOwnAllowed
		{
			get { return this.deleteOwn; }
			set { this.deleteOwn = value; }
		}
		
		#endregion
	}
}
