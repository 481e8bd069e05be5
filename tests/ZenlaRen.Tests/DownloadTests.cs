/*
 * Exercises downloading. It covers the full setup download by FullUpdateUtil with progress and
 * cancellation, single-file downloads over an existing file, and the partial download by
 * PartialUpdateUtil that compares a served manifest with the install folder and writes
 * Actions.xml. Each test runs a StaticServer over a folder under Folder and disposes it at the end
 * of its using block. Results are awaited through events that set a ManualResetEventSlim with a
 * 30-second limit, because StartDownloadProcess returns before the work ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZenlaRen.Common;
using ZenlaRen.PartialUpdater;

namespace ZenlaRen.Tests
{
    public class DownloadTests : ProductFolderTest
    {
        private byte[] ServeSetup()
        {
            // Two MiB from a Random with a fixed seed gives repeatable content large enough for
            // the cancel test to stop part way; the full download reports its size as "2MB".
            var setup = new byte[2 * 1024 * 1024];
            new Random(1).NextBytes(setup);
            Directory.CreateDirectory(Path.Combine(Folder, "served"));
            File.WriteAllBytes(Path.Combine(Folder, "served", "setup.msi"), setup);
            return setup;
        }

        private static FullUpdateUtil NewFullUpdate(StaticServer server)
        {
            var args = new UpdateCheckerArguments(new[] { "xmldownloadlink", server.Url + "/update.xml", "targetdir", "/opt/product",
                "currentversion", "9.0.14.6184", "currentculture", "en-IN" });
            // The XmlInput is built by hand, so only NewVersion and DownloadLink are set; the
            // setup is expected at SetupPath, whose name comes from that version.
            var xmlInput = new XmlInput { NewVersion = new Version(Version), DownloadLink = server.Url + "/setup.msi" };
            return new FullUpdateUtil(args, xmlInput, false);
        }

        [Fact]
        public void FullDownloadWritesTheSetupWithProgress()
        {
            var setup = ServeSetup();
            using (var server = new StaticServer(Path.Combine(Folder, "served")))
            {
                var updater = NewFullUpdate(server);
                long percent = 0;
                string text = null;
                var downloaded = new ManualResetEventSlim();
                // The handler keeps only the last report, so after Downloaded it should hold 100
                // percent and the size text.
                updater.UpdateProgress += (p, s) => { percent = p; text = s; };
                updater.Downloaded += downloaded.Set;
                updater.StartDownloadProcess();
                Assert.True(downloaded.Wait(30000));
                Assert.Equal(100, percent);
                Assert.Equal("2MB", text);
                Assert.Equal(setup, File.ReadAllBytes(SetupPath));
            }
        }

        [Fact]
        public void CancelStopsTheDownloadAndRaisesCanceled()
        {
            var setup = ServeSetup();
            using (var server = new StaticServer(Path.Combine(Folder, "served")))
            {
                var updater = NewFullUpdate(server);
                var downloaded = false;
                var canceled = new ManualResetEventSlim();
                // Cancels from inside the first progress report, so the file on disk is expected
                // to stay shorter than the 2 MiB served and Downloaded must not fire.
                updater.UpdateProgress += (p, s) => updater.cts.Cancel();
                updater.Downloaded += () => downloaded = true;
                updater.Canceled += canceled.Set;
                updater.StartDownloadProcess();
                Assert.True(canceled.Wait(30000));
                Assert.False(downloaded);
                Assert.True(new FileInfo(SetupPath).Length < setup.Length);
                // The cancelled download lets go of the setup file.
                new FileStream(SetupPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            }
        }

        [Fact]
        public void DownloadOverAnEarlierFileOfTheServedLengthGivesTheServedFile()
        {
            // Both destination files already hold 9 bytes, the served length: config with the
            // served bytes, earlier with different ones. Both downloads must still end with the
            // served bytes, so an equal length is not taken as a finished download.
            var served = Write("served/update/changed.dll", "new bytes");
            var config = Write("downloads/config.xml", "new bytes");
            var earlier = Write("downloads/changed.dll", "old bytes");
            using (var server = new StaticServer(Path.GetDirectoryName(served)))
            {
                // Each helper is expected to return the destination path it was given.
                Assert.Equal(config, UpdaterBase.DownloadFile(server.Url + "/changed.dll", config, CancellationToken.None));
                Assert.Equal(earlier, PartialDownloader.DownloadFile(server.Url + "/changed.dll", earlier, CancellationToken.None, new DownloadProgress()));
            }
            Assert.Equal("new bytes", File.ReadAllText(config));
            Assert.Equal("new bytes", File.ReadAllText(earlier));
        }

        [Fact]
        public void PartialDownloadFetchesChangedAndNewEntriesAndWritesActions()
        {
            using (ServePartialUpdate(out var xmlInput))
            {
                DownloadPartialUpdate(xmlInput);
            }
            var downloads = Path.Combine(ProductDir, "Downloads", Version);
            var actions = PartialUpdaterHelper.Deserialize<EntityCompareResultCollection>(
                File.ReadAllText(Path.Combine(downloads, "Actions.xml"))).EntityCompareResults;
            // changed.dll differs in hash, so it gets Replace; newdir is missing from install, so
            // the whole folder is one Copy entry; same.dll matches and gets no entry.
            Assert.Equal(eAction.Replace, actions.Single(a => a.Entity.Name == "changed.dll").Action);
            Assert.Equal(eAction.Copy, actions.Single(a => a.Entity.Name == "newdir").Action);
            Assert.DoesNotContain(actions, a => a.Entity.Name == "same.dll");
            Assert.Equal("new bytes", File.ReadAllText(Path.Combine(downloads, "changed.dll")));
            Assert.Equal("new file", File.ReadAllText(Path.Combine(downloads, "newdir", "new.txt")));
            Assert.Equal("deep file", File.ReadAllText(Path.Combine(downloads, "newdir", "sub", "deep.txt")));
        }

        [Fact]
        public void PartialDownloadWaitsWhileTheProductRuns()
        {
            // A copy of /bin/sleep named MELVINO runs for 60 seconds, so a process of that name is
            // alive when the download starts.
            var fakeProduct = Path.Combine(Folder, "MELVINO");
            File.Copy("/bin/sleep", fakeProduct);
            var product = Process.Start(fakeProduct, "60");
            try
            {
                using (ServePartialUpdate(out var xmlInput))
                {
                    var updater = new PartialUpdateUtil(xmlInput, Path.Combine(Folder, "install"));
                    var retry = new ManualResetEventSlim();
                    var downloaded = new ManualResetEventSlim();
                    // While that process lives, the updater is expected to show the Retry panel
                    // and hold back Downloaded, checked here for half a second.
                    updater.ManageUpdatePanelVisibility += panel => { if (panel == UIPanel.Retry) retry.Set(); };
                    updater.Downloaded += downloaded.Set;
                    updater.StartDownloadProcess();
                    Assert.True(retry.Wait(30000));
                    Assert.False(downloaded.Wait(500));

                    // Once the process is gone, setting the updater's manualResetEvent releases
                    // its wait, and Downloaded is then expected.
                    Process.GetProcessById(product.Id).Kill();
                    product.WaitForExit();
                    updater.manualResetEvent.Set();
                    Assert.True(downloaded.Wait(30000));
                }
            }
            finally
            {
                // Kills the process if an assertion ended the test first, so it does not outlive
                // the run.
                if (!product.HasExited)
                    product.Kill();
            }
        }
    }
}
