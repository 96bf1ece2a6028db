using System;
using System.Management;
using System.Text.RegularExpressions;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model.WMI
{
    /// <summary>
    /// Answers rules that ask for one property of the first matching WMI device instance.
    /// </summary>
    public class PnpDeviceDetector : IPnpDeviceDetector
    {
        /// <summary>
        /// Example:
        ///   <code>
        ///   WmiQuery="Select * from {wmi-class-name} where DeviceClass='{Device-Class-Name}' and DriverDescription='Intel(R) Management Engine Interface' and DriverVersion='11.7.0.1027'
        ///   WmiResultKey = "DriverProviderName"
        ///   </code>
        ///   
        ///   can be represented as following:
        ///   <code>
        ///   KeyPath = "{wmi-class-name}"
        ///   KeyValue = "{Device-Class-Name}|DriverProviderName"
        ///   </code>
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public string DetectPnpDevice(string name, string path)
        {
            // Missing arguments yield null, which rules see as a falsy value.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path))
            {
                return null;
            }

            // The class name is interpolated unquoted into WQL, so it must consist of word
            // characters only.
            if (!Regex.IsMatch(name, @"^\w+$"))
            {
                return null;
            }

            // The path must be exactly "deviceClass|propertyName". For example,
            // "SYSTEM|DriverProviderName" gives ["SYSTEM", "DriverProviderName"].
            var queryArray = path.Split('|');
            if (queryArray.Length != 2)
            {
                return null;
            }

            try
            {
                // Example:
                //   Select * from Win32_PnpSignedDriver where DeviceClass='SYSTEM' and DriverDescription='Intel(R) Management Engine Interface' and DriverVersion='11.7.0.1027'
                var deviceClass = queryArray[0].Replace("\\", "\\\\").Replace("'", "\\'");
                // Backslashes and quotes are escaped above so the class value stays inside its
                // quoted WQL literal.
                var wql = $"Select * from {name} where DeviceClass='{deviceClass}'";
                using var searcher = new ManagementObjectSearcher(@"\root\cimv2", wql);
                // Only the first instance is read. An empty result falls through to return null.
                foreach (var instance in searcher.Get())
                {
                    return instance[queryArray[1]].ToString();
                }
            }
            catch (Exception e)
            {
                // Any WMI failure, including an unknown property, is logged and reported as null.
                LogUtil.Logger.Error($"Exception while DetectPnpDevice({name}, {path}). ErrMsg: {e.Message}");
            }

            return null;
        }
    }
}
