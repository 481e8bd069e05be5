/*
 * Describes an updatable item by its name, path and hash, all settable.
 */
using System.Xml.Serialization;

namespace ZenlaRen.PartialUpdater
{
    public interface IUpdatableEntity
    {
         string Name { get; set; }
         string Path { get; set; }
         string Hash { get; set; }
    }
}
