/*
 * Computes MD5 checksums for lists of files on one background thread. RequestChecksums queues a
 * list with its callback and signals an auto-reset event, and the thread then drains the whole
 * queue. Each callback gets its files plus a checksum list in the same order. A manual-reset stop
 * event ends the thread. CheckSum and CheckSumHashTable hold MD5 values and file positions keyed
 * by a weak 64-bit sum, which is checked before any MD5 is compared.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace WELVAVIA.X
{
	public class CheckSum
	{
		public byte[]		Md5 = new byte[16];
		public long			FilePosition;
	}

	class CheckSumHashTable
	{
		Dictionary<ulong, CheckSum> _checkSums;

		public CheckSumHashTable()
		{
			_checkSums = new Dictionary<ulong, CheckSum>();
		}

		~CheckSumHashTable()
		{
		}

		/// <summary>
		/// Returns false at once when cs is absent. Otherwise it hashes the first numBytes of buf
		/// once and returns the first entry, in dictionary order, whose stored MD5 equals that
		/// hash.
		/// </summary>
		public bool FindCheckSum( ulong cs, byte[] buf, int numBytes, out CheckSum hashMatch )
		{
			hashMatch = null;
			byte[] md5 = new byte[ 16 ];
			bool gotMd5 = true;
			if ( !_checkSums.ContainsKey( cs ) )
				return false;

			foreach ( KeyValuePair<ulong, CheckSum> i in _checkSums )
			{
				if ( gotMd5 )
				{
					MD5 hasher = MD5.Create();
					md5 = hasher.ComputeHash( buf, 0, numBytes );
					gotMd5 = false;
				}
				if ( md5.SequenceEqual( i.Value.Md5 ) )
				{
					hashMatch = i.Value;
					return true;
				}
			}

			return false;
		}

		public bool FindWeakCheckSum( ulong cs )
		{
			if ( _checkSums.ContainsKey( cs ) )
				return true;
			return false;
		}

		public void Insert( ulong cs, CheckSum item )
		{
			// A second insert under the same weak sum replaces the earlier entry.
			_checkSums[cs] = item;
		}
	}

	public class ChecksumThread
	{
		public delegate void ChecksumsCompleteCallback( List< File > files, List< string > checksums );
		private Thread							_checksumThread;
		private Events							_events;
		private Queue< Work >					_workQueue;
		private bool							_running;

		public struct Events
		{
			public EventWaitHandle	WaitEvent;	// a work item is available
			public EventWaitHandle	StopEvent;	// stop the thread
		}

		struct Work
		{
			public List< File >				Files;
			public ChecksumsCompleteCallback	Callback;
		}


		public ChecksumThread()
		{
			_workQueue = new Queue< Work >();
			_events.WaitEvent = new EventWaitHandle( false, EventResetMode.AutoReset );
			_events.StopEvent = new EventWaitHandle( false, EventResetMode.ManualReset );
			_checksumThread = new Thread( Start );
			_checksumThread.IsBackground = true;
			_checksumThread.Start();
		}

		~ChecksumThread()
		{
			_events.StopEvent.Set();
			_events.WaitEvent.Dispose();
			_events.StopEvent.Dispose();
		}

		public void RequestChecksums( List< File > files, ChecksumsCompleteCallback callback )
		{
			// An empty list is never queued; it is answered on the caller's thread with a null
			// checksum list.
			if ( files.Count == 0 )
			{
				Logger.Add( "ChecksumThread.RequestChecksums called with no files", true );
				callback( files, null );
				return;
			}

			Work work;
			work.Files = files;
			work.Callback = callback;
			lock ( _workQueue )
				_workQueue.Enqueue( work );

			Logger.DebugOutput( "Checksums were requested for " + files.Count + " files" );

			// _running is set only once Start runs on the worker, so a request made right after
			// construction can land here. The calling thread then drains the whole queue itself,
			// including other callers' work, and runs their callbacks.
			if ( !_running )
			{
				// close enough.  It's important that we don't just return without calculating since it we be up to the caller to guard against this
				Logger.Add( "ChecksumThread.RequestChecksums called while checksum thread is not running; checksums will be calculated on the calling thread", true );
				CalculateChecksums();
				return;
			}
			_events.WaitEvent.Set();
		}

		protected void Start()
		{
			_running = true;
			WaitHandle[] handles = new WaitHandle[ 2 ];
			handles[ 0 ] = _events.WaitEvent;
			handles[ 1 ] = _events.StopEvent;
			while ( true )
			{
				// WaitAny returns the lowest signalled index, so when work and stop are both set,
				// queued work is handled first.
				int ret = WaitHandle.WaitAny( handles );
				if ( ret == 0 )
				{
					CalculateChecksums();
				}
				else if ( ret == 1 )
				{
					Logger.DebugOutput( "Checksum thread ending because stop event was set" );
					_running = false;
					break;
				}
				else
				{
					Logger.DebugOutput( "Checksum thread ending for unexpected reason; return value is " + ret );
					_running = false;
					break;
				}
			}
			Logger.DebugOutput( "The checksum thread has ended" );
		}

		protected void CalculateChecksums()
		{
			while ( true )
			{
				Work work;
				lock ( _workQueue )
				{
					// Because the work event is auto-reset, several Sets can wake the thread only
					// once, so the queue is drained until empty. Callbacks run outside the lock,
					// on this thread.
					if ( _workQueue.Count == 0 )
						break;
					work = _workQueue.Dequeue();
				}
				List<string> checksums = new List<string>();
				foreach ( File file in work.Files )
				{
					checksums.Add( IOFile.GetMd5CheckSumOverlapped( file.GetFullPathName(), true ) );
				}
				work.Callback( work.Files, checksums );
			}
		}
	}
}
