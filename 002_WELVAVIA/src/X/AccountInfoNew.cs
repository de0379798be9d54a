/*
 * Runs the account-info request over a fresh connection, logging in by email and password. The
 * server public key and default key go to the NewServerConnection base. Every override forwards to
 * the shared AccountInfoBase.
 */
using System.Xml;

namespace WELVAVIA.X
{
	public class AccountInfoNew : NewServerConnection
	{
		private AccountInfoBase _baseObject = new AccountInfoBase();
		#region ClassCode
		
		public AccountInfoNew(string serverPublicKey, string defaultKey, string userEmail, string password, bool returnCustomData, bool returnInvitationUsers)
			: base(serverPublicKey, defaultKey)
		{
			// Zero makes the shared builder send Email and Password rather than a user id.
			_baseObject._userUniqueId = 0;
			_baseObject._userEmail = userEmail;
			_baseObject._password = password;
			_baseObject._returnCustomData = returnCustomData;
			_baseObject._returnInvitationUsers = returnInvitationUsers;
		}
		#endregion

		#region ServerConnectionMethods
		public override void PopulateXmlRequest( XmlElement request)
		{
			_baseObject.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_baseObject.ProcessXmlResponse(response);
		}

		public override string GetResponse()
		{
			return _baseObject.GetResponse();
		}

		#endregion

	}
}
