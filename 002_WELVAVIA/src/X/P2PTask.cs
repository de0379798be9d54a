/*
 * Defines the integer task codes exchanged between peers and the server, and two byte enums built
 * on them. It also defines two 24-byte fixed-layout request structs that share one shape, and a
 * parser for a 44-byte block holding two ids and a 32-byte key. TaskType takes its values from the
 * P2PTask constants, so a constant and its enum member always stay equal. The two Convert methods
 * move data between the request structs, reusing the third field for a different purpose in each
 * struct.
 */
using System;
using System.Runtime.InteropServices;

namespace WELVAVIA.X
{
  public class P2PTask
  {
    /// <summary>
    /// The task codes run from 1 to 27 and from 29 to 48, plus 122 and 255. The value 28 is not
    /// used.
    /// </summary>
    public const int ADD_REQUEST_TYPE = 1;

    public const int ADD_RESPONSE_TYPE = 2;

    public const int ADD_NOTIFY_TYPE = 3;

    public const int SYNC_REQUEST_TYPE = 4;

    public const int SYNC_RESPONSE_TYPE = 5;

    public const int SYNC_NOTIFY_TYPE = 6;

    public const int FILE_DESTROY_TYPE = 7;

    public const int FILE_MOVE_TYPE = 8;

    public const int WANTED_FILE_LIST = 9;

    public const int HAVE_FILE_LIST = 10;

    public const int CHECKOUT_REQUEST_TYPE = 11;

    public const int CHECKIN_REQUEST_TYPE = 12;

    public const int PEER_DISC_TYPE = 13;

    public const int PEER_DISC_RESPONSE = 14;

    public const int ICON_OVERLAY_QUERY = 15;

    public const int REFRESH_GUI_FILES = 16;

    public const int ADD_USER = 17;

    public const int INVITE_USER = 18;

    public const int JOIN_TEAM = 19;

    public const int ACCEPT_INVITE = 20;

    public const int ADD_TEAM = 21;

    public const int REMOVE_USER = 22;

    public const int LEAVE_TEAM = 23;

    public const int GUI_TEAM = 24;

    public const int GUI_FILE = 25;

    public const int GUI_USER = 26;

    public const int GUI_INVITERESPONSE = 27;

    public const int CONNECTED_STATE = 29;

    public const int RECONNECT = 30;

    public const int DISCONNECT = 31;

    public const int ITEM_COUNTS = 32;

    public const int INVITE_EMAIL = 33;

    public const int EXISTING_USER = 34;

    public const int SETTINGS_CHANGE = 35;

    public const int PROGRESS_UPDATE = 36;

    public const int FOLDER_DESTROY_TYPE = 37;

    public const int STUNT_RECEIVE = 38;

    public const int STUNT_SEND = 39;


    public const int MESSAGE_SEND = 40;
    public const int MESSAGE_RECEIVED = 41;
    public const int STORED_OBJECT_RECEIVED = 42;
    public const int WANTED_MESSAGE_LIST = 43;
    public const int GUI_ERROR = 44;
    public const int ADD_ZLIB = 45;
    public const int RECEIVE_ZLIB = 46;
    public const int CHECKSUM_ERROR = 47;

    public const int TRY_OTHER_RESPONSE = 48;
    public const int ID_CHECK = 122;


    public const int NO_MORE_DATA = 255;

    /// <summary>
    /// This is a count limit, not a task code. At 1024 it is outside the byte range, so it cannot
    /// become a TaskType member.
    /// </summary>
    public const int MAX_SYNC_TASKS = 1024;



  }

  /// <summary>
  /// The task bytes above as they go on the wire, first byte of each request or reply between
  /// peers and of the stored-object replies of the server.
  /// </summary>
  public enum TaskType : byte
  {
    /// <summary>
    /// This is the only member with no matching P2PTask constant.
    /// </summary>
    FILE_SYNC_COMPLETE = 0,
    ADD_REQUEST64 = P2PTask.ADD_REQUEST_TYPE,
    /// <summary>
    /// Shares the value 1 with ADD_REQUEST64, so a switch over TaskType cannot list both as
    /// separate cases. Converting the byte 1 back to a name cannot tell which one was meant.
    /// </summary>
    STORED_OBJECT_OK = 1,
    ADD_RESPONSE64 = P2PTask.ADD_RESPONSE_TYPE,
    SYNC_REQUEST64 = P2PTask.SYNC_REQUEST_TYPE,
    SYNC_RESPONSE64 = P2PTask.SYNC_RESPONSE_TYPE,
    QUERY_FILES_REQUEST = P2PTask.WANTED_FILE_LIST,
    QUERY_FILES_RESPONSE = P2PTask.HAVE_FILE_LIST,
    MESSAGE_SEND = P2PTask.MESSAGE_SEND,
    MESSAGE_RECEIVED = P2PTask.MESSAGE_RECEIVED,
    STORED_OBJECT_RECEIVED = P2PTask.STORED_OBJECT_RECEIVED,
    ADD_REQUEST64_COMPRESS_CONF = P2PTask.ADD_ZLIB,
    ADD_RESPONSE64_COMPRESS_CONF = P2PTask.RECEIVE_ZLIB,
    TRY_OTHER_RESPONSE = P2PTask.TRY_OTHER_RESPONSE,
    NO_MORE_DATA = P2PTask.NO_MORE_DATA
  }

  /// <summary>
  /// The command byte of each diff record an rsync reply carries: up to DIFF_ADD it is the length
  /// of the literal bytes that follow, MATCH marks a matched block, DIFF_COPY and below copy from
  /// the old file, UNKNOWN (0) ends the reply.
  /// </summary>
  public enum DiffType : byte
  {
    UNKNOWN = 0,
    DIFF_ADD = 0xF8,
    MATCH = 0xFE,
    DIFF_COPY = 0xFF
  }

  /// <summary>
  /// With explicit offsets, the struct holds the task byte at offset 0, seven unused bytes, the
  /// file id at offset 8 and a 64-bit count at offset 16, for 24 bytes in all. ADD_REQUEST64 uses
  /// the same offsets.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct SYNC_REQUEST64
  {
    [FieldOffset(0)]
    public byte TaskType;

    [FieldOffset(8)]
    public ulong FileUniqueId;

    [FieldOffset(16)]
    public UInt64 NumCheckSums;

    /// <summary>
    /// Copies the fields one by one. The add request's StartPos lands in NumCheckSums, so the same
    /// 64-bit slot means a start offset in one struct and a checksum count in the other.
    /// </summary>
    public static SYNC_REQUEST64 Convert(ADD_REQUEST64 val)
    {
      SYNC_REQUEST64 sync = new SYNC_REQUEST64();
      sync.TaskType = val.TaskType;
      sync.FileUniqueId = val.FileUniqueId;
      sync.NumCheckSums = val.StartPos;
      return sync;
    }
  }

  [StructLayout(LayoutKind.Explicit)]
  internal struct ADD_REQUEST64
  {
    [FieldOffset(0)]
    public byte TaskType;

    [FieldOffset(8)]
    public ulong FileUniqueId;

    [FieldOffset(16)]
    public UInt64 StartPos;

    /// <summary>
    /// This is the inverse of SYNC_REQUEST64.Convert. Converting a value to the other struct and
    /// back returns the same three field values.
    /// </summary>
    public static ADD_REQUEST64 Convert(SYNC_REQUEST64 val)
    {
      ADD_REQUEST64 add = new ADD_REQUEST64();
      add.TaskType = val.TaskType;
      add.FileUniqueId = val.FileUniqueId;
      add.StartPos = val.NumCheckSums;
      return add;
    }

  }

  /// <summary>
  /// Splits a 44-byte block into a 4-byte user id, a 32-byte symmetric key and an 8-byte id, read
  /// with BitConverter in the machine's byte order.
  /// </summary>
  public class RSABLOCK
  {
    public UInt32 UserUniqueId;
    public UInt64 RealUniqueId;
    public byte[] SymmetricKey = new byte[32];

    public RSABLOCK(byte[] data)
    {
      // Input that is null or not exactly 4 + 32 + 8 = 44 bytes is ignored. Both ids then stay 0
      // and SymmetricKey keeps its freshly allocated 32-byte array.
      if (data == null || data.Length != 44)
        return;

      UserUniqueId = BitConverter.ToUInt32(data, 0);
      Buffer.BlockCopy(data, 4, SymmetricKey, 0, 32);
      RealUniqueId = BitConverter.ToUInt64(data, 36);
    }
  }
}
