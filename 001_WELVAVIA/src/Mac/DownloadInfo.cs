/*
 * Holds the state of one download: a 10240-byte read buffer allocated per instance, the request,
 * its response stream, the progress callback, and either one byte array or an ArrayList for
 * collected data, selected by useFastBuffers, which starts true.
 */
using System;
using Foundation;
using System.Net;
using System.IO;
using System.Collections;

namespace WELVAVIA.Mac
{
	#region Delegates
	public delegate void DownloadProgressHandler(int bytesRead, int totalBytes);
	/// <summary>
	/// DownloadThread.Download treats a false return as a failed download.
	/// </summary>
	public delegate bool DownloadCompleteHandler(byte[] dataDownloaded, int bytesProcessed);
	#endregion

	public class DownloadInfo
	{
		#region Extern buffer
		const int BufferSize = 10240;

		internal byte [] BufferRead;
		#endregion

		#region Buffer info
		internal bool useFastBuffers;
		internal byte[] dataBufferFast; 
		internal ArrayList dataBufferSlow; 

		internal int dataLength = -1;
		internal int bytesProcessed = 0;
		#endregion

		#region Info
		internal WebRequest  Request;
		internal Stream ResponseStream;

		internal DownloadProgressHandler ProgressCallback;
		#endregion

		#region Constructor
		public DownloadInfo ()
		{
			BufferRead = new Byte [BufferSize];

			dataLength = -1;
			useFastBuffers = true;
		}
		#endregion
	}
}
