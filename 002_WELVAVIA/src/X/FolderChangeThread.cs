/*
 * Watches a folder tree for file and directory changes on its own thread and passes each event,
 * stamped with the current UTC time, to a handler the caller supplies. Run first claims the folder
 * in a list shared by every instance, so the same path is not watched twice. It then sets up a
 * FileSystemWatcher over all subdirectories and blocks until the stop event is signalled, after
 * which it disables the watcher and releases the folder. Changes, creations and deletions reach
 * the handler as its first argument, and renames as its third, with the other argument null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace WELVAVIA.X
{
	public class FolderChangeThread : CThread
	{
		private string _folder;
		private ulong _teamUniqueId;
		private FolderChangeHandler _processChangeHandler;
		private bool _useExternalFileEvents;
		private EventManager _eventManager;
		
		public FolderChangeThread(string folder, FolderChangeHandler handler, ManualResetEvent stopEvent, ulong teamUniqueId = 0, EventManager eventManager = null, bool useExternalFileEvents = false)
		{
			_folder = folder;
			_processChangeHandler = handler;
			_stopEvent = stopEvent;
			_teamUniqueId = teamUniqueId;
			_eventManager = eventManager;
			_useExternalFileEvents = useExternalFileEvents;
		}	// CTOR
		
		~FolderChangeThread()
		{
		}	// DTOR
		
		/// <summary>
		/// Returns 0 both when the folder is already claimed by another instance and after a normal
		/// stop.
		/// </summary>
		public override int Run()
		{			
			// The check and the add happen under one lock, so two threads started on the same path
			// cannot both pass the check.
			lock (_watchedFolders)
			{
				if (_watchedFolders.Contains(_folder))
				{
					Logger.Add("Folder is already watched. Ignore watching path: " + _folder, false);
					return 0;
				}
				
				_watchedFolders.Add(_folder);
			}
			if (_useExternalFileEvents && _eventManager != null)
			{
			}
			else
			{
				FileSystemWatcher fsw = new FileSystemWatcher();
				fsw.Path = _folder;
				fsw.Filter = "*.*";
				fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.LastWrite;
				fsw.IncludeSubdirectories = true;
				fsw.Changed += new FileSystemEventHandler(OnChanged);
				fsw.Created += new FileSystemEventHandler(OnChanged);
				fsw.Deleted += new FileSystemEventHandler(OnChanged);
				fsw.Renamed += new RenamedEventHandler(OnRenamed);
				fsw.EnableRaisingEvents = true;
				// The watcher raises its events on other threads while this one waits, so the
				// handler may be called concurrently.
				_stopEvent.WaitOne();
				fsw.EnableRaisingEvents = false;
				lock (_watchedFolders)
					_watchedFolders.Remove(_folder);
				Logger.Add(string.Format("Removed FileSystemWatcher: path={0}", _folder), false);
			}
			
			return 0;
		}	// Run

		private void OnChanged(object sender, FileSystemEventArgs e)
		{
			_processChangeHandler(e, Utilities.UInt64UtcNow(), null);
		}	// OnChanged
		
		private void OnRenamed(object sender, RenamedEventArgs e)
		{
			_processChangeHandler(null, Utilities.UInt64UtcNow(), e);
		}	// OnRenamed

		/// <summary>
		/// Shared by every instance and accessed under a lock on itself. Comparison is exact and
		/// case-sensitive.
		/// </summary>
		private static List<string> _watchedFolders = new List<string>();
	}	// FolderChangeThread
}
