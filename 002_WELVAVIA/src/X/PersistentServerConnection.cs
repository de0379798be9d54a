using System;
using System.Text;
using System.Threading;
using System.Xml;
using System.Reflection;

namespace WELVAVIA.X
{
	/// <summary>
	/// Base for commands sent over the shared server connection; replies are matched back to this
	/// command by RequestId.
	/// </summary>
	public abstract class PersistentServerConnection : ServerCommand
	{
		private ServerConnection _serverConnection;
		private P2PError _serverError;
		private String _serverErrorDescription;
		private bool _cancelled;
		#region ClassCode
		
		public PersistentServerConnection(ServerConnection serverConnection)
		{
			this._serverConnection = serverConnection;
			_serverError = P2PError.Success;
			_cancelled = false;
		}
		
		~PersistentServerConnection()
		{
		}


		#endregion
		
		#region ServerConnectionMethods
		public override void Execute()
		{
			XmlDocument xmlDoc = new XmlDocument();
			XmlElement request;

			request = xmlDoc.CreateElement("REQUEST");
			xmlDoc.AppendChild(request);

			// Fill in the XML from the subclass!
			PopulateXmlRequest(request);

			// Add the RequestId so the response can be processed
			UInt64 requestId = _serverConnection.RegisterServerCommand(this);
			request.SetAttribute("RequestId", requestId.ToString());


			// Encode the XML data and send it
			string xmlRequest = "<XML>" + xmlDoc.InnerXml + "</XML>";

			SendXmlRequest(xmlRequest);
		}

		public void SendXmlRequest(string request)
		{
			Logger.DebugOutput(request);
			byte[] xmlRequest = System.Text.Encoding.UTF8.GetBytes(request);
			_serverConnection.Send(xmlRequest, null, true, false, null, false);
		}

		/// <summary>
		/// Called by clients who need the response synchronously.  Runs Execute on the event thread
		/// and blocks until the response arrives (so don't call from the Lormevio thread or an event callback!)
		/// </summary>
		/// <returns>P2PError: Indicates if the command was successful at the server</returns>
		public override P2PError SynchronousExecute(EventManager eventManager, int waitTime)
		{
			_event = new EventWaitHandle(false, EventResetMode.ManualReset);
			// Execute is run on the event manager's thread through reflection, as the connection
			// belongs to that thread.
			MethodBase method = typeof(PersistentServerConnection).GetMethod("Execute");
			CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, method, this, new object[] { });
			bool callFailed;
			eventManager.CallInThread(packet, waitTime, out callFailed);
			if (callFailed)
			{
				// We couldn't send the event! Bail!
				_cancelled = true;
				return P2PError.ServerTimeout;
			}

			if (!Utilities.LormevioWait(_event, waitTime, true))
			{
				// We got a timeout!
				_cancelled = true;
				return P2PError.ServerTimeout;
			}

			return _serverError;
		}

		public override void ProcessResponse(XmlElement response)
		{
			// A reply after a timeout is ignored, so the caller's timeout result stays valid.
			if (_cancelled == true)
			{
				SetStopEvent();
				return;
			}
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
				_serverErrorDescription = response.GetAttribute("Message");
				
				// A failed status must never be reported as success (e.g. a response without an error code).
				if (_serverError == P2PError.Success)
					_serverError = P2PError.InvalidParameterError;
			}

			SetStopEvent();
		}
		
		public override void OnServerDisconnect()
		{
			_serverError = P2PError.ServerTransactionDisconnected;
			SetStopEvent();
		}

		#endregion

		#region OtherMethods

		public override P2PError ServerError()
		{
			return _serverError;
		}

		public string ServerErrorDescription()
		{
			return _serverErrorDescription;
		}
		#endregion
	}
}
