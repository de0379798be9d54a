using System;
using System.Collections.Generic;

namespace WELVAVIA.X {
	public class BandwidthManager {
		public delegate bool BandwidthManagerEventHandler(bool flag);
		/// <summary>
		/// Upload callback signature carrying data and optional key and encryption settings. The
		/// manager's own callbacks use BandwidthManagerEventHandler instead.
		/// </summary>
		public delegate bool BandwidthManagerUploadHandler(byte[] data,
		                                                   string publicKey   = null, bool finish = false, bool encryptSignatrue = false,
		                                                   string privateKey  = null, UInt64 timeout = 0, bool encrypt = true);
		private long         _maxUpload;
		private long         _maxDownload;
		private double       _uploadPerInterval;
		private double       _downloadPerInterval;
		private long         _interval; // update interval in milliseconds
		private DateTime     _lastUploadTime;
		private long         _lastUploadAvailable;
		private DateTime     _lastDownloadTime;
		private long         _lastDownloadAvailable;
		private Queue<BandwidthUser> _waitingForDownload;
		private Queue<BandwidthUser> _waitingForUpload;
		private long         _totalUploadQueued;
		private long         _totalDownloadQueued;
		private bool         _enabled;
		private EventManager _eventManager;
		private struct BandwidthUser {
			public long                       requested;
			public Connection                 ptr;
			public BandwidthManagerEventHandler callback;
			public BandwidthUser(long requested, Connection ptr, BandwidthManagerEventHandler callback) {
				this.requested = requested;
				this.ptr = ptr;
				this.callback = callback;
			}
		}
		public BandwidthManager(EventManager eventManager) {
			_eventManager         = eventManager;
			_maxUpload            = _maxDownload = 0;
			_interval             = 100; // update every 100ms
			_totalUploadQueued    = _totalDownloadQueued = 0;
			_lastUploadAvailable  = _lastDownloadAvailable = (0);
			_enabled              = false;
			_waitingForDownload = new Queue<BandwidthUser>();
			_waitingForUpload = new Queue<BandwidthUser>();
		}
		public void Enable() {
			_enabled = true;
		}
		public void Disable() {
			_enabled = false;
		}
		public bool IsEnabled() {
			return _enabled;
		}
		public void SetInterval(long ms) {
			// A zero interval would make the per-interval rates divide by zero.
			if(ms == 0) {
				Logger.Add("Attempted to set BandwidthManager's interval to 0");
				return;
			}
			_interval = ms;
			Recalculate();
		}
		public void SetBandwidth(long up, long down) {
			// Any positive limit below 1 KB/s is raised to 1024. Zero is kept, because zero means
			// offline.
			if(up < 1024 && up > 0) {
				up = 1024;
			}
			if(down < 1024 && down > 0) {
				down = 1024;
			}
			// Intentionally placed *before* we set the new bandwidth values
			if(_enabled && (_maxUpload == 0 || _maxDownload == 0)) {
				if(up > 0 && down > 0) {
					Logger.DebugOutput("Going online because bandwidth limit was raised");
					_eventManager.Login();
				}
			}
			// Recalculation, and with it the refill of the allowance, happens only when a limit
			// actually changes.
			if(up != _maxUpload || down != _maxDownload) {
				// Saving the bandwidth allowance for next time
				_maxUpload = up;
				_maxDownload = down;
				// Recalculating the bandwidth size we can use per update interval
				Recalculate();
			}
			// The manager is enabled before this check, so a zero limit always leads to Logoff.
			Enable();
			// Intentionally placed *after* we set the new bandwidth values
			if(up == 0 || down == 0) {
				if(_enabled) {
					Logger.DebugOutput("Going offline because no bandwidth is allowed");
					_eventManager.Logoff();
				}
			}
		}
		public long GetMaxUpload() {
			return _maxUpload;
		}
		public long GetMaxDownload() {
			return _maxDownload;
		}
		public void SetTimestamp(string timestamp) {
		}
		/// <summary>
		/// Callers get true only when the callback runs now and returns true. A queued request has
		/// its callback run later by the timer, always with true.
		/// </summary>
		public bool RequestUpload(long size, Connection connection, bool finish, BandwidthManagerEventHandler callback) {
			// Returns true if successful, false if queued or something went wrong
			if (!_enabled) {
				// Disabled manager; iterating function has requested no bandwidth management and this queue to be completely open
				return callback.Invoke(finish);
			}
			// With a zero limit the request is refused without being queued, so its callback never
			// runs.
			if (_maxUpload == 0) {
				// No uploading allowed
				return false;
			}
			if (GetAvailableUpload() >= size) {
				// Enough bandwidth left
				return callback.Invoke(finish);
			}
			// Not enough bandwidth, queue
			QueueUpload(size, connection, callback);
			return false;
		}
		public bool RequestDownload(long size, Connection connection, BandwidthManagerEventHandler callback) {
			// Returns true if successful, false if queued or something went wrong
			if (!_enabled) {
				// Disabled manager; iterating function has requested no bandwidth management and this queue to be completely open
				return callback.Invoke(true);
			}
			if (_maxDownload == 0) {
				// No downloading allowed
				return false;
			}
			if (GetAvailableDownload() >= size) {
				// Enough bandwidth left
				return callback.Invoke(true);
			}
			// Not enough bandwidth, queue
			QueueDownload(size, connection, callback);
			return false;
		}
		public void DownloadUsed(long size) {
			if (_maxDownload == 0 || !_enabled) {
				return;
			}
			// Remove the downloaded file size from our ticket
			long available = GetAvailableDownload(false);
			// The refill earned so far is folded into the snapshot before the size is taken off,
			// so the refill clock can be restarted from now.
			_lastDownloadTime = DateTime.Now;
			// An overshoot leaves the allowance at zero, never negative, and it refills from
			// there.
			if (size > available) {
				// Network glitch; download was bigger than our ticket (probably a download response from still-needed upload request)
				_lastDownloadAvailable = 0;
				return;
			}
			_lastDownloadAvailable = available - size;
		}
		public void UploadUsed(long size) {
			if (_maxUpload == 0 || !_enabled) {
				return;
			}
			// Remove the uploaded file size from our ticket
			long available = GetAvailableUpload(false);
			_lastUploadTime = DateTime.Now;
			if (size > available) {
				// We tried to upload more than we had allowance for; network glitch (connection windows, file changes after error check)
				_lastUploadAvailable = 0;
				return;
			}
			_lastUploadAvailable = available - size;
		}
		private void Recalculate() {
			// Converts the per-second limit into bytes per interval: with 10240 B/s and a 100 ms
			// interval, 1000 / 100 = 10 intervals per second, so 1024 bytes each. It also refills
			// both allowances to a full second's limit and restarts the refill clocks.
			_uploadPerInterval = _maxUpload / ( 1000 / (double)_interval);
			_downloadPerInterval = _maxDownload / (1000 / (double)_interval);
			_lastUploadTime = DateTime.Now;
			_lastDownloadTime = DateTime.Now;
			_lastUploadAvailable = _maxUpload;
			_lastDownloadAvailable = _maxDownload;
		}
		private void RecalculateAvailableUpload() {
			_lastUploadAvailable = GetAvailableUpload(false);
			_lastUploadTime = DateTime.Now;
		}
		private void RecalculateAvailableDownload() {
			_lastDownloadAvailable = GetAvailableDownload(false);
			_lastDownloadTime = DateTime.Now;
		}
		private long GetAvailableUpload(bool countQueued = true) {
			// Returns the amount of bandwidth available in bytes
			DateTime now = DateTime.Now;
			// When the clock has gone backwards, the allowance restarts full from now, so elapsed
			// time never goes negative.
			if(now < _lastUploadTime) {
				// Somehow, the current time is before the saved time
				_lastUploadTime = now;
				_lastUploadAvailable = _maxUpload;
			}
			// Allowance earned since the last snapshot is added in fractional intervals, so 250 ms
			// at 1024 bytes per 100 ms adds 2560 bytes. Bytes promised to queued requests are
			// taken out first, and the result is capped at one second's limit.
			long upBytes = _lastUploadAvailable + (long)(((now - _lastUploadTime).TotalMilliseconds / _interval) * _uploadPerInterval);
			if(countQueued) {
				if(_totalUploadQueued >= upBytes) {
					return 0;
				}
				upBytes -= _totalUploadQueued;
			}
			if(upBytes > _maxUpload) {
				upBytes = _maxUpload;

			}
			return upBytes;
		}
		private long GetAvailableDownload(bool countQueued = true) {
			// Returns the amount of bandwidth available in bytes
			DateTime now = DateTime.Now;
			if(now < _lastDownloadTime) {
				// Somehow, the current time is before the saved time
				_lastDownloadTime = now;
				_lastDownloadAvailable = _maxDownload;
				// Unlike the upload side, this returns at once, so bytes promised to queued
				// downloads are not taken off in this case.
				return _maxDownload;
			}
			long downBytes = _lastDownloadAvailable + (long)(((now - _lastDownloadTime).TotalMilliseconds / _interval) * _downloadPerInterval);
			if(countQueued) {
				if(_totalDownloadQueued >= downBytes) {
					return 0;
				}
				downBytes -= _totalDownloadQueued;
			}
			if(downBytes > _maxDownload) {
				downBytes = _maxDownload;
			}
			return downBytes;
		}
		private void QueueUpload(long size, Connection connectPtr, BandwidthManagerEventHandler callback) {
			// Adds a request to the queue
			BandwidthUser request = new BandwidthUser(size, connectPtr, callback);
			_waitingForUpload.Enqueue(request);
			// Registers a timer to complete the upload
			_eventManager.TimerCallback.AddCallback((int)GetUploadWait(size), QueueUploadComplete, null);
			_totalUploadQueued += size;
		}
		private void QueueDownload(long size, Connection connectPtr, BandwidthManagerEventHandler callback) {
			// Adds a request to the queue
			BandwidthUser request = new BandwidthUser(size, connectPtr, callback);
			_waitingForDownload.Enqueue(request);
			// Registers a timer to complete the download
			_eventManager.TimerCallback.AddCallback((int)GetDownloadWait(size), QueueDownloadComplete, null);
			_totalDownloadQueued += size;
		}
		// Called on timer call, finishes the first queued upload request
		private void QueueUploadComplete() {
			// Upload/something DID complete
			BandwidthUser dequeued = _waitingForUpload.Dequeue();
			RecalculateAvailableUpload();
			dequeued.callback.Invoke(true);
			// Clamping keeps the queued total from going below zero.
			if (dequeued.requested > _totalUploadQueued) {
				Logger.Add("A queued upload request was completed, but sent more than was available. Bandwidth management may be unstable.");
				dequeued.requested = _totalUploadQueued;
			}
			_totalUploadQueued -= dequeued.requested;
		}
		private void QueueDownloadComplete() {
			// Download/something DID complete
			BandwidthUser dequeued = _waitingForDownload.Dequeue();
			RecalculateAvailableDownload();
			dequeued.callback.Invoke(true);
			if(dequeued.requested > _totalDownloadQueued) {
				Logger.Add("A queued download request was completed, but sent more than was available. Bandwidth management may be unstable.");
				dequeued.requested = _totalDownloadQueued;
			}
			_totalDownloadQueued -= dequeued.requested;
		}
		private long GetUploadWait(long size) {
			// Calculate bandwidthManager interval counts
			long queuedIntervals = (long)(_totalUploadQueued / _uploadPerInterval * _interval);
			RecalculateAvailableUpload();
			long availableIntervals = (long)(_lastUploadAvailable / _uploadPerInterval * _interval);
			long requestedIntervals = (long)(size / _uploadPerInterval * _interval);
			// Check if we physically have enough bandwidth already
			if(queuedIntervals >= availableIntervals) {
				// We don't, add a wait time
				queuedIntervals -= availableIntervals;
			}
			// Add the request bandwidth time
			return requestedIntervals + queuedIntervals;
		}
		private long GetDownloadWait(long size) {
			// Calculate bandwidthManager interval counts
			long queuedIntervals = (long)(_totalDownloadQueued / _downloadPerInterval * _interval);
			RecalculateAvailableDownload();
			long availableIntervals = (long)(_lastDownloadAvailable / _downloadPerInterval * _interval);
			long requestedIntervals = (long)(size / _downloadPerInterval * _interval);
			// Check if we physically have enough bandwidth already
			if(queuedIntervals >= availableIntervals) {
				// We don't, add a wait time
				queuedIntervals -= availableIntervals;
			}
			// Add the request bandwidth time
			return requestedIntervals + queuedIntervals;
		}
	}
}
