using System.Collections.Generic;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.Utilities.DeviceInformation.Tag
{
    /// <summary>
    /// Reads the tags from the registry on every access, so a change is seen at once.
    /// </summary>
    public class DeviceTagAgent : IDeviceTagAgent
    {
        private const string DeviceTagsPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\VantageService\DeviceTags";
        private const string UserTagsPath = @"HKEY_CURRENT_USER\SOFTWARE\Evritra\VantageService\UserTags";

        private readonly IRegistryQuery _registryQuery;

        public DeviceTagAgent(IRegistryQuery registryQuery)
        {
            _registryQuery = registryQuery;
        }

        public Dictionary<string, string> DeviceTags => _registryQuery.QueryAll(DeviceTagsPath);

        public Dictionary<string, string> UserTags => _registryQuery.QueryAll(UserTagsPath);
    }
}
