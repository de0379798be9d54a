/*
 * Runs the account-info request over an existing ServerConnection, identifying the user by unique
 * id. Every override forwards to the shared AccountInfoBase, whose stored XML GetResponse returns.
 */
using System.Xml;

namespace WELVAVIA.X
{
	public class AccountInfoPersistent : PersistentServerConnection
	{
		private AccountInfoBase _baseObject = new AccountInfoBase();
		#region ClassCode
		
		public AccountInfoPersistent(ServerConnection baseParameter, ulong userUniqueId, string userEmail, bool returnCustomData, bool returnInvitationUsers)
			: base(baseParameter)
		{
			// No password is set here, so a non-zero id is what makes the shared builder send
			// UserUniqueId rather than Email and Password.
			_baseObject._userUniqueId = userUniqueId;
			_baseObject._userEmail = userEmail;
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
