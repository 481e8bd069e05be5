using System;
using System.IO;
using System.Threading;
using Xunit;
using ZenlaRen.Common;

// The tests share <CommonAppData>/MELVINO V9.0, so they do not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenlaRen.Tests
{
    /// <summary>
    /// Gives a test a temporary folder, and removes what it made under CommonAppData/MELVINO V9.0.
    /// </summary>
    public abstract class ProductFolderTest : IDisposable
    {
        protected const string Version = "9.0.15.6200";
        protected static readonly string ProductDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELVINO V9.0");
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "ZenlaRen.Tests." + Guid.NewGuid());
        protected static readonly string SetupPath = Path.Combine(ProductDir, "Downloads", "MELVINO.Setup." + Version + ".aup");
        private readonly bool _productDirExisted = Directory.Exists(ProductDir);

        protected ProductFolderTest()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
            if (!_productDirExisted && Directory.Exists(ProductDir))
                Directory.Delete(ProductDir, true);
        }

        protected string Write(string relativePath, string text)
        {
            var path = Path.Combine(Folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        protected string Read(string relativePath)
        {
            return File.ReadAllText(Path.Combine(Folder, relativePath));
        }

        /// <summary>
        /// Serves served/: update/ holds a changed file, an unchanged one and a new folder with a
        /// subfolder; partial.xml is the manifest of update/ with its Paths pointed at the server.
        /// The install folder holds the old files and one that the manifest does not name.
        /// </summary>
        internal StaticServer ServePartialUpdate(out XmlInput xmlInput)
        {
            Write("served/update/changed.dll", "new bytes");
            Write("served/update/same.dll", "same bytes");
            Write("served/update/newdir/new.txt", "new file");
            Write("served/update/newdir/sub/deep.txt", "deep file");
            Write("install/changed.dll", "old bytes");
            Write("install/same.dll", "same bytes");
            Write("install/keep.cfg", "kept");
            var served = Path.Combine(Folder, "served");
            var server = new StaticServer(served);
            var manifest = PartialUpdater.PartialUpdater.GetXml(Path.Combine(served, "update"));
            File.WriteAllText(Path.Combine(served, "partial.xml"), manifest.Replace(served, server.Url));
            xmlInput = new XmlInput { NewVersion = new Version(Version), PartialDownloadConfigLink = server.Url + "/partial.xml" };
            return server;
        }

        /// <summary>
        /// Runs a partial download as UpdateWindow.btnUpdate_Click starts it, until Downloaded.
        /// </summary>
        internal void DownloadPartialUpdate(XmlInput xmlInput)
        {
            var updater = new PartialUpdateUtil(xmlInput, Path.Combine(Folder, "install"));
            var downloaded = new ManualResetEventSlim();
            updater.Downloaded += downloaded.Set;
            updater.StartDownloadProcess();
            Assert.True(downloaded.Wait(30000));
        }
    }
}
