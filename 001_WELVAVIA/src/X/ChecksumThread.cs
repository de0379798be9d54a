/*
 * Computes MD5 checksums for batches of files on a background thread. RequestChecksums queues a
 * batch and signals an auto-reset event; the worker wakes, drains the whole queue and invokes each
 * batch's callback with checksums in the same order as its files. The stop event, set by the
 * finalizer, ends the worker loop, and requests after that are computed on the caller's thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace WELVAVIA.X
{
	public class ChecksumThread
	{
		public delegate void ChecksumsCompleteCallback (List<File> files, List<string> checksums);

		public struct Events
		{
			public EventWaitHandle WaitEvent;
			public EventWaitHandle StopEvent;
		};

		private struct Work
		{
			public List<File> Files;
			public ChecksumsCompleteCallback Callback;
		};

		private Thread _checksumThread;
		private Events _events;
		private Queue<Work> _workQueue;
		private Boolean _running;
		private readonly object _calculateLock = new object ();

		public ChecksumThread ()
		{
			_workQueue = new Queue<Work> ();
			// Auto-reset, so several signals before the worker wakes collapse into one pass, which
			// still empties the queue.
			_events.WaitEvent = new EventWaitHandle (false, EventResetMode.AutoReset);
			_events.StopEvent = new EventWaitHandle (false, EventResetMode.ManualReset);

			_checksumThread = new Thread (new ThreadStart (this.Start));
			_checksumThread.IsBackground = true;
			_checksumThread.Start ();
		}

		~ChecksumThread ()
		{
			_events.StopEvent.Set ();
			_events.WaitEvent.Dispose ();
			_events.StopEvent.Dispose ();
		}

		public void RequestChecksums(List<File> files, ChecksumsCompleteCallback callback)
		{
			// An empty batch is answered at once on the calling thread with null checksums.
			if (files.Count == 0) {
				Logger.Add ("ChecksumThread.RequestChecksums called with no files", true, false);
				callback (files, null);
				return;
			}

			Work work;
			work.Files = files;
			work.Callback = callback;

			// The queue is shared with the worker thread, so access is locked.
			lock (_workQueue) {
				_workQueue.Enqueue (work);
			}

			Logger.DebugOutput ("Checksums were requested for " + files.Count + " files");

			// _running is set only once the worker starts, so a request made before that, or after
			// it stops, is processed synchronously.
			if (!_running) {
				Logger.Add ("ChecksumThread.RequestChecksums called while checksum thread is not running; checksums will be calculated on the calling thread", true, false);
				CalculateChecksums ();
				return;
			}

			_events.WaitEvent.Set ();
		}

		protected void Start()
		{
			_running = true;

			while (true) {
				WaitHandle[] waitHandles = new WaitHandle[] {
					_events.WaitEvent,
					_events.StopEvent
				};

				int ret = WaitHandle.WaitAny (waitHandles);
				if (ret == 0) {
					CalculateChecksums ();
					continue;
				}

				if (ret == 1) {
					Logger.DebugOutput ("Checksum thread ending because stop event was set");
					_running = false;
					break;

				} else {
					Logger.DebugOutput ("Checksum thread ending for unexpected reason; return value is " + ret);
					_running = false;
					break;
				}
			}

			Logger.DebugOutput ("The checksum thread has ended");
		}

		protected void CalculateChecksums()
		{
			// Keeps a synchronous caller and the worker from processing the queue at the same
			// time; the queue lock is held only while dequeuing, so new requests can still be
			// queued during hashing.
			lock (_calculateLock) {
				while (true) {
					Work work;
					lock (_workQueue) {
						if (_workQueue.Count == 0)
							break;
						work = _workQueue.Dequeue ();
					}

					List<string> checksums = new List<string> ();

					foreach (File file in work.Files) {
						checksums.Add (IOFile.GetMd5CheckSumOverlapped (file.GetFullPathName(), true));
					}

					work.Callback (work.Files, checksums);
				}
			}
		}
	}
}
