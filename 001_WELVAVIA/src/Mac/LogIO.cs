/*
 * Writes timestamped lines to one log file per day and name. It mirrors errors into a separate
 * error log, together with a rolling buffer of the last 100 trace lines, and trims old or excess
 * log files. Every file write goes through WriteLine, which appends under a lock on the instance
 * and rolls the file over once it reaches maxLogfileSize. The in-memory buffer is filled by Write,
 * WriteTrace and WriteTraceSection only while WriteTraceToBuffer is on, and subscribers get each
 * new line through the bufferLineAdded event. SetLogParams, called from the constructor, sets the
 * level and limits that the write, clone and cleanup methods read. The error reference log, the
 * clone folder path and the clone age limit are static, so all instances share them.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Collections;

namespace WELVAVIA.Mac
{
	/// <summary>
	/// logs all activities
	/// </summary>
	public sealed class LogIO
	{

        #region delegates,enums

        public delegate void BufferLineAddedEventHandler(string newLine);

		/// <summary>
		/// SetLogParams maps the integers 1 to 3 onto these and turns any other integer into NONE.
		/// TRACE and TRACECLONE enable trace output; only TRACECLONE enables the unforced
		/// WriteClone.
		/// </summary>
		public enum LOGLEVELS
		{
			NONE = 0,
			ERROR = 1,
			TRACE = 2,
			TRACECLONE = 3
		};

		#endregion
        #region path,buffer
       


		public LogIO.LOGLEVELS curLogLevel;
       
		/// <summary>
		/// Once SetLogParams has run, this holds the total budget in bytes (overAll times 1024000),
		/// or 0 at level NONE.
		/// </summary>
		public long overAllLogSize=10;

		/// <summary>
		/// Caps both the in-memory buffer at 100 lines and the logfileSize argument of
		/// SetLogParams.
		/// </summary>
		public const int logBufferLength=100;
		/// <summary>
		/// Number of shares that CheckOverallLogsForRemoving splits the overall size budget into.
		/// </summary>
		public const int logParts=7;
        #endregion
        #region constructor
		public LogIO(string path, string name, string extension, int level,
			int logSize, int cloneFileDaysArch, int overAllLogSize,LogIO errorReferenceLog)
		{

			// errorRefLog is static, so the log passed here, null included, replaces the reference
			// for every instance.
			errorRefLog = errorReferenceLog;
			defaultLogName = name;
			errorLogName = "Error";
			logExtension = extension;
			logPath = path;
			// cloneLogPath is static as well, so the last constructed instance decides the clone
			// folder for all of them.
			cloneLogPath=logPath+Path.DirectorySeparatorChar+"FileClone";
			
			logBuffer = new StringCollection();
			if (!Directory.Exists(logPath)) FileIO.CreateDirectory(logPath);
			if (!Directory.Exists(cloneLogPath)) FileIO.CreateDirectory(cloneLogPath);

			
			// Runs last because it may already write a trace line, which needs the paths and
			// buffer set above.
			SetLogParams(level, logSize, cloneFileDaysArch, overAllLogSize);
		}

		/// <summary>
		/// set new Log values
		/// </summary>
		/// <param name="logfileSize">size of the logfile before it gets archived</param>
		/// <param name="cloneFileDaysArch">days before clonefiles are deleted</param>
		public void SetLogParams(int level, int logfileSize, int cloneFileDaysArch,int overAll)
		{
			// Holds the level from before this call. It decides between a section header (level
			// changed) and a plain trace line (level unchanged); on the first call from the
			// constructor it is NONE.
			LOGLEVELS curLevel = curLogLevel;


            // Arguments are clamped before use: clone retention to at most 10 days, logfileSize to
            // at most 100 and overAll to at most 200. Smaller values, negatives included, pass
            // through unchanged.
            if (cloneFileDaysArch > 10)
                cloneFileDaysArch = 10;

			// logfileSize specified in MB
			if (logfileSize>logBufferLength)
				logfileSize = logBufferLength;

			if (overAll>200)
				overAll=200;	
			

				
			switch (level)
			{
				default: curLogLevel=LOGLEVELS.NONE;
					break;
				case 1: curLogLevel=LOGLEVELS.ERROR;
					break;
				case 2: curLogLevel=LOGLEVELS.TRACE;
					break;
				case 3: curLogLevel=LOGLEVELS.TRACECLONE;
					break;
			}

			// At level NONE all limits go to zero. With maxLogfileSize 0, any line that Write
			// still writes rolls the file over at once, and with 0-day retention
			// CheckFilesForRemoving deletes every file at least one full day old.
			if (curLogLevel==LOGLEVELS.NONE)
			{

				maxLogfileSize = 0;
				maxCloneFileDaysArch = 0;
				overAllLogSize=0;

			} 
			else 
			{
			
				// Sizes are multiplied by 1024000, so logfileSize 5 gives a roll-over threshold of
				// 5,120,000 bytes and overAll 200 gives 204,800,000.
				maxLogfileSize = logfileSize*1024000;
				maxCloneFileDaysArch = cloneFileDaysArch;
				overAllLogSize=overAll*1024000;
			}


			if (curLogLevel!=LOGLEVELS.NONE) 
			{
				if (curLevel!=curLogLevel)
					WriteTraceSection("Current LogLevel: " + level.ToString());
				else	
					WriteTrace("Current Loglevel: "+level.ToString(),false);

			}
		}
        #endregion
        #region Write,Copy
		/// <summary>
		/// writes the given line into the logfile
		/// </summary>
		/// <param name="strLine">Line to write</param>
		/// <param name="error">flag if its an error</param>
		public void Write(string strLine, bool error)
		{
			WriteLine(strLine, defaultLogName, error);

			if (error) 
			{
				
			
				// The error goes to the error log between blank lines. It is followed by this
				// log's buffer and then by the buffer of the shared reference log.
				WriteLine(" ", errorLogName, false);
				WriteLine(strLine, errorLogName, true);
				WriteLine(" ", errorLogName, false);
				WriteBufferToLog();
				WriteLine(" ", errorLogName, false);

                if (errorRefLog!=null)
                    errorRefLog.WriteBufferToLog();

			}

            
			if (writeTraceToBuffer)
			{
				// Buffer lines carry the error flag as text, for example "Disk full - Error:
				// True".
				WriteToBuffer(strLine+" - Error: "+ error.ToString());
			}

		}

		public void WriteTrace(string strLine, bool error)
		{
			// Trace lines reach the file only at TRACE or TRACECLONE, but they still enter the
			// buffer when buffering is on. An error logged at a lower level can therefore dump
			// recent trace lines into the error log.
			if ((curLogLevel == LOGLEVELS.TRACE) || (curLogLevel == LOGLEVELS.TRACECLONE))
			    WriteLine(strLine, defaultLogName, error);

			if (writeTraceToBuffer)
			{
				WriteToBuffer(strLine);
			}

		}

        public void WriteTraceSection(string strLine)
		{
			if ((curLogLevel == LOGLEVELS.TRACE) || (curLogLevel == LOGLEVELS.TRACECLONE))
			{
				WriteLine("--------------", defaultLogName, false);
			    WriteLine(strLine, defaultLogName, false);
			}

			if (writeTraceToBuffer)
			{
				WriteToBuffer(strLine);
			}

		}
		/// <summary>
		/// copies the filename with the date in the log append
		/// </summary>
		/// <param name="strSourceFilePath">Path of source file</param>
		/// <param name="strType">type of the file (index or sending)</param>
		public void WriteClone(string strSourceFilePath, string strType)
		{
			// Locks on the instance, the same object WriteLine locks; Monitor locks are
			// re-entrant, so the nested WriteLine and Write calls do not block.
			lock (this) 
			{
				if (curLogLevel == LOGLEVELS.TRACECLONE) 
				{

					string strFileNameOnly=Path.GetFileName(strSourceFilePath);
					
					try 
					{
						
						CreateCloneDirectory();

                        // If WaitForUnlockRead returns false, the method logs an error and leaves
                        // the file uncloned.
                        if (!FileIO.WaitForUnlockRead(strSourceFilePath, 5))
                        {
                            Write("No access to file: " + strSourceFilePath, true);
                            return;
                        }

						// The copy keeps only the file name and overwrites an earlier clone with
						// the same name.
						File.Copy(strSourceFilePath, cloneLogPath+"\\"+strFileNameOnly,true);
						WriteFileLink("Processing " + strType + ": ", strFileNameOnly);

					} 
					catch(Exception ex)
					{
						this.Write("Error during WriteClone(): " +ex,true);

					}
				}
			}
		}
		public void WriteClone(string strSourceFilePath, string strType,bool forceClone)
		{
			lock (this) 
			{
				// Forcing skips both the TRACECLONE level check and the wait for a read unlock;
				// without force the call goes to the level-checked overload.
				if (forceClone) 
				{
               				
					string strFileNameOnly=Path.GetFileName(strSourceFilePath);
					
					try 
					{
						
						CreateCloneDirectory();

						File.Copy(strSourceFilePath, cloneLogPath+"\\"+strFileNameOnly,true);
						WriteFileLink("Processing " + strType + ": ", strFileNameOnly);

					} 
					catch(Exception ex)
					{
						this.Write("Error during WriteClone(): " +ex,true);

					}
				}
				else
				{
				    this.WriteClone(strSourceFilePath, strType);

				}
			}

		}
        #endregion
        #region Buffer
		public void WriteToBuffer(string line)
		{
			lock(logBuffer.SyncRoot)
			{
				// Drops the oldest line before adding once the buffer holds logBufferLength lines,
				// so the 101st line pushes out the first.
				if (logBuffer.Count>=logBufferLength)
					logBuffer.RemoveAt(0);

				line = DateTime.Now.ToString("HH:mm:ss.ffff ") + line;

				logBuffer.Add(line);

                try
                {
                    // The event is raised inside the buffer lock, which lets
                    // SubscribeToAndReturnBuffer hand out a snapshot without losing or repeating
                    // lines. An exception from one handler is swallowed and stops the remaining
                    // handlers for this line.
                    if (bufferLineAdded != null)
                        bufferLineAdded(line);
                }
                catch (Exception)
                {
                    return;
                }

			}
		}

		public void WriteBufferToLog()
		{
			// The buffer is copied under its lock and written to the file outside it, so file
			// writes never hold up WriteToBuffer callers.
			if (logBuffer.Count>0) 
			{
				WriteLine(defaultLogName+" -------LogBufferBegin-----------------------",errorLogName,false);

				string[] bufferLines;
				lock (logBuffer.SyncRoot)
				{
					bufferLines = new string[logBuffer.Count];
					logBuffer.CopyTo(bufferLines, 0);
				}
				foreach (String item in bufferLines)
				{
					WriteLine(item, errorLogName, false);
				}
				WriteLine(defaultLogName+" -------LogBufferEnd-----------------------",errorLogName,false);

			}
		}
        #endregion
        #region Check Files

		public void CreateCloneDirectory()
		{
			if (!Directory.Exists(cloneLogPath)) 
				FileIO.CreateDirectory(cloneLogPath);
		}


		public void CheckFilesForRemoving()
		{

			StringCollection list=new StringCollection();
			if (Directory.Exists(logPath)) 
			{
				// Deletes files older than maxCloneFileDaysArch whole days. With a limit of 10, a
				// file 10 days 23 hours old has Days 10 and stays, while one 11 days old goes.
				// Errors in this first pass are not caught; the clone-folder pass below applies
				// the same rule and swallows any error.
				list.AddRange(Directory.GetFiles(logPath,"*.log"));
				list.AddRange(Directory.GetFiles(logPath,"*.snlog"));
				list.AddRange(Directory.GetFiles(logPath,"*.csv"));

				foreach (string item in list)
				{
					FileInfo fi=new FileInfo(item);
					

					TimeSpan ts=DateTime.Now.Subtract(fi.LastWriteTime);

					if (ts.Days>maxCloneFileDaysArch)
						FileIO.DeleteFileComplete(item);


				}
			}


			try 
			{
				if (Directory.Exists(cloneLogPath)) 
				{
					list.Clear();
					list.AddRange(Directory.GetFiles(cloneLogPath,"*.log"));
					list.AddRange(Directory.GetFiles(cloneLogPath,"*.snlog"));
					list.AddRange(Directory.GetFiles(cloneLogPath,"*.event"));
					list.AddRange(Directory.GetFiles(cloneLogPath,"*.msx"));
					list.AddRange(Directory.GetFiles(cloneLogPath,"*.snx"));


					foreach (string item in list)
					{
						FileInfo fi=new FileInfo(item);
					

						TimeSpan ts=DateTime.Now.Subtract(fi.LastWriteTime);

						if (ts.Days>maxCloneFileDaysArch)
							FileIO.DeleteFileComplete(item);


					}
					
				}
			}
			catch (Exception)
			{
				
			}
			
				
		}



        /// <summary>
        /// checks all files in the log folder and deletes them if the overAllLogSize is exceeded
        /// </summary>
        /// <param name="path">folderpath</param>
        /// <param name="logSize">overAllLogSize</param>
		public void CheckOverallLogsForRemoving(string path, long logSize)
        {
            if (!Directory.Exists(path))
                return;
            
            try
            {
                // The budget is split into logParts shares. Each file group gets the current
                // share, and whatever a group leaves unused is divided among the groups still to
                // come. Example: logSize 7,000,000 gives 1,000,000; if guilog files use 400,000,
                // the leftover adds 600,000 / 5 = 120,000, so SyncInfo files get 1,120,000.
                long resSpace = logSize / logParts;

                resSpace = ProcessSortedFileList(CreateSortedFileList(Directory.GetFiles(path, "*guilog*.snlog")), resSpace, 5);
                resSpace = ProcessSortedFileList(CreateSortedFileList(Directory.GetFiles(path, "*SyncInfo*.log")), resSpace, 4);
                resSpace = ProcessSortedFileList(CreateSortedFileList(Directory.GetFiles(path, "p2p*.log")), resSpace, 3);
                resSpace = ProcessSortedFileList(CreateSortedFileList(Directory.GetFiles(path, "*Error*.snlog")), resSpace, 2);
                resSpace = ProcessSortedFileList(CreateSortedFileList(Directory.GetFiles(path, "*o*.log")), resSpace, 1);

				// The clone folder comes last with partsLeft 0, so its leftover is not carried
				// further.
				if (Directory.Exists(path+"/FileClone"))
					resSpace = ProcessSortedFileList(CreateSortedFileList(Directory.GetFiles(path+"/FileClone")), resSpace, 0);


            }
            catch (Exception)
            {
            }



        }

        #endregion
        #region Subscribe
        public StringCollection SubscribeToAndReturnBuffer(BufferLineAddedEventHandler callbackMethod)
		{
			StringCollection lBuffer=new StringCollection();

			try
			{
				lock (logBuffer.SyncRoot)
				{
                    // Subscribing and copying the buffer happen under the lock WriteToBuffer holds
                    // while raising the event. Each later line is therefore either in the returned
                    // copy or delivered to the callback, not both.
                    bufferLineAdded += callbackMethod;
				
					// fill pending lines to list
					string[] temp = new string[logBuffer.Count];
					logBuffer.CopyTo(temp, 0);
					lBuffer.AddRange(temp);
					
				}
			}
			catch (Exception)
			{
				return lBuffer;
			}

			return lBuffer;
		}

		public void UnSubscribeFromBuffer(BufferLineAddedEventHandler callbackMethod)
		{
            bufferLineAdded -= callbackMethod;

		}

        #endregion

        #region PrivateMethods
        private static SortedList CreateSortedFileList(string[] files)
        {
            SortedList newFileList = new SortedList();

            foreach (string fileItem in files)
            {
                FileInfo fileInfo = new FileInfo(fileItem);
                // Keying by last-write ticks makes the SortedList order files oldest first. A
                // clash gets a random offset of 1 to 999 ticks, retried until the key is free, so
                // both files stay in the list.
                if (!newFileList.ContainsKey(fileInfo.LastWriteTime.Ticks))
                {
                    newFileList.Add(fileInfo.LastWriteTime.Ticks, fileInfo);
                }
                else
                {
                    long intAdd = new Random().Next(1, 1000);
                    while (newFileList.ContainsKey(fileInfo.LastWriteTime.AddTicks(intAdd).Ticks))
                        intAdd = new Random().Next(1, 1000);
                    newFileList.Add(fileInfo.LastWriteTime.AddTicks(intAdd).Ticks, fileInfo);
                }

            }
            return newFileList;
        }

        /// <summary>
        /// checks all files in the sorted list: if it can be deleted, it isn't counted agains the available space
        /// if it can't the size is added to the used space
        /// after all files are checked this function calculates the new space
        /// new space = resSpace (the old one) + unused space / number of parts left (unused space could be negative but this indicates
        /// that space is already used up by the unlockable files)
        /// </summary>
        /// <param name="sortList"></param>
        /// <param name="resSpace"></param>
        /// <param name="partsLeft"></param>
        /// <returns></returns>
        private static long ProcessSortedFileList(SortedList sortList, long resSpace, int partsLeft)
        {
            long sizeUsed = 0;

            // Walks from newest to oldest. Files are kept while their sizes fit in resSpace; any
            // file that would exceed it is deleted once it can be opened for writing. A smaller,
            // older file can still be kept after a larger one was dropped. Example: a budget of
            // 1000 and files of 600, 300 and 200 (newest first) keeps 900, deletes the 200 file
            // and leaves 100 unused.
            for (int i = sortList.Count - 1; i >= 0; i--)
            {
                FileInfo fiItem = sortList.GetByIndex(i) as FileInfo;

                if (fiItem == null)
                    continue;

                if (sizeUsed + fiItem.Length <= resSpace)
                {
                    sizeUsed += fiItem.Length;

                }
                else
                {
                    if (FileIO.WaitForUnlockWrite(fiItem.FullName, 5))
                    {
                        FileIO.DeleteFileComplete(fiItem.FullName);
                    }
                }
            }

            long unusedSpace = resSpace - sizeUsed;
            // Nothing is carried forward when the group used its whole share or when no parts are
            // left, which also avoids dividing by zero.
            if (unusedSpace > 0 && (partsLeft > 0))
            {

                resSpace += unusedSpace / partsLeft;
            }
            return resSpace;
        }
        #endregion

        #region LogMethods
        private void WriteLine(string strLine,string logName, bool error)
		{
			string strDateNow;
			strDateNow=DateTime.Now.ToString("yyyyMMdd");

			// One file per day and log name: the name Error with extension .log gives Log_, the
			// eight-digit date, then _Error.log.
			string strLogfilePath=logPath+Path.DirectorySeparatorChar+"Log_"+strDateNow+"_"+logName+logExtension;

            FileStream srStream = null;

			lock (this)
			{
				try
				{
					if (!File.Exists(strLogfilePath)) 
					{
						// The stream from File.Create is closed at once so FileIO can reopen the
						// file for appending.
						File.Create(strLogfilePath).Close();
					}
				
				

					srStream=FileIO.OpenFileStreamAppend(strLogfilePath);
						
					StreamWriter sw=new StreamWriter(srStream);
						
					if (error) 
					{
						// Each line carries the time to ten-thousandths of a second, the managed
						// thread id and an ERROR or TRC tag.
						sw.WriteLine(DateTime.Now.ToString("HH:mm:ss.ffff ")+Thread.CurrentThread.ManagedThreadId+" ERROR: "+strLine);
					} 
					else 
					{
						sw.WriteLine(DateTime.Now.ToString("HH:mm:ss.ffff ")+Thread.CurrentThread.ManagedThreadId+" TRC: "+strLine);
					}
					sw.Flush();
					sw.Close();		

					FileInfo fi=new FileInfo(strLogfilePath);
                    
					// Roll-over happens after the write that reaches the limit: the file is copied
					// to a name with an HHmmss suffix and then deleted, so the next line starts a
					// fresh file for the day.
					if (fi.Exists && fi.Length>=maxLogfileSize)
					{
                    fi.CopyTo(logPath + Path.DirectorySeparatorChar + "Log_" + strDateNow + "_" + logName + "-" + DateTime.Now.ToString("HHmmss") + logExtension,true);
                    fi.Delete();
                    }
                }

				catch(Exception )
				{
				}
				finally
				{
					// Any write error is swallowed above; this still closes the stream if opening
					// succeeded.
					if (srStream!=null)
						srStream.Close();
				} 
			
			}


		}


		private void WriteFileLink( string strLine, string strLinkToCopy)
		{
			string strOut = strLine + " CLONE: " + strLinkToCopy;
			
			WriteLine(strOut,defaultLogName,false);
	
		}
        #endregion

        #region Properties

        public LogIO ErrorRefLog
		{
            get { return errorRefLog; }
            set { errorRefLog = value; }
		}

        public string LogPath
        {
            get { return logPath; }
        }


		public bool WriteTraceToBuffer
		{
			get{ return writeTraceToBuffer;}
			set
			{
				// Setting the flag logs the change through Write, and when turned on, that line
				// also lands in the buffer.
				writeTraceToBuffer=value;
				Write("WriteTraceToBuffer set to :"+writeTraceToBuffer,false);
			}
		}


		
        #endregion

        #region private
		private event BufferLineAddedEventHandler bufferLineAdded;

        private static LogIO errorRefLog;

        private string logExtension;
        private string logPath;

        private string defaultLogName;
        private string errorLogName;

        private static string cloneLogPath;


        private long maxLogfileSize;


        private StringCollection logBuffer;
		
        private bool writeTraceToBuffer;
		/// <summary>
		/// Public and static, so the retention set by whichever instance last ran SetLogParams
		/// applies to cleanup in every instance.
		/// </summary>
		public static int maxCloneFileDaysArch;

        #endregion
    }
}
