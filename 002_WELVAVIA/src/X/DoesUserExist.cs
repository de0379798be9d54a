/*
 * Sends a "DoesUserExist" query for an email over a new connection. The reply body is ignored, so
 * the answer is only the error state recorded from its Status and Error attributes.
 */
using System.Xml;

namespace WELVAVIA.X
{
	public class DoesUserExist : NewServerConnection
	{
		private string _userEmail;

		#region ClassCode
		
		public DoesUserExist(string baseParameter, string baseParameter2, string email)
			: base(baseParameter, baseParameter2)
		{
			this._userEmail = email;
		}

		~DoesUserExist()
		{
		}


		#endregion
		
		#region ServerConnectionMethods

		public override void PopulateXmlRequest( XmlElement request)
		{
			request.SetAttribute("Command", "DoesUserExist");
			request.SetAttribute("Email", _userEmail);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			// Do nothing
		}
		#endregion

	}
}
