/*
 * Manages a shortcut file in the current user's Start menu Programs folder through two native
 * helpers that take an app ID. Creation happens only when no file of that name exists, so an
 * existing file is never replaced. Deletion happens only when the helper's check confirms the file
 * carries the given ID, which leaves a same-named shortcut with a different ID in place.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace HPDMessage
{
    class Shortcut
    {
        /// <summary>
        /// P/Invoke declarations into HPDToastHelper.dll with UTF-16 strings, each returning a
        /// bool.
        /// </summary>
        static internal class SafeNativeMethods
        {
            [DllImport("HPDToastHelper.dll", CharSet = CharSet.Unicode, EntryPoint = "Create")]
            static internal extern bool Create(
                    string path_start,
                    string path_dest,
                    string appID);
            [DllImport("HPDToastHelper.dll", CharSet = CharSet.Unicode, EntryPoint = "Check")]
            static internal extern bool Check(
                    string shotcutPath,
                    string appID);
        }
        
        public static void DeleteShortcut(string ShortcutFileName, string ShortcutAppID)
        {
            // This is the current user's Start menu Programs folder, wherever the profile lies.
            string ShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutFileName);
            if (File.Exists(ShortcutPath))
            {
                // The Check result gates the deletion, so a shortcut that fails the check
                // survives.
                if (SafeNativeMethods.Check(ShortcutPath, ShortcutAppID))
                    File.Delete(ShortcutPath);
            }
        }

        public static void CheckInstallShortcut(string ShortcutFileName, string ShortcutAppID)
        {
            string ShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutFileName);
            // The shortcut target is the running executable, passed to Create together with the
            // shortcut path and the app ID.
            string DestPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            if (File.Exists(ShortcutPath) == false)
            {
                SafeNativeMethods.Create(ShortcutPath, DestPath, ShortcutAppID);
            }
        }
    }
}
