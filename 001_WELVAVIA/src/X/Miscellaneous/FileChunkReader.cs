using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace WELVAVIA.X.Miscellaneous
{
    /// <summary>
    /// Presents the files of one folder that match a mask as one continuous stream, opened one at a
    /// time in ordinal name order.
    /// </summary>
    public class FileChunkReader
    {
        int _curIdx = 0;
        List<string> _files = null;
        FileStream _fs = null;

        public FileChunkReader(String folder, String mask)
        {
            Init(folder, mask);
        }

        public void Init(String folder, String mask)
        {
            // Names are sorted, so chunk files must sort in sequence, for example part01 before
            // part02, and only the top folder is searched.
            _files = Directory.EnumerateFiles(folder, mask, SearchOption.TopDirectoryOnly).OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Returns the bytes read, -2 when no file is left to open, or -1 when a following file
        /// ends before the request is filled.
        /// </summary>
        public int Read(byte[] data, int offset, int bytesToRead)
        {
            if (_fs == null)
            {
                _fs = OpenFile();
                if (_fs == null)
                {
                    return -2; // no [more] files, or directory empty at all
                }
            }

            int read = _fs.Read(data, offset, bytesToRead); // returns zero if reached end of current file
            // A short read closes the current file and tries to fill the rest from the next one,
            // recursing across as many files as needed.
            if (read < bytesToRead) // switch to the next file, if any, or quit if there is no more
            {
                Close();
                _curIdx++; // jump to the next file
                int nextfile = Read(data, offset + read, bytesToRead - read);
                // On -2 the partial count from this file is returned, so the final short read at
                // the end of the last file is still reported.
                if (nextfile != -2) // Directory end?
                {
                    if (nextfile != bytesToRead - read)
                    {
                        return -1;  // error, less read than expected
                    }
                    else
                    {
                        return bytesToRead; // all is well, we have read the required amount of bytes from the (concatenated) file chunks
                    }
                }
            }

            return read;
        }

        public void Close()
        {
            if (_fs != null)
            {
                _fs.Close();
                _fs = null;
            }
        }

        FileStream OpenFile()
        {
            // Also covers the index running past the list after the last file is closed.
            if (_files == null || _curIdx >= _files.Count)
            {
                return null;
            }
            return new FileStream(_files[_curIdx], FileMode.Open, FileAccess.Read);
        }
    }
}
