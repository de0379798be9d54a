/*
 * Finds a TCP port that can be bound, then listens on it and passes each accepted socket to the
 * connection manager. PortSelection probes candidates by binding and releasing a throwaway socket,
 * and leaves the result in the public Port field. Run then binds that same Port, so Port has to be
 * set before Run starts. Run blocks until Stop sets the stop event, while accepts are chained one
 * at a time in the background.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using WELVAVIA.X;

namespace WELVAVIA.X
{

	public class QuickWaitThread : CThread
	{
		private ConnectionManager _connectionManager = null;
		/// <summary>
		/// Holds the port being probed during PortSelection and the port Run listens on; a value of
		/// zero or less makes Run skip listening.
		/// </summary>
		public int Port = 0;

		public QuickWaitThread(ConnectionManager connectionManager)
		{
			_connectionManager = connectionManager;
			// Created unsignaled, so Run blocks until Stop; AcceptCallback polls it to decide
			// whether to keep accepting.
			_stopEvent = new ManualResetEvent(false);
		}

		public void Stop()
		{
			_stopEvent.Set();
		}

		public int PortSelection(int currentDbPort)
		{
			int port = 0;

			List<int> priorityPortList = new List<int>(new int[] { (int)currentDbPort, 27015, 5631 });

			foreach (var candidatePort in priorityPortList)
			{
				// TryOpeningPort reads this field rather than taking a parameter, so Port must be
				// assigned before each probe.
				Port = candidatePort;
				bool success = TryOpeningPort();
				if (success)
				{
					port = Port;
					break;
				}
			}

			// if none of the priority listed ports works, scan ports in the ephemeral range

			if (port <= 0)
			{
				// Scans 49152 through 65534 in ascending order; the first port that binds wins.
				for (int candidatePort = 49152; candidatePort < 65535; candidatePort++)
				{
					Port = candidatePort;
					bool success = TryOpeningPort();
					if (success)
					{
						port = Port;
						break;
					}
				}
			}

			if(port == 0)
			{
				Logger.Add("Could not find a port to listen on; possibly a security suite is blocking SyncP2P", true);
			}

			// On failure this returns 0, but Port still holds the last candidate probed.
			return port;
		}

		public override int Run()
		{
			try
			{
				var serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				if(Port > 0)
				{
					var serverEndpoint = new IPEndPoint(IPAddress.Any, Port);
					serverSocket.Bind(serverEndpoint);
					serverSocket.Listen(256);
					Logger.DebugOutput("Listening on port " + Port.ToString() + " for incoming connections.");
					serverSocket.BeginAccept(AcceptCallback, serverSocket);
					// Disposing the listener after Stop makes the pending accept throw;
					// AcceptCallback sees the stop event set and stays silent.
					_stopEvent.WaitOne();
					serverSocket.Dispose();
					serverSocket = null;
					Logger.DebugOutput("Leaving listening thread");
				}
				else
				{
					Logger.DebugOutput("Not listening for incoming direct connections, port = " + Port.ToString());
				}


			}
			catch (SocketException)
			{
				Logger.Add("Can't use listening socket on desired port: " + Port.ToString(), true);
				return -1;
			}
			catch (Exception)
			{
				Logger.Add("Error listening port" + Port.ToString(), true);
				return -1;
			}

			return 0;
		}

		private void AcceptCallback(IAsyncResult ar)
		{
			try
			{
				var serverSocket = (Socket)ar.AsyncState;
				var clientSocket = serverSocket.EndAccept(ar);

				HandleSocketEvent(clientSocket);

				// WaitOne(0) tests the event without blocking, so a new accept is queued only
				// while the thread has not been stopped.
				if (_stopEvent != null && !_stopEvent.WaitOne(0))
					serverSocket.BeginAccept(AcceptCallback, serverSocket);
			}
			catch (Exception e)
			{
				if (_stopEvent != null && !_stopEvent.WaitOne(0))
				{
					Logger.Add(e.Message, true);
				}
				return;
			}
		}

		private void HandleSocketEvent(Socket socket)
		{
			_connectionManager.OnDirectConnection(socket);
		}

		private bool TryOpeningPort()
		{
			try
			{
				// The probe socket is bound but never listens, and it is disposed right away so
				// Run can bind the same port.
				var serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				if (Port > 0)
				{
					var serverEndpoint = new IPEndPoint(IPAddress.Any, Port);
					serverSocket.Bind(serverEndpoint);
					Logger.DebugOutput("Able to bind to port " + Port.ToString() + " for incoming connections.");
					serverSocket.Dispose();
					serverSocket = null;
					return true;
				}
			}
			catch (SocketException Ex)
			{
				Logger.Add("Can't create listening socket on desired port: " + Port.ToString() + ". ERROR: " + Ex.Message, true);
			}
			catch (Exception e)
			{
				Logger.Add("Error opening or binding port" + Port.ToString() + ". ERROR: " + e.Message, true);
			}

			return false;
		}
	}
}
