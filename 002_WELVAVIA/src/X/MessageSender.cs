using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
	/// <summary>
	/// Sends the queued messages of one peer at a time over one connection, in the format
	/// MessageReceiver reads: per message a type byte, the header, eight bytes per recipient and
	/// the body as two-byte chars, then one collection-end byte when the queue is empty. Each
	/// message waits for the receiver's signal before its recipient row is marked sent.
	/// </summary>
	public class MessageSender
	{
		private enum State
		{
			Idle,
			WaitForConnect,
			WaitForReceivedSignal
		};

		private Peer								_peer;
		private Connection							_connection;
		private List<MessageEntity>					_sendList;
		private MessageSender.State					_state;
		private MessageManager						_messageManager;
		private ConnectionManager					_connectionManager;

		// The workspace manager is not needed here: the peer comes with its send list.
		public MessageSender(MessageManager messageManager, WorkspaceManager workspaceManager, ConnectionManager connectionManager)
		{
			_messageManager = messageManager;
			_connectionManager = connectionManager;
			_state = MessageSender.State.Idle;
		}

		~MessageSender()
		{
		}

		/// <summary>
		/// Takes the next peer's queue when idle; a busy sender asks for its own peer's newer
		/// messages once its list is done.
		/// </summary>
		public void OnMessagesPending()
		{
			List<MessageEntity> sendList = null;
			Peer peer = null;
			if (_state != State.Idle || !_messageManager.PopPendingSendList(ref sendList, ref peer))
			{
				return;
			}
			_sendList = sendList;
			_peer = peer;

			Connection.Callback callback = new Connection.Callback();
			callback.OnConnect = new Connection.ConnectionEventHandler(OnConnect);
			callback.OnRead = new Connection.ConnectionEventHandler(OnRead);
			callback.OnDisconnect = new Connection.ConnectionEventHandler(OnFailure);
			callback.OnConnectTimeout = new Connection.ConnectionEventHandler(OnFailure);
			callback.OnReadTimeout = new Connection.ConnectionEventHandler(OnFailure);
			callback.ClassName = "MessageSender";

			_state = State.WaitForConnect;
			// A STUNT attempt refused at once reports its timeout before this returns, and that
			// has already finished this list.
			if (!_connectionManager.GetConnection(_peer, _peer.GetBestConnectionType(), callback, out _connection) && _sendList == sendList)
			{
				Finish();
			}
		}

		private void OnConnect(Connection connection)
		{
			_connection = connection;
			SendNextMessage();
		}

		private void OnRead(Connection connection)
		{
			if (_state != State.WaitForReceivedSignal || _connection.GetDataSize() < 1)
			{
				return;
			}
			Byte[] signal = new Byte[1];
			_connection.GetData(ref signal, 1, true);
			if (signal[0] != (byte)TaskType.MESSAGE_RECEIVED)
			{
				Logger.Add("MessageSender - unexpected reply " + signal[0] + " from " + _peer.UsernameAndDevice(), true, false);
				Finish();
				return;
			}
			MessageEntity message = _sendList[0];
			_sendList.RemoveAt(0);

			MessageRecipientEntity recipient = new MessageRecipientEntity();
			if (recipient.Retrieve(message.UniqueId, _peer.UniqueId))
			{
				recipient.SendDate = Utilities.DateToString(DateTime.UtcNow);
				recipient.SentFlag = true;
				recipient.Save();
			}
			_messageManager.OnMessageSent(message, _peer);
			SendNextMessage();
		}

		/// <summary>
		/// Unsent messages keep SentFlag 0 in the database, so the next LoadPendingMessages queues
		/// them again.
		/// </summary>
		private void OnFailure(Connection connection)
		{
			Logger.DebugOutput("MessageSender - connection to " + _peer.UsernameAndDevice() + " lost or timed out");
			Finish();
		}

		private void SendNextMessage()
		{
			// Messages queued for the same peer meanwhile go out on this connection.
			if (_sendList.Count == 0 && !_messageManager.RefillSendList(ref _sendList, _peer.UniqueId))
			{
				Byte[] end = { (byte)TaskType.NO_MORE_DATA };
				_connection.Send(end, _peer.PublicKey, true);
				Finish();
				return;
			}

			MessageEntity message = _sendList[0];
			// The recipient rows are read back, since a message reloaded from the database carries
			// none.
			message.LoadRecipients();
			List<MessageRecipientEntity> recipients;
			message.GetRecipients(out recipients);

			MessageHeader header = new MessageHeader();
			header.UniqueId = message.UniqueId;
			header.NumRecipients = (uint)recipients.Count;
			header.MessageBodySizeChars = (uint)message.Message.Length;
			// CreateDate holds UTC, which the receiver expects as a Windows file time.
			header.CreateDate = (ulong)DateTime.Parse(message.CreateDate).ToFileTimeUtc();

			int headerSize = Utilities.SizeOfStruct<MessageHeader>();
			Byte[] data = new Byte[1 + headerSize + recipients.Count * 8 + message.Message.Length * 2];
			data[0] = (byte)TaskType.MESSAGE_SEND;
			Buffer.BlockCopy(Utilities.StructToArray(header), 0, data, 1, headerSize);
			int offset = 1 + headerSize;
			foreach (MessageRecipientEntity recipient in recipients)
			{
				Buffer.BlockCopy(BitConverter.GetBytes(recipient.PeerUniqueId), 0, data, offset, 8);
				offset += 8;
			}
			Buffer.BlockCopy(message.Message.ToCharArray(), 0, data, offset, message.Message.Length * 2);

			if (!_connection.Send(data, _peer.PublicKey, true))
			{
				Logger.Add("MessageSender - sending message " + message.UniqueId + " failed", true, false);
				Finish();
				return;
			}
			_connection.SetReadTimeout(120000);
			_state = State.WaitForReceivedSignal;
		}

		/// <summary>
		/// Hands the connection back and takes the next peer's queue, if any.
		/// </summary>
		private void Finish()
		{
			_connectionManager.OnFinishedWithConnection(_connection);
			_connection = null;
			_sendList = null;
			_peer = null;
			_state = State.Idle;
			OnMessagesPending();
		}
	}
}
