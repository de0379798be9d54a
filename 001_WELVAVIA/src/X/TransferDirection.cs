/*
 * Transfer direction; download is the zero default, upload the other.
 */
namespace WELVAVIA.X
{  
    public enum TransferDirection
    {
        DownloadTransfer,
        UploadTransfer
    }
}
