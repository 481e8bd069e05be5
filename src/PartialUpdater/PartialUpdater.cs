/*
 * Builds snapshots of directory trees, compares a source snapshot against a local destination, and
 * hands the differences to an IPartialUpdaterAction. GetXml serializes a local tree. DoDownloadXml
 * deserializes such XML, scans its own install folder plus the product folder under common
 * application data, and Compare walks both trees recursively to produce Copy, Replace and Delete
 * entries. Download and update are separate calls: DoDownload passes the comparison to
 * PerformDownload, while DoUpdate passes only a path to PerformUpdate, which must find whatever
 * the download step stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZenlaRen.Common;

namespace ZenlaRen.PartialUpdater
{
    /// <summary>
    /// Partial update operations for melvino application
    /// </summary>
    public class PartialUpdater
    {
        /// <summary>
        /// sourceXmlContent is expected to be a serialized DirectoryEntity, as GetXml produces.
        /// Subdirectories found under the product folder in common application data are appended to
        /// the destination's subdirectory list, so Compare treats them as if they sat directly
        /// inside destPath. A source subdirectory that Equals one of them is compared against that
        /// folder, and any appended folder with no match in the source gets a Delete entry.
        /// </summary>
        public static bool DoDownloadXml(string sourceXmlContent, string destPath, IPartialUpdaterAction updaterAction)
        {
            var sourceEntity = PartialUpdaterHelper.Deserialize<DirectoryEntity>(sourceXmlContent);
            var destEntity = UpdatableEntityFactory.GetDirectoryEntity(destPath);

            var folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var subDirPath = Path.Combine(folderPath, Constants.ProductName);
            var commonAppFolderEntity = UpdatableEntityFactory.GetDirectoryEntity(subDirPath);

            destEntity.SubDirectories.AddRange(commonAppFolderEntity.SubDirectories);

            return DoDownload(sourceEntity, destEntity, updaterAction);
        }

        /// <summary>
        /// The comparison runs first and is passed on with both root paths; the return value is
        /// whatever the action reports.
        /// </summary>
        public static bool DoDownload(DirectoryEntity sourceEntity, DirectoryEntity destEntity, IPartialUpdaterAction updaterAction)
        {
            var compareResult = Compare(sourceEntity, destEntity);
            return updaterAction.PerformDownload(compareResult, sourceEntity.Path, destEntity.Path);
        }

        /// <summary>
        /// destPath is scanned into a full entity tree, but DoUpdate uses only its Path; the
        /// changes to apply come from the action, not from a new comparison.
        /// </summary>
        public static bool DoUpdateXml(string destPath, IPartialUpdaterAction updaterAction)
        {
            DirectoryEntity destEntity = UpdatableEntityFactory.GetDirectoryEntity(destPath);
            return DoUpdate(destEntity, updaterAction);
        }

        public static bool DoUpdate(DirectoryEntity destEntity, IPartialUpdaterAction updaterAction)
        {
            return updaterAction.PerformUpdate(destEntity.Path);
        }

        /// <summary>
        /// Scans sourcePath recursively, hashing each file found, and returns the tree as XML that
        /// DoDownloadXml can read back.
        /// </summary>
        public static string GetXml(string sourcePath)
        {
            DirectoryEntity sourceEntity = UpdatableEntityFactory.GetDirectoryEntity(sourcePath);
            return PartialUpdaterHelper.Serialize(sourceEntity);
        }

        /// <summary>
        /// Entries are added in a fixed order: file copies and replacements, then file deletions,
        /// then subdirectory copies and recursive results, then subdirectory deletions. Each entry
        /// records destDirEntity.Path as its target, so a nested file's entry points at the
        /// matching nested destination folder.
        /// </summary>
        private static EntityCompareResultCollection Compare(DirectoryEntity sourceDirEntity, DirectoryEntity destDirEntity)
        {
            EntityCompareResultCollection compareResult = new EntityCompareResultCollection();

            int result;

            foreach (FileEntity file in sourceDirEntity.Files)
            {
                // A source file is left out of the result when some destination file Equals it.
                // Otherwise a destination file that only NameEquals it yields Replace, and no
                // match at all yields Copy.
                result = destDirEntity.Files.FindIndex(a => a.Equals(file));
                if (result < 0)
                {
                    result = destDirEntity.Files.FindIndex(a => a.NameEquals(file));
                    if (result < 0)
                    {
                        compareResult.AddComparisonResult(file, eAction.Copy, destDirEntity.Path);
                    }
                    else
                    {
                        compareResult.AddComparisonResult(file, eAction.Replace, destDirEntity.Path);
                    }
                }
            }


            foreach (FileEntity file in destDirEntity.Files)
            {
                result = sourceDirEntity.Files.FindIndex(a => a.Equals(file));
                // A destination file with no Equals match in the source is deleted unless
                // compareResult already has an entry for its name. The only entries present at
                // this point are the Copy and Replace ones from the loop above.
                if ((result < 0) && !compareResult.HasEntryForName(file))
                {
                    compareResult.AddComparisonResult(file, eAction.Delete, destDirEntity.Path);
                }
            }

            foreach (DirectoryEntity subDirEntity in sourceDirEntity.SubDirectories)
            {
                // A source subdirectory with no Equals match in the destination is copied whole; a
                // matching one is compared recursively and its entries are merged in.
                result = destDirEntity.SubDirectories.FindIndex(a => a.Equals(subDirEntity));
                if (result < 0)
                {
                    compareResult.AddComparisonResult(subDirEntity, eAction.Copy, destDirEntity.Path);
                }
                else
                {
                    var subResult = Compare(subDirEntity, destDirEntity.SubDirectories[result]);
                    compareResult.AddComparisonResults(subResult);
                }
            }

            foreach (DirectoryEntity subDirEntity in destDirEntity.SubDirectories)
            {
                // Destination subdirectories, including any appended from common application data
                // in DoDownloadXml, get a Delete entry when no source subdirectory Equals them.
                result = sourceDirEntity.SubDirectories.FindIndex(a => a.Equals(subDirEntity));
                if (result < 0)
                {
                    compareResult.AddComparisonResult(subDirEntity, eAction.Delete, destDirEntity.Path);
                }
            }

            return compareResult;
        }

        [Obsolete("No More Used")]
        private static bool PerformActions(EntityCompareResultCollection compareResult, string sourcePath, string destPath)
        {
            foreach (var result in compareResult.EntityCompareResults)
            {
                if (result.Entity is DirectoryEntity)
                {
                    switch (result.Action)
                    {
                        case eAction.Replace:
                            {
                                break;
                            }
                        case eAction.Copy:
                            {
                                var path = Path.Combine(result.TargetPath, result.Entity.Name);
                                PartialUpdaterHelper.DirectoryCopy(result.Entity.Path, path, true);
                                break;
                            }
                        case eAction.Delete:
                            {
                                Directory.Delete(result.Entity.Path, true);
                                break;
                            }
                    }
                }
                else
                {
                    switch (result.Action)
                    {
                        case eAction.Copy:
                            {
                                var path = Path.Combine(result.TargetPath, result.Entity.Name);
                                File.Copy(result.Entity.Path, path);
                                break;
                            }
                        case eAction.Delete:
                            {
                                File.Delete(result.Entity.Path);
                                break;
                            }
                        case eAction.Replace:
                            {
                                var path = Path.Combine(result.TargetPath, result.Entity.Name);
                                if (PartialUpdaterHelper.IsFile(path))
                                {
                                    File.Delete(path);
                                }
                                File.Copy(result.Entity.Path, path);
                                break;
                            }
                    }
                }
            }

            return true;
        }
    }
}
