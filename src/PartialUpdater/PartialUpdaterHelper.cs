/*
 * Supplies file-system and XML helpers shared by the comparison and download code: a per-file
 * content hash, per-version folders under the product's common application data folder, a
 * recursive directory copy, and generic XmlSerializer round trips through strings. The folder
 * helpers create the folder they point into, so callers can write there straight away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZenlaRen.Common;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace ZenlaRen.PartialUpdater
{
    public class PartialUpdaterHelper
    {
        /// <summary>
        /// Hashes the whole file with MD5 and returns the digest Base64-encoded; a 16-byte digest
        /// always yields a 24-character string. UpdatableEntityFactory stores this value on each
        /// FileEntity.
        /// </summary>
        internal static string GetHash(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
            using (MD5 transformAlgorithm = new MD5CryptoServiceProvider())
            {
                byte[] hash = transformAlgorithm.ComputeHash(stream);

                stream.Close();

                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Builds the same per-version folder as GetPartialDownloadPath, creating it if needed. Any
        /// existing config file there is deleted so the caller starts from a fresh file.
        /// </summary>
        internal static string GetPartialDownloadConfigPath(string version)
        {
            var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var melvinoPath = Path.Combine(programDataPath, Constants.ProductName, "Downloads", version);
            var downloadPath = Directory.CreateDirectory(melvinoPath);

            var configPath = Path.Combine(downloadPath.FullName, "FennenexPartialUpdateConfig.xml");
            if (File.Exists(configPath))
            {
                File.Delete(configPath);
            }
            return configPath;
        }

        /// <summary>
        /// Returns the full path of the version's download folder, creating it and any missing
        /// parents; the call also succeeds when the folder already exists.
        /// </summary>
        internal static string GetPartialDownloadPath(string version)
        {
            var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var melvinoPath = Path.Combine(programDataPath, Constants.ProductName, "Downloads", version);
            var downloadPath = Directory.CreateDirectory(melvinoPath);

            return downloadPath.FullName;
        }

        /// <summary>
        /// The results file sits inside the download folder, so deleting that folder removes it
        /// too.
        /// </summary>
        internal static string GetPartialResultFilePath(string version)
        {
            return Path.Combine(GetPartialDownloadPath(version), "Actions.xml");
        }

        internal static bool IsFile(string sourcePath)
        {
            return File.Exists(sourcePath);
        }

        internal static bool IsDirectory(string sourcePath)
        {
            return Directory.Exists(sourcePath);
        }

        /// <summary>
        /// Copies files before subdirectories and never overwrites: FileInfo.CopyTo with false
        /// throws if a destination file already exists. The subdirectory list is read before any
        /// copying, and with copySubDirs false only the top-level files are copied.
        /// </summary>
        internal static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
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

            // Get the file contents of the directory to copy.
            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                // Create the path to the new copy of the file.
                string temppath = Path.Combine(destDirName, file.Name);

                // Copy the file.
                file.CopyTo(temppath, false);
            }

            // If copySubDirs is true, copy the subdirectories.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    // Create the subdirectory.
                    string temppath = Path.Combine(destDirName, subdir.Name);

                    // Copy the subdirectories.
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Writes through a StringWriter, so the XML declaration names UTF-16 encoding; Deserialize
        /// reads such a string back into a T.
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            var serializer = new XmlSerializer(typeof(T));
            var output = new StringBuilder();

            using (var stringWriter = new StringWriter(output))
            {
                serializer.Serialize(stringWriter, obj);
            }

            return output.ToString();
        }

        public static T Deserialize<T>(string content)
        {
            var deserializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(content))
            {
                return (T)deserializer.Deserialize(reader);
            }
        }
    }
}
