/*
 * Accepts zlib-compressed bytes through Write, inflates them and forwards the decompressed data to
 * the IOFile base Write. Reset initialises the inflate state and must be called before the first
 * Write; one stream can then span many Write calls until Z_STREAM_END.
 */
using zlib;

namespace WELVAVIA.X
{
    /// <summary>
    /// WelvaVia.X.
    /// Zlib inflate (decompress) stream for output.
    /// </summary>
    public class ZlibOutInflate : IOFile
    {
        ZStream _zStream;
        
        // Constructor
        public ZlibOutInflate() : base()
        {
            _zStream = new ZStream();
        }
        
        public void Reset()
        {
            _zStream.avail_in = 0;
            _zStream.avail_out = 0;
            _zStream.next_in = null;
            _zStream.next_out = null;
            _zStream.inflateInit();
        }
        
        /// <summary>
        /// Returns the number of input bytes consumed, or 0 on an inflate error, while bytesWritten
        /// accumulates the decompressed bytes the base accepted.
        /// </summary>
        public override long Write(byte[] buffer,
                                   int size,
                                   ref int bytesWritten)
        {
            bytesWritten = 0;
            _zStream.avail_in = size;
            // When only part of buffer is valid, the first size bytes are copied so inflate never
            // reads past them.
            _zStream.next_in = (size != buffer.Length) ? Utilities.SubArray(buffer, 0, size) : buffer;
            _zStream.next_in_index = 0;
            byte[] outBuffer = new byte[32768];
            while (true)
            {
                _zStream.avail_out = 32768;
                _zStream.next_out = outBuffer;
                _zStream.next_out_index = 0;

                int e = _zStream.inflate(zlibConst.Z_NO_FLUSH);
                // A preset dictionary is not handled, so Z_NEED_DICT is treated as corrupt data.
                if (e == zlibConst.Z_NEED_DICT)
                {
                    e = zlibConst.Z_DATA_ERROR;
                }

                switch (e)
                {
                    case zlibConst.Z_DATA_ERROR:
                    case zlibConst.Z_MEM_ERROR:
                        // Data and memory errors end the inflate state, so Reset is needed before
                        // reuse; Z_STREAM_ERROR leaves the state as it is.
                        _zStream.inflateEnd();
                        Logger.DebugOutput("ZlibOutInflate.Write - inflate error " + e.ToString());
                        return 0;
                    case zlibConst.Z_STREAM_ERROR:
                        Logger.DebugOutput("ZlibOutInflate.Write - inflate error " + e.ToString());
                        return 0;
                }

                int bytesUsed = (32768 - _zStream.avail_out);
                if (bytesUsed > 0)
                {
                    int bytesWrite = 0;
                    base.Write(outBuffer, bytesUsed, ref bytesWrite);
                    bytesWritten += bytesWrite;
                }

                if (e == zlibConst.Z_STREAM_END)
                {
                    _zStream.inflateEnd();
                    Logger.DebugOutput("ZLIB end of stream found");
                    // After stream end, avail_in holds any trailing bytes beyond the stream, so
                    // size 100 with 10 left returns 90.
                    return size - _zStream.avail_in;
                }
                
                // A partly filled output buffer means inflate has used all the input it can, while
                // a full one loops to drain more output.
                if (_zStream.avail_out != 0)
                {
                    break;
                }
            }
            
            return size - _zStream.avail_in;
        }
    }
}
