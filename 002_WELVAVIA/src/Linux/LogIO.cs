/*
 * Writes timestamped lines into daily log files under one directory, and keeps a ring buffer of
 * the last 100 lines that can be dumped into an Error log and streamed to subscribers. It also
 * copies snapshots of processed files into a FileClone subfolder and prunes logs that are too old
 * or too large. The constructor sets names and paths, then calls SetLogParams, which fixes the
 * level and the size and age limits that WriteLine, CheckFilesForRemoving and
 * CheckOverallLogsForRemoving read later. All file output goes through WriteLine under the
 * instance lock, while the buffer is guarded by its SyncRoot. Write always reaches the file,
 * whereas WriteTrace, WriteTraceSection and WriteClone depend on the level.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Specialized;
using System.Collections;

namespace WELVAVIA.Linux
{
    public sealed class LogIO
    {
        /// <summary>
        /// Ordered by verbosity; SetLogParams maps the integers 1, 2 and 3 to ERROR, TRACE and
        /// TRACECLONE, and any other integer to NONE.
        /// </summary>
        public enum LOGLEVELS
        {
            NONE		= 0,
            ERROR		= 1, 
            TRACE		= 2, 
            TRACECLONE	= 3
        }

        /// <summary>
        /// Receives each line added to the ring buffer, already prefixed with its time stamp.
        /// </summary>
        public delegate void BufferLineAddedEventHandler(string newLine);

        #region Class variables

        /// <summary>
        /// Ring buffer of at most logBufferLength lines; its SyncRoot guards both the contents and
        /// the bufferLineAdded subscription and callbacks.
        /// </summary>
        StringCollection logBuffer;
        private event BufferLineAddedEventHandler bufferLineAdded;

        /// <summary>
        /// When true, Write, WriteTrace and WriteTraceSection also copy their text into logBuffer,
        /// independent of curLogLevel.
        /// </summary>
        bool writeTraceToBuffer;
        /// <summary>
        /// Also the upper bound SetLogParams puts on the per-file size, counted in units of 1024000
        /// bytes.
        /// </summary>
        public const int logBufferLength = 100;
        /// <summary>
        /// CheckOverallLogsForRemoving divides the overall size by this to get the first category's
        /// budget.
        /// </summary>
        public const int logParts = 7;

        /// <summary>
        /// Static, so all instances share one reference log, and each constructor overwrites it,
        /// with null when no reference log is passed.
        /// </summary>
        private static LogIO errorRefLog = null;

        private string logExtension;
        private string logPath;
        private string defaultLogName;
        private string errorLogName;
        /// <summary>
        /// Static and set by every constructor to &lt;logPath&gt;/FileClone, so all instances use
        /// the clone folder of the most recently constructed one.
        /// </summary>
        private static string cloneLogPath;

        /// <summary>
        /// Size in bytes at which WriteLine rolls the current file over; 0 when the level is NONE.
        /// </summary>
        private long maxLogfileSize;

        /// <summary>
        /// Age limit in whole days used by CheckFilesForRemoving, at most 10; static, so every
        /// instance shares it.
        /// </summary>
        public static int maxCloneFileDaysArch;
        /// <summary>
        /// Overall budget in bytes; SetLogParams replaces the initial value during construction.
        /// </summary>
        public long overAllLogSize = 10;
        #endregion

        #region Properties
		
        public LOGLEVELS				curLogLevel;

        public LogIO ErrorRefLog
        {
            set { errorRefLog = value; }
            get { return errorRefLog; }
        }

        public string LogPath
        {
            get { return logPath; }
        }

        /// <summary>
        /// Setting it writes a non-error line through Write, which reaches the default log file at
        /// any level.
        /// </summary>
        public bool WriteTraceToBuffer
        {
            set
            {
                writeTraceToBuffer = value;
                Write("WriteTraceToBuffer set to :" + writeTraceToBuffer, false);
            }
            get
            {
                return this.writeTraceToBuffer;
            }
        }
        #endregion

        #region Methods

        /*! \fn void LogIO(string path, string name, string extension, int level, int logSize, int cloneFileDaysArch)
         *  \brief Constructor from LogIO
         */
        public LogIO(string path, string name, string extension, int level, int logSize, int cloneFileDaysArch, int overAllLogSize, LogIO errorReferenceLog = null)
        {
            // Names and paths must be assigned before SetLogParams runs, because it may already
            // write a line through WriteLine.
            errorRefLog = errorReferenceLog;
            defaultLogName = name;
            // Every instance writes its error dumps to Log_<yyyyMMdd>_Error<extension> in its own
            // logPath.
            errorLogName = "Error";
            logExtension = extension;
            logPath = path;

            cloneLogPath = @logPath + Path.DirectorySeparatorChar + "FileClone";

            logBuffer = new StringCollection();

            //Logpfad falls er nicht vorhanden ist anlegen
            if (!Directory.Exists(logPath))
            {
                FileIO.CreateDirectory(logPath);
            }

            if (!Directory.Exists(cloneLogPath))
            {
                FileIO.CreateDirectory(cloneLogPath);
            }

            //Konfiguration für das Logging einlesen
            SetLogParams(level, logSize, cloneFileDaysArch, overAllLogSize);
        }

        /*! \fn void SetLogParams(int level, int logfileSize)
         *  \brief Sets the configuration params for LogIO 
         */
        public void SetLogParams(int level, int logfileSize, int cloneFileDaysArch, int overAll)
        {
            // Remembered so that a level change can be logged as a section. On the call from the
            // constructor it is still the default NONE, so any active level writes a section
            // header.
            LOGLEVELS orgLevel = curLogLevel;

            #region check for value validation

            // Inputs are clamped to at most 10 days, 100 units per file and 200 units overall;
            // smaller values, including zero or negative ones, pass through unchanged.
            if (cloneFileDaysArch > 10)
            {
                cloneFileDaysArch = 10;
            }
            if (logfileSize > logBufferLength)
            {
                logfileSize = logBufferLength;
            }
            if (overAll > 200)
            {
                overAll = 200;
            }

            #endregion

            switch (level)
            {
                case 1:		//only Errors are logged
                    curLogLevel = LOGLEVELS.ERROR;
                    break;
                case 2:		//Some Tracing + Errors are logged
                    curLogLevel = LOGLEVELS.TRACE;
                    break;
                case 3:		//Replicated Files + Tracing + Errors are logged
                    curLogLevel = LOGLEVELS.TRACECLONE;
                    break;
                default:	//no logging
                    curLogLevel = LOGLEVELS.NONE;
                    break;
            }

            if (curLogLevel == LOGLEVELS.NONE)
            {
                maxLogfileSize = 0;
                maxCloneFileDaysArch = 0;
                overAllLogSize = 0;
            }
            else
            {
                // Units of 1024000 bytes: logfileSize 5 gives 5120000 bytes per file and overAll
                // 50 gives 51200000 bytes, while a requested 150 is first clamped to 100 and gives
                // 102400000.
                maxLogfileSize = logfileSize * 1024000;
                maxCloneFileDaysArch = cloneFileDaysArch;
                overAllLogSize = overAll * 1024000;	
            }

            // At NONE nothing is written about the new level.
            if (curLogLevel != LOGLEVELS.NONE)
            {
                if (orgLevel != curLogLevel)
                    WriteTraceSection("Current LogLevel: " + level);
                else
                    WriteTrace("Current Loglevel: " + level, false);
            }
        }

        /*! \fn void Write(string strLine, bool error)
         *  \brief Writes a line into the current logfile and additionaly into its error logfile
         */
        public void Write(string strLine, bool error)
        {
            // The line goes to the default log first. For an error it is then framed by blank
            // lines in the Error log, followed by this log's buffer and the reference log's
            // buffer, so the Error file shows the error together with the lines that led to it.
            WriteLine(strLine, defaultLogName, error);
            if (error)
            {
                WriteLine(" ", errorLogName, false);
                WriteLine(strLine, errorLogName, true);
                WriteLine(" ", errorLogName, false);
                WriteBufferToLog();

                WriteLine(" ", errorLogName, false);
                // The reference log dumps into the Error file under its own logPath.
                if (errorRefLog != null)
                {
                    errorRefLog.WriteBufferToLog();
                }
            }

            // The buffer copy carries the flag as text, for example " - Error: True".
            if (this.writeTraceToBuffer)
                WriteToBuffer(strLine + " - Error: " + error);
        }

        /*! \fn void WriteTrace(string strLine, bool error)
         *  \brief Writes a line in the current logfile wenn the configurated loglevel allows this
         */
        public void WriteTrace(string strLine, bool error)
        {
            // At ERROR and NONE the file is skipped, but the buffer copy below still happens when
            // enabled.
            if (curLogLevel == LOGLEVELS.TRACE || curLogLevel == LOGLEVELS.TRACECLONE)
                WriteLine(strLine, defaultLogName, error);

            if (this.writeTraceToBuffer)
                WriteToBuffer(strLine);
        }

        public void WriteTraceSection(string strLine)
        {
            if (curLogLevel == LOGLEVELS.TRACE || curLogLevel == LOGLEVELS.TRACECLONE)
            {
                WriteLine("--------------", defaultLogName, false);
                WriteLine(strLine, defaultLogName, false);
            }

            if (this.writeTraceToBuffer)
                WriteToBuffer(strLine);
        }

        /*! \fn void WriteClone(string strSourceFilePath, string type)
         *  \brief Saves a Snapshot of the given file in the current logfile wenn the configurated loglevel allows this
         */
        public void WriteClone(string strSourceFilePath, string strType)
        {
            // Locks the same object as WriteLine; the lock is re-entrant, so the nested Write and
            // WriteLine calls do not block.
            lock (this)
            {
                if (curLogLevel == LOGLEVELS.TRACECLONE)
                {
                    // Only the file name is kept, so sources with the same name in different
                    // folders overwrite each other's snapshot, and the clone folder holds the
                    // latest copy.
                    string strDestFilePath = Path.GetFileName(strSourceFilePath);
                    try
                    {
                        CreateCloneDirectory();
                        // Waits for read access, bounded by the value 5 passed to
                        // FileIO.WaitForUnlockRead; if that fails, an error is logged and no copy
                        // is made.
                        if (!FileIO.WaitForUnlockRead(strSourceFilePath, 5))
                        {
                            //due to permission errors 
                            Write("No access to file: " + strSourceFilePath, true);
                            return;
                        }
                        File.Copy(@strSourceFilePath, cloneLogPath + Path.DirectorySeparatorChar + strDestFilePath, true);	//copy file to log dir
                        WriteFileLink("Processing " + strType + ": ", strDestFilePath);
                    }
                    catch (Exception ex)
                    {
                        Write("Error during WriteClone(): " + ex, true);
                    }
                }
            }
        }

        public void WriteClone(string strSourceFilePath, string strType, bool forceClone)
        {
            lock (this)
            {
                // With forceClone the file is copied at any level and without waiting for it to
                // unlock; otherwise the level-checked overload decides.
                if (forceClone)
                {
                    string strDestFilePath = Path.GetFileName(strSourceFilePath);
                    try
                    {
                        CreateCloneDirectory();
                        File.Copy(@strSourceFilePath, cloneLogPath + Path.DirectorySeparatorChar + strDestFilePath, true);	//copy file to log dir
                        WriteFileLink("Processing " + strType + ": ", strDestFilePath);
                    }
                    catch (Exception ex)
                    {
                        Write("Error during WriteClone(): " + ex , true);
                    }
                }
                else
                {
                    WriteClone(strSourceFilePath, strType);
                }
            }
        }

        public void WriteToBuffer(string line)
        {
            lock (logBuffer.SyncRoot)
            {
                // Once 100 lines are held, the oldest is dropped before the new one is added, so
                // the buffer always keeps the last 100.
                if (logBuffer.Count >= logBufferLength) //max logBufferLength samma lines
                {
                    logBuffer.RemoveAt(0);
                }
                line = DateTime.Now.ToString("HH:mm:ss.ffff ") + line;
                logBuffer.Add(line);
                try
                {
                    // The callback runs under the buffer lock, so subscribers receive lines in
                    // insertion order; any exception it throws is swallowed and never reaches the
                    // writer.
                    if (this.bufferLineAdded != null)
                    {
                        this.bufferLineAdded.Invoke(line);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void WriteBufferToLog()
        {
            // The count is read outside the lock. Lines added in between are still written,
            // because the snapshot is taken under the lock.
            if (logBuffer.Count > 0)
            {
                WriteLine(defaultLogName + " -------LogBufferBegin-----------------------", errorLogName, false);
                string[] lines;
                lock (logBuffer.SyncRoot)
                {
                    lines = new string[logBuffer.Count];
                    logBuffer.CopyTo(lines, 0);
                }
                foreach (string line in lines)
                {
                    WriteLine(line, errorLogName, false);
                }
                WriteLine(defaultLogName + " -------LogBufferEnd-----------------------", errorLogName, false);
            }
        }

        /// <summary>
        /// Called before each copy, so a clone folder deleted after construction is re-created.
        /// </summary>
        public void CreateCloneDirectory()
        {
            if (!Directory.Exists(cloneLogPath))
            {
                FileIO.CreateDirectory(cloneLogPath);
            }
        }

        /*! \fn void CheckFilesForRemoving()
         *  \brief Checks for each type of logfile if there are outdated files existing and removes them
         */
        public void CheckFilesForRemoving()
        {
            // Deletes files whose last write is more than maxCloneFileDaysArch whole days old.
            // With a limit of 3, a file written 3 days and 23 hours ago stays and one written 4
            // days ago goes; at level NONE the limit is 0, so anything a full day old goes.
            StringCollection files = new StringCollection();
            // Exceptions from this first pass reach the caller; only the clone-folder pass below
            // swallows them.
            if (Directory.Exists(logPath))
            {
                files.AddRange(Directory.GetFiles(logPath, "*.log"));
                files.AddRange(Directory.GetFiles(logPath, "*.snlog"));
                files.AddRange(Directory.GetFiles(logPath, "*.csv"));

                //remove old LogFiles
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    TimeSpan ts = DateTime.Now.Subtract(fileInfo.LastWriteTime);

                    if (ts.Days > maxCloneFileDaysArch)
                    {
                        FileIO.DeleteFileComplete(@file);
                    }
                }
            }
            try
            {
                if (Directory.Exists(cloneLogPath))
                {
                    //remove old Clonefiles
                    files.Clear();
                    files.AddRange(Directory.GetFiles(cloneLogPath, "*.log"));
                    files.AddRange(Directory.GetFiles(cloneLogPath, "*.snlog"));
                    files.AddRange(Directory.GetFiles(cloneLogPath, "*.event"));
                    files.AddRange(Directory.GetFiles(cloneLogPath, "*.msx"));
                    files.AddRange(Directory.GetFiles(cloneLogPath, "*.snx"));

                    foreach (string file in files)
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        TimeSpan ts = DateTime.Now.Subtract(fileInfo.LastWriteTime);

                        if (ts.Days > maxCloneFileDaysArch)
                        {
                            FileIO.DeleteFileComplete(@file);
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// removes complete logging directory if overall size is reached
        /// </summary>
        /// <param name="path"></param>
        /// <param name="logSize"></param>
        public void CheckOverallLogsForRemoving(string path, long logSize)
        {
            if (Directory.Exists(path)) 
            {
                try
                {
                    // Each category starts from the budget returned for the previous one, and the
                    // first gets logSize / 7. For example, logSize 70000000 gives 10000000 for
                    // guilog files; if they use 4000000, the next budget is 10000000 + 6000000 / 5
                    // = 11200000.
                    long resSpace = logSize / logParts;
                    // Categories are processed in a fixed order with partsLeft running from 5 down
                    // to 0, and the FileClone folder comes last; any exception stops the remaining
                    // categories silently.
                    string[] files = Directory.GetFiles(path, "*guilog*.snlog");
                    SortedList sortList = CreateSortedFileList(files);
                    resSpace = ProcessSortedFileList(sortList, resSpace, 5);

                    files = Directory.GetFiles(path, "*SyncInfo*.log");
                    sortList = CreateSortedFileList(files);
                    resSpace = ProcessSortedFileList(sortList, resSpace, 4);

                    files = Directory.GetFiles(path, "p2p*.log");
                    sortList = CreateSortedFileList(files);
                    resSpace = ProcessSortedFileList(sortList, resSpace, 3);
                    
                    files = Directory.GetFiles(path, "*Error*.snlog");
                    sortList = CreateSortedFileList(files);
                    resSpace = ProcessSortedFileList(sortList, resSpace, 2);
                    
                    files = Directory.GetFiles(path, "*o*.log");
                    sortList = CreateSortedFileList(files);
                    resSpace = ProcessSortedFileList(sortList, resSpace, 1);

                    if (Directory.Exists(path + "/FileClone"))
                    {
                        files = Directory.GetFiles(path + "/FileClone");
                        sortList = CreateSortedFileList(files);
                        resSpace = ProcessSortedFileList(sortList, resSpace, 0);
                    }
                }				
                catch (Exception)
                {
				
                }
            }
        }

        /// <summary>
        /// Orders files by last write time, oldest first, because SortedList sorts its long keys
        /// ascending. A file whose timestamp is already taken gets a random offset of 1 to 999
        /// ticks, retried until the key is free, so it stays within 0.1 ms of its real time but its
        /// order among equal timestamps is arbitrary.
        /// </summary>
        private static SortedList CreateSortedFileList(string[] files)
        {
            SortedList sortListName = new SortedList();
            foreach (string file in files)
            {
                FileInfo fileInfo = new FileInfo(file);
                if (!sortListName.ContainsKey(fileInfo.LastWriteTime.Ticks))
                {
                    sortListName.Add(fileInfo.LastWriteTime.Ticks, fileInfo);
                }
                else
                {
                    long iTicks = new Random().Next(1, 1000);
                    while (sortListName.ContainsKey(fileInfo.LastWriteTime.AddTicks(iTicks).Ticks))
                    {
                        iTicks = new Random().Next(1, 1000);
                    }

                    sortListName.Add(fileInfo.LastWriteTime.AddTicks(iTicks).Ticks, fileInfo);
                }
            }
            return sortListName;
        }

        /// <summary>
        /// Walks from newest to oldest, keeping each file that still fits within resSpace and
        /// deleting each one that does not once it can be locked for writing. A smaller, older file
        /// may still be kept after a larger one was deleted, and a file that stays locked is kept
        /// without being counted.
        /// </summary>
        private static long ProcessSortedFileList(SortedList sortList, long resSpace, int partsLeft)
        {
            long totalSize = 0;
            for (int i = sortList.Count - 1; i >= 0; i--)
            {
                FileInfo fileInfo = sortList.GetByIndex(i) as FileInfo;
                if (fileInfo != null)
                {
                    if (totalSize + fileInfo.Length <= resSpace)
                    {
                        totalSize += fileInfo.Length;
                    }
                    else
                    {
                        //remove log file if size overalllimit is reached, but no more then 5 sec waiting for unlock
                        if (FileIO.WaitForUnlockWrite(fileInfo.FullName, 5))
                        {
                            FileIO.DeleteFileComplete(fileInfo.FullName);
                        }
                    }
                }
            }
            // Unused budget is spread evenly over the remaining partsLeft categories; with
            // partsLeft 0 or no leftover the budget comes back unchanged.
            long unusedSpace = resSpace - totalSize;
            if (partsLeft > 0
                && unusedSpace > 0)
            {
                resSpace = resSpace + unusedSpace / partsLeft;
            }
            return resSpace;
        }

        /*! \fn void WriteLine(string strLine, string logName)
         *  \brief Writes a complete LogEntry into the given file
         */
        private void WriteLine(string strLine, string logName, bool error)
        {
            // The file name is Log_<yyyyMMdd>_<logName><extension>, so a new file starts each day.
            string date = DateTime.Now.ToString("yyyyMMdd");
            string completeFilename = logPath + Path.DirectorySeparatorChar + "Log_" + date + "_" + logName + logExtension;

            // The instance lock serializes writes and rollovers of this LogIO only; other
            // instances writing to the same file are not covered by it.
            lock (this)
            {
                Stream stream = null;

                try
                {
                    if (!File.Exists(@completeFilename))
                    {
                        File.Create(@completeFilename).Close();
                    }
                    stream = FileIO.OpenFileStreamAppend(@completeFilename);

                    StreamWriter sw = new StreamWriter(stream);
                    if (error)
                    {
                        // Each line holds the time stamp, the managed thread id, then ERROR: or
                        // TRC: and the text.
                        sw.WriteLine(DateTime.Now.ToString("HH:mm:ss.ffff ") + Thread.CurrentThread.ManagedThreadId + " ERROR: " + @strLine);
                    }
                    else
                    {
                        sw.WriteLine(DateTime.Now.ToString("HH:mm:ss.ffff ") + Thread.CurrentThread.ManagedThreadId + " TRC: " + @strLine);
                    }
                    sw.Flush();
                    sw.Close();

                    FileInfo fileInfo = new FileInfo(@completeFilename);
                    // Rollover: once the file reaches maxLogfileSize it is copied to a name with a
                    // -HHmmss suffix and deleted, so the next write starts a fresh file. At level
                    // NONE the limit is 0, so every line written through Write is rolled over at
                    // once.
                    if (fileInfo.Exists && fileInfo.Length >= maxLogfileSize)
                    {
                        //rename current acive log file
                        fileInfo.CopyTo(logPath + Path.DirectorySeparatorChar + "Log_" + date + "_" + logName + "-" + DateTime.Now.ToString("HHmmss") + logExtension, true);
                        fileInfo.Delete();
                    }
                }
                catch (Exception)
                {
                    //if error -> no logging possible!
                }
                finally
                {
                    // Closing here covers an exception that left the stream open; normally the
                    // writer's Close has already closed it.
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
            }
        }

        /*! \fn void WriteFileLink(string strLine, string strLinkToCopy)
         *  \brief Writes the LogEntry for a snapshot into the Log file
         */
        private void WriteFileLink(string strLine, string strLinkToCopy)
        {
            string temp = strLine + " CLONE: " + strLinkToCopy;
            WriteLine(temp, defaultLogName, false);
        }

        /// <summary>
        /// WriteToBuffer holds the same lock while adding a line and raising the event, so
        /// subscribing and copying under it means each line reaches the caller exactly once, either
        /// in the returned snapshot or through the callback.
        /// </summary>
        public StringCollection SubscribeToAndReturnBuffer(BufferLineAddedEventHandler callbackMethod)
        {
            StringCollection collection = new StringCollection();

            try
            {
                lock (logBuffer.SyncRoot)
                {
                    bufferLineAdded += callbackMethod;
                    string[] lines = new string[this.logBuffer.Count];
                    logBuffer.CopyTo(lines, 0);
                    collection.AddRange(lines);
                }
            }
            catch (Exception)
            {
            }

            return collection;
        }

        public void UnSubscribeFromBuffer(BufferLineAddedEventHandler callbackMethod)
        {
            bufferLineAdded -= callbackMethod;
        }
        #endregion
    }
}
