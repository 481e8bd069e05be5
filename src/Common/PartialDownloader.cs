/*
 * Downloads files or whole directories from HTTP servers that publish HTML directory listings.
 * GetBytes sizes a URL by probing single files or by recursively collecting every file link in a
 * listing. DownloadDirectory walks a listing the same way, creates subfolders and calls
 * DownloadFile for each file. DownloadFile streams a file to disk while sending chunk sizes,
 * errors and cancellation outcomes through the caller's IProgress.
 */
namespace ZenlaRen.Common
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Text.RegularExpressions;
	using System.Threading;
	using ZenlaRen.PartialUpdater;

	/// <summary>
	/// Class for Downloading partial files 
	/// </summary>
	internal class PartialDownloader
	{
		/// <summary>
		/// Get the Total size of directory or file to download
		/// </summary>
		/// <param name="sourceURL">source url to download</param>
		/// <returns>total size of the directory or file</returns>
		internal static long GetBytes(string sourceURL)
		{
			var type=sourceURL.Split(new string[] { "/", "\\\\", "\\" }, StringSplitOptions.RemoveEmptyEntries)
				.Last();
			
			if(type.Contains("."))
			{
				return GetFileBytes(sourceURL);
			}
			else
			{
				return GetAllFiles(sourceURL).Sum(a => GetFileBytes(a));
			}
		}

		/// <summary>
		/// Gets the file bytes.
		/// </summary>
		/// <param name="sourceURL">The source URL.</param>
		/// <returns></returns>
		private static long GetFileBytes(string sourceURL)
		{
			try
			{
				var webRequest = (HttpWebRequest)WebRequest.Create(sourceURL);
				using (var webResponse = (HttpWebResponse)webRequest.GetResponse())
				{
					long num = webResponse.ContentLength;
					webResponse.Close();
					return num;
				}
			}
			catch (Exception)
			{
				// A failed probe counts as zero bytes, so the total can come out lower than the
				// real size without any error.
				return 0;
			}
		}

		/// <summary>
		/// Gets all files from URL.
		/// </summary>
		/// <param name="sourceURL">The source URL.</param>
		/// <returns></returns>
		private static List<string> GetAllFiles(string sourceURL)
		{
			List<string> links = new List<string>();
			try
			{
				HttpWebRequest webObj = (HttpWebRequest)WebRequest.Create(sourceURL);
				using (var webResponse = (HttpWebResponse)webObj.GetResponse())
				{
					string ResponseFilteredString = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
					// Group 1 is the anchor's visible text, not its href, so links are built from
					// the text the listing shows.
					Regex regex = new Regex(@"<A.*?>(.*?)</A>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
					MatchCollection MyMatch = regex.Matches(ResponseFilteredString);
					if (MyMatch.Count > 0)
					{
						foreach (Match match in MyMatch)
						{
							if (match.Success)
							{
								string path = match.Groups[1].Value;
								if (!path.Contains("Parent Directory"))
								{
									// Any entry whose text contains a dot is treated as a file;
									// dotless entries are crawled recursively as subdirectories.
									var isFile = path.Contains(".");
									if (isFile)
									{
										links.Add(HttpPathCombine(sourceURL, path));
									}
									else
									{
										links.AddRange(GetAllFiles(HttpPathCombine(sourceURL, path)));
									}
								}
							}
						}
					}
				}
			}
			catch (WebException)
			{
			}
			// On a WebException the links gathered before the failure are still returned. Other
			// exception types propagate to the caller.
			return links;
		}

		/// <summary>
		/// Resolves both paths to full paths and compares with a trailing separator. For example,
		/// base "C:\dl" becomes "C:\dl\", so "C:\dl\..\x.txt", which resolves to "C:\x.txt", is
		/// rejected. "C:\dlx\a" is rejected as well, because of the separator.
		/// </summary>
		private static bool IsInsideFolder(string baseFolder, string candidatePath)
		{
			var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var fullPath = Path.GetFullPath(candidatePath);
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Https the path combine.
		/// </summary>
		/// <param name="paths">The paths.</param>
		/// <returns></returns>
		private static string HttpPathCombine(params string[] paths)
		{
			var httpPath = paths[0];
			for (int i = 1; i < paths.Length; i++)
			{
				httpPath = httpPath + "/" + paths[i];
			}
			return httpPath;
		}

		/// <summary>
		/// Downloads the directory.
		/// </summary>
		/// <param name="sourceURL">The source URL.</param>
		/// <param name="destinationPath">The destination path.</param>
		/// <returns></returns>
		private static string DownloadDirectory(string sourceURL, string destinationPath,
			CancellationToken token, IProgress progress)
		{
			try
			{
				HttpWebRequest webObj = (HttpWebRequest)WebRequest.Create(sourceURL);
				using (var webResponse = (HttpWebResponse)webObj.GetResponse())
				{
					string ResponseFilteredString = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
					Regex regex = new Regex(@"<A.*?>(.*?)</A>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
					MatchCollection MyMatch = regex.Matches(ResponseFilteredString);
					if (MyMatch.Count > 0)
					{
						foreach (Match match in MyMatch)
						{
							// Cancellation is checked only between listing entries, and returns
							// normally with the destination path.
							if (token.IsCancellationRequested)
							{
								return destinationPath;
							}
							if (match.Success)
							{
								string path = match.Groups[1].Value;
								if (!path.Contains("Parent Directory"))
								{
									// Listing entries that would resolve outside destinationPath
									// are skipped.
									if (!IsInsideFolder(destinationPath, Path.Combine(destinationPath, path)))
									{
										continue;
									}
									var isFile = path.Contains(".");
									if (isFile)
									{
										DownloadFile(Path.Combine(sourceURL, path), Path.Combine(destinationPath, path), token, progress);
									}
									else
									{
										var directoryName = Directory.CreateDirectory(Path.Combine(destinationPath, path)).FullName;
										// The return value of the recursive call is discarded. A
										// failed subdirectory is reported through progress and
										// then the walk continues.
										DownloadDirectory(Path.Combine(sourceURL, path), directoryName, token, progress);
									}
								}
							}
						}
					}
				}
			}
			catch (WebException ex)
			{
				progress.ReportError(ex);
				// An empty string tells the caller the listing could not be read.
				return string.Empty;
			}
			return destinationPath;
		}

		/// <summary>
		/// Downloads the file.
		/// </summary>
		/// <param name="sourceURL">The source URL.</param>
		/// <param name="destinationPath">The destination path.</param>
		/// <param name="token">The token.</param>
		/// <param name="progress">The progress.</param>
		/// <returns></returns>
		internal static string DownloadFile(string sourceURL, string destinationPath,
			CancellationToken token, IProgress progress)
		{
			try
			{
				int bufferSize = 1024;
				// The buffer holds 1024 × 1000 = 1,024,000 bytes.
				bufferSize *= 1000;
				long existLen = 0;
				FileStream fileStream;
				if (File.Exists(destinationPath))
				{
					var fileInfo = new FileInfo(destinationPath);
					existLen = fileInfo.Length;
				}

				// Any existing file is deleted and existLen reset, so every download starts from
				// an empty file at offset 0.
				File.Delete(destinationPath);
				existLen = 0;
				fileStream = new FileStream(destinationPath, FileMode.Create,
						FileAccess.Write, FileShare.ReadWrite);

				HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(sourceURL);
				HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse();


				// The first request only reads ContentLength. A zero-length response matches
				// existLen 0, so an empty file is kept and nothing more is requested.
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
				// The second request asks for the range from existLen onward and applies the
				// 30,000 ms RequestTimeout.
				httpReq.AddRange(existLen);
				httpReq.Timeout = Constants.RequestTimeout;
				httpRes = (HttpWebResponse)httpReq.GetResponse();
				Stream resStream = httpRes.GetResponseStream();


				int downByte;
				byte[] downBuffer = new byte[bufferSize];
				while ((downByte = resStream.Read(downBuffer, 0, downBuffer.Length)) > 0)
				{
					if (token.IsCancellationRequested)
					{
						resStream.Close();
						fileStream.Close();
						// A cancelled download returns the path and leaves the partially written
						// file on disk.
						return destinationPath;
					}
					fileStream.Write(downBuffer, 0, downByte);
					existLen += downByte;
					// Each report carries this chunk's byte count, not a running total;
					// DownloadProgress adds chunks into DownloadedBytes.
					progress.ReportProgress(downByte, httpRes.ContentLength, null);
				}
				resStream.Close();
				fileStream.Close();
				return destinationPath;
			}
			catch (Exception ex)
			{
				progress.ReportError(ex);
			}
			// Any exception is passed to ReportError and the method returns an empty string
			// instead of throwing.
			return string.Empty;
		}
	}
}
