/*
 * Finds a TCP port this client can bind to, then listens on it and hands each accepted socket to
 * the connection manager. PortSelection probes candidate ports with throwaway bind attempts and
 * leaves the chosen number in Port. Run, called afterwards on the thread, binds for real, starts
 * an asynchronous accept and blocks until Stop sets the stop event. Each accept callback queues
 * the next accept only while that event is unset. Once Run disposes the listening socket, the
 * pending accept fails quietly and the loop ends.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class QuickWaitThread : CThread
    {
        /// <summary>
        /// Receives every accepted socket through OnDirectConnection, on the thread-pool thread
        /// that ran the accept callback.
        /// </summary>
        private ConnectionManager _connectionManager;
        /// <summary>
        /// PortSelection writes each candidate here before probing it. Run does not listen at all
        /// when it is 0 or negative.
        /// </summary>
        public int Port;

        public QuickWaitThread(ConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
            // A manual-reset event stays signalled once Stop sets it, so every later WaitOne(0) in
            // the accept callback sees the stop.
            _stopEvent = new ManualResetEvent(false);
        }
        ~QuickWaitThread()
        {
            // The finalizer disposes the stop event and clears the field; AcceptCallback tests the
            // field for null before using it.
            _stopEvent.Dispose();
            _stopEvent = null;
        }
        
        public void Stop()
        {
            _stopEvent.Set();
        }

        /// <summary>
        /// Returns the first port that binds, or 0 if none does. Candidates are tried in order:
        /// currentDbPort, 27015, 5631, then 49152 up to 65534, since the loop stops before 65535. A
        /// currentDbPort of 0 or below simply fails its probe. On success Port equals the returned
        /// value; if everything fails, Port keeps the last number tried, 65534, while 0 is
        /// returned.
        /// </summary>
        public int PortSelection(int currentDbPort)
        {
            int port = 0;
            int[] defaultPorts = { currentDbPort, 27015, 5631 };
            List<int> ports = new List<int>(defaultPorts);
            foreach(int dbPort in ports)
            {
                Port = dbPort;
                if (TryOpeningPort())
                {
                    port = Port;
                    break;
                }
            }
            if (port <= 0)
            {
                for (int i = 49152; i < 65535; ++i)
                {
                    Port = i;
                    if (TryOpeningPort())
                    {
                        port = Port;
                        break;
                    }
                }
            }
            if (port == 0)
            {
                Logger.Add("Could not find a port to listen on; possibly a security suite is blocking SyncP2P", true);
            }
            return port;
        }

        /// <summary>
        /// Returns 0 after a normal stop or when Port is not positive, in which case nothing is
        /// bound. Returns -1 when creating, binding, listening or starting the accept throws, and
        /// logs whether a socket error or some other error occurred.
        /// </summary>
        public override int Run()
        {
            try
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                if (Port > 0)
                {
                    IPEndPoint localEP = new IPEndPoint(IPAddress.Any, Port);
                    s.Bind(localEP);
                    // Up to 256 pending connections can queue before they are accepted.
                    s.Listen(256);
                    Logger.DebugOutput("Listening on port " + Port + " for incoming connections.");
                    s.BeginAccept(new AsyncCallback(AcceptCallback), s);

                    // Blocks this thread until Stop is called; accepts meanwhile complete on
                    // callback threads.
                    _stopEvent.WaitOne();

                    // Disposing the socket completes the pending BeginAccept with EndAccept
                    // throwing, and the callback, seeing the stop event set, neither logs nor
                    // re-arms.
                    s.Dispose();
                    s = null;

                    Logger.DebugOutput("Leaving listening thread");
                            
                }
                else
                {
                    Logger.DebugOutput("Not listening for incoming direct connections, port = " + Port);
                }
            }
            catch (SocketException)
            {
                Logger.Add("Can't use listening socket on desired port: " + Port, true);
                return -1;
            }
            catch (Exception)
            {
                Logger.Add("Error listening port" + Port, true);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Accepts one connection, passes it on, then queues the next accept, so exactly one accept
        /// is pending at a time while running.
        /// </summary>
        private void AcceptCallback(IAsyncResult ar) 
        {
            Socket s = (Socket)ar.AsyncState;
            try
            {
                Socket h = s.EndAccept(ar);
                HandleSocketEvent(h);
                // WaitOne(0) tests the event without blocking; the next accept is queued only
                // while Stop has not been called.
                if (!_stopEvent.WaitOne(0))
                {
                    s.BeginAccept(new AsyncCallback(AcceptCallback), s);
                }
            }
            catch(Exception e)
            {
                // An error while still running is logged and the accept is re-armed, so one failed
                // connection does not end listening. If re-arming also throws, that is only logged
                // and listening stops.
                if (_stopEvent != null && !_stopEvent.WaitOne(0))
                {
                    Logger.Add(e.Message, true);
                    try
                    {
                        s.BeginAccept(new AsyncCallback(AcceptCallback), s);
                    }
                    catch (Exception ex)
                    {
                        Logger.Add(ex.Message, true);
                    }
                }
            }
        }
        
        private void HandleSocketEvent(Socket socket)
        {
            _connectionManager.OnDirectConnection(socket);
        }

        /// <summary>
        /// Probes Port by binding a fresh socket to all IPv4 interfaces and disposing it at once,
        /// which frees the port again for Run. Returns true only after a successful bind; a
        /// non-positive Port gives false without logging, and any exception is logged and gives
        /// false.
        /// </summary>
        private bool TryOpeningPort()
        {
            try
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                if (Port > 0)
                {
                    IPEndPoint localEP = new IPEndPoint(IPAddress.Any, Port);
                    s.Bind(localEP);
                    Logger.DebugOutput("Able to bind to port " + Port + " for incoming connections.");
                    s.Dispose();
                    s = null;
                    return true;
                }
            }
            catch (SocketException e)
            {
                Logger.Add("Can't create listening socket on desired port: " + Port + ". ERROR: " + e.Message, true);
            }
            catch (Exception e)
            {
                Logger.Add("Error opening or binding port" + Port + ". ERROR: " + e.Message, true);
            }
            return false;
        }
    }
}
