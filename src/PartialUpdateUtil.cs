/*
 * Performs a partial update. Instead of running a full installer, it downloads a per-version
 * config XML and hands it to the partial updater, which fetches the listed files and later applies
 * them to the install folder. Progress from the shared DownloadProgress is forwarded to the base
 * class's ProgressUpdate, and any progress error ends the updater. Download and update each run on
 * their own Task, using the base class's cts and downloadTask.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZenlaRen.Common;
using ZenlaRen.PartialUpdater;
using System.Windows;
using System.Linq;

namespace ZenlaRen
{
    internal class PartialUpdateUtil : UpdaterBase
    {
        private string _updaterVersion;
        private XmlInput _xmlInputs;
        private IProgress _progress;
        private string _installPath;

        /// <summary>
        /// Download-phase constructor. StartDownloadProcess reads _xmlInputs, which only this
        /// constructor sets.
        /// </summary>
        public PartialUpdateUtil(XmlInput xmlInputs, string installPath)
        {
            _updaterVersion = xmlInputs.NewVersion.ToString();
            _xmlInputs = xmlInputs;
            _progress = new DownloadProgress();
            InitProgress(_progress);
            _installPath = installPath;
        }

        /// <summary>
        /// Update-phase constructor. Applying files already downloaded needs only the version and
        /// the install path.
        /// </summary>
        public PartialUpdateUtil(Version newVersion, string installPath)
        {
            _updaterVersion = newVersion.ToString();
            _progress = new DownloadProgress();
            InitProgress(_progress);
            _installPath = installPath;
        }

        internal override void StartDownloadProcess()
        {
            try
            {
                string srcXmlDownloadLink = _xmlInputs.PartialDownloadConfigLink;
                cts = new CancellationTokenSource();
                System.Threading.CancellationToken cancelToken = cts.Token;
                // The config file is fetched synchronously on the calling thread, before the Task
                // starts, and saved at a path derived from the version.
                var localFilePath = UpdaterBase.DownloadFile(srcXmlDownloadLink, PartialUpdaterHelper.GetPartialDownloadConfigPath(_updaterVersion), cancelToken);
                var sourceXmlContent = File.ReadAllText(localFilePath);
                var updaterAction = new PartialUpdaterAction(_updaterVersion, _progress, cancelToken);

                // Once every expected byte is in, the download holds until the main application
                // has exited. While it is still running, the Retry panel is shown and the loop
                // waits on manualResetEvent each time.
                updaterAction.onDownloadCompleted += (s, e) =>
                {
                    if (_progress.TotalBytes == _progress.DownloadedBytes)
                    {
                        while (Process.GetProcessesByName(Constants.Melvino).ToList().Count > 0)
                        {
                            ManagePanelVisibility(UIPanel.Retry);
                            manualResetEvent.WaitOne();
                        }
                    }
                };
                {
                    downloadTask = new Task(() =>
                    {
                        ManagePanelVisibility(UIPanel.Downloading);
                        PartialUpdater.PartialUpdater.DoDownloadXml(sourceXmlContent, _installPath, updaterAction);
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
            catch (Exception e)
            {
                // Errors before the Task starts, such as a failed config download, end the
                // updater. Errors inside the Task are not caught here.
                CloseUpdaterEXE();
            }
        }
        internal override void StartUpdateProcess()
        {
            cts = new CancellationTokenSource();
            CancellationToken cancelToken = cts.Token;
            // A fresh token and action are created, so a cancellation from the download phase does
            // not carry over.
            PartialUpdaterAction updaterAction = new PartialUpdaterAction(_updaterVersion, _progress, cancelToken);
            downloadTask = new System.Threading.Tasks.Task(() =>
            {
                ManagePanelVisibility(UIPanel.Updating);
                PartialUpdater.PartialUpdater.DoUpdateXml(_installPath, updaterAction);
                string melviNoLauncherPath = System.IO.Path.Combine(_installPath, Constants.MelviNoExe);
                if (System.IO.File.Exists(melviNoLauncherPath))
                {
                    System.Diagnostics.Process.Start(melviNoLauncherPath);
                }
                else
                {
                    MessageBox.Show("installtion failed.");
                }
                // Runs after a successful launch and after the failure message alike.
                CloseUpdaterEXE();
            });
            downloadTask.Start();
        }
        private void InitProgress(IProgress progress)
        {
            progress.OnProgressed += (s, e) =>
                  {
                      // Both constructors pass a DownloadProgress, so within this class the
                      // cumulative byte counters are used rather than the event arguments.
                      if (progress is DownloadProgress)
                      {

                          ProgressUpdate(progress.DownloadedBytes, progress.TotalBytes);
                      }
                      else
                      {
                          ProgressUpdate(e.Completed, e.Total);
                      }
                  };

            progress.OnProgressError += (s, e) =>
                {
                    CloseUpdaterEXE();
                };
        }
    }
}
