/*
 * Builds a RemoveUser request naming a team id and the email of the user to remove, sent under the
 * acting user's id; the response is ignored.
 */
using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------
	//
	class RemoveUser : PersistentServerConnection
	{
		ulong			_team;
		ulong			_userUniqueId;
		string			_removeEmail;

		/// <summary>
		/// Note the argument order: team first, connection second, and the acting user's id last,
		/// after the email.
		/// </summary>
		public RemoveUser(ulong team, ServerConnection baseParameter, string removeEmail, ulong userUniqueId) : base(baseParameter)
		{
			_team = team;
			_userUniqueId = userUniqueId;
			_removeEmail = removeEmail;
		}

		~RemoveUser()
		{
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "RemoveUser");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("TeamUniqueId", _team.ToString());
			request.SetAttribute("Email", _removeEmail);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
		}
	}
	//-----------------------------------------------------------------------------
}
