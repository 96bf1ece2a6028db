namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios
{
    /// <summary>
    /// The device's SMBIOS data.
    /// </summary>
    public interface ISmbInfo
    {
        string BiosVersion { get; }

        /// <summary>
        /// Gets the BIOS release date, yyyy-MM-dd.
        /// </summary>
        string BiosDate { get; }

        string EcVersion { get; }

        /// <summary>
        /// Gets the TypeMenu OEM string.
        /// </summary>
        string SmbBrand { get; }

        /// <summary>
        /// Gets the ODMName OEM string.
        /// </summary>
        string SmbBrandExtension { get; }

        string EvritraSerialNumber { get; }

        string Family { get; }

        EvritraEnclosureType EvritraEnclosureType { get; }

        Brand Brand { get; }

        /// <summary>
        /// Gets the series the model letter names, e.g. "E series".
        /// </summary>
        string SubBrand { get; }

        string Manufacturer { get; }

        string Sku { get; }

        /// <summary>
        /// Gets the machine type model.
        /// </summary>
        string Mtm { get; }

        /// <summary>
        /// Gets the machine type, the first four characters of Mtm.
        /// </summary>
        string Mt { get; }

        string EvritraDeviceId { get; }
    }
}
