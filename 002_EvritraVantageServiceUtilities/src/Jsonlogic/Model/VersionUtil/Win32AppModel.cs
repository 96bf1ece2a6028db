/*
 * Lists installed desktop programs from the registry uninstall keys, as a map from both the subkey
 * name and the display name to DisplayVersion. Machine keys are read in both the 32-bit and 64-bit
 * views, then each user hive under HKEY_USERS. System components, KB updates, child entries and
 * update release types are skipped, and Windows Installer entries take their name from the
 * Installer Products key. GetAppVersion rebuilds this map on every call and returns the first key
 * that contains the requested name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;


namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    /// <summary>
    /// Win32 version model helper.
    /// </summary>
    public class Win32AppModel : IWin32AppModel
    {
        /// <summary>
        /// In RegistryView.Registry32 and RegistryView.Registry64 
        /// Local Machine
        /// </summary>
        private const string InstallKeyPath = @"Software\Classes\Installer\Products";
        /// <summary>
        /// This relative path is opened under the machine hive in both views and under each user
        /// hive.
        /// </summary>
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// These are the ReleaseType values that mark a non-installer entry as an update, so it is
        /// skipped.
        /// </summary>
        private static readonly string[] WindowsUpdateTypes = new string[] { "Security Update", "Update Rollup", "Hotfix" };

        /// <summary>
        /// In UserKeyPath
        /// </summary>
        private const string UserInstallKeyPath = @"Software\Microsoft\Installer\Products";

        /// <summary>
        /// Get installed win32AppList.
        /// </summary>
        public static Dictionary<string, string> GetInstalledWin32AppList()
        {
            // Later scans overwrite equal keys, so 64-bit entries replace 32-bit ones and user
            // hives replace both.
            Dictionary<string, string> result = new Dictionary<string, string>();

            using (RegistryKey hk32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey installerKey = hk32.OpenSubKey(InstallKeyPath))
                {
                    using (RegistryKey uninstallKey32 = hk32.OpenSubKey(UninstallKeyPath))
                    {
                        QueryUninstallers(uninstallKey32, installerKey, result);
                    }

                    // The Installer Products key from the 32-bit view is reused for the 64-bit
                    // scan.
                    using (RegistryKey hk64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey uninstallKey64 = hk64.OpenSubKey(UninstallKeyPath))
                        {
                            QueryUninstallers(uninstallKey64, installerKey, result);
                        }
                    }
                }
            }

            using (RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                foreach (string userKeyName in users.GetSubKeyNames())
                {
                    // A failure in one user hive is logged and the loop moves on to the next user.
                    try
                    {
                        using (RegistryKey userKey = users.OpenSubKey(userKeyName))
                        {
                            // OpenSubKey returns null for a missing key, and that user is skipped.
                            if (userKey == null)
                            {
                                continue;
                            }

                            using (RegistryKey installerKey = userKey.OpenSubKey(UserInstallKeyPath))
                            {
                                using (RegistryKey uninstallKey = userKey.OpenSubKey(UninstallKeyPath))
                                {
                                    QueryUninstallers(uninstallKey, installerKey, result);
                                }
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        LogUtil.Logger.Warn(e.Message);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Return for win 32 app.
        /// </summary>
        public virtual string GetAppVersion(string appName)
        {
            // Every call rescans the whole registry; CachedWin32AppModel overrides this method to
            // reuse one snapshot.
            var installed = GetInstalledWin32AppList();
            foreach (var kv in installed)
            {
                // This is an ordinal, case-sensitive substring match, so "Tool" matches "My Tool
                // 2"; the first hit in enumeration order wins.
                if (kv.Key.Contains(appName))
                {
                    return kv.Value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Query various uninstallers.
        /// </summary>
        private static void QueryUninstallers(RegistryKey uninstallKey, RegistryKey installerKey, Dictionary<string, string> result)
        {
            // A view or hive without the uninstall key adds nothing.
            if (uninstallKey == null)
            {
                return;
            }

            foreach (string appkey in uninstallKey.GetSubKeyNames())
            {
                using (RegistryKey appSubKey = uninstallKey.OpenSubKey(appkey))
                {
                    if (appSubKey == null)
                    {
                        continue;
                    }

                    // DWORD values come back as int; values of other types become null and are not
                    // skipped.
                    var sysCom = appSubKey.GetValue("SystemComponent") as int?;

                    if (sysCom == 1)
                    {
                        continue;
                    }

                    var version = appSubKey.GetValue("DisplayVersion") as string;
                    var appName = appSubKey.GetValue("DisplayName") as string;
                    var isWindowsInstaller = appSubKey.GetValue("WindowsInstaller") as int?;

                    // Entries not flagged as Windows Installer go through the update filters
                    // below.
                    if (isWindowsInstaller != 1)
                    {
                        // Skips subkeys ending in KB and six digits, e.g. "Foo KB123456".
                        System.Text.RegularExpressions.Regex filter = new System.Text.RegularExpressions.Regex(@"KB[0-9]{6}$");
                        if (filter.IsMatch(appkey))
                        {
                            continue;
                        }

                        // A ParentKeyName marks the entry as part of another product, so it is
                        // skipped.
                        var parentKeyName = appSubKey.GetValue("ParentKeyName") as string;
                        if (!string.IsNullOrEmpty(parentKeyName))
                        {
                            continue;
                        }

                        var releaseType = appSubKey.GetValue("ReleaseType") as string;
                        if (WindowsUpdateTypes.Contains(releaseType))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Windows Installer subkeys are product GUIDs. Their packed form names the
                        // Products subkey that holds ProductName, which replaces DisplayName when
                        // present.
                        var installerPath = GuidToInstallerString(appkey);
                        using (RegistryKey installerSubKey = installerKey?.OpenSubKey(installerPath))
                        {
                            var productName = installerSubKey?.GetValue("ProductName") as string;
                            if (!string.IsNullOrEmpty(productName))
                            {
                                appName = productName;
                            }
                        }
                    }

                    // Entries with no name are dropped even if they have a version, and the stored
                    // version may be null.
                    if (appName != null)
                    {
                        result[appkey] = version;
                        result[appName] = version;
                    }
                }
            }
        }

        /// <summary>
        /// Convert guid to installed path.
        /// </summary>
        private static string GuidToInstallerString(string guid)
        {
            var result = string.Empty;
            try
            {
                // Guid.ToByteArray stores the first three groups little-endian, and swapping the
                // two hex digits of each byte then gives the packed form. For example,
                // {12345678-9ABC-DEF0-1234-56789ABCDEF0} becomes
                // "87654321CBA90FED21436587A9CBED0F".
                Guid g = new Guid(guid);
                var group = BitConverter.ToString(g.ToByteArray()).Split('-');
                foreach (var section in group)
                {
                    var c = section.ToCharArray();
                    Array.Reverse(c);
                    result += new string(c);
                }
            }
            catch (Exception)
            {
            }

            // A subkey name that is not a GUID fails in the Guid constructor and yields the empty
            // string.
            return result;
        }
    }
}
