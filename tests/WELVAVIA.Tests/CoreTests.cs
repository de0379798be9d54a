/*
 * Tests engine helpers that need no server or running program. They cover the compress-and-encode
 * round trip, the task type bytes at the head of request structures, and a folder watcher
 * restarted on the same folder.
 */
using System;
using System.IO;
using System.Threading;
using WELVAVIA.X;
using Xunit;

namespace WELVAVIA.Tests
{
	public class CoreTests
	{
		[Fact]
		public void CompressedTextComesBackWhole()
		{
			string text = "<TeamCustomData networkType=\"2\" name=\"Projects\"/>";
			// The round trip must give back the exact text.
			Assert.Equal(text, Utilities.DecodeDecompress(Utilities.CompressEncode(text)));
		}

		[Fact]
		public void RequestsCarryTheTaskBytesThePeersRead()
		{
			// The other peers switch on these numbers: 1 add, 45 compressed add, 4 sync, 9 file list.
			byte[] add = Utilities.StructToArray(new ADD_REQUEST64 { TaskType = (byte)TaskType.ADD_REQUEST64_COMPRESS_CONF, FileUniqueId = 7 });
			// Only the first nine marshalled bytes are checked: the task type 45, then seven zero
			// bytes, then 7 as the first byte of FileUniqueId.
			Assert.Equal(new byte[] { 45, 0, 0, 0, 0, 0, 0, 0, 7 }, System.Linq.Enumerable.Take(add, 9));
			Assert.Equal(new byte[] { 1, 2, 4, 5, 9, 10, 46, 48, 0 }, new[] { (byte)TaskType.ADD_REQUEST64, (byte)TaskType.ADD_RESPONSE64,
				(byte)TaskType.SYNC_REQUEST64, (byte)TaskType.SYNC_RESPONSE64, (byte)TaskType.QUERY_FILES_REQUEST, (byte)TaskType.QUERY_FILES_RESPONSE,
				(byte)TaskType.ADD_RESPONSE64_COMPRESS_CONF, (byte)TaskType.TRY_OTHER_RESPONSE, (byte)TaskType.FILE_SYNC_COMPLETE });
		}

		[Fact]
		public void AFolderWatchedAgainRightAfterItsWatcherStoppedReportsChanges()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavia-watch-" + Guid.NewGuid().ToString("N"))).FullName;
			ManualResetEvent stopFirst = new ManualResetEvent(false), stopSecond = new ManualResetEvent(false), changed = new ManualResetEvent(false);
			try
			{
				// The first watcher's callback does nothing; only its stopping matters.
				FolderChangeThread first = new FolderChangeThread(folder, (e, time, renamed) => { }, stopFirst);
				first.Start();
				// Gives the watcher thread time to start before it is stopped.
				Thread.Sleep(500);
				// as FolderChange.Dispose and a new FolderChange for the same sync folder do
				stopFirst.Set();
				// Returns once the first thread has ended, so the second starts on a folder no
				// longer watched.
				first.Wait();
				FolderChangeThread second = new FolderChangeThread(folder, (e, time, renamed) => changed.Set(), stopSecond);
				second.Start();
				Thread.Sleep(500);
				System.IO.File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
				// The write must reach the second watcher's callback within ten seconds.
				Assert.True(changed.WaitOne(10000));
			}
			finally
			{
				// Stops the second watcher and removes the folder whether or not the assertion
				// held.
				stopSecond.Set();
				Directory.Delete(folder, true);
			}
		}
	}
}
