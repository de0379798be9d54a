using System.Net.Sockets;

namespace WELVAVIA
{
	namespace X
	{
		/// <summary>
		/// Interfaces as a command line WELVAVIA interface
		/// </summary>
		public class ShellServer
		{
			/// <summary>
			/// Initializes reference pointers to worker data and configuration settings
			/// </summary>
			public static void Init(IconManager iconManager, WorkspaceManager workspaceManager, EventManager eventManager, 
			                        FileSyncManager fileSyncManager, bool updateXmlFiles)
			{
				_iconManager = iconManager;
				_workspaceManager = workspaceManager;
				_eventManager = eventManager;
				_fsFileSyncManager = fileSyncManager;
				_updateXmlFiles = updateXmlFiles;
			}

			static IconManager _iconManager;
			static WorkspaceManager _workspaceManager;
			static EventManager _eventManager;
			static FileSyncManager _fsFileSyncManager;
			static bool _updateXmlFiles;
		}
	}
}
