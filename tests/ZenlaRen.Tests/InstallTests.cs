/*
 * Tests installing. The partial install applies a downloaded update to the install folder, a
 * partial install with nothing downloaded changes nothing, and the full install backs up the
 * database and runs the setup. The partial tests first download through the shared
 * ProductFolderTest helpers, then call DoUpdateXml with the install folder and a
 * PartialUpdaterAction built for Version.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZenlaRen.Common;
using ZenlaRen.PartialUpdater;

namespace ZenlaRen.Tests
{
    public class InstallTests : ProductFolderTest
    {
        private static PartialUpdaterAction NewPartialUpdaterAction()
        {
            // The token source is never cancelled, and a fresh progress object is used for each
            // call.
            return new PartialUpdaterAction(Version, new DownloadProgress(), new CancellationTokenSource().Token);
        }

        [Fact]
        public void PartialInstallAppliesTheDownloadedUpdate()
        {
            using (ServePartialUpdate(out var xmlInput))
            {
                DownloadPartialUpdate(xmlInput);
            }
            // Expects true and the Actions.xml entries applied: the changed file replaced, the new
            // folder copied with its subfolder, keep.cfg, which the manifest does not name, left
            // alone, and the version's Downloads folder removed afterwards.
            Assert.True(PartialUpdater.PartialUpdater.DoUpdateXml(Path.Combine(Folder, "install"), NewPartialUpdaterAction()));
            Assert.Equal("new bytes", Read("install/changed.dll"));
            Assert.Equal("same bytes", Read("install/same.dll"));
            Assert.Equal("kept", Read("install/keep.cfg"));
            Assert.Equal("new file", Read("install/newdir/new.txt"));
            Assert.Equal("deep file", Read("install/newdir/sub/deep.txt"));
            Assert.False(Directory.Exists(Path.Combine(ProductDir, "Downloads", Version)));
        }

        [Fact]
        public void PartialInstallWithoutActionsChangesNothing()
        {
            Write("install/changed.dll", "old bytes");
            // With no Downloads/<version> folder, DoUpdateXml is expected to return false and
            // leave the install folder exactly as it was.
            Assert.False(PartialUpdater.PartialUpdater.DoUpdateXml(Path.Combine(Folder, "install"), NewPartialUpdaterAction()));
            Assert.Equal(new[] { Path.Combine(Folder, "install", "changed.dll") },
                Directory.GetFileSystemEntries(Path.Combine(Folder, "install")));
            Assert.Equal("old bytes", Read("install/changed.dll"));
        }

        [Fact]
        public void FullInstallBacksUpTheDatabaseAndLogsTheFailedSetup()
        {
            var dbFile = Path.Combine(ProductDir, "DataBase", "data.db");
            Directory.CreateDirectory(Path.GetDirectoryName(dbFile));
            File.WriteAllText(dbFile, "records");
            Directory.CreateDirectory(Path.GetDirectoryName(SetupPath));
            File.WriteAllText(SetupPath, "setup");

            // "/u" switches AppArguments into update mode, and newversion selects the setup file
            // at SetupPath.
            var args = new AppArguments(new[] { "/u", "targetdir", Path.Combine(Folder, "install"),
                "currentculture", "en-IN", "newversion", Version });
            Assert.True(args.IsInUpdateMode);
            new FullUpdateUtil(args.UpdaterArg).StartUpdateProcess();

            // CloseUpdaterEXE names App, which Mono cannot load, so the task never ends well: wait for its files.
            for (int i = 0; i < 300 && File.Exists(SetupPath); i++)
                Thread.Sleep(100);
            Assert.False(File.Exists(SetupPath));
            // The setup file holds plain text, so running it fails, and exactly one log is
            // expected, beginning with "error".
            var log = Assert.Single(Directory.GetFiles(Path.Combine(ProductDir, "Logs"), "Updater_Log_*"));
            Assert.StartsWith("error", File.ReadAllText(log));
            // The backup is a folder named by a Guid directly under ProductDir, holding a copy of
            // the DataBase files.
            var backups = Directory.GetDirectories(ProductDir).Where(d => Guid.TryParse(Path.GetFileName(d), out _));
            Assert.Equal("records", File.ReadAllText(Path.Combine(Assert.Single(backups), "data.db")));
        }
    }
}
