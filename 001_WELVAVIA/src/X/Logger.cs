/*
 * Writes timestamped lines to one log file per day under Folder, with Add, Stop and Start
 * serialized by one static lock. Add gets the writer from GetFileWriter, which opens a new file
 * when the calendar day changes. Once the file grows past MaxLogFileSize, Add renames it aside, so
 * the next Add reopens a fresh one. Stop closes the writer and silences logging until Start
 * restores the previous level. Listeners hear of opened and stored files through the two events.
 */
using System;
using System.IO;
using System.Threading;

namespace WELVAVIA.X {
  public class Logger {
    static DateTime _lastWrite = DateTime.MinValue;
    static object _lock = new Object();
    /// <summary>
    /// Level that Start restores; before any Stop it is ErrorLogging.
    /// </summary>
    static LogLevel _lastLogLevel = LogLevel.ErrorLogging;

    //state
    public static LogLevel LogLevel;
    public static string Folder;
    public static string CurrentFilename;
    public static string BaseName;
    public static long MaxLogFileSize;
    static TextWriter _fileWriter = null;

    protected Logger() { }

    ~Logger() {
      
    }

    /// <summary>
    /// Every failure while writing or rolling over is swallowed, so logging never throws to the
    /// caller.
    /// </summary>
    public static void Add(string message, bool error = true, bool messageBox = false) {
      if(LogLevel == LogLevel.NoLogging) {
        return;
      }

      lock (_lock) {
        try {
          GetFileWriter();
          var strError = error ? " ERROR: " : " ";
          int threadID = Thread.CurrentThread.ManagedThreadId;
          string s = GetTimeStamp() + " " + threadID + strError + message;

          _fileWriter.WriteLine(s);
          _fileWriter.Flush();

          FileInfo fi = new FileInfo(CurrentFilename);
          // Size is read back after each flush; once over the limit the writer is dropped and the
          // next Add opens a new file through GetFileWriter.
          if (fi.Length > MaxLogFileSize) {
            _fileWriter.Flush();
            _fileWriter.Dispose();
            _fileWriter = null;
            DateTime d = DateTime.Now;
            // Rolled files carry second-resolution time after BaseName with no underscore, unlike
            // the daily name.
            var newname = Folder + Utilities.DirectorySeparator + BaseName + d.ToString("yyyyMMdd-HHmmss") + ".log";
            System.IO.File.Move(CurrentFilename, newname);
            if (LogStoreCallback != null) {
              LogStoreCallback(newname);
            }
          }
        }
        catch(System.Exception) {
        }
      }
    }

    public static string GetDateStamp() {
      return DateTime.Now.ToString("yyyy-MM-dd");
    }

    public static string GetTimeStamp() {
      return DateTime.Now.ToString("HH:mm:ss.fff");
    }

    public static void DebugOutput(string message) {
      // Debug lines are written, unmarked as errors, only at levels other than NoLogging and
      // ErrorLogging.
      if (LogLevel != LogLevel.NoLogging && LogLevel != LogLevel.ErrorLogging) {
        Add(message, false);
      }
    }

    public static TextWriter GetFileWriter() {
      DateTime now = DateTime.Now;
      // Any increase in day, month or year reopens the file: going from the 31st of one month to
      // the 1st of the next fails the day test but passes the month test.
      if (now.Day > _lastWrite.Day || now.Month > _lastWrite.Month || now.Year > _lastWrite.Year) {
        if (_fileWriter != null) {
          _fileWriter.Dispose();
          _fileWriter = null;
        }
      }
      _lastWrite = now;
      if (_fileWriter == null) {
        var fn = Path.Combine(Folder,BaseName + "_" + now.ToString("yyyyMMdd") + ".log");
        CurrentFilename = fn;

        //if there is already logfile with that name, they try to app to it, so I need to write "start" into a copy first
        var oldFileCopy = false;
        // An existing daily file is moved aside, and its text is copied into the reopened file
        // before the New Log marker, so earlier lines keep their place.
        var tmplogpath = fn + ".tmplog";
        if (System.IO.File.Exists(CurrentFilename)) {
          //create a temp log file to put log's first data into
          if (System.IO.File.Exists(tmplogpath)) {
            System.IO.File.Delete(tmplogpath);
          }
          System.IO.File.Move(fn, tmplogpath);
          oldFileCopy = true;
        }
        //write everything the log file needs
        _fileWriter = new StreamWriter(System.IO.File.Open(fn, FileMode.Append, FileAccess.Write, FileShare.Read));
        if (oldFileCopy && System.IO.File.Exists(tmplogpath)) {
          try {
            using (FileStream stream = new FileStream(tmplogpath, FileMode.Open))
            using (StreamReader reader = new StreamReader(stream)) {
              _fileWriter.Write(reader.ReadToEnd());
              _fileWriter.Flush();
            }
          }
          catch {
          }
          System.IO.File.Delete(tmplogpath);
        }

        //write the end of the log
        _fileWriter.WriteLine("****************New Log*****************");
        _fileWriter.Flush();

        if (LogStoreCallback != null) {
          LogStoreCallback(CurrentFilename);
        }

        if (NewLogCallback != null) {
          NewLogCallback(CurrentFilename);
        }
      }

      return _fileWriter;
    }

    // stops logging and remembers the level so Start can restore it
    public static void Stop() {
      lock (_lock) {
        _lastLogLevel = LogLevel;
        LogLevel = LogLevel.NoLogging;
        if (_fileWriter != null) {
          _fileWriter.Dispose();
          _fileWriter = null;
        }
      }
    }

    public static void Start() {
      lock (_lock) {
        LogLevel = _lastLogLevel;
      }
    }

    public static event LoggerHandler NewLogCallback;
    public static event LoggerHandler LogStoreCallback;
    public static void OnLogStoreCallback(string filename) {
      if (LogStoreCallback != null) LogStoreCallback(filename);
    }

    public static void OnNewLogCallback(string filename) {
      if (NewLogCallback != null) NewLogCallback(filename);
    }
  };
}
