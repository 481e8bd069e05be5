namespace ZenlaRen.Common
{
    /// <summary>
    /// Signifies which panel should be shown in window
    /// </summary>
    enum UIPanel
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 names no panel and the switch shows none.
        /// </summary>
        CheckForUpdate=1,
        UpdateYes,
        UpdateNo,
        Downloading,
        Updating,
        Retry,
        InstallingUpdates
    }
}
