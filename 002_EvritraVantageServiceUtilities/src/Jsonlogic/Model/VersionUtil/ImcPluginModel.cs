/*
 * Reports the file version of a named plugin DLL stored under a plugins root folder. The root
 * defaults to a folder under common application data and can be replaced through
 * SetupPlguinRootFolder before lookups.
 */
using System;
using System.Diagnostics;
using System.IO;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil
{
    public class ImcPluginModel : IImcPluginModel
    {
        private string _imcPlguinRootPath;

        public ImcPluginModel()
        {
            SetupPlguinRootFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\ImController\\Plugins");
        }

        public void SetupPlguinRootFolder(string pluginFolder)
        {
            _imcPlguinRootPath = pluginFolder;
        }


        public string GetPluginVersion(string plugin)
        {
            var version = string.Empty;
            try
            {
                var x86PluginPath = $"{_imcPlguinRootPath}\\{plugin}\\x86\\{plugin}.dll";
                var x64PluginPath = $"{_imcPlguinRootPath}\\{plugin}\\x64\\{plugin}.dll";
                // For plugin "Foo" it checks root\Foo\x86\Foo.dll first and then the x64 copy. The
                // x86 copy wins when both exist, and if neither exists the version stays empty.
                var filePath = File.Exists(x86PluginPath) ? x86PluginPath : File.Exists(x64PluginPath) ? x64PluginPath : string.Empty;
                if (!string.IsNullOrEmpty(filePath))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                    version = $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}.{versionInfo.FilePrivatePart}";
                }
            }
            catch (Exception e)
            {
                // Failures are logged and the empty string is returned.
                LogUtil.Logger.Warn("Not able to get plugin " + plugin + " version, " + e.Message);
            }

            return version;
        }
    }
}
