/*
 * Defines the integer task codes exchanged between peers, two 64-bit request layouts with fixed
 * field offsets, and a parser for a 44-byte block. SYNC_REQUEST64 and ADD_REQUEST64 share one
 * shape: a type byte at offset 0 and two 64-bit fields at offsets 8 and 16. Each Convert method
 * therefore copies field by field, and the third field keeps its raw value under a new name.
 * RSABLOCK only reads from a byte array and never writes one back.
 */
using System;
using System.Runtime.InteropServices;


namespace WELVAVIA.X
{
    /// <summary>
    /// This class defines the task type constants that are used during
    /// task transmission.
    /// </summary>
    public class P2PTask
    {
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

        public const int MAX_SYNC_TASKS = 1024;
    }

    // Dynamically allocated no matter what.
    [StructLayout(LayoutKind.Explicit)]
    struct SYNC_REQUEST64
    {
        /// <summary>
        /// The explicit offsets leave bytes 1 to 7 unused. Each struct is laid out over 24 bytes,
        /// with both 64-bit fields on 8-byte boundaries.
        /// </summary>
        [FieldOffset(0)]
        public byte TaskType;
        [FieldOffset(8)]
        public ulong FileUniqueId;
        [FieldOffset(16)]
        public ulong NumCheckSums;

        /// <summary>
        /// StartPos is copied into NumCheckSums unchanged. For example, an add request with
        /// StartPos 4096 becomes a sync request with NumCheckSums 4096.
        /// </summary>
        public static SYNC_REQUEST64 Convert(ADD_REQUEST64 val)
        {
            SYNC_REQUEST64 cRequest = new SYNC_REQUEST64();
            cRequest.TaskType = val.TaskType;
            cRequest.FileUniqueId = val.FileUniqueId;
            cRequest.NumCheckSums = val.StartPos;

            return cRequest;
        }
    }

    // Dynamically allocated no matter what.
    [StructLayout(LayoutKind.Explicit)]
    struct ADD_REQUEST64
    {
        [FieldOffset(0)]
        public byte TaskType;
        [FieldOffset(8)]
        public ulong FileUniqueId;
        [FieldOffset(16)]
        public ulong StartPos;

        /// <summary>
        /// This is the reverse of SYNC_REQUEST64.Convert, so converting one way and back returns
        /// the same three field values.
        /// </summary>
        public static ADD_REQUEST64 Convert(SYNC_REQUEST64 val)
        {
            ADD_REQUEST64 aRequest = new ADD_REQUEST64();
            aRequest.TaskType = val.TaskType;
            aRequest.FileUniqueId = val.FileUniqueId;
            aRequest.StartPos = val.NumCheckSums;

            return aRequest;
        }
    }

    public class RSABLOCK
    {
        public UInt32 UserUniqueId = 0;
        public UInt64 RealUniqueId = 0;               // No Random Bits
        public byte[] SymmetricKey = new byte[32];   // Randomly Generated

        /// <summary>
        /// Expects exactly 44 bytes: a 4-byte user id, then 32 key bytes, then an 8-byte id.
        /// BitConverter reads the numbers in the machine's byte order.
        /// </summary>
        public RSABLOCK(byte[] data)
        {
            // Null or any other length leaves all three fields at their initial values rather than
            // throwing.
            if (data == null || data.Length != 44)
                return;

            UserUniqueId = BitConverter.ToUInt32(data, 0);
            Buffer.BlockCopy(data, 4, SymmetricKey, 0, 32);
            // Offset 36 is 4 bytes of user id plus 32 key bytes, so the 8-byte id ends exactly at
            // byte 44.
            RealUniqueId = BitConverter.ToUInt64(data, 4 + 32);
        }
    }

}
