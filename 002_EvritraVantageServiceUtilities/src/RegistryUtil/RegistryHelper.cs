/*
 * Reads, writes and deletes registry values and keys addressed by text paths of the form
 * "HIVE\sub\key", such as "HKLM\SOFTWARE\Vendor". Each operation splits the path at its first
 * backslash, turns the hive name into an opened base key for the 64- or 32-bit view, and then
 * opens or creates the subkey. HKCU paths are redirected to HKEY_USERS under the SID of the
 * identity obtained inside ImpersonateHelper. Values are returned as strings, and a path without a
 * subkey part, an unknown hive or an opening error yields null, false or no action.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32;
using Evritra.VantageService.Utilities.Impersonate;

#nullable enable
namespace Evritra.VantageService.Utilities.RegistryUtil
{
    public class RegistryHelper : IRegistryQuery
    {
        /// <summary>
        /// Keys are all upper case because GetBaseKey upper-cases the first path segment before
        /// lookup, so "hklm" and "Hkey_Local_Machine" also match.
        /// </summary>
        private static readonly Dictionary<string, RegistryHive> KeyMap = new Dictionary<string, RegistryHive>
            {
                {"HKCR", RegistryHive.ClassesRoot},
                {"HKEY_CLASSES_ROOT", RegistryHive.ClassesRoot},
                {"HKCU", RegistryHive.CurrentUser},
                {"HKEY_CURRENT_USER", RegistryHive.CurrentUser},
                {"HKLM", RegistryHive.LocalMachine},
                {"HKEY_LOCAL_MACHINE", RegistryHive.LocalMachine},
                {"HKUS", RegistryHive.Users},
                {"HKEY_USERS", RegistryHive.Users},
                {"HKCC", RegistryHive.CurrentConfig},
                {"HKEY_CURRENT_CONFIG", RegistryHive.CurrentConfig}
            };

        /// <summary>
        /// Returns every value of one key as name-to-string pairs; "HKLM\SOFTWARE\X" splits into
        /// "HKLM" and "SOFTWARE\X", while "HKLM" alone has no second part and gives null.
        /// </summary>
        public Dictionary<string, string>? QueryAll(string fullPath, bool view64 = true)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            var paths = fullPath.Split(new[] { '\\' }, 2);
            if (paths.Length < 2)
            {
                return null;
            }

            Dictionary<string, string>? dic;
            using (var baseKey = GetBaseKey(paths[0], view64))
            {
                var key = baseKey?.OpenSubKey(paths[1], false);
                if (key == null)
                {
                    return null;
                }

                dic = new Dictionary<string, string>();
                foreach (var name in key.GetValueNames())
                {
                    dic[name] = ParseRegValueAsString(key, name);
                }

                // The subkey is not in a using statement, so it is closed here before the base
                // key's using block ends.
                key.Dispose();
            }

            return dic;
        }

        public string? QueryValue(string keyPath, string valueName, bool view64 = true)
        {
            // A null key from a bad path flows into ParseRegValueAsString, which then returns
            // null.
            using var key = OpenRegistryKey(keyPath, view64);
            return ParseRegValueAsString(key, valueName);
        }

        public string[]? QuerySubKeys(string fullPath, bool view64 = true)
        {
            using var srcKey = OpenRegistryKey(fullPath, view64);
            if (srcKey == null)
            {
                return null;
            }

            return srcKey.GetSubKeyNames();
        }

        /// <summary>
        /// Missing keys along the path are created; valueType is cast to RegistryValueKind, so its
        /// numeric members must match that enum. Exceptions from SetValue are not caught here.
        /// </summary>
        public bool WriteValue(string keyPath, string valueName, object? value, bool view64, RegistryValueType valueType)
        {
            using var desKey = CreateKeyPath(keyPath, view64, true);
            if (desKey == null)
            {
                return false;
            }

            desKey.SetValue(valueName, value, (RegistryValueKind)valueType);

            return true;
        }

        public void DeleteValue(string keyPath, string valueName, bool view64)
        {
            using var key = OpenRegistryKey(keyPath, view64, true);
            if (key == null)
            {
                return;
            }

            // false means a value that does not exist is ignored rather than reported.
            key.DeleteValue(valueName, false);
        }

        public void DeleteKey(string keyPath, bool view64)
        {
            if (string.IsNullOrEmpty(keyPath))
            {
                return;
            }

            var paths = keyPath.Split(new[] { '\\' }, 2);
            if (paths.Length < 2)
            {
                return;
            }

            using var baseKey = GetBaseKey(paths[0], view64, true);
            if (baseKey == null)
            {
                return;
            }

            // A missing subkey is ignored; DeleteSubKey still throws if the key has subkeys of its
            // own.
            baseKey.DeleteSubKey(paths[1], false);
        }

        internal static RegistryKey? OpenRegistryKey(string fullPath, bool view64, bool writable = false)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            var paths = fullPath.Split(new[] { '\\' }, 2);
            if (paths.Length < 2)
            {
                return null;
            }

            using var baseKey = GetBaseKey(paths[0], view64, writable);
            // The returned subkey stays open after the base key is disposed at the end of this
            // method; the caller owns and disposes it.
            return baseKey?.OpenSubKey(paths[1], writable);
        }

        private static RegistryKey? GetBaseKey(string firstPath, bool view64, bool writable = false)
        {
            try
            {
                // An unknown hive name falls through to the final return null.
                if (KeyMap.TryGetValue(firstPath.ToUpperInvariant(), out var hive))
                {
                    var view = view64 ? RegistryView.Registry64 : RegistryView.Registry32;

                    // because RegistryKey have no information about the user when impersonating
                    // For a general key like HKCU\Console, we got the actual user here if need impersonate
                    if (hive == RegistryHive.CurrentUser)
                    {
                        using (new ImpersonateHelper())
                        {
                            using var currentIdentity = WindowsIdentity.GetCurrent();
                            var userSid = currentIdentity.User?.Value;
                            if (userSid != null)
                            {
                                hive = RegistryHive.Users;
                                return RegistryKey.OpenBaseKey(hive, view)?.OpenSubKey(userSid, writable);
                            }
                        }
                    }

                    return RegistryKey.OpenBaseKey(hive, view);
                }
            }
            catch(Exception exp)
            {
                LogUtil.Logger.Warn(exp.Message);
            }

            return null;
        }

        /// <summary>
        /// Converts a value to text by type: REG_BINARY bytes become hex pairs like "01-AB-FF",
        /// multi-strings are joined with "\n", and DWORD or QWORD values use their decimal
        /// ToString. A missing value, a null key or any exception gives null.
        /// </summary>
        private static string? ParseRegValueAsString(RegistryKey? key, string valueName)
        {
            try
            {
                if (key == null)
                {
                    return null;
                }

                var regValue = key.GetValue(valueName);
                if (regValue is byte[] data)
                {
                    return BitConverter.ToString(data);
                }

                if (regValue is string[] uris)
                {
                    return string.Join("\n", uris);
                }

                return regValue?.ToString();
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// The base key is always opened writable, and CreateSubKey opens the final key writable as
        /// well. If GetBaseKey returns null, the dereference throws, and the catch logs the error
        /// and returns null.
        /// </summary>
        private RegistryKey? CreateKeyPath(string keyPath, bool view64 = true, bool writable = false)
        {
            if (string.IsNullOrEmpty(keyPath))
            {
                return null;
            }

            var paths = keyPath.Split(new[] { '\\' }, 2);
            if (paths.Length < 2)
            {
                return null;
            }

            try
            {
                using var baseKey = GetBaseKey(paths[0], view64, true);
                return baseKey!.CreateSubKey(paths[1], true);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }

            return null;
        }
    }
}
