using System;
using System.Text;
using System.IO;

namespace WELVAVIA.X
{
	internal class StoredMessageReceiver : StoredObjectReceiver<MessageEntity, MemoryStream>
	{
		MessageManager					_messageManager;

	public StoredMessageReceiver( ConnectionManager connectionManager, MessageManager messageManager, ulong localPeerUniqueId, string privateKey ) : base( connectionManager, localPeerUniqueId, privateKey )
	{
		_messageManager = messageManager;
	}

	~StoredMessageReceiver()
	{}

	public override	string	GetServerCommandName()
	{
		return "GetMessage";
	}

	// Get a stream where the received message will go
	public override bool GetDestinationStream( out MemoryStream messageBodyStream, MessageEntity message )
	{
		// A fresh memory stream is used for every message, so a message never fails at this step.
		messageBodyStream = new MemoryStream();
		return true;
	}

	/// <summary>
	/// Clearing Stored keeps ShouldDownload from fetching this message again.
	/// </summary>
	public override	void	OnServerError( MessageEntity message )
	{
		if( message != null )
		{
			message.Stored = false;
			Logger.DebugOutput( "Error getting message " + message.UniqueId.ToString() + " from server" );
		}
	}

	public override	bool	ShouldDownload( MessageEntity message )
	{
		// Only messages still flagged as stored on the server are fetched. This method and
		// OnServerError both clear the flag.
		return message.Stored;
	}

	public	override	void	OnReceiveObject( MemoryStream messageBodyStream, MessageEntity message )
	{
		// messageBodyStream starts with create date, and the rest is the message body
		string data = Encoding.UTF8.GetString( messageBodyStream.ToArray() );
		// The first 19 characters of the decoded body are the create date and the rest is the
		// message text. A body shorter than 19 characters throws here.
		message.CreateDate = data.Substring( 0, 19 );
		message.Message = data.Substring( 19 );
		message.ReceivedDate = Utilities.DateToString( DateTime.UtcNow );

		message.Stored = false;
		message.Save( 0 );
		
		// _messageManager will show the message(s) in the chat log main page if necessary
		_messageManager.OnMessageReceived( message );
	}
	}
}
