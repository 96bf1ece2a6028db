namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios
{
    /// <summary>
    /// The brand word that starts the device family.
    /// </summary>
    public enum Brand
    {
        Unknown,
        ThinkPad,
        IdeaPad
    }
}
