/*
 * Carries out a comparison in two phases tied together by UpdaterVersion. PerformDownload fetches
 * every Copy and Replace entity into a per-version folder, rewrites each entity's Path to its
 * downloaded location, and saves the whole comparison as Actions.xml in that folder. PerformUpdate
 * later reads that file back and lets the base class dispatch each entry to a handler that copies
 * from the downloaded Path into the entry's TargetPath. It then removes the download folder. Both
 * phases report exceptions through Progress and return false instead of throwing.
 */
using ZenlaRen.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZenlaRen.PartialUpdater
{
    public abstract class PartialUpdaterActionBase : IPartialUpdaterAction
    {
        public abstract bool PerformDownload(EntityCompareResultCollection compareResult, string sourcePath, string destPath);

        public abstract bool PerformUpdate(string destPath);

        /// <summary>
        /// Dispatches each entry by entity kind and action, in collection order; action values
        /// other than the three handled ones are skipped, and the method returns true unless a
        /// handler throws.
        /// </summary>
        public virtual bool PerformUpdate(EntityCompareResultCollection compareResult, string destPath)
        {
            foreach (var result in compareResult.EntityCompareResults)
            {
                if (result.Entity is DirectoryEntity)
                {
                    switch (result.Action)
                    {
                        case eAction.Replace:
                            {
                                OnDirectoryReplace(result, destPath);
                                break;
                            }
                        case eAction.Copy:
                            {
                                OnDirectoryCopy(result, destPath);
                                break;
                            }
                        case eAction.Delete:
                            {
                                OnDirectoryDelete(result, destPath);
                                break;
                            }
                    }
                }
                else
                {
                    switch (result.Action)
                    {
                        case eAction.Replace:
                            {
                                OnFileReplace(result, destPath);
                                break;
                            }
                        case eAction.Copy:
                            {
                                OnFileCopy(result, destPath);
                                break;
                            }
                        case eAction.Delete:
                            {
                                OnFileDelete(result, destPath);
                                break;
                            }
                    }
                }
            }

            return true;
        }

        protected abstract void OnDirectoryCopy(EntityCompareResult result, string destPath);

        protected abstract void OnDirectoryDelete(EntityCompareResult result, string destPath);

        protected abstract void OnDirectoryReplace(EntityCompareResult result, string destPath);

        protected abstract void OnFileCopy(EntityCompareResult result, string destPath);

        protected abstract void OnFileDelete(EntityCompareResult result, string destPath);

        protected abstract void OnFileReplace(EntityCompareResult result, string destPath);
    }

    public class PartialUpdaterAction : PartialUpdaterActionBase, IPartialUpdaterAction
    {
        public string UpdaterVersion { get; set; }

        public IProgress Progress { get; set; }

        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Raised with null event arguments after downloading finishes and before the comparison is
        /// saved, and only when the download was not cancelled.
        /// </summary>
        public event EventHandler onDownloadCompleted;

        /// <summary>
        /// Set to the per-version download folder by DownloadFiles and by PerformUpdate;
        /// PerformUpdate deletes this folder once the update has run.
        /// </summary>
        private string _downloadPath;

        public PartialUpdaterAction(string version, IProgress progress, CancellationToken cancellationToken)
        {
            UpdaterVersion = version;
            Progress = progress;
            CancellationToken = cancellationToken;
        }

        public override bool PerformDownload(EntityCompareResultCollection compareResult, string sourcePath, string destPath)
        {
            try
            {
                // Only Copy and Replace entries need content from the source; Delete entries are
                // saved with the results without being downloaded.
                var filesToActOn = compareResult.EntityCompareResults.Where(a => a.Action == eAction.Copy || a.Action == eAction.Replace);
                // Progress receives the summed size of all entities to fetch before the first
                // download starts.
                var totalSize = filesToActOn.Sum(a => PartialDownloader.GetBytes(a.Entity.Path));
                Progress.SetTotal(totalSize);

                DownloadFiles(filesToActOn, sourcePath);
                // A cancelled download returns false before the results file is written.
                // DownloadFiles has already wiped any earlier Actions.xml, so PerformUpdate for
                // this version then finds no results file and returns false.
                if (CancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                if (onDownloadCompleted != null)
                {
                    onDownloadCompleted(this, null);
                }

                // By now each fetched entity's Path holds its local download location, so the
                // saved file points the update phase at the downloaded copies rather than at the
                // source.
                return StoreResults(compareResult);
            }
            catch (Exception ex)
            {
                Progress.ReportError(ex);
                return false;
            }
        }

        public override bool PerformUpdate(string destPath)
        {
            try
            {
                _downloadPath = PartialUpdaterHelper.GetPartialDownloadPath(UpdaterVersion);
                var resultFile = PartialUpdaterHelper.GetPartialResultFilePath(UpdaterVersion);
                if (!File.Exists(resultFile))
                {
                    return false;
                }

                var result = File.ReadAllText(resultFile);
                var compareResult = PartialUpdaterHelper.Deserialize<EntityCompareResultCollection>(result);

                // The comparison is replayed against the downloaded copies. destPath is passed
                // along, but the handlers here place each entry under its own TargetPath.
                var retVal = base.PerformUpdate(compareResult, destPath);

                // Actions.xml lives inside this folder, so deleting it also removes the results
                // file. A second PerformUpdate for the same version then returns false.
                Directory.Delete(_downloadPath, true);

                return retVal;
            }
            catch (Exception ex)
            {
                Progress.ReportError(ex);
                return false;
            }
        }

        protected override void OnDirectoryCopy(EntityCompareResult result, string destPath)
        {
            // The entity's Path is the downloaded folder. It is copied under TargetPath with its
            // own name, and the copy throws if a file of the same name already exists there.
            var tempPath = CombineWithin(result.TargetPath, result.Entity.Name);
            PartialUpdaterHelper.DirectoryCopy(result.Entity.Path, tempPath, true);
        }

        protected override void OnDirectoryDelete(EntityCompareResult result, string destPath)
        {
        }

        protected override void OnDirectoryReplace(EntityCompareResult result, string destPath)
        {
        }

        protected override void OnFileCopy(EntityCompareResult result, string destPath)
        {
            var tempPath = CombineWithin(result.TargetPath, result.Entity.Name);
            File.Copy(result.Entity.Path, tempPath);
        }

        protected override void OnFileDelete(EntityCompareResult result, string destPath)
        {
        }

        protected override void OnFileReplace(EntityCompareResult result, string destPath)
        {
            // An existing target file is removed first because File.Copy without overwrite throws
            // when the destination exists.
            var path = CombineWithin(result.TargetPath, result.Entity.Name);
            if (PartialUpdaterHelper.IsFile(path))
            {
                File.Delete(path);
            }
            File.Copy(result.Entity.Path, path);
        }

        private void DownloadFiles(IEnumerable<EntityCompareResult> results, string sourceServerPath)
        {
            var downloadPath = PartialUpdaterHelper.GetPartialDownloadPath(UpdaterVersion);
            // Any earlier download for this version, including a previously saved Actions.xml, is
            // wiped so the folder holds only this run's files. GetPartialDownloadPath has just
            // created the folder, so the delete always finds it.
            Directory.Delete(downloadPath, true);
            Directory.CreateDirectory(downloadPath);
            _downloadPath = downloadPath;

            for (int index = 0; index < results.Count(); index++)
            {
                // Cancellation is checked only between entries; an entry already started is left
                // to PartialDownloader.
                if (CancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var result = results.ElementAt(index);
                var url = result.Entity.Path;

                if (result.Entity is FileEntity)
                {
                    // The source root prefix is swapped for the download folder to keep the
                    // relative layout. With source root S and download folder D, an entity at
                    // S/bin/a.dll maps to directory D/bin and is saved as D/bin/a.dll, after
                    // CombineWithin confirms the path is still inside D.
                    var tempPath = result.Entity.Path.Replace(sourceServerPath, downloadPath);
                    var dirPath = Path.GetDirectoryName(tempPath);
                    var path = CombineWithin(downloadPath, Path.Combine(dirPath, result.Entity.Name));
                    dirPath = Path.GetDirectoryName(path);

                    if (!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                    }

                    // The entity's Path is overwritten with the local location returned by the
                    // download; the update phase later copies from it.
                    result.Entity.Path = PartialDownloader.DownloadFile(url, path, CancellationToken, Progress);
                }
                else
                {
                    // Whole directories are placed directly under the download folder by name and
                    // fetched recursively.
                    var path = CombineWithin(downloadPath, result.Entity.Name);
                    result.Entity.Path = DownloadDirectory(result.Entity as DirectoryEntity, path);
                }
            }
        }

        /// <summary>
        /// Creates target, downloads each file into it and recurses into subdirectories, rewriting
        /// each file and subdirectory Path to its local location. Returns target so the caller can
        /// rewrite the directory's own Path.
        /// </summary>
        private string DownloadDirectory(DirectoryEntity dirEntity, string target)
        {
            Directory.CreateDirectory(target);

            foreach (var file in dirEntity.Files)
            {
                file.Path = PartialDownloader.DownloadFile(file.Path, CombineWithin(target, file.Name), CancellationToken, Progress);
            }

            foreach (var dir in dirEntity.SubDirectories)
            {
                dir.Path = DownloadDirectory(dir, CombineWithin(target, dir.Name));
            }

            return target;
        }

        /// <summary>
        /// Combines basePath and name, and throws if the full result escapes basePath. The base
        /// gets exactly one trailing separator so a sibling folder fails the prefix test: with base
        /// C:\D and name ..\D2\f, the full path C:\D2\f does not start with C:\D\ and is rejected.
        /// The comparison ignores case, and the combined path is returned unnormalized.
        /// </summary>
        private static string CombineWithin(string basePath, string name)
        {
            var combined = Path.Combine(basePath, name);
            var baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(combined);
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Entry '" + name + "' lies outside of '" + basePath + "'.");
            }
            return combined;
        }

        private bool StoreResults(EntityCompareResultCollection compareResult)
        {
            // Written inside the download folder next to the downloaded content, replacing any
            // existing file of that name.
            var path = PartialUpdaterHelper.GetPartialResultFilePath(UpdaterVersion);
            var content = PartialUpdaterHelper.Serialize(compareResult);
            File.WriteAllText(path, content);

            return true;
        }
    }
}
