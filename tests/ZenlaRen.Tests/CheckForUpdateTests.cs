/*
 * Checks the update-check path: command-line pairs parsed by AppArguments into the checker's
 * arguments, then the update description XML fetched over HTTP from a local StaticServer and read
 * by XmlInput. Both tests write their XML into the per-test Folder from ProductFolderTest and
 * serve it from there, so nothing outside the test is contacted.
 */
using System;
using System.IO;
using Xunit;
using ZenlaRen.Common;

namespace ZenlaRen.Tests
{
    public class CheckForUpdateTests : ProductFolderTest
    {
        [Fact]
        public void ArgumentsAndServedDescriptionGiveTheUpdateFacts()
        {
            Write("update.xml",
                "<update><version>9.0.15.6200</version><downloadlink>http://127.0.0.1/setup.msi</downloadlink>" +
                "<dbupdateversion>9.0.15.0</dbupdateversion><partialdownloadconfiglink>http://127.0.0.1/partial.xml</partialdownloadconfiglink></update>");
            using (var server = new StaticServer(Folder))
            {
                // Each key comes lowercased and is followed by its value; the list has no "/u"
                // switch, so the arguments are expected to stay out of update mode.
                var args = new AppArguments(new[] { "xmldownloadlink", server.Url + "/update.xml", "targetdir", "/opt/product",
                    "currentversion", "9.0.14.6184", "currentculture", "hu-HU", "isautoupdate", "true" });
                Assert.False(args.IsInUpdateMode);
                var checkerArgs = args.UpdateCheckerArg;
                Assert.Equal("/opt/product", checkerArgs.TargetDirToInstall);
                Assert.Equal(new Version(9, 0, 14, 6184), checkerArgs.CurrentVersion);
                Assert.Equal("hu-HU", checkerArgs.CurrentCulture);

                var xmlInput = new XmlInput();
                // ReadXml is given the xmldownloadlink value, so the fetch goes through the
                // running server, and the dotted strings are expected to come back as Version
                // values, for example 9.0.15.6200 as Version(9, 0, 15, 6200).
                Assert.True(xmlInput.ReadXml(checkerArgs.XmlDownloadLink));
                Assert.Equal(new Version(9, 0, 15, 6200), xmlInput.NewVersion);
                Assert.Equal("http://127.0.0.1/setup.msi", xmlInput.DownloadLink);
                Assert.Equal(new Version(9, 0, 15, 0), xmlInput.DBUpdateVersion);
                Assert.Equal("http://127.0.0.1/partial.xml", xmlInput.PartialDownloadConfigLink);
            }
        }

        [Fact]
        public void DescriptionLackingAnElementIsRefused()
        {
            // Same description without partialdownloadconfiglink; ReadXml is expected to report
            // false rather than throw.
            Write("update.xml",
                "<update><version>9.0.15.6200</version><downloadlink>http://127.0.0.1/setup.msi</downloadlink>" +
                "<dbupdateversion>9.0.15.0</dbupdateversion></update>");
            using (var server = new StaticServer(Folder))
            {
                Assert.False(new XmlInput().ReadXml(server.Url + "/update.xml"));
            }
        }
    }
}
