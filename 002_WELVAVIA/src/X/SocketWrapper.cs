/*
 * Wraps one TCP socket for client use: it connects to a literal IP address and port, either
 * blocking or by starting an asynchronous connect that sets EventHandle when the connect
 * completes. It then reads with a 5-second wait and writes until Send stops accepting bytes. Close
 * and a timed-out read drop the socket, after which IsOpen reports false and Read and Write return
 * 0.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WELVAVIA.X
{
    public class SocketWrapper
    {
        private Socket 			_socket;
        /// <summary>
        /// Starts unsignalled. Only a completed asynchronous connect sets it, and nothing here
        /// resets it.
        /// </summary>
        private ManualResetEvent _eventHandle;

        public ManualResetEvent EventHandle
        {
            get { return _eventHandle; }
        }

        public SocketWrapper()
        {
            _socket = null;
            _eventHandle = new ManualResetEvent(false);
        }

        /// <summary>
        /// Closes any socket still owned, then disposes the event and nulls it, which is why
        /// ConnectNonblocking checks for null.
        /// </summary>
        ~SocketWrapper()
        {
            Close();
            _eventHandle.Dispose();
            _eventHandle = null;
        }

        public bool IsOpen()
        {
            return _socket != null;
        }
        
        public void Close()
        {
            if (_socket != null)
            {
                // Shutdown throws on a socket that never connected. The exception is ignored so
                // that Dispose still runs.
                try
                {
                    _socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                finally
                {
                    _socket.Dispose();
                    _socket = null;
                }
            }
        }
        
        public bool ConnectNonblocking(string address, int port)
        {
            if (_eventHandle == null)
            {
                return false;
            }

            try
            {
                IPEndPoint ipLocalEndPoint = new IPEndPoint(IPAddress.Parse(address), port);
                _socket = new Socket(ipLocalEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // Returns before the connect finishes. ConnectCallback signals success through
                // EventHandle, and a failed connect is only logged there, leaving the event unset.
                _socket.BeginConnect(ipLocalEndPoint, ConnectCallback, _socket);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool ConnectBlocking(string address, int port)
        {
            try
            {
                IPEndPoint ipLocalEndPoint = new IPEndPoint(IPAddress.Parse(address), port);
                _socket = new Socket(ipLocalEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                _socket.Connect(ipLocalEndPoint);
            }
            catch
            {
                return false;
            }

            return true;
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket s = (Socket) ar.AsyncState;
                s.EndConnect(ar);

                _eventHandle.Set();
            }
            catch (Exception e)
            {
                Logger.DebugOutput(e.Message);
            }
        }
        
        public int Read(byte[] buffer, int length)
        {
            if (_socket == null)
            {
                return 0;
            }
            
            IAsyncResult result = _socket.BeginReceive(buffer, 0, length, SocketFlags.None, null, null);

            // this is how you block for an asychronous receive
            if (!result.AsyncWaitHandle.WaitOne(5000))
            {
                // With no data after 5000 ms the socket is closed and 0 is returned, the same as
                // for a missing socket.
                Close();
                return 0;
            }

            int numBytesRead = _socket.EndReceive(result);

            return numBytesRead;
        }

        public int Write(byte[] buffer, int length)
        {
            if (_socket == null)
            {
                return 0;
            }
            int sentOverall = 0;
            int sent = 0;
            int chunkOffset = 0;
            // Send may accept fewer bytes than asked, so the offset grows and length shrinks by
            // each partial count. For 10 bytes, a send of 4 leaves offset 4 and length 6; a send
            // of 6 then equals length and breaks with 10 sent.
            while ((sent = _socket.Send(buffer, chunkOffset, length, SocketFlags.None)) > 0)
            {
                sentOverall += sent;
                if (sent < length)
                {
                    chunkOffset += sent;
                    length -= sent;
                }

                else
                {
                    break;
                }
            }
            if (sent == 0 && sentOverall < length)
            {
                Close();
            }

            return sentOverall;
        }

        public int Write(string data)
        {
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(data);

            return Write(messageBytes, messageBytes.Length);
        }

        public Socket Native()
        {
            return _socket;
        }
        
        public void RemoveOwnership()
        {
            // Forgets the socket without closing it, so Close and the finalizer leave it open. A
            // reference taken earlier from Native stays usable.
            _socket = null;
        }
    }
}
