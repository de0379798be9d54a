using System;

namespace WELVAVIA.X {
	/// <summary>
	/// Keeps a 16384 byte window of the file. Valid data runs from _bufPos up to _bufDataSize.
	/// </summary>
	public class ReadAhead : IOFile {
		// Constructor/Destructor
		public ReadAhead() {
      _bufPos = 0;
      _bufDataSize = 0;
      _fileSize = 0;
    }

		~ReadAhead() {
    }

    // Functions
    public override bool Create(string fileName, System.IO.FileAccess desiredAccess, System.IO.FileShare shareMode, 
                object securityAttributes, System.IO.FileMode creationDisposition, 
                System.IO.FileAttributes fileAttributes, IOFile templateFile = null, bool throwError = true) {
      var retval = base.Create(fileName,desiredAccess,shareMode,securityAttributes,creationDisposition,fileAttributes,templateFile,throwError);
      _fileSize = GetSize();
      return retval;
    }

    //returns bytes left in buffer
    public long IncrementPosition(long amount, long sizeNeeded) {
      //figure out how much we need
      long dataToAdd = _buffer.Length;//check if we have more then we need 
      if(amount + sizeNeeded > _bufDataSize - _bufPos) {
                                                       //pad up so we have one buffer
                                                       //adjust positions then
        if(_bufPos + amount < _bufDataSize) {
          _bufPos += amount;
        }
        else {
          _bufPos = _bufDataSize;
        }
        //copy the amount
        int left = (int)(_bufDataSize - _bufPos);
        // BlockCopy handles overlapping source and destination within the same array correctly.
        Buffer.BlockCopy(_buffer, (int)_bufPos, _buffer, 0, left);
        //fill the rest of the buffer
        int amountRead = 0;
        if(!Read(_buffer, (int)dataToAdd - left, ref amountRead, left)) {
          Logger.Add("ReadAhead.IncrementPosition - Read");
        }
        //adjust the data buffersize and datasize
        _bufDataSize = left + amountRead;
        _bufPos = 0;
      }
      else
        _bufPos += amount;
      return _bufDataSize - _bufPos;
    }

    /// <summary>
    /// pos is relative to the current position and is not checked against the valid data size.
    /// </summary>
    public byte GetByte(long pos) {
      return _buffer[_bufPos + pos];
    }

    public byte[] GetData() {
      // Returns everything up to the end of the array, which may include stale bytes past
      // _bufDataSize.
      return Utilities.SubArray(_buffer, (int)_bufPos /*start index*/,
	      (int)(_buffer.Length - _bufPos) /*length of buffer to return*/);
    }

    // State Variables
    long _bufPos;
    long _bufDataSize;
    byte[] _buffer = new byte[16384];
    long _fileSize;
  }
}
