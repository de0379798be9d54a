/*
 * Wraps a File record as a P2PFile that exposes its identifiers, owner, dates, versions, sync
 * state, sizes and checksums as read-only properties, and forwards check-in, check-out and resync
 * requests to it. P2PFileCollection is a List of these wrappers that FillCollection builds from a
 * List<File>, one new wrapper per input File, in the same order. A wrapper holds only a reference
 * to its File, so every property reads through to the attached File on each call.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
    /// <summary>
    /// P2P File.
    /// For passing files to P2P Resources.
    /// </summary>
    public class P2PFile
    {
        /// <summary>
        /// The wrapped record is null until Attach is called, and every member below dereferences
        /// it, so Attach must come first.
        /// </summary>
        File _file;
        
        public P2PFile()
        {
        }

        /// <summary>
        /// Replaces any earlier attachment, so the wrapper then reflects the new File only.
        /// </summary>
        public void Attach(File file)
        {
            _file = file;
        }

        public bool CheckIn()
        {
            return _file.CheckIn();
        }

        public bool CheckOut()
        {
            return _file.CheckOut();
        }

        public void Resync()
        {
            _file.PostResync();
        }

        #region P2P
        
        public UInt64  UniqueId
        {
            get
            {
                return _file.UniqueId;
            }
        }

        public string Filename
        {
            get
            {
                return _file.Filename;
            }
        }

        public UInt64 TeamUniqueId
        {
            get
            {
                return _file.TeamUniqueId;
            }
        }

        public string OwnerUser
        {
            get
            {
                return _file.OwnerUser;
            }
        }

        public string ModifiedDate
        {
            get
            {
                return _file.ModifiedDate;
            }
        }

        public string LocalModifiedDate
        {
            get
            {
                return _file.LocalModifiedDate;
            }
        }

        /// <summary>
        /// Version, LocalVersion, SyncType and SyncStatus are cast from the File's own types, so
        /// all four reach callers as one unsigned type.
        /// </summary>
        public UInt64 Version
        {
            get
            {
                return (UInt64)_file.Version;
            }
        }

        public UInt64 LocalVersion
        {
            get
            {
                return (UInt64)_file.LocalVersion;
            }
        }

        public UInt64 SyncType
        {
            get
            {
                return (UInt64)_file.SyncType;
            }
        }

        public UInt64 SyncStatus
        {
            get
            {
                return (UInt64)_file.SyncStatus;
            }
        }

        public Int64 FileSize
        {
            get
            {
                return _file.FileSize;
            }
        }

        public string CheckSum
        {
            get
            {
                return _file.CheckSum;
            }
        }

        public string LocalCheckSum
        {
            get
            {
                return _file.LocalCheckSum;
            }
        }

        /// <summary>
        /// Unlike Filename, this asks the File to build its full path through GetFullPathName.
        /// </summary>
        public string FullFilename
        {
            get
            {
                return _file.GetFullPathName();
            }
        }

        public UInt64 CreatorPeerUniqueId
        {
            get
            {
                return _file.CreatorPeerUniqueId;
            }
        }

        public UInt64 SourcePeerUniqueId
        {
            get
            {
                return _file.SourcePeerUniqueId;
            }
        }
        #endregion
    }

    public class P2PFileCollection : List<P2PFile>
    {
        public P2PFileCollection()
        {
        }

        /// <summary>
        /// The finalizer only clears the list, and the wrappers and their Files are left to the
        /// garbage collector.
        /// </summary>
        ~P2PFileCollection()
        {
            ReleaseFiles();
        }

        /// <summary>
        /// Appends rather than replaces, so calling it twice without ReleaseFiles holds each File
        /// twice.
        /// </summary>
        public void FillCollection(List<File> files)
        {
            foreach (File file in files)
            {
                P2PFile p2pFile = new P2PFile();
                p2pFile.Attach(file);
                Add(p2pFile);
            }
        }

        /// <summary>
        /// Drops all wrappers and leaves the underlying File objects untouched.
        /// </summary>
        public void ReleaseFiles()
        {
            Clear();
        }
    }
}
