using System;
using System.IO;

namespace BraroLin
{
    /// <summary>
    /// Removes the installers an updates folder has gathered: every lanvilin_win_VERSION.exe whose
    /// version is not newer than the running one. A newer one (downloaded in advance) stays, and so
    /// does every file not named like an installer.
    /// </summary>
    internal static class UpdateInstallerCleanup
    {
        const string Prefix = "lanvilin_win_";

        /// <summary>Returns how many installers were removed; a missing folder removes none.</summary>
        internal static int Run(string folder, Func<string, bool> isNewer)
        {
            if (!Directory.Exists(folder)) return 0;
            int removed = 0;
            foreach (string path in Directory.GetFiles(folder, Prefix + "*.exe"))
            {
                string name = Path.GetFileName(path);
                if (!UpdateMirror.InstallerName.IsMatch(name)) continue;
                string version = name.Substring(Prefix.Length, name.Length - Prefix.Length - ".exe".Length);
                if (isNewer(version)) continue;
                File.Delete(path);
                removed++;
            }
            return removed;
        }
    }
}
