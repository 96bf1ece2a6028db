/*
 * Wraps Win32 app-model calls that tell whether the process has a package identity and that read
 * package family names, plus an S mode check. IsInAppContainer and PackageFamilyName are computed
 * once, when the class is first used. VantageConfigUtil reads both to place the configuration
 * folder. None of the name lookups throws on a failed call; the return codes are either ignored or
 * turned into null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Evritra.VantageService.Utilities.LogUtil;


namespace Evritra.VantageService.Utilities.WinRTHelper
{
    public static class WinRtUtil
    {
        private const int PfnMaxLength = 65;
        private const long AppModelErrorNoPackage = 15700L;
        private const int ErrorSuccess = 0;
        private const int QueryLimitedInformation = 4096;


        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hHandle);

        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(int dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int PackageFamilyNameFromFullName([MarshalAs(UnmanagedType.LPWStr)] string packageFullName, ref int packageFamilyNameLength, StringBuilder packageFamilyName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPackageFamilyName(IntPtr hProcess, ref int packageFamilyNameLength, StringBuilder packageFamilyName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);
        #region - S-Mode -

        [DllImport("Wldp.dll")]
        private static extern WLDP_WINDOWS_LOCKDOWN_MODE WldpQueryWindowsLockdownMode(out WLDP_WINDOWS_LOCKDOWN_MODE param);

        private enum WLDP_WINDOWS_LOCKDOWN_MODE
        {
            WLDP_WINDOWS_LOCKDOWN_MODE_UNLOCKED = 0,
            WLDP_WINDOWS_LOCKDOWN_MODE_TRIAL = 1,
            WLDP_WINDOWS_LOCKDOWN_MODE_LOCKED = 2,
            WLDP_WINDOWS_LOCKDOWN_MODE_MAX = 3
        }

        [DllImport("Kernel32.dll")]
        private static extern bool OOBEComplete(out bool isOobeComplete);

        /// <summary>
        /// Any non-zero lockdown mode counts as S mode. When unlocked and setup has completed, the
        /// answer is false. Otherwise the existence of a fixed file or folder on C: decides.
        /// </summary>
        public static bool IsSmode()
        {
            WldpQueryWindowsLockdownMode(out var lockdownState);
            Logger.Trace($"Value from WldpQueryWindowsLockdownMode is {lockdownState}");
            if (lockdownState != 0)
            {
                return true;
            }

            if (OOBEComplete(out var isOobeComplete) && isOobeComplete)
            {
                return false;
            }

            return File.Exists("C:\\SWWORK\\W10Cloud") || Directory.Exists("C:\\SWWORK\\W10Cloud");
        }

        #endregion - S-Mode -

        public static string PackageFamilyNameFromFullName(string packageFullName)
        {
            // The return code is not checked, so the result is whatever the call left in the
            // 65-character buffer.
            var packageFamilyNameLength = 65;
            var stringBuilder = new StringBuilder(65);
            PackageFamilyNameFromFullName(packageFullName, ref packageFamilyNameLength, stringBuilder);

            return stringBuilder.ToString();
        }

        public static string GetCurrentPackageFamilyName()
        {
            // Outside a package the full-name call fails, and the family name is then looked up
            // from whatever the buffer holds.
            var packageFullNameLength = 128;
            var stringBuilder = new StringBuilder(packageFullNameLength);
            GetCurrentPackageFullName(ref packageFullNameLength, stringBuilder);

            return PackageFamilyNameFromFullName(stringBuilder.ToString());
        }

        public static string GetPackageFamilyName(uint pid)
        {
            // Opens the process with limited query rights. Any non-zero result from
            // GetPackageFamilyName, such as for an unpackaged process or a failed open, gives
            // null.
            var intPtr = OpenProcess(QueryLimitedInformation, false, pid);
            var packageFamilyNameLength = 65;
            var stringBuilder = new StringBuilder(65);
            var num = GetPackageFamilyName(intPtr, ref packageFamilyNameLength, stringBuilder);
            CloseHandle(intPtr);
            if (num != 0U)
            {
                return null;
            }

            return stringBuilder.ToString();
        }


        /// <summary>
        /// Only the no-package error counts as unpackaged. Any other result, including a too-small
        /// buffer, counts as packaged.
        /// </summary>
        private static bool IsAppContainer()
        {
            int capacity = 128;
            StringBuilder fullName = new StringBuilder(capacity);
            int result = GetCurrentPackageFullName(ref capacity, fullName);

            return result != AppModelErrorNoPackage;
        }

        /// <summary>
        /// Property initializers run in textual order in the type initializer, so this is computed
        /// before PackageFamilyName.
        /// </summary>
        public static bool IsInAppContainer
        {
            get;
        } = IsAppContainer();

        public static string PackageFamilyName
        {
            get;
        } = GetCurrentPackageFamilyName();

    }
}
