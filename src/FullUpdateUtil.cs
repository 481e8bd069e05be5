/*
 * Performs an update with a full installer. One instance downloads the installer package named in
 * the update XML; a separate instance, built from updater arguments, runs it. Both constructors
 * derive the same local path from the version, so the install phase finds the file the download
 * phase left. Installing waits for the main application to close, optionally backs up the database
 * folder around a silent msiexec run, logs the steps, launches the installed program and closes
 * the updater. Download and install each run on a Task that uses cts and downloadTask from the
 * base class.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZenlaRen
{
    using ZenlaRen.Common;
    using System.Collections.Generic;
    using System.Windows;


    internal class FullUpdateUtil : UpdaterBase
    {
        private string _targetDirToInstall;
        private XmlInput _xmlInputs = new XmlInput();
        private bool _IsUpdateDatabase;
        private string _DownloadDest = string.Empty;

        /// <summary>
        /// Download-phase constructor. It leaves the install-target directory unset, so only the
        /// other constructor supplies one for InstallProgram.
        /// </summary>
        public FullUpdateUtil(UpdateCheckerArguments args, XmlInput xmlInputs, bool isUpdateDB)
        {
            _xmlInputs = xmlInputs;
            _DownloadDest = GetDownloadDestination(_xmlInputs.NewVersion);
            _IsUpdateDatabase = isUpdateDB;
        }
        /// <summary>
        /// Install-phase constructor. _xmlInputs keeps its empty default here, so only the first
        /// constructor provides a download link.
        /// </summary>
        public FullUpdateUtil(UpdaterArguments args)
        {
            _targetDirToInstall = args.TargetDirToInstall;
            _DownloadDest = GetDownloadDestination(args.NewVersion);
            _IsUpdateDatabase = args.IsUpdateDB;
        }

        internal override void StartDownloadProcess()
        {
            var sourceUrl = _xmlInputs.DownloadLink;
            {
                cts = new CancellationTokenSource();
                System.Threading.CancellationToken cancelToken = cts.Token;
                // To avoid partial download existing file
                File.Delete(_DownloadDest);
                // The token passed to Task only prevents a start. Stopping mid-download relies on
                // DownloadFile polling the same token, after which Canceled is raised instead of
                // Downloaded.
                downloadTask = new Task(() =>
                {
                    DownloadFile(sourceUrl, _DownloadDest, cancelToken);

                    if (!cancelToken.IsCancellationRequested)
                    {
                        if (Downloaded != null)
                            Downloaded();
                    }
                    else
                    {
                        if (Canceled != null)
                            Canceled();
                    }
                }, cancelToken);
                downloadTask.Start();
            }
        }

        /// <summary>
        /// Runs the install on a background Task. UpdateEvents closes the updater itself in its
        /// finally block.
        /// </summary>
        internal override void StartUpdateProcess()
        {
            cts = new CancellationTokenSource();
            CancellationToken cancelToken = cts.Token;
            downloadTask = new Task(() =>
            {
                UpdateEvents(_IsUpdateDatabase, _DownloadDest, _targetDirToInstall);
            }, cancelToken);
            downloadTask.Start();
        }

        private void DownloadFile(string sourceURL, string destinationPath, CancellationToken token)
        {
            try
            {
                // 1024 * 1000 gives a 1,024,000-byte read buffer.
                int bufferSize = 1024;
                bufferSize *= 1000;
                long existLen = 0;

                // FileMode.Create truncates any existing file, so each call starts from zero
                // bytes.
                FileStream saveFileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.Write);

                HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(sourceURL);
                // This first request only checks the length. A ContentLength of 0 means nothing to
                // fetch: the empty file is kept and the download counts as completed.
                HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse();

                if (httpRes.ContentLength == existLen)
                {
                    isDownloadCompleted = true;
                    saveFileStream.Close();
                    httpRes.Close();
                    return;
                }
                else if (httpRes.ContentLength >= 0 && httpRes.ContentLength < existLen)
                {
                    existLen = 0;
                    saveFileStream.Position = 0;
                    saveFileStream.SetLength(httpRes.ContentLength);
                }

                httpRes.Close();
                httpReq = (HttpWebRequest)HttpWebRequest.Create(sourceURL);
                // existLen is 0 here, so the range asks for the whole resource from byte 0.
                httpReq.AddRange(existLen);
                httpReq.Timeout = Constants.RequestTimeout;

                httpRes = (HttpWebResponse)httpReq.GetResponse();

                Stream resStream = httpRes.GetResponseStream();

                int byteSize;
                byte[] downBuffer = new byte[bufferSize];

                // Each Read returns at most 1,024,000 bytes. For a 2,500,000-byte file, progress
                // is reported as existLen grows toward 2,500,000 over at least three reads.
                while ((byteSize = resStream.Read(downBuffer, 0, downBuffer.Length)) > 0)
                {
                    // Cancellation is checked after a read and before that chunk is written, so a
                    // cancelled run leaves a partial file, which the next StartDownloadProcess
                    // deletes.
                    if (token.IsCancellationRequested)
                    {
                        resStream.Close();
                        saveFileStream.Close();
                        ShowMessage("Update Cancel Token");
                        return;
                    }
                    saveFileStream.Write(downBuffer, 0, byteSize);
                    existLen += byteSize;
                    ProgressUpdate(existLen, httpRes.ContentLength);
                }

                isDownloadCompleted = true;

                resStream.Close();
                saveFileStream.Close();
            }
            catch (Exception e)
            {
                // Any network or file error ends the updater instead of returning a partial
                // result.
                CloseUpdaterEXE();
            }
        }

        /// <summary>
        /// The order matters. The running application must be gone before msiexec replaces its
        /// files, and the database copy must be taken before the install and restored after it.
        /// </summary>
        private void UpdateEvents(bool isUpdateDatabase, string downloadDest, string targetDirToInstall)
        {
            var fileName = "Updater_Log_";
            try
            {
                ManagePanelVisibility(UIPanel.Updating);
                //****************************** Closing Melvino application if only it is running ************
                if (IsCloseMelvinoAutomatically)
                {
                    CloseAllMelviNoInstances();
                }
                else
                {
                    // Loops until no process with that name remains. Each pass shows the Retry
                    // panel and blocks on manualResetEvent until it is signalled.
                    while (Process.GetProcessesByName(Constants.Melvino).ToList().Count > 0)
                    {
                        ManagePanelVisibility(UIPanel.Retry);
                        manualResetEvent.WaitOne();
                    }
                }
                ManagePanelVisibility(UIPanel.InstallingUpdates);
                System.Text.StringBuilder upgradeLogs = new System.Text.StringBuilder();
                upgradeLogs.AppendLine(string.Format("isUpdateDatabase :{0}", isUpdateDatabase));

                string dbTempBackup = string.Empty;
                // Copying the database folder aside keeps the installer from leaving its own
                // database files in place of the existing ones.
                if (!isUpdateDatabase)//copy the data base files temp path.
                {
                    dbTempBackup = BackUpDB();
                }
                upgradeLogs.AppendLine(string.Format("dbBackupDir:{0}", dbTempBackup));
                // If this throws, the restore is skipped, the backup folder stays beside the
                // database folder, and the catch logs the stack trace.
                InstallProgram(downloadDest, targetDirToInstall);
                upgradeLogs.AppendLine("InstallProgram: Completed");
                //Restore DB from Temp folder
                if (!isUpdateDatabase)
                {
                    RestoreDB(dbTempBackup);
                    upgradeLogs.AppendLine(string.Format("RestoreDB called after completed ,  for directory : {0}", dbTempBackup));

                }

                string melviNoLauncherPath = System.IO.Path.Combine(targetDirToInstall, Constants.MelviNoExe);
                upgradeLogs.AppendLine(string.Format("Start new installed melvino from:{0}", melviNoLauncherPath));
                // This log is written only after a completed install; failures are logged
                // separately in the catch.
                Log(upgradeLogs.ToString(), fileName);

                if (System.IO.File.Exists(melviNoLauncherPath))
                {
                    System.Diagnostics.Process.Start(melviNoLauncherPath);
                }
                else
                {
                    ShowMessage("installtion fail");
                }
            }
            catch (Exception e)
            {
                ShowMessage("error" + e.StackTrace);
                Log("error" + e.StackTrace, fileName);

            }
            finally
            {
                // Runs on success and failure alike: the downloaded package is removed and the
                // updater exits.
                File.Delete(downloadDest);
                CloseUpdaterEXE();
            }
        }
        /// <summary>
        /// Writes data to a new file under CommonApplicationData, in Constants.ProductName\Logs.
        /// The file name is the prefix plus a 12-hour timestamp with AM/PM and five
        /// fractional-second digits. Errors are swallowed, so logging cannot break an update.
        /// </summary>
        public static void Log(string data, string fileName)
        {
            string melvinoLogDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Constants.ProductName, "Logs");
            try
            {
                if (!System.IO.Directory.Exists(melvinoLogDir))
                {
                    System.IO.Directory.CreateDirectory(melvinoLogDir);
                }
                var LogTimeStampFormat = DateTime.Now.ToString("yyyy-MM-dd-hh-mm-ss-tt-fffff");
                String path = System.IO.Path.Combine(melvinoLogDir, fileName + LogTimeStampFormat);
                // On a name collision, five more fractional-second digits are appended.
                if (System.IO.File.Exists(path))
                    path = path + System.DateTime.Now.ToString("fffff");
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        writer.Write(data);
                        writer.Flush();
                        writer.Close();
                    }
                }

            }
            catch
            {
            }
        }
        private void ShowMessage(string message)
        {
        }

        /// <summary>
        /// Runs msiexec silently and waits for it to exit. For package C:\d\p.aup and target D:\App
        /// the arguments are /i "C:\d\p.aup" REINSTALLMODE=amus TARGETDIR="D:\App" /qn.
        /// </summary>
        private void InstallProgram(string msiFilePath, string targetDirToInstall)
        {
            try
            {
                string msiFileName = "\"" + msiFilePath + "\"";
                StringBuilder sb = new StringBuilder();
                sb.Append("/i ");
                sb.Append(msiFileName);
                // The amus flags reinstall all files regardless of version and rewrite machine and
                // user registry data and shortcuts.
                sb.Append(" REINSTALLMODE=amus");
                if (!string.IsNullOrEmpty(targetDirToInstall))
                {
                    // Quotes inside the path are removed so they cannot close the quoted value
                    // early.
                    var targetdirArgs = " TARGETDIR=\"" + targetDirToInstall.Replace("\"", string.Empty) + "\"";
                    sb.Append(targetdirArgs);
                }
                sb.Append(" /qn");
                var systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
                ProcessStartInfo info = new ProcessStartInfo(systemPath + @"\msiexec.exe", sb.ToString());
                // msiexec is started directly from the system directory, not through the shell.
                info.UseShellExecute = false;
                Process msiInstall = Process.Start(info);
                msiInstall.WaitForExit();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static string GetDownloadDestination(Version newVersion)
        {
            var targetFileName = $"MELVINO.Setup.{ newVersion }.aup";
            string tempMelvinoDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.ProductName, "Downloads");
            if (!Directory.Exists(tempMelvinoDir))
                Directory.CreateDirectory(tempMelvinoDir);

            return Path.Combine(tempMelvinoDir, targetFileName);
        }
        /// <summary>
        /// Copies the whole database folder, subfolders included, into a new GUID-named sibling
        /// folder and returns that path for RestoreDB.
        /// </summary>
        private string BackUpDB()
        {
            var dbFiles = Directory.GetFiles(Constants.DBDir);
            var dbFolder = Directory.GetParent(Constants.DBDir);
            string TempBackUpFolderName = System.Guid.NewGuid().ToString();
            string destDirName = Path.Combine(dbFolder.FullName, TempBackUpFolderName);
            DirectoryCopy(Constants.DBDir, destDirName, true);
            return destDirName;
        }

        /// <summary>
        /// Whatever the installer left in the database folder is deleted first. The backup is then
        /// copied back and removed.
        /// </summary>
        private void RestoreDB(string sourceDir)
        {
            if (Directory.Exists(Constants.DBDir))
                Directory.Delete(Constants.DBDir, true);

            if (!Directory.Exists(Constants.DBDir))
                Directory.CreateDirectory(Constants.DBDir);

            DirectoryCopy(sourceDir, Constants.DBDir, true);
            Directory.Delete(sourceDir, true);
        }

        /// <summary>
        /// Files are copied without overwriting, so a same-named file already in the destination
        /// throws IOException. When copySubDirs is true, each subfolder is copied the same way by
        /// recursion.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }
            // Get the subdirectories for the specified directory.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }
            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, false);
            }
            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }
}
