using System;
using System.Collections.Concurrent;
using System.IO;
using WELVAVIA.X;

namespace WELVAVIA.Linux
{
	/// <summary>
	/// The changes users made without the right to, filled from the P2P event thread and drained
	/// by the UI, and their undo. The core sends none of these changes to the server, so undoing
	/// brings the local folder back in line with the team.
	/// </summary>
	public class UnpermittedOperationQueue
	{
		private ConcurrentQueue<UnpermittedFileOperation> _fileOperations = new ConcurrentQueue<UnpermittedFileOperation>();
		private ConcurrentQueue<UnpermittedOutlookOperation> _outlookOperations = new ConcurrentQueue<UnpermittedOutlookOperation>();

		// HRESULT low words of ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION
		private const int SharingViolation = 32;
		private const int LockViolation = 33;

		public void AddFileOperation(SyncFileOperation type, string folder, string filename, string fullFilename, ulong teamID)
		{
			_fileOperations.Enqueue(new UnpermittedFileOperation(type, folder, filename, fullFilename, teamID));
		}

		/// <summary>
		/// The oldest queued file operation, or null when there is none.
		/// </summary>
		public UnpermittedFileOperation GetNextFileOperation()
		{
			UnpermittedFileOperation operation;
			return _fileOperations.TryDequeue(out operation) ? operation : null;
		}

		public UnpermittedOutlookOperation GetNextOutlookOperation()
		{
			UnpermittedOutlookOperation operation;
			return _outlookOperations.TryDequeue(out operation) ? operation : null;
		}

		/// <summary>
		/// A rename or move is turned back, an added item goes to the trash, a deleted or
		/// changed file is fetched again from the team and a removed read-only flag is set again.
		/// The quota notices have nothing to undo. FileLockedInUse means another program holds
		/// the file and the caller may retry.
		/// </summary>
		public ErrorIO.ID UndoFileOperation(UnpermittedFileOperation operation)
		{
			AppManager.Instance.InfoLog.WriteTrace("UndoFileOperation(" + operation.Type.ToString() + ", " + operation.FullFilename + ")", false);
			try
			{
				switch (operation.Type)
				{
					case SyncFileOperation.RenameOperation:
					case SyncFileOperation.MoveOperation:
						if (Directory.Exists(operation.NewFullFilename))
						{
							Directory.Move(operation.NewFullFilename, operation.FullFilename);
						}
						else
						{
							System.IO.File.Move(operation.NewFullFilename, operation.FullFilename);
						}
						break;
					case SyncFileOperation.AddOperation:
						if (FileIO.MoveFileToRecycleBin(operation.FullFilename) != 0)
						{
							return ErrorIO.ID.CommonError;
						}
						break;
					case SyncFileOperation.DeleteOperation:
					case SyncFileOperation.ModifyOperation:
						ResyncFromTeam(operation);
						break;
					case SyncFileOperation.UnsetReadOnlyOperation:
						Utilities.SetReadOnly(operation.FullFilename, true);
						break;
				}
			}
			catch (IOException ex)
			{
				int error = ex.HResult & 0xFFFF;
				if (error == SharingViolation || error == LockViolation)
				{
					return ErrorIO.ID.FileLockedInUse;
				}
				AppManager.Instance.InfoLog.Write("Error in UndoFileOperation: " + ex.ToString(), true);
				return ErrorIO.ID.CommonError;
			}
			catch (Exception ex)
			{
				AppManager.Instance.InfoLog.Write("Error in UndoFileOperation: " + ex.ToString(), true);
				return ErrorIO.ID.CommonError;
			}
			return ErrorIO.ID.OK;
		}

		/// <summary>
		/// Fetches the team's copy of the file again, or of every file under it for a folder.
		/// </summary>
		private void ResyncFromTeam(UnpermittedFileOperation operation)
		{
			P2PTeam team = AppManager.Instance.P2PProcessor.GetTeam(operation.TeamID);
			if (team == null)
			{
				return;
			}

			string folderPrefix = operation.Filename + Path.DirectorySeparatorChar;
			foreach (P2PFile file in team.Files)
			{
				if (file.Filename == operation.Filename || file.Filename.StartsWith(folderPrefix))
				{
					file.Resync();
				}
			}
		}
	}
}
