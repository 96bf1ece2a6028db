using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.DeviceInformation.Tag
{
    /// <summary>
    /// Tags set on the device and on the user.
    /// </summary>
    public interface IDeviceTagAgent
    {
        /// <summary>
        /// Gets the device tags by name, or null when there are none.
        /// </summary>
        Dictionary<string, string> DeviceTags { get; }

        /// <summary>
        /// Gets the current user's tags by name, or null when there are none.
        /// </summary>
        Dictionary<string, string> UserTags { get; }
    }
}
