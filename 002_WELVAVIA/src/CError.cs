/*
 * Defines an exception that carries a location trail, a message and a numeric error code, and
 * writes the message and location to the Logger. The folder helpers check whether a folder has
 * top-level files and count the files under it that IOFile.IsFileLocked reports as locked. A
 * folder counts as deletable when that count is zero.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA
{
	namespace X
	{
		
		// Classe che emette eccezioni
		public class CError : Exception
		{
			private string _where;            // Dove
			private string _message;          // Motivo
			private int   _error;             // Attribuzione di errore
			/// <summary>
			/// Only ever zero here, since no shown constructor or setter assigns it.
			/// </summary>
			private int   _win32ExceptionCode;
			
			public CError()
			{
				_error = 0;
				_win32ExceptionCode = 0;
			}

			//  Messaggio di errore
			public CError(string where, int error)
			{
				this._where = where;
				this._error = error;
				this._win32ExceptionCode = 0;
			}

			/// <summary>
			/// The text is held in _message and not passed to the base Exception, so
			/// Exception.Message keeps its default text; read GetMessage instead.
			/// </summary>
			public CError(string where, string message)
			{
				this._where = where;
				this._message = message;
				this._error = 0;
				this._win32ExceptionCode = 0;
			}
			~CError()  {}

			public string GetWhere()
			{
				return _where; 
			}

			public int GetError() 
			{ 
				return _error; 
			}		

			public void SetWhere(string where) 
			{ 
				_where = where; 
			}

			/// <summary>
			/// Builds a trail one entry per line: "A" followed by "B" gives "A\r\nB", while an
			/// empty or null start gives just "B".
			/// </summary>
			public void AppendToWhere(string where)
			{ 
				if(!string.IsNullOrEmpty(_where))
					_where += "\r\n";
				_where += where; 
			}

			public void SetMessage(string message) 
			{ 
				_message = message; 
			}

			public void SetError(int error) 
			{ 
				_error = error; 
			}

			public int GetWin32ExceptionCode() 
			{ 
				return _win32ExceptionCode; 
			}
		
			/// <summary>
			/// Returns the stored message, otherwise an empty string whatever the error code.
			/// </summary>
			public string GetMessage()
			{
				if(!string.IsNullOrEmpty(_message))
					return _message;

				if(_error != 0)
					return string.Empty;

				return string.Empty;
			}

			public void LogFatalError()
			{
				string msg = "Error: " + GetMessage();
				msg += "\nLocation: " + GetWhere();
				Logger.Add(msg);
			}
		}

		internal class FileUtility
		{
			public FileUtility ()
			{
			}

			public static bool IsFolderEmpty(string folder)
			{
				if(!System.IO.Directory.Exists(folder))
					return true;
				// Counts only files directly in the folder, so a folder that holds only subfolders
				// counts as empty.
				return System.IO.Directory.GetFiles (folder).Length == 0;
			}

			/// <summary>
			/// The files under the folder, at any depth, that cannot be opened for reading; a
			/// missing folder has none.
			/// </summary>
			public static long GetLockedFilenamesUnderFolder(out List<string> filenames, string folder)
			{
				List<string> files = new List<string>();
				Utilities.GetFilenamesUnderFolder(ref files, folder, true);
				filenames = files.FindAll(IOFile.IsFileLocked);
				return filenames.Count;
			}

			public static bool IsFolderDeletable(string folder)
			{
				List<string> lockedFiles;
				// True when no file under the folder reports as locked.
				return GetLockedFilenamesUnderFolder(out lockedFiles, folder) == 0;
			}
		}
	}
}
