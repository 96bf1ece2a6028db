namespace Evritra.VantageService.Utilities.DeviceInformation.OS
{
    /// <summary>
    /// Windows version and user settings.
    /// </summary>
    public interface IWindowsInfo
    {
        /// <summary>
        /// Gets the OS full version, N.N.B.R.
        /// </summary>
        string OsFullVersion { get; }

        /// <summary>
        /// Gets the OS bitness, "32" or "64".
        /// </summary>
        string OsBitness { get; }

        /// <summary>
        /// Gets the current two-letter region, lower-case.
        /// </summary>
        string CurrentGeo { get; }

        /// <summary>
        /// Gets the current locale, lower-case.
        /// </summary>
        string CurrentLocale { get; }
    }
}
