/*
 * Resolves an app id to a version string by trying sources in a fixed order. Ids ending in "Addin"
 * read an add-in manifest, and ids matching the plugin pattern read a plugin DLL. Other ids are
 * tried as a file path, with environment variables expanded and an optional directory|pattern
 * search, then as a packaged app, then against the Win32 uninstall registry. The first source that
 * applies decides the result, and most misses end as an empty string.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Evritra.VantageService.Utilities.LogUtil;
using System.Text.RegularExpressions;
using Evritra.VantageService.Utilities.Addin;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    /// <summary>
    /// Default implementation for returning app version.
    /// Extra feature like filePath with wildcard support.
    /// </summary>
    public class DefaultAppsVersionDetector : IAppVersionDetector
    {
        private readonly IWin32AppModel _win32AppModel;

        private readonly IUapAppModel _appxModel;

        private readonly IImcPluginModel _imcPluginModel;


        /// <summary>
        /// For those value implementation.
        /// </summary>
        public DefaultAppsVersionDetector(IWin32AppModel win32AppModel, IUapAppModel appxModel,IImcPluginModel imcPluginModel)
        {
            _win32AppModel = win32AppModel;
            _appxModel = appxModel;
            _imcPluginModel = imcPluginModel;
        }

        /// <summary>
        /// Detect version from various criteria.
        /// packageFamilyName or PackageFullName
        /// win32FullName
        /// file
        /// file|glob pattern
        /// </summary>
        public string DetectVersion(string appid)
        {
            // A null id gives the empty string rather than null.
            if (appid == null)
            {
                return string.Empty;
            }

            // Addin type
            if (appid.EndsWith("Addin"))
            {
                // EndsWith is case-sensitive, so "FooAddin" goes here and "fooaddin" does not.
                return GetAddinVersion(appid);
            }

            // The pattern is unanchored and case-insensitive, so any id containing something like
            // "MyPlugin", even inside a path, goes to the plugin model and is never checked as a
            // file.
            if (Regex.IsMatch(appid, @"[A-Z][A-Za-z]+Plugin", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                return _imcPluginModel.GetPluginVersion(appid);
            }

            // Filepath.
            var filePath = Environment.ExpandEnvironmentVariables(appid);

            // A "|" splits a search root from a file pattern, e.g. "C:\App|app*.exe" after
            // expansion.
            if (filePath.Contains("|"))
            {
                // If the search finds nothing, the path becomes empty and File.Exists is false, so
                // lookup falls through to packages using the original id.
                filePath = FindWithGlob(filePath);
            }

            if (File.Exists(filePath))
            {
                return GetFileVersion(filePath);
            }

            // Appx.
            var version = _appxModel.GetAppxVersion(appid);

            // Win32.
            if (string.IsNullOrEmpty(version))
            {
                // The Win32 registry is consulted only when the package lookup gives null or
                // empty.
                version = _win32AppModel.GetAppVersion(appid);
            }

            return version;
        }

        /// <summary>
        /// Support nuget like syntax in file path.
        /// </summary>
        private string FindWithGlob(string filePath)
        {
            try
            {
                var items = filePath.Split('|');
                // Exactly one "|" is required; any other count gives the empty string.
                if (items.Length == 2)
                {
                    // Searches all subdirectories and takes the first file in enumeration order.
                    // Errors such as denied access are logged and give the empty string.
                    return Directory.GetFiles(items[0], items[1], SearchOption.AllDirectories).FirstOrDefault() ?? string.Empty;
                }
            }
            catch (Exception e)
            {
                // Unauthorized access.
                LogUtil.Logger.Warn(e.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Get addin version.
        /// </summary>
        private string GetAddinVersion(string addinName)
        {
            var addinManifestPath = VantageConfigUtil.AddinRootFolder + "\\" + addinName + "\\AddinManifest.xml";
            try
            {
                return AddinManifest.FromXml(File.ReadAllText(addinManifestPath)).Version;
            }
            catch (Exception e)
            {
                // A missing manifest or unreadable XML is logged at debug level and yields the
                // empty string.
                Logger.Debug()?.Invoke(e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Read file version.
        /// </summary>
        private string GetFileVersion(string filePath)
        {
            try
            {
                // Read file version.
                var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                return $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}.{versionInfo.FilePrivatePart}";
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            // Unlike the other paths, a read failure here returns null.
            return null;
        }
    }
}
