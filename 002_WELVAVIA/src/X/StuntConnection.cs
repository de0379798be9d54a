/*
 * Negotiates one hole-punched TCP connection to a peer for StuntManager, over the manager's
 * already logged-in server socket. Connect sends a request as initiator or a response otherwise,
 * then reads XML messages from the server and dispatches on the element name. Port requests are
 * answered by probing a STUNT server, and a connect instruction starts nonblocking connects to a
 * run of ports. The outcome goes to the completion callback, with a null socket on failure, and is
 * also returned as a status that the manager uses to requeue, retry or drop this connection.
 */
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using System;

namespace WELVAVIA.X
{
	public class StuntConnection
	{
		/// <summary>
		/// initiated selects the requesting side; it also changes how many ports are tried and
		/// whether a failed attempt is retried.
		/// </summary>
		public StuntConnection(StuntManager owner, ulong target, STUNTCompleteCallback completionCallback, bool initiated = false)
		{
			_manager = owner;
			_attempts = 0;
			TargetId = target;
			OnComplete = completionCallback;
			_initiator = initiated;
		}

		~StuntConnection()
		{
		}

		public STUNT_CONNECTION_STATUS Connect()
		{
			_manager.Log("Beginning connection negotiation");
			if (_initiator)
			{
				SendConnectionRequest();
			}
			else
			{
				SendConnectionResponse(0);
			}
			var buf = new byte[128];
			int len;
			string message = string.Empty;
			// Bytes accumulate until the stream closes; a Read of 0 ends the loop and fails the
			// connection.
			while ((len = _manager.ServerSocket.Read(buf, buf.Length)) != 0)
			{
				message += System.Text.Encoding.UTF8.GetString(buf, 0, len);
				// Text is split at each '>' so each self-closing element is parsed on its own;
				// anything after the last '>' stays in message for the next read.
				int nul = message.IndexOf('>');
				while (nul != -1)
				{
					string xml = message.Substring(0, nul + 1);
					message = message.Remove(0, nul + 1);
					nul = message.IndexOf('>');
					_manager.Log("Receiving: " + xml);
					var doc = new XmlDocument();
					// LoadXml throws on a malformed fragment outside any try here, so the
					// exception reaches StuntManager.Run, whose catch fails this connection.
					doc.LoadXml(xml);
					var element = (XmlElement)(doc.FirstChild);
					if (element.Name == "STUNT_RESPONSE")
					{
						try
						{
							int response = 0;
							var test = element.GetAttribute("Response");
							if (!string.IsNullOrEmpty(test))
							{
								response = int.Parse(test);
							}
							else
							{
								throw new System.Exception("STUNT connection: Bad lexical cast");
							}
							// Response 0 keeps the read loop going to wait for more instructions,
							// 1 returns DELAYED so the manager requeues, and any other value
							// fails; for example Response="2" calls Fail and returns FAILED.
							STUNT_CONNECTION_STATUS status = ProcessConnectionResponse(response);
							if (status == STUNT_CONNECTION_STATUS.CONNECTION_FAILED)
								Fail();
							if (status != STUNT_CONNECTION_STATUS.CONNECTION_SUCCEEDED)
								return status;
						}
						catch (System.Exception e)
						{
							_manager.Log("Response was invalid. " + e.Message);
							Fail();
							return STUNT_CONNECTION_STATUS.CONNECTION_FAILED;
						}
					}
					else if (element.Name == "STUNT_PORT_REQUEST")
					{
						ProcessPortRequest();
					}
					else if (element.Name == "STUNT_ATTEMPT_CONNECT")
					{
						try
						{
							int port = 0;
							string address;
							var test = element.GetAttribute("Port");
							if (!string.IsNullOrEmpty(test))
							{
								port = int.Parse(test);
							}
							else
							{
								throw new System.Exception("STUNT connection: Bad lexical cast");
							}
							test = element.GetAttribute("Address");
							if (!string.IsNullOrEmpty(test))
							{
								address = test;
							}
							else
							{
								throw new System.Exception("STUNT connection: Bad lexical cast");
							}
							// ProcessConnectionAttempt invokes the callback itself on success or
							// final failure, so only RETRY and DELAYED come back without a
							// callback having run.
							STUNT_CONNECTION_STATUS status = ProcessConnectionAttempt(port, address);
							_manager.Log("Connection attempt returns " + ConnectionStatusToString(status));
							return status;
						}
						catch (System.Exception e)
						{
							_manager.Log("Either Port or Address was invalid. " + e.Message);
							Fail();
							return STUNT_CONNECTION_STATUS.CONNECTION_FAILED;
						}
					}
					else if (element.Name == "STUNT_ERROR")
					{
						ProcessError();
						Fail();
						return STUNT_CONNECTION_STATUS.CONNECTION_FAILED;
					}
					else
					{
						_manager.Log("Message is unknown");
						ProcessError();
						Fail();
						return STUNT_CONNECTION_STATUS.CONNECTION_FAILED;
					}
				}
			}
			_manager.Log("Read returned 0, ending connection");
			Fail();
			return STUNT_CONNECTION_STATUS.CONNECTION_FAILED;
		}

		/// <summary>
		/// Reports failure through the callback with a null socket and the target id; it does not
		/// touch the manager's queue.
		/// </summary>
		public void Fail()
		{
			_manager.Log("Failed, calling OnComplete with socket 0");
			OnComplete(null, TargetId, null);
		}

		public static string ConnectionStatusToString(STUNT_CONNECTION_STATUS status)
		{
			switch (status)
			{
				case STUNT_CONNECTION_STATUS.CONNECTION_FAILED: return "CONNECTION_FAILED";
				case STUNT_CONNECTION_STATUS.CONNECTION_SUCCEEDED: return "CONNECTION_SUCCEEDED";
				case STUNT_CONNECTION_STATUS.CONNECTION_DELAYED: return "CONNECTION_DELAYED";
				case STUNT_CONNECTION_STATUS.CONNECTION_RETRY: return "CONNECTION_RETRY";
			}
			return "UNKNOWN";
		}

		/// <summary>
		/// Hands the connected native socket to the callback, then removes the wrapper's ownership
		/// so the wrapper no longer holds it.
		/// </summary>
		private void Succeed()
		{
			_manager.Log("Calling OnComplete, connection succeeded");
			OnComplete(_socket.Native(), TargetId, null);
			_socket.RemoveOwnership();
		}

		private void SendConnectionRequest()
		{
			var message = "<STUNT_REQUEST TargetPeerId=\"" + TargetId + "\" />";
			_manager.Log("Sending: " + message);
			_manager.ServerSocket.Write(message);
		}

		private void SendConnectionResponse(int response)
		{
			var message = "<STUNT_NEW_RESPONSE TargetPeerId=\"" + TargetId + "\" Response=\"" + response + "\" />";
			_manager.Log("Sending: " + message);
			_manager.ServerSocket.Write(message);
		}

		private STUNT_CONNECTION_STATUS ProcessConnectionResponse(int response)
		{
			if (response == 0)
				return STUNT_CONNECTION_STATUS.CONNECTION_SUCCEEDED;
			if (response == 1)
				return STUNT_CONNECTION_STATUS.CONNECTION_DELAYED;
			return STUNT_CONNECTION_STATUS.CONNECTION_FAILED;
		}

		/// <summary>
		/// Asks the first STUNT server for the port it sees; with NB_CONNECTION mapping the port is
		/// shifted by MappingOffset to predict the next one. For example, a probe of 40000 with
		/// offset 1 reports 40001.
		/// </summary>
		private void ProcessPortRequest()
		{
			int port = _manager.TestConnection(_manager.StuntAddress1, _manager.StuntPort1);
			if (_manager.MappingType == STUNT_MAPPING_TYPE.NB_CONNECTION)
				port += _manager.MappingOffset;
			SendPortResponse(port);
		}

		private void SendPortResponse(int port)
		{
			var message = "<STUNT_PORT_RESPONSE Port=\"" + port + "\" />";
			_manager.Log("Sending: " + message);
			_manager.ServerSocket.Write(message);
		}

		private STUNT_CONNECTION_STATUS ProcessConnectionAttempt(int port, string address)
		{
			_manager.Log("Attempting " + address + ":" + port);
			bool result = false;
			// Both constants are 5: the wait is 5 seconds, the initiator opens 5 sockets stepping
			// by 2 and the other side 8 stepping by 1. From port 5000 the initiator tries 5000,
			// 5002, 5004, 5006 and 5008, and the other side 5000 through 5007.
			var maxSeconds = (int)STUNT_CONNECTION_CONSTANTS.CONNECTION_TIMEOUT;
			var sockets = new List<SocketWrapper>();

			int maxSockets, skipBy;
			if (_initiator)
			{
				maxSockets = (int)STUNT_CONNECTION_CONSTANTS.MAX_CONNECTION_ATTEMPTS;
				skipBy = 2;
			}
			else
			{
				maxSockets = 2 * (int)STUNT_CONNECTION_CONSTANTS.MAX_CONNECTION_ATTEMPTS - 2;
				skipBy = 1;
			}

			var waitHandles = new List<WaitHandle>();
			for (int i = 0; i < maxSockets; i++)
			{
				var current = new SocketWrapper();
				// Only sockets whose nonblocking connect starts are kept, and sockets and
				// waitHandles stay index-aligned so a signalled handle identifies its socket; the
				// 50 ms delay spaces out the attempts.
				if (!current.ConnectNonblocking(address, port + skipBy * i))
				{
					_manager.Log("STUNT nonblocking_connect failed.");
				}
				else
				{
					sockets.Add(current);
					waitHandles.Add(current.EventHandle);
					Utilities.Delay(50);
				}
			}
			while (true)
			{	
				try
				{
					int index = WaitHandle.WaitAny(waitHandles.ToArray(), maxSeconds * 1000);
					if (index >= 0 && index < waitHandles.Count)
					{
						result = true;
						_socket = sockets[index];
						break;
					}
					else if (index == (int)(WaitHandle.WaitTimeout))
					{
						result = false;
						break;
					}
				}
				catch (AbandonedMutexException e)
				{
					// An abandoned handle is dropped together with its socket and the wait
					// restarts; once no handles remain the loop ends with result false.
					if (e.MutexIndex >= 0 && e.MutexIndex < waitHandles.Count)
					{
						waitHandles.RemoveAt(e.MutexIndex);
						sockets.RemoveAt(e.MutexIndex);
					}
				}
				if (waitHandles.Count == 0)
				{
					break;
				}
			}
			string attempt;
			if (_initiator)
			{
				attempt = "<STUNT_COMPLETE Success=\"" + (result ? "1" : "0") + "\" />";
			}
			else
			{
				attempt = "<STUNT_COMPLETE />";
			}
			_manager.Log("Sending: " + attempt);
			_manager.ServerSocket.Write(attempt);
			if (!result)
			{
				if (_initiator)
				{
					// On the first failure the initiator returns RETRY, so the manager puts it
					// back at the front and Connect runs again with _attempts at 1; the next
					// failure falls through to Fail.
					if (_attempts == 0)
					{
						Utilities.Delay(50);
						_attempts += 1;
						return STUNT_CONNECTION_STATUS.CONNECTION_RETRY;
					}
					else if (_attempts < 1)
					{
						_attempts += 1;
						return STUNT_CONNECTION_STATUS.CONNECTION_DELAYED;
					}
				}
				Fail();
				return STUNT_CONNECTION_STATUS.CONNECTION_FAILED;
			}
			else
			{
				Succeed();
				return STUNT_CONNECTION_STATUS.CONNECTION_SUCCEEDED;
			}
		}

		private void ProcessError()
		{
		}

		private StuntManager _manager;
		private SocketWrapper _socket;
		private bool _initiator;
		private int _attempts;
		private STUNTCompleteCallback OnComplete;

		public ulong TargetId;

		private enum STUNT_CONNECTION_CONSTANTS
		{
			MAX_CONNECTION_ATTEMPTS = 5,
			CONNECTION_TIMEOUT = 5
		}
	}
}
