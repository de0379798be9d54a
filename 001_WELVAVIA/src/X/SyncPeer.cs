using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
	public class SyncPeer
	{
		public class AskedForFile
		{
			public ulong UniqueId;
			public DateTime Time;
			public bool HasConfirmed;
			public bool DoesNotHaveConfirmed;
		}

		public const int MaxConnectionsPerPeer = 3;

		private Peer _peer;
		private bool _connected;
		private Dictionary<ulong, AskedForFile> _askedForFiles;
		private int _connectionCount;
		
		public Peer Peer
		{
			get { return _peer; }
		}
		
		public Dictionary<ulong, AskedForFile> AskedForFiles
		{
			get { return _askedForFiles; }
		}

		public int GetConnectionCount()
		{
			return _connectionCount;
		}

		public void IncrementConnectionCount()
		{
			System.Threading.Interlocked.Increment(ref _connectionCount);
			SetConnected(true);
		}
		
		public void DecrementConnectionCount()
		{
			int count = System.Threading.Interlocked.Decrement(ref _connectionCount);
			// Clamped at zero so an extra decrement cannot leave a negative count that would stop
			// the next increment from reaching one.
			if (count <= 0)
			{
				_connectionCount = 0;
				SetConnected(false);
			}
		}

		public SyncPeer(Peer peer)
		{
			_connected = false;
			_peer = peer;
			_askedForFiles = new Dictionary<ulong, AskedForFile>();
		}

		~SyncPeer()
		{
		}

		public void FileWasAsked(ulong fileId)
		{
			// Re-asking replaces the whole entry, which resets the time and clears any earlier
			// has/does-not-have confirmation.
			AskedForFile file = new AskedForFile();
			file.UniqueId = fileId;
			file.Time = System.DateTime.Now;
			file.DoesNotHaveConfirmed = false;
			file.HasConfirmed = false;
			_askedForFiles[fileId] = file;
		}

		public bool WasFileAsked(ulong fileId)
		{
			bool found = false;

			if( _askedForFiles.ContainsKey(fileId) == true)
			{
				// Don't keep asking for a period of time, unless permentantly forgetting a file
				if (_askedForFiles[fileId].Time.AddSeconds(120) > System.DateTime.Now)
				{				
					found = true;
				}
				else
				{
					_askedForFiles.Remove(fileId);
				}
			}
			return found;
		}

		/// <summary>
		/// The checks run cheapest first; any file id of zero, unseen peer, local peer or peer
		/// outside the team gives false before the asked list is consulted.
		/// </summary>
		public bool ShouldAskForFile(ulong fileId, ulong teamUniqueId, int timeForForget)
		{
			// Should call with files that are not in progress.
			if (fileId == 0)
			{
				return false;
			}

			// Only ask a peer if they have been seen (online != 0)
			if (_peer.Online == 0)			
			{
				return false;				
			}

			// Don't ask our local peer for files
			if (_peer.IsLocalPeer() == true)
			{
				return false;
			}
						
			if (!_peer.IsOnTeam(teamUniqueId))
			{
				return false;
			}
			
			// This means the peer should've got this file, they just haven't told us about it yet
			if (DoesPeerMaybeHaveFile(fileId))
			{
				return true;
			}

			if (_askedForFiles.ContainsKey(fileId))
			{
				// If we asked for it and haven't been told they have it, ask again once the forget time has passed
				if (_askedForFiles[fileId].Time.AddSeconds(timeForForget) < System.DateTime.Now)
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
			if( _askedForFiles.ContainsKey(fileId))
			{
				_askedForFiles[fileId].HasConfirmed = true;
				_askedForFiles[fileId].DoesNotHaveConfirmed = false;
			}
		}
		
		public void PeerDoesNotHaveFile(ulong fileId)
		{
			if( _askedForFiles.ContainsKey(fileId))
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
			if (_askedForFiles.ContainsKey(fileId) && _askedForFiles[fileId].HasConfirmed)
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// True when nothing is recorded: an unknown file is treated as one the peer may have.
		/// </summary>
		public bool DoesPeerMaybeHaveFile(ulong fileId)
		{						
			if (_askedForFiles.ContainsKey(fileId))
			{
				// If we are permentantly forgetting this file just return false
				if( _askedForFiles[fileId].DoesNotHaveConfirmed)
				{
					return false;
				}
				// If someone has this file already there is no need to keep asking
				if( _askedForFiles[fileId].HasConfirmed)
				{
					return false;
				}
			}
			return true;
		}
				
		public void RemoveFile(ulong fileUniqueId)
		{
			_askedForFiles.Remove(fileUniqueId);			
		}
				
		/// <summary>
		/// Keys are gathered first and removed afterwards because a Dictionary cannot be changed
		/// while it is being enumerated.
		/// </summary>
		public void RemoveOldAskedForFiles(int timeForForget)
		{
			DateTime now = DateTime.Now;
			var removeList = new List<ulong>();
			foreach (var asked in _askedForFiles)
			{
				AskedForFile file = asked.Value;
				if( file != null)
				{
					// An entry exactly timeForForget seconds old is kept; only strictly older ones
					// go.
					if( file.Time < now.AddSeconds(-timeForForget))
					{
						removeList.Add(asked.Key);
					}
				}
			}
			
			foreach(ulong uniqueId in removeList)
			{
				_askedForFiles.Remove(uniqueId);							
			}
		}

		/// <summary>
		/// Returns true on the first file worth fetching, so the cleanup at the end only runs when
		/// the whole map was scanned without a match.
		/// </summary>
		public bool ShouldConnect(ref FileSyncMap filesNeedingSync)
		{
			if( _peer.IsLocalPeer() == true)
			{
				return false;
			}

			// Don't connect to peers that are not online
			if( _peer.Online == 0)
			{
				return false;
			}

			// The cap only applies while marked connected; the connection count alone does not
			// block a connect.
			if( _connected == true && _connectionCount >= MaxConnectionsPerPeer)
			{
				return false;
			}

			// A peer connecting to us that we can't connect to so we will want to proxy
			if( _peer.CanConnectTo == Peer.PeerConnectionType.DC_CANT_CONNECT)
			{
				// Peers we cannot reach directly are decided by the proxy rules instead, which
				// skip stored and multi-proxy files.
				return ShouldProxyConnect(ref filesNeedingSync);
			}

			List<File> filesToErase = new List<File>();

			foreach (File file in filesNeedingSync)
			{
				// Invalid or already handled files are collected and removed after the loop, since
				// removing during the foreach would break the enumeration.
				if (file.UniqueId == 0 || file.SyncStatus == FileSyncStatus.InSync || file.SyncStatus == FileSyncStatus.SyncInProgress)
				{
					if (file.UniqueId == 0)
					{
						Logger.Add("Peer.ShouldConnect: File found in _filesNeedingSync with no uniqueid", true, false);
					}
					else if (file.SyncStatus == FileSyncStatus.InSync)
					{
						Logger.Add("Peer.ShouldConnect: File found in _filesNeedingSync that is not sync_required, status = " + file.SyncStatus.ToString(), true, false);
					}
					filesToErase.Add(file);

					continue;
				}

				if (_peer.IsOnTeam(file.TeamUniqueId))
				{						
					DateTime now = DateTime.Now;
					AskedForFile asked = null;
					if( _askedForFiles.ContainsKey(file.UniqueId))
					{
						asked = _askedForFiles[file.UniqueId];
					}
					// This file was asked at some point (and not recently if permentantly forgetting it)					
					if( asked != null)
					{
						// If we haven't asked more recently than the forget amount of time then we always ask
						if( asked.Time.AddSeconds(120) < now)
						{
							if( asked.HasConfirmed == true)
							{
								return true;
							}
							else
							{
								if( asked.DoesNotHaveConfirmed == true)
								{
									continue; // Try another file
								}
								else
								{
									return true;
								}
							}							
						}
						else
						{
							if( asked.HasConfirmed == true)
							{
								return true;
							}
							else
							{
								// Forgetting permentantly or temp don't ask again
								continue;
							}
						}
					}
					else
					{
						return true;
					}
				}
			}

			// Erase the files we didn't need if any
			foreach (File file in filesToErase)
			{
				filesNeedingSync.Remove(file);					
			}

			return false;
		}

		/// <summary>
		/// Unlike ShouldConnect there is no online check and no time window: any unconfirmed or
		/// confirmed-have entry is enough to connect.
		/// </summary>
		public bool ShouldProxyConnect(ref FileSyncMap filesNeedingSync)
		{
			if (_peer.IsLocalPeer() == true)
			{
				return false;
			}

			if (_connected == true && _connectionCount >= MaxConnectionsPerPeer)
			{
				return false;
			}

			List<File> filesToErase = new List<File>();

			foreach (File file in filesNeedingSync)
			{
				if (file.UniqueId == 0 || file.SyncStatus == FileSyncStatus.InSync || file.SyncStatus == FileSyncStatus.SyncInProgress)
				{
					if (file.UniqueId == 0)
					{
						Logger.Add("Peer.ShouldConnect: File found in _filesNeedingSync with no uniqueid", true, false);
					}
					else if (file.SyncStatus == FileSyncStatus.InSync)
					{
						Logger.Add("Peer.ShouldConnect: File found in _filesNeedingSync that is not sync_required, status = " + file.SyncStatus.ToString(), true, false);
					}

					filesToErase.Add(file);
					continue;
				}
				
				// Stored and multi-proxy files are never a reason to open a proxy connection.
				if (file.Stored == false && file.MultiProxy == false && _peer.IsOnTeam(file.TeamUniqueId))
				{
					AskedForFile asked = null;
					if( _askedForFiles.ContainsKey(file.UniqueId))
					{
						asked = _askedForFiles[file.UniqueId];
					}
					// This file was asked at some point (and not recently if permentantly forgetting it)					
					if (asked != null)
					{
						if (asked.HasConfirmed == true)
						{
							return true;
						}
						else
						{
							if (asked.DoesNotHaveConfirmed == true)
							{
								continue; // Try another file
							}
							else
							{
								return true;
							}
						}
					}
					else
					{
						return true;
					}							
				}
			}

			// Erase the files we didn't need if any
			foreach (File file in filesToErase)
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
