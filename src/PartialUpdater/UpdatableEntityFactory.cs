/*
 * Builds in-memory snapshots of the disk: a DirectoryEntity tree with one FileEntity per file,
 * each carrying its name, full path and content hash. A path that is not an existing directory
 * yields null rather than an exception.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenlaRen.PartialUpdater
{
    static class UpdatableEntityFactory
    {
        /// <summary>
        /// Returns a flat list of the directory's entities through GetAllEntities, or null when
        /// sourceFilePath is not a directory.
        /// </summary>
        public static List<IUpdatableEntity> GetEntities(string sourceFilePath)
        {
            if (PartialUpdaterHelper.IsDirectory(sourceFilePath))
            {
                var dirEntity = GetDirectoryEntity(sourceFilePath);
                return dirEntity.GetAllEntities.ToList();
            }

            return null;
        }

        public static DirectoryEntity GetDirectoryEntity(string dirPath)
        {
            if (!PartialUpdaterHelper.IsDirectory(dirPath))
            {
                return null;
            }

            var dirInfo = new DirectoryInfo(dirPath);
            // Path keeps dirPath exactly as given, while child entries take full paths from
            // DirectoryInfo.
            var dirEntity = new DirectoryEntity() { Name = dirInfo.Name, Path = dirPath };
            dirEntity.Files = new List<FileEntity>();
            dirEntity.SubDirectories = new List<DirectoryEntity>();

            foreach (var file in dirInfo.GetFiles())
            {
                var fileEntity = GetFileEntity(file.FullName);
                if (fileEntity != null)
                {
                    dirEntity.Files.Add(fileEntity);
                }
            }

            // Subdirectories are scanned recursively, so each file found in the tree is hashed
            // before the call returns.
            foreach (var dir in dirInfo.GetDirectories())
            {
                var tempEntity = GetDirectoryEntity(dir.FullName);
                if (tempEntity != null)
                {
                    dirEntity.SubDirectories.Add(tempEntity);
                }
            }

            return dirEntity;
        }

        private static FileEntity GetFileEntity(string filePath)
        {
            if (!PartialUpdaterHelper.IsFile(filePath))
            {
                return null;
            }

            return new FileEntity()
            {
                Name = Path.GetFileName(filePath),
                Path = filePath,
                Hash = PartialUpdaterHelper.GetHash(filePath)
            };
        }

    }
}
