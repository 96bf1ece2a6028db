using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    /// <summary>
    /// Maps NT device paths such as "\Device\HarddiskVolume3\a.exe" to drive-letter paths.
    /// </summary>
    public static class DevicePathMapper
    {
        private const int MaxPath = 260;

        /// <summary>
        /// Finds the drive letter whose DOS device the path starts with; anything unmatched comes
        /// back as it was.
        /// </summary>
        public static string FromDevicePath(string devicePath)
        {
            if (string.IsNullOrEmpty(devicePath))
            {
                return devicePath;
            }

            foreach (var drive in Environment.GetLogicalDrives())
            {
                var driveLetter = drive.Substring(0, 2);
                var target = new StringBuilder(MaxPath);
                if (QueryDosDevice(driveLetter, target, MaxPath) == 0)
                {
                    continue;
                }

                var device = target.ToString();
                if (devicePath.StartsWith(device + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return driveLetter + devicePath.Substring(device.Length);
                }
            }

            return devicePath;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);
    }
}
