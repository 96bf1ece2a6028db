/*
 * Computes the product's folder paths once, in the static constructor. Service and add-in roots
 * sit under the common application data folder. Add-in data and configuration also go there for
 * SYSTEM or an administrator, and under the user's local application data otherwise. Inside an app
 * container, configuration moves to the package's LocalState folder. If any step throws, the
 * message is logged and every field not yet set stays null.
 */
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.WinRTHelper;
using System;

namespace Evritra.VantageService.Utilities
{
    public static class VantageConfigUtil
    {
        public static string ConfigurationRoot;
        public static string ServiceConfigRoot;
        public static string AddinRootFolder;
        public static string AddinConfigRoot;
        public static string LogRoot;

        static VantageConfigUtil()
        {
            try
            {
                string text = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                ServiceConfigRoot = text + "\\Evritra\\Vantage\\";
                AddinRootFolder = text + "\\Evritra\\Vantage\\Addins";
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                bool flag = ImpersonateHelper.IsSystem() || ImpersonateHelper.IsAdministrator();
                AddinConfigRoot = ((!flag) ? folderPath : text) + "\\Evritra\\Vantage\\AddinData";
                ConfigurationRoot = ((!flag) ? folderPath : text) + "\\Evritra\\Vantage\\";
                if (WinRtUtil.IsInAppContainer)
                {
                    ConfigurationRoot = folderPath + "\\Packages\\" + WinRtUtil.PackageFamilyName + "\\LocalState\\";
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
        }
    }
}
