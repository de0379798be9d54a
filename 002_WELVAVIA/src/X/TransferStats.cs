/*
 * Tracks bytes moved for one transfer and derives speed, time remaining and progress. Each
 * reported chunk becomes a timestamped sample in a queue trimmed to the last four seconds. Most
 * public calls take _lock, so updates and reads can come from different threads.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
	public class TransferStats
	{
		public struct TransferTime
		{
			public ulong Time;
			public int Bytes;

			public TransferTime(ulong t, int b)
			{
				Time = t;
				Bytes = b;
			}
		}
		private const int SmoothFactor = 4;
		
		/// <summary>
		/// Sum of the bytes in the samples still queued.
		/// </summary>
		private int						_bytesTransferredInLastXSeconds;
		private long					_transferSize;
		private long					_bytesTransferred;
		private Queue< TransferTime >	_transferTimes = null;
		private ulong					_transferStartTime;
		private TransferTime			_lastTransferTime;
		public bool						Finished;
		private object					_lock = new object();
		/// <summary>
		/// Clock values from Utilities.UInt64UtcNow are compared against ONE_SECOND, so the window
		/// spans 4 * ONE_SECOND.
		/// </summary>
		private const int				ONE_SECOND = 10000000;

		public TransferStats(long transferSize)
		{
			_bytesTransferredInLastXSeconds = 0;
			_transferSize = transferSize;
			_bytesTransferred = 0;
			Finished = false;
			_transferStartTime = Utilities.UInt64UtcNow();
			_transferTimes = new Queue<TransferTime>();
			_lastTransferTime = new TransferTime(Utilities.UInt64UtcNow(), 0);
			// A zero-byte starting sample gives Speed a time reference before any data arrives.
			_transferTimes.Enqueue(_lastTransferTime);
		}

		public void TotalDataTransferred(long totalBytesTransferred)
		{
			lock (_lock)
			{
				// Turns a running total into the increment since the last report; the difference
				// is cast to int.
				DataTransferred((int)(totalBytesTransferred - _bytesTransferred), true);
			}
		}

		public void SetDataTransferred(long bytes)
		{
			// Sets the total without the lock and without touching the speed samples.
			_bytesTransferred = bytes;
		}

		public void DataTransferred(int bytes, bool update = true)
		{
			lock (_lock)
			{
				if (update) UpdateSpeed(bytes);
				_bytesTransferred += bytes;
			}
		}

		public UInt64 Speed()
		{
			lock (_lock)
			{
				if (Finished || _transferTimes.Count == 0) return 0;
				ulong now = Utilities.UInt64UtcNow();
				// Bytes in the window divided by SmoothFactor give a per-second average: 8,000,000
				// bytes yield 2,000,000; with no sample in four seconds, speed is 0.
				if (now - _lastTransferTime.Time < (ONE_SECOND * 4))
				{				
					return (ulong)(_bytesTransferredInLastXSeconds/SmoothFactor);
				}
				else return 0;
			}
		}

		public UInt64 TimeRemaining()
		{
			lock (_lock)
			{
				if (Finished) return 0;
				if (_bytesTransferred > 0)
				{
					ulong now = Utilities.UInt64UtcNow();
					if (now > _transferStartTime)
					{
						// Whole-transfer average in bytes per second: 5,000,000 bytes after
						// 20,000,000 units give 2,500,000, so 5,000,000 left of 10,000,000 takes 2
						// seconds.
						int speed = (int)( (double)_bytesTransferred / (double)(now - _transferStartTime) * (double)ONE_SECOND );

						if (speed > 0)
						{
							UInt64 timeRemaining = (UInt64)((_transferSize - _bytesTransferred) / speed);

							return timeRemaining;
						}
					}
				}

				// UInt32.MaxValue means no estimate: nothing moved, no time elapsed, or zero
				// speed.
				return UInt32.MaxValue;
			}
		}

		public Int32 Progress()
		{
			lock (_lock)
			{
				if(_transferSize > 0)
				{
					// Hundredths of a percent: 2,500 of 10,000 bytes gives 2500; a size of zero or
					// less gives 0.
					return (Int32)(10000.0 * (double)_bytesTransferred/(double)_transferSize);
				}
				return 0;
			}
		}

		public Int64 TransferSize()
		{
			return _transferSize;
		}

		private void UpdateSpeed(int bytes)
		{
			ulong now = Utilities.UInt64UtcNow();

			_bytesTransferredInLastXSeconds += bytes;
			_lastTransferTime = new TransferTime(now, bytes);
			_transferTimes.Enqueue(_lastTransferTime);

			while(_transferTimes.Count > 0)
			{
				// Samples are in time order, so expired ones leave from the front, subtracting
				// their bytes, and the first fresh one ends the loop.
				if (_transferTimes.Peek().Time < (now - (ONE_SECOND * 4)))
				{
					TransferTime old = _transferTimes.Dequeue();
					_bytesTransferredInLastXSeconds -= old.Bytes;
				}
				else break;
			}
		}
	}
}
