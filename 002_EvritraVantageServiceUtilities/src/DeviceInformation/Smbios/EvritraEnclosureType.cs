namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios
{
    /// <summary>
    /// Chassis kind.
    /// </summary>
    public enum EvritraEnclosureType
    {
        Notebook,
        Desktop
    }
}
