/*
 * Holds static references to the icon, workspace, event and file-sync managers, plus an XML-update
 * flag, all set by Init. Instances carry no state.
 */
namespace WELVAVIA.X
{
	//
	//===========================================================================================
	//	Class
	//===========================================================================================
	//
	public class ShellServer
	{
		public ShellServer()
		{
		}	// ShellServer
				
		
		/// <summary>
		/// Each call overwrites all five fields. It must run before any code reads them, because
		/// until then they are null or false.
		/// </summary>
		public static void Init(IconManager iconManager, WorkspaceManager workspaceManager, EventManager eventManager, FileSyncManager fileSyncManager, bool updateXmlFiles)
		{
			_iconManager = iconManager;
			_workspaceManager = workspaceManager;
			_eventManager = eventManager;
			_fsFileSyncManager = fileSyncManager;
			_updateXmlFiles = updateXmlFiles;
		}	// Init
		
		private static IconManager _iconManager;
		private static WorkspaceManager _workspaceManager;
		private static EventManager _eventManager;
		private static FileSyncManager _fsFileSyncManager;
		private static bool _updateXmlFiles;
	}	// ShellServer
}
