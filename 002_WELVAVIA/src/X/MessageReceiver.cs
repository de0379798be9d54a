/*
 * Parses messages from one incoming connection as a state machine: a type byte plus a fixed-size
 * MessageHeader, then NumRecipients 8-byte peer ids, then a UTF-16 body of MessageBodySizeChars
 * characters. Each stage waits until enough bytes are buffered, so OnRead can run repeatedly as
 * data arrives. A complete body is acknowledged, saved and passed to MessageManager, and the
 * receiver loops back for the next header on the same connection. A NO_MORE_DATA byte where a
 * header is expected, or a disconnect, ends it through OnMessageReceiverFinished.
 */
using System;

namespace WELVAVIA.X
{
	public class MessageReceiver
	{
		/// <summary>
		/// Idle ignores data; each other state names the part awaited next.
		/// </summary>
		private enum State
		{
			Idle,
			ReceiveMessageHeader,
			ReceiveMessageRecipients,
			ReceiveMessageBody
		};

		private MessageEntity						_message;
		private Connection							_connection;
		private MessageHeader						_messageHeader;
		private MessageReceiver.State				_state;
		private MessageManager						_messageManager;
		private WorkspaceManager					_workspaceManager;
		private ConnectionManager					_connectionManager;
	
		public MessageReceiver(MessageManager messageManager, WorkspaceManager workspaceManager, ConnectionManager connectionManager)
		{
			_workspaceManager = workspaceManager;
			_messageManager = messageManager;
			_connectionManager = connectionManager;
			_state = MessageReceiver.State.Idle;
		}

		~MessageReceiver()
		{
		}

		public void OnIncomingMessage(Connection connection)
		{
			Connection.Callback callback = new Connection.Callback();
			callback.OnDisconnect = new Connection.ConnectionEventHandler(OnDisconnect);
			callback.OnRead = new Connection.ConnectionEventHandler(OnRead);
			callback.OnWrite = new Connection.ConnectionEventHandler(OnWrite);
			_connection = connection;
			_connection.SetCallback(callback);
			// Parses any bytes already buffered when the connection was handed over.
			_state = State.ReceiveMessageHeader;
			OnRead(connection);
		}

		private void OnRead(Connection connection)
		{
			if (connection.GetDataSize() > 0)
			{
				switch (_state)
				{
					case State.Idle:
						break;
					case State.ReceiveMessageHeader:
						// goto case lets one read run straight through header, recipients and
						// body; a stage lacking data keeps the state so the next read resumes
						// there.
						if (IsDoneReceiving()) _messageManager.OnMessageReceiverFinished(this, _connection);
						else
						if (!ReceiveMessageHeader()) _state = State.ReceiveMessageHeader;
						else goto case State.ReceiveMessageRecipients;
						break;
					case State.ReceiveMessageRecipients:
						if (!ReceiveMessageRecipients()) _state = State.ReceiveMessageRecipients;
						else goto case State.ReceiveMessageBody;
						break;
					case State.ReceiveMessageBody:
						if (!ReceiveMessageBody()) _state = State.ReceiveMessageBody;
						break;
				}
			}
		}

		private void OnWrite(Connection connection)
		{
		}

		private void OnDisconnect(Connection connection)
		{
			Logger.DebugOutput("MessageReceiver.OnDisconnect");
			// A partly received message is not saved.
			_messageManager.OnMessageReceiverFinished(this, connection);
		}

		private bool IsDoneReceiving()
		{
			if (_connection.GetDataSize() >= 1)
			{
				Byte[] messageType = new Byte[1];
				// Peeks so the byte stays buffered for ReceiveMessageHeader; only the end marker
				// is consumed.
				_connection.PeekData(ref messageType, 1);
				if (messageType[0] == (byte)TaskType.NO_MORE_DATA)
				{
					Logger.DebugOutput("Done receiving messages.");
					_connection.ClearData(1);
					return true;
				}
			}
			return false;
		}

		private bool ReceiveMessageHeader()
		{
			int headerSize = Utilities.SizeOfStruct<MessageHeader>();
			// Waits for the type byte plus the whole header; the type byte is read and discarded.
			if (_connection.GetDataSize() >= 1 + headerSize)
			{
				Byte[] messageType = new Byte[1];
				_connection.GetData(ref messageType, 1, true);
				Byte[] dataArray = new Byte[headerSize];
				_connection.GetData(ref dataArray, headerSize, true);
				_messageHeader = Utilities.ArrayToStruct<MessageHeader>(dataArray, 0);
				_message = new MessageEntity();
				_message.UniqueId = _messageHeader.UniqueId;
				return true;
			}
			return false;
		}

		private bool ReceiveMessageRecipients()
		{
			int dataSize = _connection.GetDataSize();
			ulong numRecipients = (ulong)_messageHeader.NumRecipients;
			// Needs numRecipients * 8 bytes plus at least one more, e.g. 2 recipients need 17
			// buffered; ids are decoded with BitConverter in machine byte order.
			if (dataSize > 0 && numRecipients <= (ulong)(dataSize - 1) / 8)
			{
				for (ulong i = 0; i < numRecipients; ++i)
				{
					Byte[] recipient = new Byte[8];
					_connection.GetData(ref recipient, recipient.Length, true);
					ulong peerUniqueId = BitConverter.ToUInt64(recipient, 0);
					Peer peer;
					// Unknown ids are consumed but not added.
					if (_workspaceManager.GetPeer(out peer, peerUniqueId))
					{
						_message.AddRecipient(peerUniqueId);
					}
				}
				return true;
			}
			return false;
		}

		private bool ReceiveMessageBody()
		{
			// Characters are two bytes each, so only whole characters are taken: 9 buffered bytes
			// give 4.
			int bytesToCopy = _connection.GetDataSize() / 2;
			if (bytesToCopy > 0)
			{
				long remainingChars = (long)_messageHeader.MessageBodySizeChars - _message.Message.Length;
				if (remainingChars < 0) remainingChars = 0;
				// Capped at what the header still expects: a 10-char body with 6 received and 12
				// bytes buffered reads 4 characters, leaving 4 bytes for the next header.
				bytesToCopy = (int)System.Math.Min(remainingChars, (long)bytesToCopy);
				// Both arrays have one spare slot for the '\0'; only bytesToCopy characters are
				// appended.
				char[] buffer = new char[bytesToCopy + 1];
				Byte[] messageBody = new Byte[buffer.Length * 2];
				_connection.GetData(ref messageBody, bytesToCopy * 2, true);
				Buffer.BlockCopy(messageBody, 0, buffer, 0, messageBody.Length);
				buffer[bytesToCopy] = '\0';
				_message.Message += new string(buffer, 0, bytesToCopy);
				if (_message.Message.Length == _messageHeader.MessageBodySizeChars)
				{
					// Acknowledges before saving, then takes the sender from the connection and
					// converts the header's CreateDate from FILETIME.
					SendMessageReceivedSignal();
					_message.SenderUniqueId = _connection.PeerUniqueId();
					_message.CreateDate = Utilities.DateToString(DateTime.FromFileTimeUtc((Int64)_messageHeader.CreateDate));
					_message.ReceivedDate = Utilities.DateToString(DateTime.UtcNow);
					_message.Save(_messageManager.GetNextMessageUniqueId());
					_messageManager.OnMessageReceived(_message);
					// Re-entering OnRead parses a following message already buffered within the
					// same call.
					ResetForNextMessage();
					return true;
				}
				return false;
			}
			return false;
		}

		private void SendMessageReceivedSignal()
		{
			Byte[] messageType = { (byte)TaskType.MESSAGE_RECEIVED };
			_connection.Send(messageType, null, true, false, null, false);
		}

		private void ResetForNextMessage()
		{
			_messageHeader.Reset();
			_message = new MessageEntity();
			_state = MessageReceiver.State.ReceiveMessageHeader;
			OnRead(_connection);
		}
	}
}
