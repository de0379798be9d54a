/*
 * Saves outgoing messages, queues them per recipient peer and wakes a fixed pool of MessageSender
 * objects, which drain those queues through PopPendingSendList and RefillSendList. Each saved
 * message takes an id from a counter persisted in the Options table. Two kinds of message go to
 * the store handlers instead: messages queued for a peer that goes offline, and unsent messages
 * for offline recipients found when coming online. When PerformIocpCrossThreadCall asks for it,
 * most public methods re-invoke themselves on the event manager's thread through a
 * CompletionPacket. Start must run first, because it creates the senders, registers the handlers
 * and loads the counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVAVIA.X
{
	public class MessageManager
	{
		/// <summary>
		/// Per-peer send queues keyed by peer unique id. A key exists only while that peer has
		/// messages waiting, because every consumer removes the whole entry when it takes the list.
		/// </summary>
		private Dictionary<UInt64, List<MessageEntity>> _pendingSendLists = new Dictionary<UInt64, List<MessageEntity>>();
		private List<MessageSender> _messageSenders = new List<MessageSender>();
		private List<MessageReceiver> _messageReceivers = new List<MessageReceiver>();
		private UInt64 _nextMessageUniqueId = 1;

		private EventManager _eventManager;
		private WorkspaceManager _workspaceManager;
		private ConnectionManager _connectionManager;

		public delegate void MessageEventHandler( MessageEntity entity, EventType type);
		public delegate void StoreMessageEventHandler(MessageEntity entity, List<Peer> peers);

		private event MessageEventHandler _messageEventHandlers;
		private event StoreMessageEventHandler _storeMessageHandler;

		public MessageManager( EventManager eventManager, WorkspaceManager workspaceManager, ConnectionManager connectionManager)
		{
			_eventManager = eventManager;
			_workspaceManager = workspaceManager;
			_connectionManager = connectionManager;
		}

		~MessageManager()
		{

		}

		public void Start()
		{
			// The senders must exist before any send, because SendPendingMessages only wakes the
			// senders held in _messageSenders.
			CreateMessageSenders();
			RegisterProtocol();
			_workspaceManager.RegisterPeerEvents( new PeerEventHandler( OnPeerChange));
			_workspaceManager.RegisterOnlineNotification(new System.Action(OnOnline));
			_eventManager.Server.RegisterObjectHandler("STORED_MESSAGE", new ServerConnection.ObjectEventHandler(OnStoredMessage));
			_eventManager.Server.RegisterObjectHandler("SENT_MESSAGE", new ServerConnection.ObjectEventHandler(OnServerSentMessage));
			
			_workspaceManager.RegisterLocalPeerCreatedEvent(new PeerEventHandler(OnLocalPeerCreated));			
			// Loads the id counter from the Options table, and OnLocalPeerCreated reloads it
			// later.
			SetNextMessageUniqueId();
		}

		public void Send( MessageEntity message)
		{						
			// This call is marshalled asynchronously, so it returns before the message is saved.
			// The other public methods wait on CallInThread for a result.
			if( _eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, new object [] { message});
				_eventManager.AsyncCallInThread(packet);
				return;
			}

			// Save it to the db and queue it for sending
			List<MessageEntity> list = new List<MessageEntity>();
			list.Add(message);
			SendMultiple(list);
		}

		public bool DeleteMessage(MessageEntity message)
		{
			if (message == null)
			{
				return false;
			}
			if (_eventManager.PerformIocpCrossThreadCall())
			{				
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, new object[] { message });
				return (bool)_eventManager.CallInThread(packet);
			}
			return message.Delete();
		}

		public bool SendMultiple(List<MessageEntity> messages)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, new object[] { messages });
				return (bool)_eventManager.CallInThread(packet);
			}
			// Each message gets its creation date, the local sender id and a fresh unique id
			// before it is saved. It is queued only for recipients that resolve to a known peer
			// whose Online flag is 1, so offline recipients are not queued here.
			foreach (MessageEntity message in messages)
			{
				message.CreateDate = Utilities.DateToString(DateTime.UtcNow);
				message.SenderUniqueId = _workspaceManager.LocalPeerUniqueId();
				message.Save(GetNextMessageUniqueId());
				
				// Listeners hear MessageSent once, right after the save and before any peer has
				// received the message. The per-peer GUI notice is raised separately by
				// OnMessageSent.
				_messageEventHandlers(message, EventType.MessageSent);

				List<MessageRecipientEntity> recipients;
				message.GetRecipients(out recipients);
				foreach (MessageRecipientEntity recipient in recipients)
				{
					Peer peer;
					if (_workspaceManager.GetPeer(out peer, recipient.PeerUniqueId) == true && peer.Online == 1)
					{						
						AddPendingSend(message, recipient.PeerUniqueId);												
					}
				}
			}
			// The senders are woken once for the whole batch, after every message has been queued.
			SendPendingMessages();
			return true;
		}

		public bool GetMessage(UInt64 uniqueId, out MessageEntity message)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				// Slot 1 stands for the out parameter; after the marshalled call it holds the
				// message written back by the invocation.
				object [] parms = new object[] { uniqueId, null};
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, parms);
				bool retval = (bool)_eventManager.CallInThread(packet);
				message = (MessageEntity)parms[1];
				
				return retval;
			}
			else
			{
				System.Diagnostics.Debug.Assert(MessageCollection.CalledFromCorrectThread(), "Called from wrong thread");
			}

			// Retrieve's result is returned, so on false the out message is an unfilled entity
			// rather than null.
			message = new MessageEntity();
			return message.Retrieve(uniqueId);
		}
		
		public void GetAllMessages(out List<MessageEntity> messages, bool alsoStored)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				Object[] parameters = new object[] { null, alsoStored };
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, parameters);
				_eventManager.CallInThread(packet);
				messages = (List<MessageEntity>)parameters[0];
				return;
			}
			else
			{
				System.Diagnostics.Debug.Assert(MessageCollection.CalledFromCorrectThread(), "Called from wrong thread");
			}

			messages = new List<MessageEntity>();
			EntityVector<MessageEntity> msgs = new EntityVector<MessageEntity>();
			// An empty filter loads every message; otherwise only rows with Stored = 0 are loaded.
			// Each row is returned as a new entity built from it by the copy constructor.
			if (alsoStored == true)
			{
				msgs.RetrieveRecordsWhere("");
			}
			else
			{
				msgs.RetrieveRecordsWhere("Where Stored = 0");
			}
			foreach (MessageEntity m in msgs)
			{
				MessageEntity newM = new MessageEntity(m);
				messages.Add(newM);
			}
		}

		public void GetSentMessages(out List<MessageEntity> messages)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				Object[] parameters = new object[] { null };
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, parameters);
				_eventManager.CallInThread(packet);
				messages = (List<MessageEntity>)parameters[0];
				return;
			}
			else
			{
				System.Diagnostics.Debug.Assert(MessageCollection.CalledFromCorrectThread(), "Called from wrong thread");
			}

			messages = new List<MessageEntity>();
			EntityVector<MessageEntity> msgs = new EntityVector<MessageEntity>();
			// Sent messages are the unstored rows whose sender is the local peer.
			// GetReceivedMessages runs the same query with != instead.
			msgs.RetrieveRecordsWhere("Where Stored = 0 And M.SenderUniqueId = " + _workspaceManager.LocalPeerUniqueId().ToString());
			
			foreach (MessageEntity m in msgs)
			{
				MessageEntity newM = new MessageEntity(m);
				messages.Add(newM);
			}
		}

		public void GetReceivedMessages(out List<MessageEntity> messages)
		{
			if (_eventManager.PerformIocpCrossThreadCall())
			{
				Object[] parameters = new object[] { null};
				CompletionPacket packet = new CompletionPacket(CompletionPacketType.CrossThreadCall, System.Reflection.MethodBase.GetCurrentMethod(), this, parameters);
				_eventManager.CallInThread(packet);
				messages = (List<MessageEntity>)parameters[0];
				return;
			}
			else
			{
				System.Diagnostics.Debug.Assert(MessageCollection.CalledFromCorrectThread(), "Called from wrong thread");
			}

			messages = new List<MessageEntity>();
			EntityVector<MessageEntity> msgs = new EntityVector<MessageEntity>();
			msgs.RetrieveRecordsWhere("Where Stored = 0 And M.SenderUniqueId != " + _workspaceManager.LocalPeerUniqueId().ToString());
			foreach (MessageEntity m in msgs)
			{
				MessageEntity newM = new MessageEntity(m);
				messages.Add(newM);
			}
		}

		public void OnMessageSent( MessageEntity message, Peer peer)
		{
			// The GUI receives its own MessageEntity filled by Copy, together with the id of the
			// peer the message went to.
			MessageSentEvent evnt = new MessageSentEvent();
			evnt.Event = EventType.MessageSent;
			evnt.Message = new MessageEntity();
			evnt.Message.Copy(message);
			evnt.PeerUniqueId = peer.UniqueId;
			// Notify gui of sent message
			_eventManager.GuiWorkerComm.LockPushNotify(evnt);
		}

		public void OnMessageReceived(MessageEntity message)
		{
			MessageReceivedEvent evnt = new MessageReceivedEvent();
			evnt.Event = EventType.MessageReceived;
			evnt.Message = new MessageEntity();
			evnt.Message.Copy(message);						
			// Registered handlers get the original entity, while the GUI event carries the copy.
			_messageEventHandlers(message, EventType.MessageReceived);
			_eventManager.GuiWorkerComm.LockPushNotify(evnt);			
		}

		public bool PopPendingSendList(ref List<MessageEntity> sendList, ref Peer peer)
		{
			// Search for a peer that is online and remove it
			if (_pendingSendLists.Count > 0)
			{
				// Returns the first queue whose peer GetPeer can resolve, hands back both the list
				// and the peer, and removes the entry. On false, sendList may still hold the last
				// list examined, so only the return value shows whether a list was taken.
				Dictionary<ulong, List<MessageEntity>>.Enumerator enumer = _pendingSendLists.GetEnumerator();
				while (enumer.MoveNext())
				{
				KeyValuePair<ulong, List<MessageEntity>> pair = enumer.Current;
				// Entries whose peer cannot be found are skipped and left in place, so other
				// pending peers are still tried.
				sendList = pair.Value;
				
				// The online flag is not checked as the peer may be online in DB but not actually online (that changes pretty rapidly)
				if (_workspaceManager.GetPeer(out peer, pair.Key))
				{
					// The entry is removed only immediately before returning, so the enumerator is
					// never advanced after the dictionary changes.
					_pendingSendLists.Remove(pair.Key);
					return true;
				}
				}
			}
			return false;
		}

		/// <summary>
		/// Replaces the caller's list reference with the peer's whole pending queue and removes
		/// that entry, so later sends for the peer start a new list. Returns false and leaves the
		/// reference alone when nothing is queued.
		/// </summary>
		public bool RefillSendList(ref List<MessageEntity> emptySendList, ulong peerUniqueId)
		{
			List<MessageEntity> pendingSendList = null;
			if (_pendingSendLists.ContainsKey(peerUniqueId))
			{
				pendingSendList = _pendingSendLists[peerUniqueId];
			}
			
			if (pendingSendList != null)
			{
				emptySendList = pendingSendList;
				_pendingSendLists.Remove(peerUniqueId);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Releases the connection back to the connection manager and stops tracking the receiver
		/// created in OnReceiveMessageConnection.
		/// </summary>
		public void OnMessageReceiverFinished(MessageReceiver messageReceiver, Connection connection)
		{
			_connectionManager.OnFinishedWithConnection(connection);
			_messageReceivers.Remove(messageReceiver);
		}

		public UInt64 GetNextMessageUniqueId()
		{
			// Hands out the current value and writes value plus one to Options before incrementing
			// the field, so a restart resumes past every id already used. For example, with the
			// counter at 7 this returns 7 and leaves both the table and the field at 8.
			UInt64 nextId = _nextMessageUniqueId;
			Query q = new Query(null);
			q.Execute("Update Options Set Value = " + (_nextMessageUniqueId + 1).ToString() + " Where Name = 'NextMessageUniqueId'");
			_nextMessageUniqueId++;
			return nextId;
		}

		public void RegisterMessageEvents( MessageEventHandler handler)
		{
			_messageEventHandlers += handler;
		}

		public void RegisterStoreMessageHandler( StoreMessageEventHandler handler)
		{
			_storeMessageHandler += handler;
		}

		private void CreateMessageSenders()
		{
			for (int i = 0; i < 3; i++)
			{
				MessageSender sender = new MessageSender(this, _workspaceManager, _connectionManager);
				_messageSenders.Add(sender);
			}
		}

		/// <summary>
		/// One MessageReceiver is created per incoming connection and kept in _messageReceivers
		/// until OnMessageReceiverFinished removes it.
		/// </summary>
		public void OnReceiveMessageConnection(Connection connection)
		{
			MessageReceiver receiver = new MessageReceiver(this, _workspaceManager, _connectionManager);
			_messageReceivers.Add(receiver);
			receiver.OnIncomingMessage(connection);
		}



		private void LoadPendingMessages()
		{			
			// Starts from an empty map, so the queues are rebuilt only from unsent rows in the
			// database.
			_pendingSendLists.Clear();
			// Find all unsent messages and populate _pendingSendLists

			// Select all messages where we are the sender and there is an unset send flag
			EntityVector<MessageEntity> msgs = new EntityVector<MessageEntity>();

			// The join yields messages sent by the local peer that are not stored and have a
			// recipient row with SentFlag = 0.
			string joinCause = "Join MessageRecipient MR On MR.MessageUniqueId = M.UniqueId Where MR.SentFlag = 0 And M.SenderUniqueId = " + _workspaceManager.LocalPeerUniqueId().ToString() + " And M.Stored = 0";
			msgs.RetrieveRecordsWhere(joinCause);

			foreach (MessageEntity m in msgs)
			{
				MessageEntity newM = new MessageEntity(m);
				// Put it in the queue to send
				List<MessageRecipientEntity> recipients;
				m.GetRecipients(out recipients);
				List<Peer> storePeers = new List<Peer>();
				foreach (MessageRecipientEntity recipient in recipients)
				{				
					Peer peer;
					if (_workspaceManager.GetPeer(out peer, recipient.PeerUniqueId) == true)
					{						
						if (peer.Online == 1)
						{							
							if (recipient.SentFlag == false)
							{
								AddPendingSend(newM, recipient.PeerUniqueId);
							}
						}
						else
						{
							if (m.Stored == false && recipient.SentFlag == false)
							{
								// Buffer this until after the foreach as the handler for storestore will end up
								// running in this thread and mod the pendingsends list while we use it
								storePeers.Add(peer);
							}
						}
					}
				}

				// Populate the send again because it may not get done by the storestorer handler
				// and we need to get them in the queue before or just after the _pendingSendList is cleared there
				// otherwise they won't get sent
				if (storePeers.Count > 0)
				{
					_storeMessageHandler(newM, storePeers);
				}

				// The senders are woken after each message rather than once at the end.
				SendPendingMessages();
			}
		}

		private void AddPendingSend(MessageEntity message, UInt64 peerUniqueId)
		{
			// Creates the peer's list on first use. Duplicates are not filtered, so a message
			// added twice is queued twice.
			if (!_pendingSendLists.ContainsKey(peerUniqueId))
			{
				_pendingSendLists.Add(peerUniqueId, new List<MessageEntity>());
			}

			_pendingSendLists[peerUniqueId].Add(message);
		}

		private void SendPendingMessages()
		{
			foreach (MessageSender sender in _messageSenders)
			{
				sender.OnMessagesPending();
			}
		}

		private void SetNextMessageUniqueId()
		{
			Query q = new Query(null);
			_nextMessageUniqueId = (ulong)q.ExecuteScalar<long>("Select Value From Options Where Name = 'NextMessageUniqueId'");					
		}

		private void OnLocalPeerCreated(Peer peer)
		{
			SetNextMessageUniqueId();
		}

		private void OnOnline()
		{
			// Notify about messages stored for us by other peers
			EntityVector<MessageEntity> msgs = new EntityVector<MessageEntity>();
			// Messages held as stored for us by other senders are announced with MessageStored
			// before the pending sends are rebuilt.
			msgs.RetrieveRecordsWhere("Where M.Stored = 1 And SenderUniqueId <> " + _workspaceManager.LocalPeerUniqueId().ToString());			
			foreach (MessageEntity m in msgs)
			{
				MessageEntity message = new MessageEntity(m);
				_messageEventHandlers(message, EventType.MessageStored);
			}
					
			LoadPendingMessages();
		}

		private void OnPeerChange(Peer peer)
		{
			// When a peer goes offline inform the storestore of any messages we're waiting to send
			if (_workspaceManager.IsOnline() == true && _pendingSendLists.ContainsKey(peer.UniqueId) && peer.Online == 0)
			{
				// Pass the peers to be stored the message to and remove the pending			
				foreach (MessageEntity message in _pendingSendLists[peer.UniqueId])
				{
					// Each message goes to the store handlers with a one-element list holding that
					// peer, and afterwards the peer's whole queue is dropped.
					List<Peer> peerList = new List<Peer>();
					peerList.Add(peer);
					_storeMessageHandler(message, peerList);
				}
				_pendingSendLists.Remove(peer.UniqueId);
			}
		}

		private void OnStoredMessage(System.Xml.XmlElement element)
		{
			UInt64 uniqueId = Utilities.GetXmlAttributeULong(element, "UniqueId");

			MessageEntity entity = new MessageEntity();
			// Only a message not already in the local database is recorded, so a repeat
			// notification for a known id does nothing.
			if( entity.Retrieve( uniqueId) == false)
			{
				entity.SenderUniqueId = Utilities.GetXmlAttributeULong(element, "Sender");

				// Add each recipient
				List<UInt64> recipients;
				// The Recipients attribute is parsed into a list of peer ids, and each one is
				// added as a recipient of the stored record.
				Utilities.ToUIDVector(out recipients, element.GetAttribute("Recipients"), 16);
				foreach (UInt64 uid in recipients)
				{
					entity.AddRecipient(uid);
				}				
				
				entity.Stored = true;
				// The record is saved under the id carried in the notification, flagged Stored,
				// and then announced with MessageStored.
				entity.Save(uniqueId);

				_messageEventHandlers(entity, EventType.MessageStored);
			}
		}

		private void OnServerSentMessage(System.Xml.XmlElement element)
		{
			UInt64 messageUniqueId = Utilities.GetXmlAttributeULong(element, "UniqueId");
			UInt64 recipientUniqueId = Utilities.GetXmlAttributeULong(element, "Recipient");
			
			MessageRecipientEntity recipient = new MessageRecipientEntity();
			// The recipient row is marked sent with the server's SendDate only if the row exists.
			// The GUI notice below is raised independently, whenever both the message and the peer
			// can be found.
			if (recipient.Retrieve(messageUniqueId, recipientUniqueId))
			{
				recipient.SendDate = element.GetAttribute("SendDate");
				recipient.SentFlag = true;
				recipient.Save();
			}
			MessageEntity message = new MessageEntity();
			Peer peer;
			if (message.Retrieve(messageUniqueId) && _workspaceManager.GetPeer(out peer, recipientUniqueId))
			{
				OnMessageSent(message, peer);
			}
		}

		private void RegisterProtocol()
		{
			// Connections announced under protocol consumer 40 are routed to
			// OnReceiveMessageConnection.
			_connectionManager.RegisterProtocolConsumer(40, new Connection.ConnectionEventHandler(OnReceiveMessageConnection));
		}
	}
}
