using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------

	// This class represents a request to our server to set any of the rights:
	// reader/contributor/manager - on a per-login basis.
	//
	public class SetRights<TBaseClassParameter> : PersistentServerConnection
	where TBaseClassParameter : ServerConnection
	{
		ulong		_team;
		ulong		_userUniqueId;
		string		_email;						// The email - used if subscriber is not yet in the db
		UserRights	_newRights;					// The new rights for that username

		public SetRights(ulong team, TBaseClassParameter baseParameter, string email, UserRights newRights, ulong userUniqueId) : base(baseParameter)
		{
			_team = team;
			_userUniqueId = userUniqueId;
			_email = email;
			_newRights = newRights;
		}

		~SetRights()
		{
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "SetRights");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("TeamUniqueId", _team.ToString());
			request.SetAttribute("Email", _email);
			// Sent as the enum's integer value, so renumbering UserRights changes what the server
			// receives.
			request.SetAttribute("Rights", ((int)_newRights).ToString());
		}

		/// <summary>
		/// The reply is ignored and local rights are not updated here.
		/// </summary>
		public override void ProcessXmlResponse(XmlElement response)
		{
		}
	}
	//-----------------------------------------------------------------------------
}
