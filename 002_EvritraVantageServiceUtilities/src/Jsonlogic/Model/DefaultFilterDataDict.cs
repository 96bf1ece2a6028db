/*
 * Collects device facts into a string-keyed dictionary that JSON Logic rules read by name. The
 * constructor fills the hardware and OS values once, lowercasing most SMBIOS strings, and then
 * calls LoadDynamicInfo for tags, region, locale, policy settings and the app version detector.
 * RefreshData re-runs only that second step. Detector objects are stored as values so that rules
 * can query them later.
 */
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;
using Evritra.VantageService.Utilities.DeviceInformation.Tag;
using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    /// <summary>
    /// Customized filter data capable for <see cref="JsonLogicFilter"/>.
    /// </summary>
    public class DefaultFilterDataDict : Dictionary<string, object>
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these fields are ready when the
        /// constructor calls LoadDynamicInfo.
        /// </summary>
        private readonly IWindowsInfo _win = Device.Os;
        private readonly RegistryUtil.IRegistryQuery _registryQuery = Device.Registry;
        private readonly IDeviceTagAgent _deviceTagAgent = Device.Tag;

        public DefaultFilterDataDict()
        {
            var smb = Device.Smbios;
            var processor = Device.Processor;

            // Each ?. short-circuits to null when the source or its string is missing, so the key
            // is still added, with a null value.
            this["BiosVersion"] = smb?.BiosVersion?.ToLowerInvariant();
            this["BiosDate"] = smb?.BiosDate?.ToLowerInvariant();
            this["EcVersion"] = smb?.EcVersion?.ToLowerInvariant();
            this["SmbBrand"] = smb?.SmbBrand?.ToLowerInvariant();
            this["SmbBrandExtension"] = smb?.SmbBrandExtension?.ToLowerInvariant();
            this["SerialNumber"] = smb?.EvritraSerialNumber?.ToLowerInvariant();
            this["Family"] = smb?.Family?.ToLowerInvariant();
            this["Enclosure"] = smb?.EvritraEnclosureType.ToString().ToLowerInvariant();
            this["Brand"] = smb?.Brand.ToString().ToLowerInvariant();
            this["SubBrand"] = smb?.SubBrand?.ToLowerInvariant();
            this["Manufacturer"] = smb?.Manufacturer?.ToLowerInvariant();
            this["Sku"] = smb?.Sku?.ToLowerInvariant();
            this["Mtm"] = smb?.Mtm?.ToLowerInvariant();
            this["Mt"] = smb?.Mt?.ToLowerInvariant();
            this["EvritraDeviceId"] = smb?.EvritraDeviceId?.ToLowerInvariant();
            this["Processor"] = processor?.Name;
            this["ProcessorArchitecture"] = processor?.ProcessorArchitecture;

            // Nullable value
            this["SmbRole"] = string.Empty;
            this["Segment"] = string.Empty;

            this["CustomTags"] = new string[] { };
            this["UpeTags"] = new string[] { };
            this["Os"] = "Windows";
            this["HypothesisGroups"] = new Dictionary<string, string>();
            this["OsVersion"] = _win?.OsFullVersion;
            this["OsBitness"] = _win?.OsBitness;
            // Only the detector objects are created here; their WMI queries run when a rule calls
            // them.
            this["PnpDeviceDetector"] = new WMI.PnpDeviceDetector();
            this["WmiPropertyDetector"] = new WMI.WmiPropertyDetector();
            LoadDynamicInfo();
        }

        private void LoadDynamicInfo()
        {
            this["DeviceTags"] = _deviceTagAgent?.DeviceTags;
            this["UserTags"] = _deviceTagAgent?.UserTags;
            this["Region"] = _win?.CurrentGeo;
            this["Locale"] = _win?.CurrentLocale;
            // All values under the policy key are read at load time, so policy changes show up
            // only after RefreshData.
            this["ADSettings"] = _registryQuery.QueryAll("HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Evritra\\Commercial Vantage", true);
            // Each load creates a new CachedWin32AppModel, which takes a fresh snapshot of
            // installed Win32 apps, so every refresh also renews that list.
            this["AppVersionDetector"] = new VersionUtil.DefaultAppsVersionDetector(new VersionUtil.CachedWin32AppModel(), new VersionUtil.UapAppModel(), new VersionUtil.ImcPluginModel());
        }

        /// <summary>
        /// To refresh stable data if necessary.
        /// Mainly for logon user changed after registry user tags changed.
        /// </summary>
        public virtual void RefreshData()
        {
            // Indexer assignment overwrites existing keys, so only the dynamic entries change and
            // values set in the constructor stay as first read.
            LoadDynamicInfo();
        }
    }
}
