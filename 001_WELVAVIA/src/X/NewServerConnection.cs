/*
 * Base for commands that open their own server connection instead of sharing the persistent one.
 * GetCallback wires OnConnect, OnRead and OnDisconnect to the connection. On connect the request
 * is built and sent. Reads accumulate text until the closing XML tag appears, and the parsed,
 * possibly compressed, RESPONSE element goes to ProcessResponse. The finishing, failure and
 * disconnect paths set the stop event that SynchronousExecute waits on, and the result comes back
 * in the error field.
 */
using System;
using System.Text;
using System.Xml;

namespace WELVAVIA.X

{
    public abstract class NewServerConnection : WELVAVIA.X.ServerCommand
    {
        /// <summary>
        /// Starts as Success. It is later overwritten with the server's error code,
        /// InvalidServerResponse or ServerTransactionDisconnected.
        /// </summary>
        P2PError _serverError;
        /// <summary>
        /// Null until OnConnect assigns it, which is why Disconnect checks it before use.
        /// </summary>
        Connection _connection;
        String _serverPublicKey;
        String _defaultKey;
        /// <summary>
        /// Accumulates raw text across reads. It starts null, and string concatenation treats null
        /// as empty.
        /// </summary>
        String _xmlResponse;
        /// <summary>
        /// Checked at the start of OnRead; when it is true, the connection is closed instead of
        /// being read.
        /// </summary>
        Boolean _cancelled;

        public NewServerConnection(String serverPublicKey)
        {
            _serverError = P2PError.Success;
            _serverPublicKey = serverPublicKey;
            _cancelled = false;

        }

        /// <summary>
        /// The second key is passed to Send only when it is non-empty; otherwise Send receives null
        /// in its place.
        /// </summary>
        public NewServerConnection(String serverPublicKey, String defaultKey)
        {
            _serverError = P2PError.Success;
            _serverPublicKey = serverPublicKey;
            _defaultKey = defaultKey;
            _cancelled = false;

        }

        ~NewServerConnection() 
        {
        }

        /// <summary>
        /// Binds this instance's handlers to the connection. In this class Execute is called only
        /// from OnConnect, so the request goes out only after this wiring.
        /// </summary>
        public override void GetCallback(ref Connection.Callback callback)
        {
            callback.OnConnect = new Connection.ConnectionEventHandler(this.OnConnect);
            callback.OnDisconnect = new Connection.ConnectionEventHandler(this.OnDisconnect);
            callback.OnRead = new Connection.ConnectionEventHandler(this.OnRead);
        }

        /// <summary>
        /// Creates the manual-reset event, then waits on it for up to waitTime. If the wait reports
        /// no signal, the method disconnects and returns ServerTimeout. Otherwise it returns
        /// whatever error the handlers stored.
        /// </summary>
        public override P2PError SynchronousExecute(EventManager eventManager, int waitTime)
        {
            _event = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
            Boolean signaled = WELVAVIA.X.Utilities.LormevioWait(_event, waitTime, true);

            if (!signaled)
            {
                Disconnect();
                return P2PError.ServerTimeout;
            }
            return _serverError;
        }

        public override  P2PError ServerError()
        {
            return _serverError;
        }

        /// <summary>
        /// Wraps the REQUEST element in an outer XML element by string concatenation, giving
        /// &lt;XML&gt;&lt;REQUEST .../&gt;&lt;/XML&gt;. Unlike the persistent variant, no RequestId
        /// is added.
        /// </summary>
        public override void Execute()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement request = doc.CreateElement("REQUEST");
            doc.AppendChild(request);

            PopulateXmlRequest(request);
            String xml = "<XML>" + doc.InnerXml + "</XML>";

            SendXmlRequest(xml);
        }

        /// <summary>
        /// Logs the request text, encodes it as UTF-8 and sends it to the server public key.
        /// </summary>
        void SendXmlRequest(String request)
        {
            Logger.DebugOutput(request);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(request); 

            if (String.IsNullOrEmpty(_defaultKey))
                _connection.Send(bytes, _serverPublicKey, true, true, null, false);
            else
                _connection.Send(bytes, _serverPublicKey, true, true, _defaultKey, false);
        }


        /// <summary>
        /// Status 1 stores Success and runs the subclass parser. Any other status stores the
        /// numeric Error attribute cast to P2PError. In both cases the connection is closed
        /// afterwards, so each connection serves a single request.
        /// </summary>
        public override void ProcessResponse(XmlElement response)
        {
            int status = int.Parse(response.GetAttribute("Status"));
            if (status == 1)
            {
                _serverError = P2PError.Success;
                ProcessXmlResponse(response);
            }
            else
                _serverError = (P2PError)int.Parse(response.GetAttribute("Error"));

            Disconnect();
        }

        void OnConnect(Connection conn)
        {
            _connection = conn;
            Execute();
        }

        /// <summary>
        /// Returns early until the accumulated text contains the closing XML tag, so a response
        /// split over several reads is parsed only once it is complete.
        /// </summary>
        void OnRead(Connection conn)
        {

            if (_cancelled)
            {
                Disconnect();
                return;
            }

            int readSize = conn.GetDataSize();
            if (readSize < 0)
                return;

            // Fills a buffer of the reported size. The decoded text is appended to what earlier
            // reads collected, not put in its place.
            byte[] bytes = new byte[readSize];
            conn.GetData(ref bytes, readSize, true);
            _xmlResponse += System.Text.Encoding.UTF8.GetString(bytes);
            
            if (String.IsNullOrEmpty(_xmlResponse) || _xmlResponse.IndexOf("</XML>")==-1)
                return;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(_xmlResponse);
            Logger.DebugOutput(_xmlResponse);

            XmlElement xmlRoot = xmlDoc.DocumentElement;
            // Compressed is set only when the attribute parses to 1. A missing attribute means
            // plain XML, and a non-numeric value makes int.Parse throw.
            Boolean compressed = false;
            String compressed_str = xmlRoot.GetAttribute("Compressed");
            if (!String.IsNullOrEmpty(compressed_str))
                compressed = int.Parse(compressed_str) == 1;

            XmlElement response = null;
            // In the compressed form, the root's first child holds encoded text. That text decodes
            // to a second XML document whose root contains the RESPONSE element.
            if (compressed)
            {
                XmlNode firstChild = xmlRoot.FirstChild;
                if (firstChild != null && !String.IsNullOrEmpty(firstChild.Value))
                {
                    String decompress = WELVAVIA.X.Utilities.DecodeDecompress(firstChild.Value);
                    Logger.DebugOutput("NewServerConnection: Decompressed: " + decompress);
                    XmlDocument xmlDoc2 = new XmlDocument();
                    xmlDoc2.LoadXml(decompress);
                    response = WELVAVIA.X.Utilities.GetXmlFirstChild(xmlDoc2.DocumentElement, "RESPONSE");
                }
            }
            else
                response = WELVAVIA.X.Utilities.GetXmlFirstChild(xmlDoc.DocumentElement, "RESPONSE");

            // Reached when RESPONSE is absent or the compressed body is empty; the waiter is woken
            // with InvalidServerResponse.
            if (response == null)
            {
                _serverError = P2PError.InvalidServerResponse;
                Disconnect();
                return;
            }

            ProcessResponse(response);
            // Connection data is cleared only after a complete response has been handled.
            conn.ClearData(-1);
        }

        /// <summary>
        /// Whenever this handler runs, it overwrites any earlier result with
        /// ServerTransactionDisconnected before waking the waiter.
        /// </summary>
        void OnDisconnect(Connection conn)
        {
            _serverError = P2PError.ServerTransactionDisconnected;
            SetStopEvent();
        }

        /// <summary>
        /// Shuts down only the send side, then installs an empty callback set so later connection
        /// events no longer reach this command. The waiter is woken even when no connection was
        /// ever made.
        /// </summary>
        void Disconnect()
        {
            if (_connection != null)
            {
                _connection.Disconnect(System.Net.Sockets.SocketShutdown.Send);
                _connection.SetCallback(new Connection.Callback());
            }
            SetStopEvent();
        }
    };
}
