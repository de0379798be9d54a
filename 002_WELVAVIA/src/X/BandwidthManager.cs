/*
 * A token-bucket style limiter that decides whether an upload or download request runs now or
 * waits for a timer. Each direction keeps a snapshot of the available bytes and the time it was
 * taken. As time passes, availability grows by a per-interval share of the maximum rate, is capped
 * at the maximum, and is reduced by reported usage and by bytes already queued. A request that
 * does not fit is queued with its callback, and a timer scheduled through the EventManager later
 * dequeues the oldest entry and runs its callback. SetBandwidth also calls Login or Logoff on the
 * EventManager when a limit is raised from zero or set to zero.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class BandwidthManager
    {
        #region Structures

        /// <summary>
        /// This is the callback that performs the transfer; when a request runs immediately, its
        /// Boolean result is returned to the caller.
        /// </summary>
        public delegate Boolean BandwidthManagerEventHandler(Boolean flag);

        private struct BandwidthUser
        {
            /// <summary>
            /// The bytes this entry added to the queued total, subtracted again when its timer
            /// completes.
            /// </summary>
            public Int64 requested;
            public Connection ptr;
            public BandwidthManagerEventHandler callback;

            public BandwidthUser(Int64 requested, Connection ptr, BandwidthManagerEventHandler callback)
            {
                this.requested = requested;
                this.ptr = ptr;
                this.callback = callback;
            }
        }

        public delegate Boolean BandwidthManagerUploadHandler(Byte[] data, String publicKey = null, Boolean finish = false, Boolean encryptSignatrue = false, String privateKey = null, UInt64 timeout = 0, Boolean encrypt = true);

        #endregion Structures

        #region Member Variables

        private Int64 _maxUpload, _maxDownload;
        /// <summary>
        /// Bytes refilled per interval, derived in Recalculate from the maximum per-second rate.
        /// </summary>
        private Double _uploadPerInterval, _downloadPerInterval;
        private Int64 _interval; // Milliseconds

        /// <summary>
        /// Snapshot pair: _lastUploadAvailable bytes were available at _lastUploadTime, and current
        /// availability is computed from this value plus the time since.
        /// </summary>
        private DateTime _lastUploadTime;
        private Int64 _lastUploadAvailable;

        private DateTime _lastDownloadTime;
        private Int64 _lastDownloadAvailable;

        private Queue<BandwidthUser> _waitingForDownload;
        private Queue<BandwidthUser> _waitingForUpload;
        /// <summary>
        /// Sum of the sizes waiting in each queue. It is subtracted from availability so that new
        /// requests cannot take bytes already promised to queued ones.
        /// </summary>
        private Int64 _totalUploadQueued, _totalDownloadQueued;

        private EventManager _eventManager;

        private Boolean _enabled;

        #endregion Member Variables

        #region Public Functions

        // Constructor
        public BandwidthManager(EventManager eventManager)
        {
            _eventManager = eventManager;
            _maxUpload = _maxDownload = 0;
            _interval = 100;
            _totalUploadQueued = _totalDownloadQueued = 0;
            _lastUploadAvailable = _lastDownloadAvailable = 0;
            _enabled = false;

            _waitingForDownload = new Queue<BandwidthUser>();
            _waitingForUpload = new Queue<BandwidthUser>();
        }

        // Turn on the "bandwidth limiter"
        public void Enable()
        {
            _enabled = true;
        }

        // Turn off the "bandwidth limiter"
        public void Disable()
        {
            _enabled = false;
        }

        public Boolean IsEnabled()
        {
            return _enabled;
        }

        // Set the evaluation interval
        public void SetInterval(Int64 ms)
        {
            // Zero is rejected and logged, and the old interval stays in effect. The interval is a
            // divisor in Recalculate and in the availability and wait formulas.
            if(ms == 0)
            {
                Logger.Add("Attempted to set BandwidthManager's interval to 0", true, false);
                return;
            }

            _interval = ms;
            Recalculate();
        }

        public void SetBandwidth(Int64 up, Int64 down)
        {
            // Positive limits below 1024 are raised to 1024, so 500 becomes 1024, while 0 still
            // allows no transfer.
            if(up < 1024 && up > 0)
                up = 1024;

            if(down < 1024 && down > 0)
                down = 1024;

            // Before changing the bandwidth, determine if data transfers were stopped or restarted
            if(_enabled)
            {
                // Check if we were restricted before the change
                if(_maxUpload == 0 || _maxDownload == 0)
                {
                    // If we were restricted and now we are not, reenable normal
                    // bandwidth behavior
                    if(up > 0 && down > 0)
                    {
                        // Login happens only when the limiter was already enabled before this
                        // call, at least one old limit was zero, and both new limits are positive.
                        // Because _enabled starts false, the first call after construction never
                        // logs in.
                        Logger.DebugOutput("Going online because bandwidth limit was raised");
                        _eventManager.Login();
                    }
                }
            }

            // Set the new bandwidths if something is different
            if(up != _maxUpload || down != _maxDownload)
            {
                _maxUpload = up;
                _maxDownload = down;
                // Recalculate resets both snapshots to their full maximum, so changing either
                // limit refills both directions.
                Recalculate();
            }

            // Enable runs on every call, so the next SetBandwidth undoes a Disable, and the Logoff
            // check below always sees the limiter enabled.
            Enable(); // Should be enabled by default

            // After changing the bandwidth, determine if we are restricting
            if(up == 0 || down == 0)
            {
                if(_enabled)
                {
                    Logger.DebugOutput("Going offline because no bandwidth is allowed");
                    _eventManager.Logoff();
                }
            }
        }

        public Int64 GetMaxUpload()
        {
            return _maxUpload;
        }

        public Int64 GetMaxDownload()
        {
            return _maxDownload;
        }

        public void SetTimestamp(String timestamp)
        {
        }

        public Boolean RequestUpload(Int64 size, Connection connection, Boolean finish, BandwidthManagerEventHandler callback)
        {
            // With the limiter off, the callback runs at once with the caller's finish flag, and
            // its result is returned.
            if(!_enabled)
                return callback(finish);

            // A zero limit refuses the request: false is returned and the callback is not run.
            if(_maxUpload == 0)
                return false;

            // Availability here excludes bytes already queued. A request that does not fit is
            // queued whatever its size, and its callback later runs with true rather than with the
            // finish flag.
            if(GetAvailableUpload() >= size)
            {
                return callback(finish);
            }
            else if(size > _maxUpload)
            {
                QueueUpload(size, connection, callback);
                return false;
            }
            else
            {
                QueueUpload(size, connection, callback);
                return false;
            }
        }

        public Boolean RequestDownload(Int64 size, Connection connection, BandwidthManagerEventHandler callback)
        {
            if(!_enabled)
                return callback(true);

            if(_maxDownload == 0)
                return false;

            if(GetAvailableDownload() >= size)
            {
                return callback(true);
            }
            else if(size > _maxDownload)
            {
                QueueDownload(size, connection, callback);
                return false;
            }
            else
            {
                QueueDownload(size, connection, callback);
                return false;
            }
        }

        public void DownloadUsed(Int64 size)
        {
            // Usage is ignored when the limit is zero or the limiter is off. Otherwise the
            // snapshot moves to now and drops by size, floored at 0; with 3000 bytes available and
            // 5000 used, the snapshot becomes 0.
            if(_maxDownload == 0 || !_enabled)
            {
                return;
            }

            Int64 avail = GetAvailableDownload(false);

            _lastDownloadTime = DateTime.Now;
            if(size > avail)
            {
                _lastDownloadAvailable = 0;
            }
            else
            {
                _lastDownloadAvailable = avail - size;
            }
        }

        public void UploadUsed(Int64 size)
        {
            if(_maxUpload == 0 || !_enabled)
            {
                return;
            }

            // Queued bytes are not counted here, so reported usage is taken from the raw refilled
            // amount.
            Int64 avail = GetAvailableUpload(false);

            _lastUploadTime = DateTime.Now;
            if(size > avail)
            {
                _lastUploadAvailable = 0;
            }
            else
            {
                _lastUploadAvailable = avail - size;
            }
        }

        #endregion Public Functions

        #region Private Functions

        private void Recalculate()
        {
            // The per-interval amount is the per-second maximum times the interval over 1000. A
            // limit of 10240 with the default 100 ms interval gives 10240 / 10 = 1024 bytes per
            // interval.
            _uploadPerInterval = _maxUpload / (1000.0 / _interval);
            _downloadPerInterval = _maxDownload / (1000.0 / _interval);

            _lastUploadTime = DateTime.Now;
            _lastDownloadTime = DateTime.Now;

            _lastUploadAvailable = _maxUpload;
            _lastDownloadAvailable = _maxDownload;
        }

        private void RecalculateAvailableUpload()
        {
            _lastUploadAvailable = GetAvailableUpload(false);
            _lastUploadTime = DateTime.Now;
        }

        private void RecalculateAvailableDownload()
        {
            _lastDownloadAvailable = GetAvailableDownload(false);
            _lastDownloadTime = DateTime.Now;
        }

        private Int64 GetAvailableUpload(Boolean countQueued = true)
        {
            DateTime currTime = DateTime.Now;
            // If the clock moved backwards, the snapshot restarts at now with the full maximum.
            // The download version also returns the maximum at once, without subtracting queued
            // bytes.
            if(currTime < _lastUploadTime)
            {
                _lastUploadTime = currTime;
                _lastUploadAvailable = _maxUpload;
            }

            // Refill is the number of elapsed intervals times the per-interval amount. With 0
            // left, 250 ms elapsed, a 100 ms interval and 1024 bytes per interval, the result is 0
            // + 2.5 * 1024 = 2560 bytes.
            Int64 avail = _lastUploadAvailable + (Int64)(((currTime - _lastUploadTime).TotalMilliseconds / _interval) * _uploadPerInterval);

            if(countQueued)
            {
                // When queued bytes meet or exceed the refilled amount, the result is 0 rather
                // than negative.
                if(_totalUploadQueued >= avail)
                    return 0;

                avail -= _totalUploadQueued;
            }

            // Capping at the per-second maximum means idle time never builds up more than one
            // maximum's worth.
            if(avail > _maxUpload)
                avail = _maxUpload;

            return avail;
        }

        private Int64 GetAvailableDownload(Boolean countQueued = true)
        {
            DateTime currTime = DateTime.Now;
            if(currTime < _lastDownloadTime)
            {
                _lastDownloadTime = currTime;
                _lastDownloadAvailable = _maxDownload;
                return _maxDownload;
            }
            else
            {
                Int64 avail = _lastDownloadAvailable + (Int64)(((currTime - _lastDownloadTime).TotalMilliseconds / _interval) * _downloadPerInterval);

                if(countQueued)
                {
                    if(_totalDownloadQueued >= avail)
                        return 0;

                    avail -= _totalDownloadQueued;
                }

                if(avail > _maxDownload)
                    avail = _maxDownload;

                return avail;
            }
        }

        private void QueueUpload(Int64 size, Connection connectPtr, BandwidthManagerEventHandler callback)
        {
            // The timer's wait is computed before this size is added to the queued total, so the
            // wait covers the earlier entries plus this one exactly once.
            BandwidthUser user = new BandwidthUser(size, connectPtr, callback);

            _waitingForUpload.Enqueue(user);
            // The wait in milliseconds is narrowed to Int32 for the timer.
            _eventManager.TimerCallback.AddCallback((Int32)GetUploadWait(size), QueueUploadComplete, null);
            _totalUploadQueued += size;
        }

        private void QueueDownload(Int64 size, Connection connectPtr, BandwidthManagerEventHandler callback)
        {
            BandwidthUser user = new BandwidthUser(size, connectPtr, callback);

            _waitingForDownload.Enqueue(user);
            _eventManager.TimerCallback.AddCallback((Int32)GetDownloadWait(size), QueueDownloadComplete, null);
            _totalDownloadQueued += size;
        }

        private void QueueUploadComplete()
        {
            // Each timer firing takes the oldest queued entry, refreshes the snapshot and runs its
            // callback with true; the callback's result is ignored.
            BandwidthUser user = _waitingForUpload.Dequeue();
            RecalculateAvailableUpload();
            user.callback(true);
            // The subtraction is clamped, with a log entry, so the queued total never drops below
            // 0.
            if(user.requested > _totalUploadQueued)
            {
                Logger.Add("A queued upload request was completed, but sent more than was available. Bandwidth management may be unstable.", true, false);
                user.requested = _totalUploadQueued;
            }

            _totalUploadQueued -= user.requested;
        }

        private void QueueDownloadComplete()
        {
            BandwidthUser user = _waitingForDownload.Dequeue();
            RecalculateAvailableDownload();
            user.callback(true);
            if(user.requested > _totalDownloadQueued)
            {
                Logger.Add("A queued download request was completed, but sent more than was available. Bandwidth management may be unstable.", true, false);
                user.requested = _totalDownloadQueued;
            }

            _totalDownloadQueued -= user.requested;
        }

        private Int64 GetUploadWait(Int64 size)
        {
            // calculate the wait for the whole queue
            Int64 totalWait = (Int64)(((Double)_totalUploadQueued / _uploadPerInterval) * _interval);

            // calculate how unavailable we are, disregarding queued uploads
            RecalculateAvailableUpload();
            // After RecalculateAvailableUpload folds the refill into the snapshot, the available
            // bytes are converted into the time they represent. With 1024 bytes per 100 ms: 3072
            // queued gives 300 ms, 1024 available gives 100 ms, and a 2048-byte request gives 200
            // ms, so the result is 200 + (300 - 100) = 400 ms. If the available time exceeds the
            // queue time, nothing is subtracted.
            Int64 unavailableCount = (Int64)(((Double)_lastUploadAvailable / _uploadPerInterval) * _interval);

            // calculate the wait for the requested size
            Int64 sizeWait = (Int64)(((Double)size / _uploadPerInterval) * _interval);

            // subtract how long we've been unavailable from the queue wait time
            if(totalWait >= unavailableCount)
                totalWait -= unavailableCount;

            // return the wait time plus our wait time
            return sizeWait + totalWait;
        }

        private Int64 GetDownloadWait(Int64 size)
        {
            // calculate the wait for the whole queue
            Int64 totalWait = (Int64)(((Double)_totalDownloadQueued / _downloadPerInterval) * _interval);

            // calculate how unavailable we are, disregarding queued downloads
            RecalculateAvailableDownload();
            // This is the same calculation as GetUploadWait, using the download rate, queue total
            // and snapshot.
            Int64 unavailableCount = (Int64)(((Double)_lastDownloadAvailable / _downloadPerInterval) * _interval);

            // calculate the wait for the requested size
            Int64 sizeWait = (Int64)(((Double)size / _downloadPerInterval) * _interval);

            // subtract how long we've been unavailable from the queue wait time
            if(totalWait >= unavailableCount)
                totalWait -= unavailableCount;

            // return the wait time plus our wait time
            return sizeWait + totalWait;
        }

        #endregion Private Functions
    }
}
