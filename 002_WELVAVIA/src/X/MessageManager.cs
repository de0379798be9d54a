/*
 * Moves messages between the local peer and other peers. SendMultiple saves each message under an
 * id from a counter kept in the database and queues it per online recipient in _pendingSendLists,
 * then wakes the three MessageSender objects. PopPendingSendList and RefillSendList hand those
 * queues out. Unsent messages whose recipients are offline go to the store handler instead, either
 * when LoadPendingMessages rebuilds the queues after going online or when a queued peer goes
 * offline. Each incoming connection gets its own MessageReceiver, which reports back through
 * OnMessageReceived. Public calls made off the event thread are re-posted to it as
 * CompletionPackets, and Start must run before any send.
 */
using System;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;

namespace WELVAVIA.X
{
	public class MessageManager
	{
		/* Message persistence model:
		 *	Messages are stored by the person sending them and by the peer receiving them.
		 *	Message are sent to all recipients that are currently online.
		 *	Messages are sent to proxies to be stored for all recipients that are currently offline.
		 */
		public delegate void MessageEventHandler(MessageEntity entity, EventType type);
		/// <summary>
		/// Multicast listeners for sent, received and stored messages; the delegate is invoked
		/// directly, so a handler must be registered before messages flow.
		/// </summary>
		private MessageEventHandler _messageEventHandlers;
		public void RegisterMessageEvents(MessageEventHandler handler)	{ _messageEventHandlers += handler; }
		public delegate void StoreMessageEventHandler(MessageEntity entity, List<Peer> peers);
		/// <summary>
		/// Receives a message together with the offline peers it should be kept for;
		/// LoadPendingMessages and OnPeerChange call it.
		/// </summary>
		private StoreMessageEventHandler _storeMessageHandler;
		public void RegisterStoreMessageHandler(StoreMessageEventHandler handler)	{ _storeMessageHandler += handler; }

		private const int					NUM_MESSAGE_SENDERS = 3;
		/// <summary>
		/// Outgoing queues keyed by recipient peer unique id; a message with several online
		/// recipients sits in several queues.
		/// </summary>
		private Dictionary<ulong, List<MessageEntity>>	_pendingSendLists;
		private List<MessageSender>		_messageSenders;
		/// <summary>
		/// One receiver per incoming message connection, kept until OnMessageReceiverFinished
		/// removes it.
		/// </summary>
		private List<MessageReceiver>	_messageReceivers;

		/// <summary>
		/// Next local message id, read from the Options table and written back ahead of each use by
		/// GetNextMessageUniqueId.
		/// </summary>
		private ulong _nextMessageUniqueId;
		private EventManager		_eventManager = null;
		private WorkspaceManager	_workspaceManager = null;
		private ConnectionManager	_connectionManager = null;

		public MessageManager(EventManager eventManager, WorkspaceManager workspaceManager, ConnectionManager connectionManager)
		{
			_eventManager = eventManager;
			_workspaceManager = workspaceManager;
			_connectionManager = connectionManager;

			_nextMessageUniqueId = 1;

			_messageSenders = new List<MessageSender>();
			_messageReceivers = new List<MessageReceiver>();
			_pendingSendLists = new Dictionary<UInt64, List<MessageEntity>>();
		}

		~MessageManager()
		{
		}

		/// <summary>
		/// Creates the senders, hooks peer, online and server events, then loads the id counter
		/// from the database.
		/// </summary>
		public void Start()
		{
			CreateMessageSenders();
			RegisterProtocol();
			_workspaceManager.RegisterPeerEvents(new PeerEventHandler(OnPeerChange));
			_workspaceManager.RegisterOnlineNotification(new Action(OnOnline));
			_eventManager.Server.RegisterObjectHandler("STORED_MESSAGE", new ServerConnection.ObjectEventHandler(OnStoredMessage));
			_eventManager.Server.RegisterObjectHandler("SENT_MESSAGE", new ServerConnection.ObjectEventHandler(OnServerSentMessage));
			_workspaceManager.RegisterLocalPeerCreatedEvent(new PeerEventHandler(OnLocalPeerCreated));

			SetNextMessageUniqueId();
		}

		public void Send(MessageEntity message)
		{
			// Off the event thread the call is packaged with its argument and queued
			// asynchronously, so Send returns before the message is saved.
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall,
					MethodInfo.GetCurrentMethod(),
					this,
					new Object[] {message});
				_eventManager.AsyncCallInThread(packet);
				return;
			}
			List<MessageEntity>	messages = new List<MessageEntity>();
			messages.Add(message);
			SendMultiple(messages);
		}

		public Boolean DeleteMessage(MessageEntity message)
		{
			if(_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall,
					MethodInfo.GetCurrentMethod(),
					this,
					new Object[] {message});
				// Blocks until the event thread has run the delete and returns its result.
				return (Boolean)_eventManager.CallInThread(packet);
			}
			return message.Delete();
		}

		public Boolean SendMultiple(List<MessageEntity> messages)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall,
					MethodInfo.GetCurrentMethod(),
					this,
					new Object[] {messages});
				// Blocks for the event thread's result; the local path below always returns true.
				return (Boolean)_eventManager.CallInThread(packet);
			}
			foreach (MessageEntity message in messages)
			{
				// Each message is stamped with the UTC creation time and the local peer as sender,
				// then saved under a fresh id.
				message.CreateDate = Utilities.DateToString(DateTime.UtcNow);
				message.SenderUniqueId = _workspaceManager.LocalPeerUniqueId();
				message.Save(GetNextMessageUniqueId());
				// Listeners hear MessageSent right after the save, before any peer has received
				// the message.
				_messageEventHandlers(message, EventType.MessageSent);

				List<MessageRecipientEntity> recipients;
				message.GetRecipients(out recipients);
				foreach (MessageRecipientEntity recipient in recipients)
				{
					Peer peer;
					// Only known peers whose Online flag is 1 are queued; offline recipients are
					// not queued here.
					if (_workspaceManager.GetPeer(out peer, recipient.PeerUniqueId) && peer.Online == 1)
					{
						AddPendingSend(message, recipient.PeerUniqueId);
					}
				}
			}
			// Wakes every sender once, after the whole batch is queued.
			SendPendingMessages();
			return true;
		}

		public Boolean GetMessage(ulong uniqueId, out MessageEntity message)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				message = null;
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall,
					MethodInfo.GetCurrentMethod(),
					this,
					new Object[] {uniqueId, message});
				return (Boolean)_eventManager.CallInThread(packet);
			}

			message = new MessageEntity();
			return message.Retrieve(uniqueId);
		}

		public void GetAllMessages(out List<MessageEntity> messages, Boolean alsoStored)
		{
			if(_eventManager.PerformIocpCrossThreadCall())
			{
				// Slot 0 stands for the out parameter; after the reflective call on the event
				// thread it holds the list written there.
				Object[] Parameters = new Object[] {null, alsoStored};
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall,
					MethodInfo.GetCurrentMethod(),
					this,
					Parameters);
				_eventManager.CallInThread(packet);
				messages = (List<MessageEntity>) Parameters[0];
				return;
			}
			messages = new List<MessageEntity>();
			EntityVector<MessageEntity>	messageEntities = new EntityVector<MessageEntity>();
			if(alsoStored)
			{
				// An empty filter returns every message, including those marked Stored; otherwise
				// Stored rows are excluded.
				messageEntities.RetrieveRecordsWhere(String.Empty);
			}
			else
			{
				messageEntities.RetrieveRecordsWhere("Where Stored = 0");
			}
			foreach(MessageEntity entity in messageEntities)
			{
				MessageEntity message = new MessageEntity(entity);
				messages.Add(message);
			}
		}

		public void GetSentMessages(out List<MessageEntity> messages)
		{

			if(_eventManager.PerformIocpCrossThreadCall())
			{
				Object[] Parameters = new Object[] {null};
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, 
					MethodInfo.GetCurrentMethod(),
					this,
					Parameters);
				_eventManager.CallInThread(packet);
				messages = (List<MessageEntity>) Parameters[0];
				return;
			}
			messages = new List<MessageEntity>();
			EntityVector<MessageEntity> messageEntities = new EntityVector<MessageEntity>();
			// Sent view: non-stored messages whose sender is the local peer; GetReceivedMessages
			// uses the complementary != filter.
			messageEntities.RetrieveRecordsWhere("Where Stored = 0 And M.SenderUniqueId = " + _workspaceManager.LocalPeerUniqueId());
			foreach(MessageEntity entity in messageEntities)
			{
				MessageEntity message = new MessageEntity(entity);
				messages.Add(message);
			}
		}
		
		public void GetReceivedMessages(out List<MessageEntity> messages)
		{
			if(_eventManager.PerformIocpCrossThreadCall())
			{
				Object[] Parameters = new Object[] {null};
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, 
					MethodInfo.GetCurrentMethod(),
					this,
					Parameters);
				_eventManager.CallInThread(packet);
				messages = (List<MessageEntity>) Parameters[0];
				return;
			}
			messages = new List<MessageEntity>();
			EntityVector<MessageEntity> messageEntities = new EntityVector<MessageEntity>();
			messageEntities.RetrieveRecordsWhere("Where Stored = 0 And M.SenderUniqueId != " + _workspaceManager.LocalPeerUniqueId());
			foreach(MessageEntity entity in messageEntities)
			{
				MessageEntity message = new MessageEntity(entity);
				messages.Add(message);
			}
		}

		public void OnMessageSent(MessageEntity message, Peer peer)
		{
			// The GUI gets its own Copy of the message together with the recipient's id.
			MessageSentEvent EventObject = new MessageSentEvent();
			EventObject.Event = EventType.MessageSent;
			EventObject.Message = new MessageEntity();
			EventObject.Message.Copy(message);
			EventObject.PeerUniqueId = peer.UniqueId;
			_eventManager.GuiWorkerComm.LockPushNotify(EventObject);
		}

		public void OnMessageReceived(MessageEntity message)
		{
			MessageReceivedEvent EventObject = new MessageReceivedEvent();
			EventObject.Event = EventType.MessageReceived;
			EventObject.Message = new MessageEntity();
			EventObject.Message.Copy(message);
			// Listeners receive the saved entity itself, while the GUI event carries a copy.
			_messageEventHandlers(message, EventType.MessageReceived);
			_eventManager.GuiWorkerComm.LockPushNotify(EventObject);
		}

		/// <summary>
		/// Takes the first queue whose peer is known; queues of unknown peers are skipped and stay.
		/// </summary>
		public bool PopPendingSendList(ref List<MessageEntity> sendList, ref Peer peer)
		{
			if (_pendingSendLists.Count > 0)
			{
				Dictionary<ulong, List<MessageEntity>>.Enumerator e = _pendingSendLists.GetEnumerator();
				while (e.MoveNext())
				{
				KeyValuePair<ulong, List<MessageEntity>> pair = e.Current;
				sendList = pair.Value;
				if (_workspaceManager.GetPeer(out peer, pair.Key))
				{
					// Removing the key and returning at once means the enumerator is never
					// advanced after the dictionary changes.
					_pendingSendLists.Remove(pair.Key);
					return true;
				}
				}
			}
			return false;
		}

		public bool RefillSendList(ref List<MessageEntity> emptySendList, ulong peerUniqueId)
		{
			List<MessageEntity> sendList = null;
			// Hands this peer's whole queue to the caller and drops it, so a later AddPendingSend
			// starts a new list; returns false when nothing is queued.
			if (_pendingSendLists.ContainsKey(peerUniqueId)) sendList = _pendingSendLists[peerUniqueId];
			if (sendList != null)
			{
				emptySendList = sendList;
				_pendingSendLists.Remove(peerUniqueId);
				return true;
			}
			return false;
		}

		public void OnMessageReceiverFinished(MessageReceiver messageReceiver, Connection connection)
		{
			// Releases the connection to ConnectionManager before forgetting the receiver.
			_connectionManager.OnFinishedWithConnection(connection);
			_messageReceivers.Remove(messageReceiver);
		}

		public ulong GetNextMessageUniqueId()
		{
			Query query = new Query();
			// The table gets next+1 before the current value is returned, so a restart resumes
			// past every id handed out; e.g. with 41 in memory the table gets 42, the call returns
			// 41 and the field becomes 42.
			query.Execute("Update Options Set Value = " + (_nextMessageUniqueId + 1) + " Where Name = 'NextMessageUniqueId'");
			return _nextMessageUniqueId++;
		}

		public void OnReceiveMessageConnection(Connection connection)
		{
			// Each connection gets its own receiver, which starts parsing whatever bytes are
			// already buffered.
			MessageReceiver receiver = new MessageReceiver(this, _workspaceManager, _connectionManager);
			_messageReceivers.Add(receiver);
			receiver.OnIncomingMessage(connection);
		}

		private void CreateMessageSenders()
		{
			// NUM_MESSAGE_SENDERS fixes the pool at three, and SendPendingMessages wakes all of
			// them together.
			for (int i = 0; i < NUM_MESSAGE_SENDERS; ++i)
			{
				MessageSender messageSender = new MessageSender(this, _workspaceManager, _connectionManager);
				_messageSenders.Add(messageSender);
			}
		}

		private void LoadPendingMessages()
		{
			// Rebuilds the queues from the database, so anything queued before this call is
			// dropped and derived again.
			_pendingSendLists.Clear();
			EntityVector<MessageEntity> messageEntities = new EntityVector<MessageEntity>();
			// Selects messages sent by the local peer, not marked Stored, that have a recipient
			// row with SentFlag 0.
			String string1 = "Join MessageRecipient MR On MR.MessageUniqueId = M.UniqueId ";
			String string2 = "Where MR.SentFlag = 0 And M.SenderUniqueId = " + _workspaceManager.LocalPeerUniqueId() +
				" And M.Stored = 0";
			messageEntities.RetrieveRecordsWhere(string1 + string2);
			foreach (MessageEntity entity in messageEntities)
			{
				MessageEntity message = new MessageEntity(entity);
				List<MessageRecipientEntity> recipients;
				entity.GetRecipients(out recipients);
				List<Peer> storePeers = new List<Peer>();
				foreach (MessageRecipientEntity recipient in recipients)
				{
					Peer peer;
					// Recipients unknown to the workspace are skipped; online ones with SentFlag
					// false are queued, and offline unsent ones are collected for the store
					// handler.
					if (_workspaceManager.GetPeer(out peer, recipient.PeerUniqueId))
					{
						if (peer.Online == 1)
						{
							if (recipient.SentFlag == false)
							{
								AddPendingSend(message, recipient.PeerUniqueId);
							}
						}
						else
						if (!entity.Stored && !recipient.SentFlag)
						{
							storePeers.Add(peer);
						}
					}
				}
				if (storePeers.Count > 0)
				{
					// One store call per message, carrying all of its offline recipients.
					_storeMessageHandler(message, storePeers);
				}
				// Senders are woken after each message rather than once at the end.
				SendPendingMessages();
			}
		}

		private void AddPendingSend(MessageEntity message, ulong peerUniqueId)
		{
			if (!_pendingSendLists.ContainsKey(peerUniqueId))
				_pendingSendLists[peerUniqueId] = new List<MessageEntity>();
			_pendingSendLists[peerUniqueId].Add(message);
		}

		private void SendPendingMessages()
		{
			foreach (MessageSender messageSender in _messageSenders)
			{
				messageSender.OnMessagesPending();
			}
		}

		private void SetNextMessageUniqueId()
		{
			Query query = new Query();
			// The stored value is read as long and cast to ulong.
			_nextMessageUniqueId = (ulong)query.ExecuteScalar<long>("Select Value From Options Where Name = 'NextMessageUniqueId'");
		}

		private void OnLocalPeerCreated(Peer peer)
		{
			SetNextMessageUniqueId();
		}

		private void OnOnline()
		{
			EntityVector<MessageEntity>	messageEntities = new EntityVector<MessageEntity>();
			// Messages held as Stored and sent by others are announced as MessageStored, then the
			// outgoing queues are rebuilt.
			messageEntities.RetrieveRecordsWhere("Where M.Stored = 1 And SenderUniqueId <> " + _workspaceManager.LocalPeerUniqueId());
			foreach (MessageEntity entity in messageEntities)
			{
				MessageEntity message = new MessageEntity(entity);
				_messageEventHandlers(message, EventType.MessageStored);
			}
			LoadPendingMessages();
		}

		private void OnPeerChange(Peer peer)
		{
			// Acts only while the local side is online and this peer has a queue; when the peer's
			// Online is 0, each queued message goes to the store handler and the queue is dropped.
			if (_workspaceManager.IsOnline() && _pendingSendLists.ContainsKey(peer.UniqueId))
			{
				if (peer.Online == 0)
				{
					foreach (MessageEntity message in _pendingSendLists[peer.UniqueId])
					{
						List<Peer> peers = new List<Peer>();
						peers.Add(peer);
						_storeMessageHandler(message, peers);
					}
					_pendingSendLists.Remove(peer.UniqueId);
				}
			}
		}

		private void OnStoredMessage(XmlElement element)
		{
			ulong messageUniqueId = Utilities.GetXmlAttributeULong(element, "UniqueId");
			MessageEntity message = new MessageEntity();
			// A message already present locally is ignored, so repeated STORED_MESSAGE notices do
			// not duplicate it.
			if (!message.Retrieve(messageUniqueId))
			{
				message.SenderUniqueId = Utilities.GetXmlAttributeULong(element, "Sender");
				List<ulong> recipients;
				Utilities.ToUIDVector(out recipients, element.GetAttribute("Recipients"), 16);
				foreach (ulong recipient in recipients)
				{
					message.AddRecipient(recipient);
				}
				message.Stored = true;
				// Saved under the server's UniqueId rather than the local counter, and marked
				// Stored.
				message.Save(messageUniqueId);
				_messageEventHandlers(message, EventType.MessageStored);
			}
		}

		private void OnServerSentMessage(XmlElement element)
		{
			ulong messageUniqueId = Utilities.GetXmlAttributeULong(element, "UniqueId");
			ulong recipientId = Utilities.GetXmlAttributeULong(element, "Recipient");
			MessageRecipientEntity messageRecipient = new MessageRecipientEntity();
			// Marks the recipient row sent with the server's SendDate; the GUI is still notified
			// whenever the message and peer both exist.
			if (messageRecipient.Retrieve(messageUniqueId, recipientId))
			{
				messageRecipient.SendDate = element.GetAttribute("SendDate");
				messageRecipient.SentFlag = true;
				messageRecipient.Save();
			}

			MessageEntity message = new MessageEntity();
			Peer peer;
			if (message.Retrieve(messageUniqueId) && _workspaceManager.GetPeer(out peer, recipientId))
			{
				OnMessageSent(message, peer);
			}
		}

		private void RegisterProtocol()
		{
			// Connections whose task byte is MESSAGE_SEND are routed to
			// OnReceiveMessageConnection.
			_connectionManager.RegisterProtocolConsumer((byte)TaskType.MESSAGE_SEND, new Connection.ConnectionEventHandler(OnReceiveMessageConnection));
		}
	}
}
