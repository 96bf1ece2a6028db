using Windows.System.UserProfile;

namespace Evritra.VantageService.Utilities.DeviceInformation.OS
{
    public static class RegionHelper
    {
        /// <summary>
        /// The user's home region as a lower-case two-letter code, e.g. "us".
        /// </summary>
        public static string GetMachineCurrentLocation()
        {
            return GlobalizationPreferences.HomeGeographicRegion.ToLowerInvariant();
        }
    }
}
