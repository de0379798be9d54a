/*
 * Tracks the progress of one transfer. Byte counts feed a running total and a queue of timestamped
 * chunks, and from these come the speed over the last SmoothFactor seconds, an estimate of the
 * time remaining, and the progress. The speed, time and progress readers lock _lock.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
	public class TransferStats
	{
		public struct TransferTime
		{
			public TransferTime(UInt64 t, int b)  
			{
				Time = t;
				Bytes = b;
			}
			public UInt64 Time;
			public int Bytes;
		}

		private const int SmoothFactor = 4; // 4 = 4-second average
		/// <summary>
		/// The number of Utilities.UInt64UtcNow units in one second, used to turn that clock into
		/// seconds.
		/// </summary>
		private const int ONE_SECOND = 10 * 1000 * 1000;

		private Object _lock = new Object();
		public bool Finished;

		private int _bytesTransferredInLastXSeconds;
		private long _transferSize;
		private long _bytesTransferred;

		private Queue<TransferTime> _transferTimes;
		private UInt64 _transferStartTime;
		private TransferTime _lastTransferTime;

		public TransferStats(long transferSize)
		{
			_bytesTransferredInLastXSeconds = 0;
			_transferSize = transferSize;
			_bytesTransferred = 0;
			Finished = false;
			_transferStartTime = Utilities.UInt64UtcNow();
			_transferTimes = new Queue<TransferTime>();
			// A zero-byte entry is queued up front so Speed finds a starting entry before any data
			// arrives.
			_lastTransferTime = new TransferTime(Utilities.UInt64UtcNow(), 0);
			_transferTimes.Enqueue(_lastTransferTime);
		}

		public void TotalDataTransferred(long totalBytesTransferred)
		{
			lock (_lock)
			{
				// Turns a running total into a delta: a total of 3000 after 1000 already recorded
				// adds 2000. The nested lock in DataTransferred works because C# locks are
				// reentrant on the same thread.
				DataTransferred((int)(totalBytesTransferred - _bytesTransferred), true);
			}
		}

		public void SetDataTransferred(long bytes)
		{
			// Sets the total directly without touching the speed window.
			_bytesTransferred = bytes;
		}

		public void DataTransferred(int bytes, bool update = true)
		{
			lock (_lock)
			{
				if (update)
				{
					UpdateSpeed(bytes);
				}
				_bytesTransferred += bytes;
			}
		}

		public UInt64 Speed()
		{
			lock (_lock)
			{
				if (Finished == true)
				{
					return 0;
				}

				if (_transferTimes.Count == 0)
				{
					return 0;
				}

				// The speed is the window sum divided by SmoothFactor, so 8000 bytes in the window
				// gives 2000 per second. It drops to 0 once no data has arrived for four seconds.
				if (Utilities.UInt64UtcNow() - _lastTransferTime.Time < 4 * ONE_SECOND)
				{
					return (UInt64)(_bytesTransferredInLastXSeconds / SmoothFactor);
				}
				else
				{
					return 0;
				}
			}
		}

		public UInt64 TimeRemaining()
		{
			lock (_lock)
			{
				if (Finished == true)
				{
					return 0;
				}

				if (_bytesTransferred > 0)
				{
					UInt64 now = Utilities.UInt64UtcNow();
					if (now > _transferStartTime)
					{
						// Uses the average rate since the start. For example, 5000 bytes over five
						// seconds gives 1000 per second, which leaves 5 seconds for a 10000-byte
						// transfer.
						int bytesPerSecond = (int)(((double)_bytesTransferred / (double)(now - _transferStartTime)) * ONE_SECOND);
						if (bytesPerSecond > 0)
						{
							return (UInt64)((_transferSize - _bytesTransferred) / bytesPerSecond);
						}
					}
				}

				// UInt32.MaxValue means no estimate is possible yet.
				return UInt32.MaxValue;
			}
		}

		public int Progress()
		{
			lock (_lock)
			{
				if (_transferSize > 0)
				{
					// Progress is given in hundredths of a percent, so 2500 of 10000 bytes gives
					// 2500.
					return (int)((10000.0 * _bytesTransferred) / _transferSize);
				}
				else
				{
					return 0;
				}
			}
		}

		public long TransferSize()
		{
			return _transferSize;
		}

		private void UpdateSpeed(int bytes)
		{
			UInt64 time = Utilities.UInt64UtcNow();
			_bytesTransferredInLastXSeconds += bytes;

			// Add a new transfer time
			_lastTransferTime = new TransferTime(time, bytes);
			_transferTimes.Enqueue(_lastTransferTime);

			// Remove transfertimes that are out of range
			while (_transferTimes.Count > 0)
			{
				// Entries older than SmoothFactor seconds leave the window and their bytes are
				// subtracted, which keeps the running sum equal to the queue's total.
				if (_transferTimes.Peek().Time < time - SmoothFactor * ONE_SECOND)
				{
					TransferTime t = _transferTimes.Dequeue();
					_bytesTransferredInLastXSeconds -= t.Bytes;
				}
				else
				{
					break;
				}
			}
		}
	}

	public class ActiveFileTransfer : TransferStats
	{
		public string Filename;

		public TransferDirection Direction;
		public ulong TeamUniqueId;
		public ulong PeerUniqueId;
		public TransferType ConnectionType;

		public ActiveFileTransfer(long transferSize)
			: base(transferSize)
		{
			TeamUniqueId = 0;
			PeerUniqueId = 0;
			Direction = TransferDirection.DownloadTransfer;
			ConnectionType = TransferType.DirectTransfer;
		}
	}

	public class TransferQueueStatus
	{
		public Int64 Bytes;
		public Int64 Files;

		public TransferQueueStatus()
		{
			Bytes = 0;
			Files = 0;
		}
	}
}
