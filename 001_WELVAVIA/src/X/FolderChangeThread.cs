/*
 * Watches one folder through a macOS FSEvents stream at file-level detail and turns each batch of
 * raw events into FileSystemEventArgs or RenamedEventArgs for the handler given at construction.
 * Run first records the folder in a static list shared by every instance, so a second thread for
 * the same path returns at once. Unless external file events are used with an event manager, Run
 * schedules the stream on the main run loop, blocks on the stop event, and then tears the stream
 * down and unregisters the folder. Batches are handled under a static lock. Paired rename events
 * become one rename, while a lone rename is mapped to a create, change or delete.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using WELVAVIA.Mac;
using Foundation;
using CoreServices;
using WELVAVIA.Framework;
using DataDb;

namespace WELVAVIA.X
{
	public class FolderChangeThread : CThread
	{
		/// <summary>
		/// Maps a rename event that has no partner onto a plain change type.
		/// </summary>
		private enum RenameTransformOperation
		{
			None = 0,
			Added,
			Modified,
			Deleted
		}

		#region Attributes

		/// <summary>
		/// Static, so it is shared across instances and stops one path from being watched by two
		/// threads.
		/// </summary>
		private static List<string>	_watchedFolders = new List<string> ();
		private string				_folder;
		private ulong				_teamUniqueId;
		private FolderChangeHandler	_processChangeHandler;
		private bool				_useExternalFileEvents;
		private EventManager		_eventManager;
		private FSEventStream		_eventStream;

		/// <summary>
		/// Static, so the event batches of all instances are handled one at a time.
		/// </summary>
		private static object		_lockChangedEvents = new object ();
		private int					_groupId;

		#endregion

		#region Constructor & Destructor + Init

		public FolderChangeThread (string folder, FolderChangeHandler handler, ManualResetEvent stopEvent, ulong teamUniqueId = 0, EventManager eventManager = null, bool useExternalFileEvents = false)
		{
			_folder = folder;
			_processChangeHandler = handler;
			_stopEvent = stopEvent;
			_teamUniqueId = teamUniqueId;
			_eventManager = eventManager;
			_useExternalFileEvents = useExternalFileEvents;
		}

		#endregion

		/// <summary>
		/// Thread: watch folder changes (local files as well as synced ones).
		/// If this thread receives notification of changed files, it asks
		/// for further processing.
		/// </summary>
		/// <returns>Always 0.</returns>
		public override int Run()
		{
			if (_watchedFolders.Contains (_folder))
			{
				Logger.Add ("Folder is already watched. Ignore watching path: " + _folder);
				return 0;
			}

			_watchedFolders.Add (_folder);

			// With external events and an event manager, no stream is created and Run returns at
			// once, with the folder still in the watched list.
			if (!_useExternalFileEvents || _eventManager == null)
			{
				// FSEvents gathers changes for this long before it delivers them as one batch.
				var latency = TimeSpan.FromSeconds (1.0);

				Logger.Add (string.Format ("Creating new FSEventStream: latency={0} second(s), path={1}", latency.TotalSeconds, _folder));
				_eventStream = new FSEventStream (new [] { _folder }, latency, FSEventStreamCreateFlags.FileEvents);
				_eventStream.Events += OnFSEventStreamEvents;
				// Callbacks run on the main run loop, not on this thread, which only waits.
				_eventStream.ScheduleWithRunLoop (NSRunLoop.Main);
				_eventStream.Start ();
				
				// Blocks until the owner signals the stop event.
				_stopEvent.WaitOne ();

				// The callback is detached before the stream is stopped and invalidated, so
				// teardown makes no handler calls.
				_eventStream.Events -= OnFSEventStreamEvents;
				_eventStream.Stop ();
				_eventStream.Invalidate ();

				_watchedFolders.Remove (_folder);

				Logger.Add (string.Format ("Removed FSEventStream: path={0}", _folder));
			}

			return 0;
		}

		private void OnFSEventStreamEvents (object sender, FSEventStreamEventsArgs e)
		{
			lock (_lockChangedEvents)
			{
				_groupId++;

				for (var ii = 0; ii < e.Events.Length; ii++)
				{
					var fsEvent = e.Events [ii];

					// Created, modified and removed flags are checked first, so an event that also
					// carries the renamed flag is treated as a content change.
					if ((fsEvent.Flags & (FSEventStreamEventFlags.ItemCreated | FSEventStreamEventFlags.ItemModified | FSEventStreamEventFlags.ItemRemoved)) != 0)
					{
						// ContentsChanged
						var args = GetFileSystemEventArgs (fsEvent);
						if (args != null)
						{
							_processChangeHandler (args, Utilities.UInt64UtcNow (), null);
						}
					}
					else if ((fsEvent.Flags & FSEventStreamEventFlags.ItemRenamed) != 0)
					{
						// FSEvents reports a rename as two renamed events. For example, [renamed
						// a.txt, renamed b.txt] where b.txt exists becomes one rename from a.txt
						// to b.txt, and ii++ skips the second event.
						var hasNext = false;
						if ((ii + 1) < e.Events.Length)
						{
							if ((e.Events [ii + 1].Flags & FSEventStreamEventFlags.ItemRenamed) != 0)
							{
								if (Utilities.DoesFileObjectExist (e.Events [ii + 1].Path))
								{
									hasNext = true;
								}
							}
						}
						
						if (hasNext)
						{
							var renameArgs = GetRenamedEventArgs (e.Events [ii], e.Events [ii + 1]);
							if (renameArgs != null)
							{
								_processChangeHandler (null, Utilities.UInt64UtcNow (), renameArgs);
							}
							ii++;
						}
						else
						{
							// A lone rename counts as Deleted if the path is gone, Modified if it
							// still exists and is shared, and Added otherwise.
							var transform = RenameTransformOperation.None;
							if (!Utilities.DoesFileObjectExist (fsEvent.Path))
							{
								transform = RenameTransformOperation.Deleted;
							}
							else if (AppManager.Instance.P2PProcessor.IsFileOrFolderShared (fsEvent.Path))
							{
								transform = RenameTransformOperation.Modified;
							}
							else
							{
								transform = RenameTransformOperation.Added;
							}

							var args = GetFileSystemEventArgs (fsEvent, transform);
							if (args != null)
							{
								_processChangeHandler (args, Utilities.UInt64UtcNow (), null);
							}
						}
					}
				}
			}
		}

		private FileSystemEventArgs GetFileSystemEventArgs (FSEvent e, RenameTransformOperation renameTransform = RenameTransformOperation.None)
		{
			// Stays All only when no flag or transform below matches.
			var changeType = WatcherChangeTypes.All;
			DirectoryInfo dirInfo = null;
			if ((e.Flags & FSEventStreamEventFlags.ItemIsDir) != 0)
			{
				dirInfo = new DirectoryInfo (e.Path);
			}

			// The checks run in order, so created wins over modified and modified wins over
			// removed. For example, created|removed gives Created.
			if ((e.Flags & FSEventStreamEventFlags.ItemCreated) != 0 || renameTransform == RenameTransformOperation.Added)
			{
				changeType = WatcherChangeTypes.Created;
			}
			else if ((e.Flags & FSEventStreamEventFlags.ItemModified) != 0 || renameTransform == RenameTransformOperation.Modified)
			{
				changeType = WatcherChangeTypes.Changed;
			}
			else if ((e.Flags & FSEventStreamEventFlags.ItemRemoved) != 0 || renameTransform == RenameTransformOperation.Deleted)
			{
				changeType = WatcherChangeTypes.Deleted;
			}

			// Events with neither the file flag nor the dir flag return null, and the caller skips
			// them.
			if ((e.Flags & FSEventStreamEventFlags.ItemIsFile) != 0)
			{
				return new FileSystemEventArgs(changeType, Path.GetDirectoryName (e.Path), Path.GetFileName (e.Path));
			}
			else if ((e.Flags & FSEventStreamEventFlags.ItemIsDir) != 0)
			{
				return new FileSystemEventArgs(changeType, dirInfo.Parent.FullName, dirInfo.Name);
			}

			return null;
		}

		private RenamedEventArgs GetRenamedEventArgs (FSEvent oldItem, FSEvent newItem)
		{
			// The kind is taken from the old item's flags. The full old and new paths are passed
			// as the names.
			if ((oldItem.Flags & FSEventStreamEventFlags.ItemIsFile) != 0)
			{
				return new RenamedEventArgs (WatcherChangeTypes.Renamed, Path.GetDirectoryName (newItem.Path), newItem.Path, oldItem.Path);
			}
			else if ((oldItem.Flags & FSEventStreamEventFlags.ItemIsDir) != 0)
			{
				var oldDirInfo = new DirectoryInfo (oldItem.Path);
				return new RenamedEventArgs (WatcherChangeTypes.Renamed, oldDirInfo.Parent.FullName, newItem.Path, oldItem.Path);
			}

			return null;
		}
	}
}
