/*
 * Runs one command over its own connection to the server, driven by the connection's callbacks.
 * OnConnect stores the connection and calls Execute, which wraps the subclass's request in XML and
 * sends it. OnRead gathers text until a closing XML tag, unwraps an optionally compressed RESPONSE
 * and hands it to ProcessResponse. ProcessResponse records success or the server's error code,
 * lets the subclass read a successful reply, then disconnects. Disconnecting sets the wait handle
 * that SynchronousExecute blocks on.
 */
using System;
using System.Text;
using System.Threading;
using System.Xml;

namespace WELVAVIA.X
{
	public abstract class NewServerConnection : ServerCommand
	{
		/// <summary>
		/// Starts as Success and is replaced by the reply's error code, InvalidServerResponse or
		/// ServerTransactionDisconnected. SynchronousExecute and ServerError report it.
		/// </summary>
		private P2PError _serverError;
		private Connection  _connection;
		private String _serverPublicKey;
		private String _defaultKey;
		/// <summary>
		/// Accumulates across OnRead calls because a reply may arrive in several pieces.
		/// </summary>
		private String _xmlResponse;
		private bool _cancelled;

		#region ClassCode
		
		public NewServerConnection( String serverPublicKey)
		{
			_serverError = P2PError.Success;
			_serverPublicKey = serverPublicKey;
			_cancelled = false;
		}
		
		public NewServerConnection( String serverPublicKey, string defaultKey)
		{
			_serverError = P2PError.Success;
			_serverPublicKey = serverPublicKey;
			_defaultKey = defaultKey;
			_cancelled = false;
		}

		~NewServerConnection()
		{
		}


		#endregion
		
		#region ServerConnectionMethods
		/// <summary>
		/// These handlers must be installed on the connection for OnConnect to start the exchange.
		/// </summary>
		public override void GetCallback( ref Connection.Callback callback)
		{
			callback.OnConnect = new Connection.ConnectionEventHandler(OnConnect);
			callback.OnDisconnect = new Connection.ConnectionEventHandler(OnDisconnect);
			callback.OnRead = new Connection.ConnectionEventHandler(OnRead);
		}

		/// <summary>
		/// Creates a fresh manual-reset handle and only waits on it. The request itself starts from
		/// OnConnect, not from here.
		/// </summary>
		public override P2PError SynchronousExecute(EventManager eventManager, int waitTime)
		{
			_event = new EventWaitHandle(false, EventResetMode.ManualReset);
			// On timeout the connection is closed and ServerTimeout is returned, whatever
			// _serverError holds.
			if (!Utilities.LormevioWait(_event, waitTime, true))
			{
				// We got a timeout, better disconnect
				Disconnect();
				return P2PError.ServerTimeout;
			}

			return _serverError;
		}
		public override P2PError ServerError()
		{
			return _serverError;
		}
	

		public override void Execute()
		{
			XmlDocument xmlDoc = new XmlDocument();
			XmlElement request;

			request = xmlDoc.CreateElement("REQUEST");
			xmlDoc.AppendChild(request);

			PopulateXmlRequest(request);

			// The REQUEST element is wrapped in an XML root, the same framing OnRead looks for in
			// replies.
			string xmlRequest = "<XML>" + xmlDoc.InnerXml + "</XML>";
			SendXmlRequest(xmlRequest);
		}
		
		private void SendXmlRequest(string request)
		{
			Logger.DebugOutput(request);
			byte[] xmlRequest = System.Text.Encoding.UTF8.GetBytes(request);

			// A null or empty default key is passed to Send as null.
			if( String.IsNullOrEmpty(_defaultKey))
			{
				_connection.Send(xmlRequest, _serverPublicKey, true, true, null, false);
			}
			else
			{
				_connection.Send(xmlRequest, _serverPublicKey, true, true, _defaultKey, false);
			}
		}

		public override void ProcessResponse(XmlElement response)
		{
			// Status 1 means success. Any other value casts Error to P2PError; for example,
			// Error="403" becomes (P2PError)403.
			int success = Int32.Parse(response.GetAttribute("Status"));
			if (success == 1)
			{
				// Success! Let the sub-classes parse the response!
				_serverError = P2PError.Success;
				ProcessXmlResponse(response);
			}
			else
			{
				// Failure! It'll look like this:
				//  <RESPONSE Status="0"  Error="403" Message="Oh Noes" ...>
				_serverError = (P2PError)(Int32.Parse(response.GetAttribute("Error")));
			}

			// Disconnect also sets the wait handle, which ends a pending SynchronousExecute.
			Disconnect();
		}
		#endregion

		#region ConnectionCallbacks
		private void OnConnect(Connection conn)
		{
			_connection = conn;
			Execute();
		}

		/// <summary>
		/// Called when data is received from the server on the command's connection
		/// </summary>
		/// <param name="conn">Connection the data is received on</param>
		private void OnRead(Connection conn)
		{
			if (_cancelled)
			{
				Disconnect();
				return;
			}

			// We got a message from the server.  Call ProcessResponse to decode it.
			int dataSize = conn.GetDataSize();
			// A negative size is treated as no data yet; text gathered so far is kept.
			if (dataSize < 0)
			{
				return;
			}

			// Get the XML
			byte[] response = new byte[dataSize];
			conn.GetData(ref response, dataSize, true);
			// Appended to earlier chunks. Nothing is parsed until the closing tag appears.
			_xmlResponse += System.Text.Encoding.UTF8.GetString(response);

			// See if we have all of it yet
			if (String.IsNullOrEmpty(_xmlResponse) || _xmlResponse.IndexOf("</XML>") == -1)
				return;
			

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(_xmlResponse);
			Logger.DebugOutput(_xmlResponse);

			XmlElement documentElement = doc.DocumentElement;

			// A Compressed value of 1 means the root's first child holds the encoded RESPONSE as
			// text. If the attribute is absent or has another value, RESPONSE is looked up
			// directly under the root.
			bool compressed = false;
			string compressedAttribute = documentElement.GetAttribute("Compressed");
			if (!String.IsNullOrEmpty(compressedAttribute))
			{
				compressed = Int32.Parse(compressedAttribute) == 1;
			}


			XmlElement responseElement = null;
			if (compressed)
			{
				XmlNode compressNode =  documentElement.FirstChild;
				// If that text is empty, responseElement stays null and the reply is treated as
				// invalid below.
				if (compressNode != null && !String.IsNullOrEmpty(compressNode.Value))
				{
					string decompressXmlString = Utilities.DecodeDecompress(compressNode.Value);

					Logger.DebugOutput("NewServerConnection: Decompressed: " + decompressXmlString);
					XmlDocument decompressDoc = new XmlDocument();
					decompressDoc.LoadXml(decompressXmlString);

					responseElement = Utilities.GetXmlFirstChild(decompressDoc.DocumentElement, "RESPONSE");
				}
			}
			else
				responseElement = Utilities.GetXmlFirstChild(doc.DocumentElement, "RESPONSE");

			// The error is recorded and the connection closed, which also releases any waiter.
			if (responseElement == null)
			{
				_serverError = P2PError.InvalidServerResponse;
				Disconnect();
				return;
			}

			ProcessResponse(responseElement);
			conn.ClearData(-1);
		}

		private void OnDisconnect(Connection conn)
		{
			// Records ServerTransactionDisconnected and releases any waiter.
			_serverError = P2PError.ServerTransactionDisconnected;
			SetStopEvent();
		}
	
		private void Disconnect()
		{
			if (_connection != null)
			{
				_connection.Disconnect(System.Net.Sockets.SocketShutdown.Send);
				// Installs an empty Callback on the connection in place of this command's
				// handlers.
				_connection.SetCallback(new Connection.Callback());
			}
			SetStopEvent();
		}
		#endregion


	}
}
