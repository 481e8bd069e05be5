namespace ZenlaRen.Common
{
	using System;
	using System.IO;
	using System.Net;
	using System.Threading;
	using System.Diagnostics;
	using System.Threading.Tasks;
	using System.Net.NetworkInformation;
	using Microsoft.Win32;
	using System.Security.Cryptography;
	using System.Collections.Generic;

	using System.Diagnostics.Eventing.Reader;
	using System.IO.Compression;

	/// <summary>
	/// Partial Update Abstraction of Melvino.
	/// </summary>
	internal abstract class UpdaterBase : IUpdaterBase
	{
		/// <summary>
		/// The cts
		/// </summary>
		internal CancellationTokenSource cts;

		/// <summary>
		/// The download task
		/// </summary>
		protected Task downloadTask;

		/// <summary>
		/// The update progress
		/// </summary>
		internal delUpdateProgress UpdateProgress;

		/// <summary>
		/// The manage update panel visibility
		/// </summary>
		internal delManageUpdatePanelVisibility ManageUpdatePanelVisibility;

		/// <summary>
		/// The downloaded
		/// </summary>
		internal delDownloaded Downloaded;

		/// <summary>
		/// The canceled
		/// </summary>
		internal delCanceled Canceled;

		/// <summary>
		/// Delegate delUpdateProgress
		/// </summary>
		/// <param name="progress">The progress.</param>
		/// <param name="str">The string.</param>
		internal delegate void delUpdateProgress(long progress, string str);

		/// <summary>
		/// Delegate delManageUpdatePanelVisibility
		/// </summary>
		/// <param name="uiPnl">The UI PNL.</param>
		internal delegate void delManageUpdatePanelVisibility(UIPanel uiPnl);

		/// <summary>
		/// Delegate delDownloaded
		/// </summary>
		internal delegate void delDownloaded();

		/// <summary>
		/// Delegate delCanceled
		/// </summary>
		internal delegate void delCanceled();


		/// <summary>
		/// Gets or sets a value indicating whether this instance is close melvino automatically.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is close melvino automatically; otherwise, <c>false</c>.
		/// </value>
		internal bool IsCloseMelvinoAutomatically = true;

		/// <summary>
		/// The manual reset event
		/// </summary>
		internal ManualResetEvent manualResetEvent = new ManualResetEvent(false);

		/// <summary>
		/// The is download completed
		/// </summary>
		protected bool isDownloadCompleted;

		/// <summary>
		/// Starts the download process.
		/// </summary>
		internal virtual void StartDownloadProcess()
		{
			//don't remove this virtual method
		}

		/// <summary>
		/// Starts the update process.
		/// </summary>
		internal virtual void StartUpdateProcess()
		{
			//don't remove this virtual method
		}

		/// <summary>
		/// Progresses the update.
		/// </summary>
		/// <param name="receivedByte">The received byte.</param>
		/// <param name="totalBytes">The total bytes.</param>
		internal void ProgressUpdate(long receivedByte, long totalBytes)
		{
			// totalBytes must be non-zero, or this throws DivideByZeroException. Multiplying
			// before dividing keeps an integer percent: 1,572,864 of 3,145,728 gives 50 and
			// "1.5MB", and 512,000 bytes gives "500KB".
			long percent = (receivedByte * 100) / totalBytes;

			double doubleReceivedByte = receivedByte / 1024.0;
			double doubleMB = doubleReceivedByte / 1024.0;
			var str = string.Empty;

			// Sizes below 1 MB are shown in KB. The rounded value is formatted with the current
			// culture's decimal separator.
			if (doubleMB < 1)
			{
				var roundKB = Math.Round(doubleReceivedByte, 2);
				str = (roundKB.ToString() + "KB");
			}
			else
			{
				str = (Math.Round(doubleMB, 2)) + "MB";
			}

			if (UpdateProgress != null)
			{
				UpdateProgress(percent, str);
			}
		}

		/// <summary>
		/// Downloads the file to the destination path, appending to an existing file.
		/// </summary>
		/// <param name="sourceURL">The source URL.</param>
		/// <param name="destinationPath">The destination path.</param>
		/// <param name="token">The token.</param>
		internal static string DownloadFile(string sourceURL, string destinationPath, CancellationToken token)
		{
			try
			{
				int bufferSize = 1024;
				bufferSize *= 1000;
				long existLen = 0;

				// An existing file's length is the resume offset, and new data is appended after
				// it.
				if (File.Exists(destinationPath))
				{
					var fileInfo = new FileInfo(destinationPath);
					existLen = fileInfo.Length;
				}
				//for resume download
				FileStream fileStream;
				if (existLen > 0)
					fileStream = new FileStream(destinationPath, FileMode.Append,
						FileAccess.Write, FileShare.ReadWrite);
				else
					fileStream = new FileStream(destinationPath, FileMode.Create,
						FileAccess.Write, FileShare.ReadWrite);

				HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(sourceURL);
				HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse();


				// When the server length equals the local length, the file is already complete and
				// nothing more is requested.
				if (httpRes.ContentLength == existLen)
				{
					fileStream.Close();
					httpRes.Close();
					return destinationPath;
				}
				else if (httpRes.ContentLength >= 0 && httpRes.ContentLength < existLen)
				{
					existLen = 0;
					fileStream.Position = 0;
					fileStream.SetLength(httpRes.ContentLength);
				}

				httpRes.Close();
				httpReq = (HttpWebRequest)WebRequest.Create(sourceURL);
				// This requests only the bytes from existLen on. The appended data lines up only
				// if the server honours the range.
				httpReq.AddRange(existLen);
				httpReq.Timeout = Constants.RequestTimeout;
				httpRes = (HttpWebResponse)httpReq.GetResponse();
				Stream resStream = httpRes.GetResponseStream();

				int downByte;
				byte[] downBuffer = new byte[bufferSize];
				while ((downByte = resStream.Read(downBuffer, 0, downBuffer.Length)) > 0)
				{
					// Cancellation returns string.Empty, unlike PartialDownloader.DownloadFile,
					// and keeps the partial file so a later call resumes from it.
					if (token.IsCancellationRequested)
					{
						resStream.Close();
						fileStream.Close();
						return string.Empty;
					}
					fileStream.Write(downBuffer, 0, downByte);
					existLen += downByte;
				}
				resStream.Close();
				fileStream.Close();
				return destinationPath;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Manages the panel visibility.
		/// </summary>
		/// <param name="panel">The panel.</param>
		public void ManagePanelVisibility(UIPanel panel)
		{
			// Nothing happens when no handler is attached.
			if (ManageUpdatePanelVisibility != null)
			{
				ManageUpdatePanelVisibility(panel);
			}
		}

		/// <summary>
		/// Close updater exe
		/// </summary>
		public void CloseUpdaterEXE()
		{
			App.CloseApp();
		}

		/// <summary>
		/// Closes all fennenex cam instances.
		/// </summary>
		protected void CloseAllMelviNoInstances()
		{
			// GetProcessesByName takes the name without ".exe", which is why Melvino is used
			// rather than MelviNoExe. Each match is killed at once, with no chance to save.
			var melvinoInstances = Process.GetProcessesByName(Constants.Melvino);
			if (melvinoInstances.Length > 0)
			{
				foreach (var pro in melvinoInstances)
				{
					pro.Kill();
				}
			}
		}
    }
}
