/*
 * Reads raw bytes from the IOFile base class and hands them out zlib-compressed, so a caller pulls
 * deflated data through repeated Read calls. Reset starts a new deflate stream and must precede
 * the first Read. The ZStream keeps leftover input and pending output between calls. Once
 * Z_STREAM_END is reached the stream is closed with deflateEnd, after which Read returns true with
 * zero bytes.
 */
using System.Net.Sockets;

using zlib;

namespace WELVAVIA.X
{
    /// <summary>
    /// WelvaVia.X.
    /// Zlib deflate (compress) stream.
    /// </summary>
    public class ZlibInDeflate : IOFile
    {
        private const int _bufferSize = 4096;
        byte[] _buffer;
        ZStream _zStream;
        bool _done;

        // Constructor
        public ZlibInDeflate()
        {
            _zStream = new ZStream();
            _buffer = new byte[_bufferSize];
            _done = true;   // <-- Got to be done before streaming start
        }

        /// <summary>
        /// Calling Reset mid-stream first ends the current deflate so its state is released before
        /// deflateInit starts over.
        /// </summary>
        public void Reset()
        {
            if (_done == false)
            {
                // If not done, end the active deflate first
                _zStream.deflateEnd();
            }

            _zStream.avail_in = 0;
            _zStream.avail_out = 0;
            _zStream.next_in = null;
            _zStream.next_out = null;
            _zStream.deflateInit(zlibConst.Z_DEFAULT_COMPRESSION);
            _done = false;
        }

        public override bool Read(byte[] buffer,    // <-- Note: used as a ref
                                  int size,
                                  ref int bufferUsed,
                                  int offset = 0)
        {
            // bufferUsed counts only the compressed bytes placed in buffer during this call; true
            // with zero bytes means no more data.
            bufferUsed = 0;
            
            if (_done == true)
            {
                return true;
            }

            int e = 0;
            int f = zlibConst.Z_NO_FLUSH;
            
            do
            {
                // New input is read only after the previous chunk is fully consumed. A zero-byte
                // base read switches the flush mode to Z_FINISH so deflate emits its trailer.
                if (_zStream.avail_in == 0)
                {
                    int bytesRead = 0;
                    base.Read(_buffer, _bufferSize, ref bytesRead);
                    f = bytesRead > 0 ? zlibConst.Z_NO_FLUSH : zlibConst.Z_FINISH;
                    _zStream.avail_in = bytesRead;
                    _zStream.next_in = _buffer;
                    _zStream.next_in_index = 0;
                }

                do
                {
                    // Each pass points deflate at the unused tail of the caller's buffer, e.g.
                    // size 100 and bufferUsed 40 gives 60 bytes of room from index 40.
                    _zStream.avail_out = size - bufferUsed;
                    _zStream.next_out = buffer;
                    _zStream.next_out_index = bufferUsed;
                    e = _zStream.deflate(f);
                    if (e == zlibConst.Z_STREAM_ERROR)
                    {
                        Logger.DebugOutput("ZlibInDeflate.Read - Z_STREAM_ERROR");
                        return false;
                    }
                    
                    int defUsed = size - bufferUsed - _zStream.avail_out;
                    bufferUsed += defUsed;
                    
                    if (e == zlibConst.Z_STREAM_END)
                    {
                        _done = true;
                        _zStream.deflateEnd();
                        return true;
                    }

                    // A full output buffer ends the call early, and unconsumed input stays in
                    // _zStream for the next Read.
                    if (_zStream.avail_out == 0)
                    {
                        return true;
                    }
                } while (_zStream.avail_in != 0);
            } while (f != zlibConst.Z_FINISH);

            _done = true;
            _zStream.deflateEnd();
            return true;
        }
    }
}
