/*
 * Checks that GetXml describes a folder tree as XML that deserializes into DirectoryEntity, giving
 * each file a name, full path and content hash, with subfolders nested.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;
using ZenlaRen.PartialUpdater;

namespace ZenlaRen.Tests
{
    public class ManifestTests : ProductFolderTest
    {
        private static string Md5(string path)
        {
            // Builds the expected hash as MD5 over the whole file, encoded in Base64, which is the
            // form the manifest must match.
            using (var md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(File.ReadAllBytes(path)));
        }

        [Fact]
        public void ManifestDescribesTheFolderTreeWithMd5Hashes()
        {
            var top = Write("site/top.dll", "top");
            var inner = Write("site/sub/inner.txt", "inner");

            var site = PartialUpdaterHelper.Deserialize<DirectoryEntity>(
                PartialUpdater.PartialUpdater.GetXml(Path.Combine(Folder, "site")));

            // The root entity takes the folder's own name rather than its path, and files and
            // subfolders are kept in separate lists.
            Assert.Equal("site", site.Name);
            var topEntity = Assert.Single(site.Files);
            Assert.Equal("top.dll", topEntity.Name);
            Assert.Equal(Md5(top), topEntity.Hash);
            var sub = Assert.Single(site.SubDirectories);
            Assert.Equal("sub", sub.Name);
            Assert.Empty(sub.SubDirectories);
            var innerEntity = Assert.Single(sub.Files);
            Assert.Equal("inner.txt", innerEntity.Name);
            Assert.Equal(Md5(inner), innerEntity.Hash);
            // Path is the file's full local path; ServePartialUpdate relies on this when it
            // rewrites the served folder to the server URL.
            Assert.Equal(inner, innerEntity.Path);
        }
    }
}
