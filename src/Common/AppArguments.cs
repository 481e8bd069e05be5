/*
 * Parses the command-line array into one of two argument sets: if "/u" is present, AppArguments
 * builds an UpdaterArguments and sets IsInUpdateMode; otherwise it builds an
 * UpdateCheckerArguments. Both read each setting as the argument that follows a lowercase key.
 */
using System;
using System.Linq;

namespace ZenlaRen.Common
{
    internal class AppArguments
    {
        public UpdaterArguments UpdaterArg { get; set; }
        public UpdateCheckerArguments UpdateCheckerArg { get; set; }
        public bool IsInUpdateMode { get; set; }

        public AppArguments(string[] args)
        {
            var argsList = args.ToList();
            // The "/u" flag may appear at any position; it alone selects which argument set gets
            // built.
            var isUpdaterMode = (argsList.IndexOf("/u")>-1);
            if (isUpdaterMode)
            {
                UpdaterArg = new UpdaterArguments(args);
                IsInUpdateMode = true;
            }
            else
            {
                UpdateCheckerArg = new UpdateCheckerArguments(args);
            }
        }
    }

    public class UpdateCheckerArguments
    {
        internal string XmlDownloadLink { get; set; }
        internal string TargetDirToInstall { get; set; }
        internal Version CurrentVersion { get; set; }
        internal string CurrentCulture { get; set; }

        public UpdateCheckerArguments(string[] args)
        {
            var argList = args.ToList();
            // Keys must match exactly in lowercase, e.g. "xmldownloadlink". If a key is absent,
            // IndexOf gives -1, so index 0 returns the first argument instead.
            XmlDownloadLink = argList[argList.IndexOf("XmlDownloadLink".ToLowerInvariant()) + 1];
            TargetDirToInstall = argList[argList.IndexOf("TargetDir".ToLowerInvariant()) + 1];
            // The Version constructor throws if the value after "currentversion" is not a dotted
            // version string.
            CurrentVersion =new Version(argList[argList.IndexOf("CurrentVersion".ToLowerInvariant()) + 1]);
            CurrentCulture = argList[argList.IndexOf("CurrentCulture".ToLowerInvariant()) + 1];
        }
    }

    public class UpdaterArguments
    {
        internal string TargetDirToInstall { get; set; }
        internal string CurrentCulture { get; set; }
        internal bool IsPartialUpdater { get; set; }
        internal Version NewVersion { get; set; }
        internal bool IsUpdateDB { get; set; }

        internal UpdaterArguments(string[] args)
        {
            var argList = args.ToList();
            TargetDirToInstall = argList[argList.IndexOf("TargetDir".ToLowerInvariant()) + 1];
            CurrentCulture = argList[argList.IndexOf("CurrentCulture".ToLowerInvariant()) + 1];
            
            NewVersion = new Version(argList[argList.IndexOf("NewVersion".ToLowerInvariant()) + 1]);
            // "/p" and "/updatedb" are bare flags with no following value.
            if (argList.IndexOf("/p") > -1)
            {
                IsPartialUpdater = true;
            }

            if (argList.IndexOf("/updatedb") > -1)
            {
                IsUpdateDB = true;
            }
            
        }
    }


}
