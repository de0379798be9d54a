/*
 * Tracks, for one remote peer, which files were asked of it and when, and whether it answered that
 * it has or lacks each one. The ask helpers apply time windows to these records to decide whether
 * to ask again. ShouldConnect and ShouldProxyConnect scan a FileSyncMap to decide whether opening
 * a connection is worthwhile, pruning entries that need no sync. Times use local DateTime.Now, and
 * _connected, set from outside through SetConnected, blocks connect decisions while true.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace WELVAVIA.X
{
	public class SyncPeer
	{
		/// <summary>
		/// One request record; the setters below keep HasConfirmed and DoesNotHaveConfirmed from
		/// both being true.
		/// </summary>
		public class AskedForFile
		{
			public ulong UniqueId;
			public DateTime Time;
			public bool HasConfirmed;
			public bool DoesNotHaveConfirmed;
		}

		private Peer _peer = null;
		private bool _connected = false;
		private Dictionary<ulong, AskedForFile> _askedForFiles = null;

		public SyncPeer(Peer peer)
		{
			_connected = false;

			_peer = peer;
			_askedForFiles = new Dictionary<ulong, AskedForFile>();
		}

		public Peer Peer
		{
			get { return _peer; }
		}

		public Dictionary<ulong, AskedForFile> AskedForFiles
		{
			get { return _askedForFiles; }
		}

		~SyncPeer()
		{
		}

		public void FileWasAsked(ulong fileId)
		{
			// Asking again replaces the record, restarting its time and clearing both answers.
			AskedForFile file = new AskedForFile();
			file.UniqueId = fileId;
			file.Time = DateTime.Now;
			file.DoesNotHaveConfirmed = false;
			file.HasConfirmed = false;
			_askedForFiles[fileId] = file;
		}

		public bool WasFileAsked(ulong fileId)
		{
			if (_askedForFiles.ContainsKey(fileId))
			{
				// Fixed 120-second window: asked at 10:00:00, a check at 10:01:59 returns true,
				// while one at 10:02:01 removes the record and returns false.
				if (_askedForFiles[fileId].Time.AddSeconds(120) > DateTime.Now)
				{
					return true;		// We asked for the file recently...
				}
				_askedForFiles.Remove(fileId);
			}
			return false;
		}

		public bool ShouldAskForFile(ulong fileId, ulong teamUniqueId, int timeForForget)
		{
			// Id 0, an offline peer, the local peer, or a peer not on the team is never asked.
			if (fileId == 0) return false;
			if (_peer.Online == 0) return false;
			if (_peer.IsLocalPeer()) return false;
			if (!_peer.IsOnTeam(teamUniqueId)) return false;

			// With no record, or one still awaiting an answer, asking is allowed, so an unanswered
			// request does not block asking again.
			if (DoesPeerMaybeHaveFile(fileId)) return true;
			else
			if (_askedForFiles.ContainsKey(fileId))
			{
				// Only answered records get here; they block re-asking until timeForForget seconds
				// pass, then are dropped.
				if (_askedForFiles[fileId].Time.AddSeconds(timeForForget) < DateTime.Now)
				{
					_askedForFiles.Remove(fileId);
					return true;
				}
				return false;
			}

			return true;
		}

		public void PeerHasFile(ulong fileId)
		{
			// Answers for files never asked about are ignored.
			if (_askedForFiles.ContainsKey(fileId))
			{
				_askedForFiles[fileId].HasConfirmed = true;
				_askedForFiles[fileId].DoesNotHaveConfirmed = false;
			}
		}

		public void PeerDoesNotHaveFile(ulong fileId)
		{
			if (_askedForFiles.ContainsKey(fileId))
			{
				_askedForFiles[fileId].HasConfirmed = false;
				_askedForFiles[fileId].DoesNotHaveConfirmed = true;
			}
		}

		public void ClearFiles()
		{
			_askedForFiles.Clear();
		}

		public bool DoesPeerHaveFile(ulong fileId)
		{
			if (_askedForFiles.ContainsKey(fileId) && _askedForFiles[fileId].HasConfirmed) return true;
			else return false;
		}

		public bool DoesPeerMaybeHaveFile(ulong fileId)
		{
			if (_askedForFiles.ContainsKey(fileId))
			{
				// True only while no answer is recorded, including when there is no record; a
				// confirmed "has" returns false too.
				if (_askedForFiles[fileId].DoesNotHaveConfirmed) return false;
				if (_askedForFiles[fileId].HasConfirmed) return false;
			}

			return true;
		}

		public void RemoveFile(ulong fileUniqueId)
		{
			_askedForFiles.Remove(fileUniqueId);
		}

		public void RemoveOldAskedForFiles(int timeForForget)
		{
			DateTime now = DateTime.Now;
			List<ulong> removeFiles = new List<ulong>();
			// Keys are collected first because removing from a Dictionary during enumeration
			// throws.
			foreach (KeyValuePair<ulong, AskedForFile> pair in _askedForFiles)
			{
				AskedForFile file = pair.Value;
				if (file != null && file.Time < now.AddSeconds(-timeForForget))
				{
					removeFiles.Add(pair.Key);
				}
			}

			foreach (ulong removeFile in removeFiles)
			{
				_askedForFiles.Remove(removeFile);
			}
		}

		public bool ShouldConnect(ref FileSyncMap filesNeedingSync)
		{
			if (_peer.IsLocalPeer()) return false;
			if (_peer.Online == 0) return false;
			if (_connected) return false;
			// A peer marked DC_CANT_CONNECT is judged by the proxy rules instead.
			if (_peer.CanConnectTo == Peer.PeerConnectionType.DC_CANT_CONNECT) return ShouldProxyConnect(ref filesNeedingSync);

			List<File> unnecessaryFiles = new List<File>();
			foreach (File file in filesNeedingSync)
			{
				// Files with no id, or already in sync or syncing, are removed from the map only
				// if the scan ends without an early return.
				if (file.UniqueId == 0 || file.SyncStatus == FileSyncStatus.InSync || file.SyncStatus == FileSyncStatus.SyncInProgress)
				{
					if (file.UniqueId == 0)
						Logger.Add("Peer.ShouldConnect: File found in _filesNeedingSync with no uniqueid", true, false);
					else
					if (file.SyncStatus == FileSyncStatus.InSync)
						Logger.Add("Peer.ShouldConnect: File found in _filesNeedingSync that is not sync_required, status = " + file.SyncStatus, true, false);
					unnecessaryFiles.Add(file);
				}
				else
				if (_peer.IsOnTeam(file.TeamUniqueId))
				{
					DateTime now = DateTime.Now;
					AskedForFile askedForFile = null;
					if (_askedForFiles.ContainsKey(file.UniqueId))
						askedForFile = _askedForFiles[file.UniqueId];
					if (askedForFile != null)
					{
						// No record connects; a record older than 120 seconds connects unless the
						// peer said it lacks the file; a recent record connects only on a
						// confirmed "has".
						if (askedForFile.Time.AddSeconds(120) < now)
						{
							if (askedForFile.HasConfirmed) return true;
							if (askedForFile.DoesNotHaveConfirmed) continue;
							return true;
						}
						else
						{
							if (askedForFile.HasConfirmed) return true;
						}
					}
					else
					{
						return true;
					}
				}
			}

			foreach (File file in unnecessaryFiles)
			{
				filesNeedingSync.Remove(file);
			}

			return false;
		}

		public bool ShouldProxyConnect(ref FileSyncMap filesNeedingSync)
		{
			if (_peer.IsLocalPeer()) return false;
			// Unlike ShouldConnect, the Online flag is not checked here.
			if (_connected) return false;

			List<File> unnecessaryFiles = new List<File>();
			foreach (File file in filesNeedingSync)
			{
				if (file.UniqueId == 0 || file.SyncStatus == FileSyncStatus.InSync || file.SyncStatus == FileSyncStatus.SyncInProgress)
				{
					if (file.UniqueId == 0)
						Logger.Add("Peer.ShouldConnect: File found in _filesNeedingSync with no uniqueid", true, false);
					else
					if (file.SyncStatus == FileSyncStatus.InSync)
						Logger.Add("Peer.ShouldConnect: File found in _filesNeedingSync that is not sync_required, status = " + file.SyncStatus, true, false);
					unnecessaryFiles.Add(file);
				}
				else
				if (!file.Stored && !file.MultiProxy && _peer.IsOnTeam(file.TeamUniqueId))
				{
					AskedForFile askedForFile = null;
					if (_askedForFiles.ContainsKey(file.UniqueId))
						askedForFile = _askedForFiles[file.UniqueId];
					if (askedForFile != null)
					{
						if (askedForFile.HasConfirmed) return true;
						if (!askedForFile.DoesNotHaveConfirmed) return true;
					}
					else
					{
						return true;
					}
				}
			}

			foreach (File file in unnecessaryFiles)
			{
				filesNeedingSync.Remove(file);
			}

			return false;
		}

		public void SetConnected(bool connected)
		{
			_connected = connected;
		}

		public bool Connected()
		{
			return _connected;
		}

		public Peer GetPeer()
		{
			return _peer;
		}
	}
}
