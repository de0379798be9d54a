/*
 * Downloads DownloadUrl through WebDownload and passes the bytes and processed count to
 * CompleteCallback; it returns true only when a callback is attached, the URL is non-null, nothing
 * throws and the callback returns true.
 */
using System;

namespace WELVAVIA.Mac
{
	public class DownloadThread
	{
		public DownloadThread()
		{
		}

		// Events
		public event DownloadCompleteHandler CompleteCallback;
		public event DownloadProgressHandler ProgressCallback;

		// Properties
		public string DownloadUrl { get { return this.downloadUrl; } set { this.downloadUrl = value; } }

		// Privates
		private string downloadUrl = "";

		public bool Download()
		{
			if(CompleteCallback != null && DownloadUrl != null) {
				try {
					WebDownload webDownload = new WebDownload();
		
					byte[] data = webDownload.Download(DownloadUrl, ProgressCallback);
				
					if(CompleteCallback(data, webDownload.info.bytesProcessed)) {
					}
					else {
						return false;
					}
				}
				catch (Exception) {
					// Errors from the download and from the callback both land here.
					return false;
				}
			}
			else {
				return false;
			}
			return true;
		}
	}
}
