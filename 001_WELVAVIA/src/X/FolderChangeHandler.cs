/*
 * Callback for a folder change; renameEvent is optional and defaults to null.
 */
using System.IO;

namespace WELVAVIA.X
{
    public delegate void FolderChangeHandler(FileSystemEventArgs changeEvent, ulong actionTime, RenamedEventArgs renameEvent = null);
}
