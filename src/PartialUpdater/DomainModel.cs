/*
 * Serializable model that describes an installed folder tree and the outcome of comparing
 * entities. Files and directories share a name, path and hash. A compare-result collection pairs
 * each entity with an eAction and a target path. Name and hash comparisons ignore case and use the
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ZenlaRen.PartialUpdater
{
    /// <summary>
    /// XmlInclude lets XmlSerializer write and read the two derived types where only the base type
    /// is declared, as in EntityCompareResult.Entity.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(DirectoryEntity))]
    [XmlInclude(typeof(FileEntity))]
    public abstract class UpdatableEntityBase : IUpdatableEntity
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Hash { get; set; }

        public override string ToString()
        {
            return Path;
        }
    }

    [Serializable]
    public class DirectoryEntity : UpdatableEntityBase, IEquatable<IUpdatableEntity>
    {
        public List<FileEntity> Files { set; get; }
        public List<DirectoryEntity> SubDirectories { set; get; }
        public IEnumerable<IUpdatableEntity> GetAllEntities
        {
            get
            {
                // Files come first, then subdirectories. Both lists must be set, since neither has
                // a default value.
                return Files.Cast<IUpdatableEntity>().Union(SubDirectories.Cast<IUpdatableEntity>());
            }
        }
        /// <summary>
        /// Directories match by name alone, ignoring case.
        /// </summary>
        public bool Equals(IUpdatableEntity other)
        {
            return Name.IsSame(other.Name);
        }
        /// <summary>
        /// Recursive count: a folder with 2 files and subfolders holding 3 and 1 files returns 6.
        /// Every nested list must be non-null.
        /// </summary>
        public int AllFilesCount()
        {
            return Files.Count + SubDirectories.Sum(a => a.AllFilesCount());
        }
    }
    [Serializable]
    public class EntityCompareResultCollection
    {
        private List<EntityCompareResult> _entityCompareResult;

        public List<EntityCompareResult> EntityCompareResults { get { return _entityCompareResult; } }
        public EntityCompareResultCollection()
        {
            _entityCompareResult = new List<EntityCompareResult>();
        }

        public void AddComparisonResult(IUpdatableEntity entity, eAction action, string targetPath)
        {
            var EntityCompareResultItem = new EntityCompareResult(entity, action, targetPath);
            // Duplicates are still added. Only when a debugger is attached does a duplicate pause
            // execution.
            if (HasEntry(entity) && System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Debugger.Break();
            _entityCompareResult.Add(EntityCompareResultItem);
        }

        public void AddComparisonResults(EntityCompareResultCollection resultColl)
        {
            foreach (var item in resultColl._entityCompareResult)
            {
                AddComparisonResult(item.Entity, item.Action, item.TargetPath);
            }
        }

        public bool HasEntryForName(IUpdatableEntity entity)
        {
            // Expects every stored entity to be a FileEntity, since the cast yields null for a
            // directory entry.
            return _entityCompareResult.Any(a => (a.Entity as FileEntity).NameEquals(entity));

        }

        public bool HasEntry(IUpdatableEntity entity)
        {
            // Uses the stored entity's own Equals, so a file needs a matching name and hash while
            // a directory needs only a matching name.
            return _entityCompareResult.Any(a => ((IEquatable<IUpdatableEntity>)a.Entity).Equals(entity));

        }
    }
    [Serializable]
    public class EntityCompareResult
    {
        public UpdatableEntityBase Entity { get; set; }

        public eAction Action { get; set; }

        public string TargetPath { get; set; }

        /// <summary>
        /// Parameterless constructor needed by XmlSerializer.
        /// </summary>
        public EntityCompareResult() { }

        public EntityCompareResult(IUpdatableEntity entity, eAction action, string targetPath)
        {
            // An entity that does not derive from UpdatableEntityBase is stored as null.
            Entity = entity as UpdatableEntityBase;
            Action = action;
            TargetPath = targetPath;
        }
    }
    static class ExtensionMethods
    {
        public static bool IsSame(this string sourceStr, string destStr)
        {
            // Throws when the source string is null; a null destStr simply gives false.
            return sourceStr.Equals(destStr, System.StringComparison.InvariantCultureIgnoreCase);
        }
    }
    [Serializable]
    public class FileEntity : UpdatableEntityBase, IEquatable<IUpdatableEntity>
    {
        public bool Equals(IUpdatableEntity other)
        {
            // Files with the same name but different hashes are unequal, and the hash comparison
            // also ignores case.
            return Name.IsSame(other.Name) && Hash.IsSame(other.Hash);
        }

        public bool NameEquals(IUpdatableEntity other)
        {
            return Name.IsSame(other.Name);
        }
    }
}
