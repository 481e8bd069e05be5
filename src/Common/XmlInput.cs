/*
 * Fetches an update description XML from a URL and copies four values from it into properties: the
 * new version, the download link, the database update version and the partial download config
 * link. The constructor sets defaults so the properties can be read even when ReadXml fails.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;

namespace ZenlaRen.Common
{
    internal class XmlInput
    {
        internal string DownloadLink { get; set; }
        internal Version DBUpdateVersion { get; set; }
        internal Version NewVersion { get; set; }
        internal string PartialDownloadConfigLink { get; set; }

        internal XmlInput()
        {
            DownloadLink = string.Empty;
            DBUpdateVersion = new Version();
            NewVersion = new Version();
            PartialDownloadConfigLink = string.Empty;
        }

        /// <summary>
        /// Returns false on any failure, including a network error, a missing tag or an unparsable
        /// version. Properties assigned before the failing tag keep their new values. Tag lookup is
        /// case-sensitive, and only the first match of each tag is read.
        /// </summary>
        internal bool ReadXml(string urlString)
        {
            try
            {
                XmlDocument doc = GetXmlDocumentFromUrl(urlString);
                if (doc == null)
                    return false;

                NewVersion = new Version(doc.GetElementsByTagName("version")[0].InnerText);
                DownloadLink = doc.GetElementsByTagName("downloadlink")[0].InnerText;
                DBUpdateVersion = new Version(doc.GetElementsByTagName("dbupdateversion")[0].InnerText);
                PartialDownloadConfigLink = doc.GetElementsByTagName("partialdownloadconfiglink")[0].InnerText;
                return true;
            }
            catch { }
            return false;
        }

        private XmlDocument GetXmlDocumentFromUrl(string url)
        {
            XmlDocument doc = null;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = Constants.RequestTimeout;
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                using (Stream stream = response.GetResponseStream())
                {
                    var reader = new XmlTextReader(stream);
                    // With no resolver, DTDs or external entities referenced by the document are
                    // not fetched.
                    reader.XmlResolver = null;
                    doc = new XmlDocument();
                    doc.Load(reader);
                }


            }
            catch (Exception)
            {

                // Failures propagate to ReadXml, which turns them into a false result.
                throw;
            }
            return doc;
        }
    }
}
