/*
 * Shared constants for buffer and path sizes, key file names, byte units, transfer size limits and
 * icon indexes.
 */
namespace WELVAVIA.X
{
    public class P2PConst
    {
        public const int BUFFER_SIZE = 1024 * 4; // 4K
        public const string DefaultServerIPAddress = "203.0.113.10";
        public const string ServerPublicKeyFile = "serverPubKey.pem";
        public const string PrivateKeyFile = "privateKey.pem";
        public const string PublicKeyFile = "publicKey.pem";
        public const string DefaultKeyFile = "defaultKey.pem";
        public const int MAX_PATH = 260;

        /// <summary>
        /// Binary units: GB is 1024 cubed bytes and MB is 1024 squared bytes.
        /// </summary>
        public const long GB = 1073741824;
        public const long MB = 1048576;
        public const long KB = 1024;
        /// <summary>
        /// 50 * MB is 52,428,800 bytes.
        /// </summary>
        public const long LARGE_FILESIZELIMIT = 50 * MB;
        public const long MULTIPROXY_FILESIZELIMIT = 50 * MB; // max size of file that can use the multi proxy upload/download

        /// <summary>
        /// Distinct icon indexes, 0 to 3.
        /// </summary>
        public const int ICON_SHARED = 0;
        public const int ICON_CHECKOUT_ME = 1;
        public const int ICON_CHECKOUT_OTHER = 2;
        public const int ICON_SYNC_ERROR = 3;
    }
}
