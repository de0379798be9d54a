/*
 * Declares plain data carriers with public fields and no behaviour, one subclass per kind of GUI
 * notification. Each subclass adds only the payload its event needs. FolderEvent,
 * LocalPeerDeletedEvent and ListeningPortChangedEvent add nothing, so for them the Event value is
 * the whole message.
 */
namespace WELVAVIA.X
{
	/// <summary>
	/// The items the worker threads queue in GuiWorkerComm.ToGuiCommands for the NotifyThread;
	/// Event tells which class an item is.
	/// </summary>
	public class BaseEventType
	{
		/// <summary>
		/// No constructor sets this field. Whoever creates an item must set it to match the item's
		/// class, since nothing here ties the two together.
		/// </summary>
		public EventType Event;
	}

	public class ActiveTransferEvent : BaseEventType
	{
		public ActiveFileTransfer ActiveTransfer;
	}

	public class TeamEvent : BaseEventType
	{
		public ulong TeamUniqueId;
		public TeamEntity TeamEntity;
		public string Name;
		public string SharePath;
	}

	public class PeerEvent : BaseEventType
	{
		public ulong PeerUniqueId;
		public ulong TeamUniqueId;
		public PeerEntity PeerEntity;
		public TeamEntity TeamEntity;
		public byte CanConnectTo;
		public sbyte Status;
		public int Online;
		public string PublicIp;
		public string PrivateIp1;
		public string PrivateIp2;
		public string PrivateIp3;
		public string Email;
		public string Name;
		public string Device;
	}

	public class InvitationEvent : BaseEventType
	{
		public Invitation Invitation;
		public string Team;
		public string User;
	}

	public class InvitationRejectedEvent : BaseEventType
	{
		public string Email;
		public ulong TeamUniqueId;
	}

	public class InvitationDeletedEvent : BaseEventType
	{
		public ulong TeamUniqueId;
	}

	public class EmailConfirmedEvent : BaseEventType
	{
		public string Email;
	}

	public class ConnectedStateEvent : BaseEventType
	{
		public bool Connected;
	}

	public class MessageSentEvent : BaseEventType
	{
		public MessageEntity Message;
		/// <summary>
		/// MessageSender marks each recipient peer's delivery separately, so a single message can
		/// go out more than once; this id names the peer of one delivery.
		/// </summary>
		public ulong PeerUniqueId;
	}

	public class MessageReceivedEvent : BaseEventType
	{
		public MessageEntity Message;
	}

	public class ProblemFileEvent : BaseEventType
	{
		public ProblemFileEntity ProblemEntity;
	}

	public class FileSystemEvent : BaseEventType
	{
		public ModifiedItem Item;
	}

	public class FolderEvent : BaseEventType
	{
	}

	public class FileSyncStatusEvent : BaseEventType
	{
		public ulong Timestamp;
		public int MessageType;
	}

	public class LocalPeerDeletedEvent : BaseEventType
	{
	}

	public class ListeningPortChangedEvent : BaseEventType
	{
	}

	/// <summary>
	/// A change to a file of a team that the user had no right to make.
	/// </summary>
	public class IllegalFileChangeEvent : BaseEventType
	{
		public ulong TeamUniqueId;
		public string FileName;
		public FileOperation Operation;
	}

	/// <summary>
	/// This class and NetworkSizeExceededEvent reuse the team, file name and operation fields. A
	/// type test for IllegalFileChangeEvent also matches both of them.
	/// </summary>
	public class NetworkSizeWarningEvent : IllegalFileChangeEvent
	{
	}

	public class NetworkSizeExceededEvent : IllegalFileChangeEvent
	{
	}
}
