using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;
using Evritra.VantageService.Utilities.DeviceInformation.Tag;
using Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil;
using Evritra.VantageService.Utilities.Jsonlogic.Model.WMI;
using Evritra.VantageService.Utilities.RegistryUtil;
using System.Collections.Generic;
using System.Management;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    /// <summary>
    /// Provider for filter data.
    /// </summary>
    public class DefaultFilterData : IEvritraFilterDataProvidor
    {
        /// <summary>
        /// The filter data object whose properties rules reach through GetValueByName. Property
        /// names are the variable names that rules use.
        /// </summary>
        private readonly IRegistryQuery _registryQuery;
        private readonly IWindowsInfo _win;
        private readonly ISmbInfo _smb;
        private readonly IProcessor _processor;
        private readonly IDeviceTagAgent _deviceTagAgent;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DefaultFilterData()
        {
            // Device information comes from shared Device instances when the object is
            // constructed. The SMBIOS, OS and processor values may be null, and the "?." operators
            // below then yield null.
            _win = Device.Os;
            _smb = Device.Smbios;
            _processor = Device.Processor;
            _deviceTagAgent = Device.Tag;
            _registryQuery = Device.Registry;
        }

        #region Smbios

        /// <summary>
        /// Bios version.
        /// </summary>
        public string BiosVersion => _smb?.BiosVersion.ToLowerInvariant();

        /// <summary>
        /// The bios release date in yyyy-MM-dd format.
        /// </summary>
        public string BiosDate => _smb?.BiosDate.ToLowerInvariant();

        /// <summary>
        /// EC version.
        /// </summary>
        public string EcVersion => _smb?.EcVersion.ToLowerInvariant();

        /// <summary>
        /// AKA Device Platform.
        /// It is TypeMenu in Smbios.
        /// </summary>
        public string SmbBrand => _smb?.SmbBrand.ToLowerInvariant();

        /// <summary>
        /// AKA ODMName in MBPlatform.
        /// </summary>
        public string SmbBrandExtension => _smb?.SmbBrandExtension.ToLowerInvariant();

        /// <summary>
        /// Serial number.
        /// </summary>
        public string SerialNumber => _smb?.EvritraSerialNumber.ToLowerInvariant();

        /// <summary>
        /// Device Family.
        /// </summary>
        public string Family => _smb?.Family.ToLowerInvariant();

        /// <summary>
        /// Chassis type, "notebook" or "desktop".
        /// </summary>
        public string Enclosure => _smb?.EvritraEnclosureType.ToString().ToLowerInvariant();

        /// <summary>
        /// Brand colleciton like "thinkpad", "ideapad".
        /// </summary>
        public string Brand => _smb?.Brand.ToString().ToLowerInvariant();

        /// <summary>
        /// Sub brand collection like "e series", "p series".
        /// </summary>
        public string SubBrand => _smb?.SubBrand.ToLowerInvariant();

        /// <summary>
        /// Manufacturer name.
        /// </summary>
        public string Manufacturer => _smb?.Manufacturer.ToLowerInvariant();

        /// <summary>
        /// Device sku value.
        /// </summary>
        public string Sku => _smb?.Sku.ToLowerInvariant();

        /// <summary>
        /// Machine Model Type.
        /// </summary>
        public string Mtm => _smb?.Mtm.ToLowerInvariant();

        /// <summary>
        /// Machine Type.
        /// </summary>
        public string Mt => _smb?.Mt.ToLowerInvariant();

        /// <summary>
        /// Device Id by Evritra.
        /// </summary>
        public string EvritraDeviceId => _smb?.EvritraDeviceId.ToLowerInvariant();

        #endregion

        #region OsExtensions

        /// <summary>
        /// The description of the processor. For PCs, this description typically includes the processor family and model information.
        /// </summary>
        public string Processor => _processor?.Name;

        /// <summary>
        /// Processor architecture.
        /// </summary>
        public string ProcessorArchitecture => _processor?.ProcessorArchitecture;

        #endregion

        #region DeviceTag Information

        /// <summary>
        /// Smb role.
        /// </summary>
        public string SmbRole
        {
            // This property has no setter and the constructor never assigns it, so it is always
            // null.
            get;
        }

        /// <summary>
        /// Custom tags.
        /// </summary>
        public string[] CustomTags
        {
            // This is never assigned, so it is always null.
            get;
        }

        /// <summary>
        /// Upe tags.
        /// </summary>
        public string[] UpeTags
        {
            // This is never assigned, so it is always null.
            get;
        }

        /// <summary>
        /// After remote connected, it is loaded from agent.
        /// </summary>
        public Dictionary<string, string> DeviceTags => _deviceTagAgent.DeviceTags;

        /// <summary>
        /// After remote connected, it is loaded from agent.
        /// </summary>
        public Dictionary<string, string> UserTags => _deviceTagAgent.UserTags;
        #endregion

        #region OsExtension by Windows OS

        /// <summary>
        /// Always be "Windows".
        /// </summary>
        public string Os => "Windows";

        /// <summary>
        /// Hypothesis groups list.
        /// </summary>
        public Dictionary<string, string> HypothesisGroups
        {
            // This is never assigned, so it is always null.
            get;
        }

        /// <summary>
        /// Device osversion.
        /// </summary>
        public string OsVersion => _win?.OsFullVersion;

        /// <summary>
        /// Device os bitness information.
        /// </summary>
        public string OsBitness => _win?.OsBitness;

        /// <summary>
        /// Device region information.
        /// </summary>
        public string Region => _win?.CurrentGeo;

        /// <summary>
        /// Device os segment information.
        /// </summary>
        public string Segment
        {
            // This is never assigned, so it is always null.
            get;
        }

        /// <summary>
        /// Device os locale information.
        /// </summary>
        public string Locale => _win?.CurrentLocale;
        #endregion
        /// <summary>
        /// Get all broadcasting AD settings.
        /// </summary>
        public Dictionary<string, string> ADSettings => _registryQuery.QueryAll("HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Evritra\\Commercial Vantage", true);

        /// <summary>
        /// Detect dependent installed app version.
        /// </summary>
        public IAppVersionDetector AppVersionDetector => new DefaultAppsVersionDetector(new Win32AppModel(), new UapAppModel(), new ImcPluginModel());
        /// <summary>
        /// A new detector is returned on each access.
        /// </summary>
        public IPnpDeviceDetector PnpDeviceDetector => new PnpDeviceDetector();

        /// <summary>
        /// A new detector is returned on each access.
        /// </summary>
        public IWmiPropertyDetector WmiPropertyDetector => new WmiPropertyDetector();
    }
}
