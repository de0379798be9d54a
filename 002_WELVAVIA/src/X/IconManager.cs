using System.Collections.Generic;

namespace WELVAVIA.X
{
	/// <summary>
	/// Keeps the read/unread state of the teams: a team is unread while any of its files is.
	/// The shell icon overlays of other platforms have no counterpart on Linux.
	/// </summary>
	public class IconManager
	{
		private EventManager _eventManager;
		private FileManager _fileManager;
		private WorkspaceManager _workspaceManager;
		private ConnectionManager _connectionManager;

		public IconManager(EventManager eventManager, FileManager fileManager, WorkspaceManager workspaceManager, ConnectionManager connectionManager)
		{
			_eventManager = eventManager;
			_fileManager = fileManager;
			_workspaceManager = workspaceManager;
			_connectionManager = connectionManager;
		}

		/// <summary>
		/// Gives every team the unread files that data.db holds for it.
		/// </summary>
		public void Init()
		{
			Dictionary<ulong, Team> teams;
			_workspaceManager.GetAllTeams(out teams);
			foreach (Team team in teams.Values)
			{
				List<File> files;
				_fileManager.GetFilesForTeam(out files, team.UniqueId, false);
				foreach (File f in files)
				{
					if (f.Unread)
					{
						team.FileIsUnread(f.UniqueId);
					}
				}
			}
		}

		/// <summary>
		/// Marks every file of the team read or unread; File.Save passes the change on to the team.
		/// </summary>
		public void ChangeUnreadStatus(Team team, bool unread)
		{
			List<File> files;
			_fileManager.GetFilesForTeam(out files, team.UniqueId, false);
			foreach (File f in files)
			{
				if (f.Unread != unread)
				{
					f.Unread = unread;
					f.Save();
				}
			}
		}
	}
}
