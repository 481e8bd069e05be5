/*
 * Contract to download compared entities from a source path to a destination, then apply the
 * update; each step returns success.
 */
namespace ZenlaRen.PartialUpdater
{
    public interface IPartialUpdaterAction
    {
        bool PerformDownload(EntityCompareResultCollection compareResult, string sourcePath, string destPath);
        bool PerformUpdate(string destPath);
    }
}
