/*
 * Returns one property, as a string, of the first instance from the WMI query "Select * from "
 * plus path. It returns null when an argument is empty, nothing matches or the query fails, and
 * failures are logged.
 */
using System;
using System.Management;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model.WMI
{
    public class WmiPropertyDetector : IWmiPropertyDetector
    {
        /// <summary>
        /// Query wmi property to determine whether supported.
        /// </summary>
        public string DetectWmiProperty(string name, string path)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path))
            {
                return null;
            }

            try
            {
                using var searcher = new ManagementObjectSearcher("Select * from " + path);
                foreach (var instance in searcher.Get())
                {
                    // Only the first instance is read, and a null property value throws inside the
                    // try, so it also yields null.
                    return instance[name].ToString();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while DetectWmiProperty({name}, {path}). ErrMsg: {e.Message}");
            }

            return null;
        }
    }
}
