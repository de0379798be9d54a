/*
 * Base for commands sent over one shared ServerConnection. Execute builds the request, registers
 * the command to get a RequestId that is stamped on the request, and sends it. ProcessResponse
 * handles the reply and OnServerDisconnect a dropped link, and both set the stop event.
 * SynchronousExecute runs Execute on the event manager's thread and then waits for that event.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Xml;

namespace WELVAVIA.X
{
    public abstract class PersistentServerConnection : WELVAVIA.X.ServerCommand
    {
        private ServerConnection _serverConnection;

        private P2PError _serverError;
        private String _serverErrorDescription;
        /// <summary>
        /// Set when a synchronous wait times out, so a late reply is ignored and only wakes the
        /// waiter.
        /// </summary>
        private Boolean _cancelled;

        public PersistentServerConnection(ServerConnection serverConnection)
        {
            _serverConnection = serverConnection;

            _serverError = P2PError.Success;
            _cancelled = false;

        }

        ~PersistentServerConnection()
        {
        }

        public override void Execute()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement request = doc.CreateElement("REQUEST");
            doc.AppendChild(request);

            PopulateXmlRequest(request);
            // Registration comes after the subclass fills the request and before sending, so the
            // id is already on the request when it leaves.
            ulong requestId = _serverConnection.RegisterServerCommand(this);
            request.SetAttribute("RequestId", requestId.ToString());

            String xml = "<XML>" + doc.InnerXml + "</XML>";

            SendXmlRequest(xml);
        }

        public void SendXmlRequest(String request)
        {
            Logger.DebugOutput(request);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(request); 
            _serverConnection.Send(bytes, null, true, false, null, false);
        }

        /// <summary>
        /// Execute is reached by reflection through a CrossThreadCall packet, so the send happens
        /// on the event manager's thread. The caller waits first for that call and then for the
        /// reply, each limited by waitTime. The total wait can therefore reach twice waitTime.
        /// </summary>
        public override P2PError SynchronousExecute(EventManager eventManager, int waitTime)
        {
            // The event is created before Execute runs, so a fast reply finds it in place and can
            // set it.
            _event = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);

            System.Reflection.MethodInfo info = typeof(PersistentServerConnection).GetMethod("Execute");
            CompletionPacket data = new CompletionPacket(CompletionPacketType.CrossThreadCall, info, this, new object[0]);

            Boolean timeout;
            eventManager.CallInThread(data, waitTime, out timeout);
            if (timeout)
            {
                _cancelled = true;
                return P2PError.ServerTimeout;
            }

            Boolean signaled = WELVAVIA.X.Utilities.LormevioWait(_event, waitTime, true);
            if (!signaled)
            {
                _cancelled = true;
                return P2PError.ServerTimeout;
            }

            return _serverError;
        }

        /// <summary>
        /// Status 1 stores Success and runs the subclass parser. Otherwise the Error and Message
        /// attributes are kept. An Error that maps to Success is replaced with
        /// InvalidParameterError, so a failed status never reads as success.
        /// </summary>
        public override void ProcessResponse(XmlElement response)
        {
            if (_cancelled)
            {
                SetStopEvent();
                return;
            }
            
            int status = int.Parse(response.GetAttribute("Status"));
            if (status == 1)
            {
                _serverError = P2PError.Success;
                ProcessXmlResponse(response);
            }
            else
            {
                _serverError = (P2PError)int.Parse(response.GetAttribute("Error"));
                _serverErrorDescription = response.GetAttribute("Message");
                if (_serverError == P2PError.Success)
                    _serverError = P2PError.InvalidParameterError;
            }
            SetStopEvent();
        }

        /// <summary>
        /// Records that the command ended by disconnect and wakes any waiter.
        /// </summary>
        public override void OnServerDisconnect()
        {
            _serverError = P2PError.ServerTransactionDisconnected;
            SetStopEvent();
        }

        public override P2PError ServerError()
        {
            return _serverError;
        }

        public String ServerErrorDescription()
        {
            return _serverErrorDescription;
        }
    };
}
