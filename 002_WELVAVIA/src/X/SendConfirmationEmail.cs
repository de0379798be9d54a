using System.Xml;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------

	// This is a base class for all classes that represent an actual request to the server.
	//
	class SendConfirmationEmailBase
	{
		public ulong			_userUniqueId;

		public SendConfirmationEmailBase()
		{
		}

		public void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "SendConfirmationEmail");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
		}

		/// <summary>
		/// The reply is ignored, so the client cannot tell from here whether a mail went out.
		/// </summary>
		public void ProcessXmlResponse(XmlElement response)
		{
		}
	}
	//-----------------------------------------------------------------------------
	// This class wraps the base class and exposes the way of 
	// instantiating and usage (in our case it's just an initializer)
	//
	public class SendConfirmationEmailNew : NewServerConnection
	{
		SendConfirmationEmailBase			_baseObject = new SendConfirmationEmailBase();

		/// <summary>
		/// Unlike the persistent variant, this takes a string as the connection argument.
		/// </summary>
		public SendConfirmationEmailNew(string baseParameter, ulong userUniqueId) : base(baseParameter)
		{
			_baseObject._userUniqueId = userUniqueId;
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
	public class SendConfirmationEmailPersistent : PersistentServerConnection
	{
		SendConfirmationEmailBase			_baseObject = new SendConfirmationEmailBase();
		
		/// <summary>
		/// Wraps the same base logic over an existing ServerConnection.
		/// </summary>
		public SendConfirmationEmailPersistent(ServerConnection baseParameter, ulong userUniqueId) : base(baseParameter)
		{
			_baseObject._userUniqueId = userUniqueId;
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
