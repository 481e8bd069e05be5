namespace ZenlaRen
{
    /// <summary>
    /// Argument keys that the product passes, written lowercased on the command line.
    /// </summary>
    enum eArg
    {
        XmlDownloadLink,
        TargetDir,
        CurrentVersion,
        CurrentCulture,
        isautoupdate
    }
}
