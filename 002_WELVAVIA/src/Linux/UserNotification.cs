namespace WELVAVIA.Linux
{
	/// <summary>
	/// An entry of the GUICache queue that the UI timer of MainClass takes one by one: either an
	/// action for the UI to carry out or a message to show.
	/// </summary>
	public class UserNotification
	{
		public enum ActionType
		{
			ShowInfo,
			JoinNetworkIntegrated,
			StartSyncAdmin,
			ShowLicense,
			ShowDetail,
			CloseOLConflictDialog,
			CloseOLConflictMessage,
			ShowScriptExecution,
			ShowOLConflictDialog,
			ActivateOLConflictDialog,
			CloseApp,
			ShowStartAssistant,
			ConnectionChanged,
			SyncPaused,
			ShowFSConflictList,
			ShowFSConflictDialog,
			ShowHelp,
			RefreshDownloadStatus,
			CloseMessageDialog,
			UnpermittedFSActions,
			UnpermittedOLActions
		}

		public enum MessageType
		{
			ShowInfo,
			ShowNewNetwork,
			ShowCustomError
		}

		public enum NotificationButtons
		{
			OK,
			AcceptCancel,
			ReportProblemClose
		}

		public UserNotification(ActionType action)
			: this(action, NotificationButtons.OK, MessageType.ShowInfo, string.Empty, string.Empty)
		{
		}

		public UserNotification(ActionType action, NotificationButtons buttons, string customParameter1, string customParameter2)
			: this(action, buttons, MessageType.ShowInfo, customParameter1, customParameter2)
		{
		}

		/// <summary>
		/// An action that refers to the message of the given type and custom parameters, as
		/// CloseMessageDialog does.
		/// </summary>
		public UserNotification(ActionType action, NotificationButtons buttons, MessageType type, string customParameter1, string customParameter2)
		{
			Action = action;
			Buttons = buttons;
			MsgType = type;
			Message = string.Empty;
			CustomParameter1 = customParameter1;
			CustomParameter2 = customParameter2;
		}

		/// <summary>
		/// A message for the user. A new network invitation is carried out as
		/// JoinNetworkIntegrated, every other message as ShowInfo.
		/// </summary>
		public UserNotification(string message, NotificationButtons buttons, MessageType type, bool timerEnabled, int timeVisible,
		                        Gdk.Color msgColor, string customParameter1, string customParameter2, bool modal, bool topMost)
			: this(type == MessageType.ShowNewNetwork ? ActionType.JoinNetworkIntegrated : ActionType.ShowInfo, buttons, type, customParameter1, customParameter2)
		{
			Message = message;
			TimerEnabled = timerEnabled;
			TimeVisible = timeVisible;
			MsgColor = msgColor;
			Modal = modal;
			TopMost = topMost;
		}

		public ActionType Action { get; private set; }
		public NotificationButtons Buttons { get; private set; }
		public MessageType MsgType { get; private set; }
		public string Message { get; private set; }
		public string CustomParameter1 { get; private set; }
		public string CustomParameter2 { get; private set; }

		/// <summary>
		/// Whether the message closes by itself after TimeVisible.
		/// </summary>
		public bool TimerEnabled { get; private set; }
		public int TimeVisible { get; private set; }
		public Gdk.Color MsgColor { get; private set; }
		public bool Modal { get; private set; }
		public bool TopMost { get; private set; }
	}
}
