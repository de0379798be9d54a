namespace WELVAVIA.X
{
  /// <summary>
  /// File version control signals
  /// </summary>
  public class FileSignals
  {
    /// <summary>
    /// Functions for signals
    /// </summary>
    public delegate void Slot(File file);

    /// <summary>
    /// Each slot is a plain delegate field, null until assigned, so check it before invoking; plain
    /// assignment replaces an earlier handler, += combines them.
    /// </summary>
    public FileSignals.Slot FileAdded;
    public FileSignals.Slot FileDeleted;
    public FileSignals.Slot FileUpdated;
    public FileSignals.Slot FileRenamed;
    public FileSignals.Slot FileSyncStatusChanged;
    public FileSignals.Slot FileUnreadChanged;
    public FileSignals.Slot FileCheckOutChanged;
    public FileSignals.Slot FileStored;
  }
}
