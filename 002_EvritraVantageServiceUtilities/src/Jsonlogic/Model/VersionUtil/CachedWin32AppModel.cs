/*
 * Answers Win32 app version lookups from one registry snapshot, taken when the instance is
 * created, instead of rescanning the registry on each call.
 */
using System.Collections.Generic;


namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    /// <summary>
    /// Cached version win32AppMode.
    /// </summary>
    public class CachedWin32AppModel : Win32AppModel
    {
        /// <summary>
        /// Data storage.
        /// </summary>
        private readonly Dictionary<string, string> _installedWin32AppList = GetInstalledWin32AppList();

        /// <summary>
        /// Return for win 32 app.
        /// </summary>
        public override string GetAppVersion(string appName)
        {
            foreach (var version in _installedWin32AppList)
            {
                // This is a case-sensitive substring match: the first matching key in enumeration
                // order wins, and no match gives the empty string.
                if (version.Key.Contains(appName))
                {
                    return version.Value;
                }
            }

            return string.Empty;
        }
    }
}
