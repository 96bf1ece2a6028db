using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.StringUtil;

namespace Evritra.VantageService.Utilities.DeviceInformation.OS
{
    /// <summary>
    /// WindowsInfo API inplementation.
    /// </summary>
    public class WindowsInfo : IWindowsInfo
    {
        private const string VantageService = @"HKLM\SOFTWARE\Evritra\VantageService";

        private readonly Dictionary<string, string> _ntDict;
        private readonly IRegistryQuery _regQuery;

        private string _locale;
        private string _region;

        /// <summary>
        /// Construct WindowsInfo object.
        /// </summary>
        /// <param name="regQuery">Registry Query object.</param>
        public WindowsInfo(IRegistryQuery regQuery)
        {
            // Every step below sits in one try block, so a failure part way leaves the later
            // properties at their defaults (null, false or DateTime.MinValue) and is only logged,
            // never rethrown.
            try
            {
                this._regQuery = regQuery;
                // Read from the 64-bit registry view so a 32-bit process still sees the real OS
                // values rather than redirected ones.
                this._ntDict = this._regQuery.QueryAll(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    readFromX64: true);
                if (this._ntDict != null)
                {
                    int buildNumber;
                    // The indexer throws KeyNotFoundException if CurrentBuildNumber is absent; the
                    // outer catch then ends construction early.
                    if (int.TryParse(this._ntDict["CurrentBuildNumber"], out buildNumber))
                    {
                        // Builds from 22000 up still report "Windows 10" in ProductName, so the
                        // name is patched here before OsSku and OsName read it. Example: "Windows
                        // 10 Pro" on build 22631 becomes "Windows 11 Pro".
                        if (buildNumber >= 22000) // Windows 11 builds
                        {
                            // Replace changes every "10" in the name, not just the version number.
                            this._ntDict["ProductName"] = this._ntDict["ProductName"].Replace("10", "11");
                        }
                    }
                }

                // These must run after the ProductName patch above, since OsSku and OsName both
                // read the patched entry.
                this.OsFullVersion = this.GetOsFullVersion();
                this.OsSku = this.GetOsSku();
                this.OsBitness = this.GetOsBitness();
                this.FirstRunDate = GetFirstRunDate();
                this.OsName = this._ntDict?["ProductName"];
                // Short-circuit order: the cheap name check runs first, then the registry check,
                // and the WMI query only if both are false.
                this.IsEnterpriseDomain = this.IsEnterpriseSku(this.OsName)
                    || this.CloudDomainExists()
                    || this.IsLeDomainRole();
                this.PreloadSignature = this._regQuery.QueryValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\Signature", "ImageType", readFromX64: true);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(@$"failed to construct WindowsInfo, ErrorMessage:{e.Message}");
            }
        }

        /// <summary>
        /// Gets the current locale, this value is the result from calling GetLocale(),
        /// two letters lower invariant culture name.
        /// </summary>
        public string CurrentLocale => GetLocale();

        /// <summary>
        /// Gets the current region, this value is the result from calling GetGeoInfo(),
        /// two letters lower region name.
        /// </summary>
        public string CurrentGeo => GetGeoInfo();

        /// <summary>
        /// Gets a value indicating whether current device is
        /// running under S mode.
        /// </summary>
        public bool IsSMode => WinRTHelper.WinRtUtil.IsSmode();

        /// <summary>
        /// Gets the OS full version, in the format N.N.B.R,
        /// where N.N is OS major and minor version.
        /// B.R is OS built version.
        /// </summary>
        public string OsFullVersion { get; }

        /// <summary>
        /// Gets the OS SKU, composed by OS name abbreviation and version number.
        /// e.g: Windows 10 Home -> WIN10
        /// e.g: Windows 7 Professional -> WIN7
        /// </summary>
        public string OsSku { get; }

        /// <summary>
        /// Gets the OS name.
        /// </summary>
        public string OsName { get; }

        /// <summary>
        /// Gets the OS built bitness, 32 or 64.
        /// </summary>
        public string OsBitness { get; }

        /// <summary>
        /// Gets the first running date.
        /// </summary>
        public DateTime FirstRunDate { get; }

        /// <summary>
        /// Gets a value indicating whether current OS is enterprise.
        /// </summary>
        public bool IsEnterpriseDomain { get; }

        /// <summary>
        /// Gets the Signature which tell us where the OS image from.
        /// </summary>
        public string PreloadSignature { get; }

        /// <summary>
        /// Return the full version of Windows.
        /// </summary>
        /// <returns>The full version of Windows in the format Major.Mi.Bld.Rev</returns>
        private string GetOsFullVersion()
        {
            // A null dictionary or a missing value leaves that part empty rather than throwing, as
            // on systems before Windows 10, which lack the version numbers and UBR. Example: 10,
            // 0, 22631, 3447 gives "10.0.22631.3447".
            return $"{this.GetNtValue("CurrentMajorVersionNumber")}.{this.GetNtValue("CurrentMinorVersionNumber")}.{this.GetNtValue("CurrentBuildNumber")}.{this.GetNtValue("UBR")}";
        }

        private string GetNtValue(string name)
        {
            return this._ntDict != null && this._ntDict.TryGetValue(name, out string value) ? value : null;
        }

        /// <summary>
        /// Return a string representing current operating system SKU, using its name abbreviation and version number.
        /// </summary>
        /// <returns>The SKU in X.Y format.</returns>
        private string GetOsSku()
        {
            // Returns null when the NT key could not be read; a dictionary without ProductName
            // throws instead.
            string osName = this._ntDict?["ProductName"];
            if (osName == null)
            {
                return null;
            }

            // Splitting with no arguments splits on whitespace.
            string[] values = osName.Split();
            double version;

            // Scans words until the first one that parses as a number. If no word parses, the
            // index runs past the array and throws IndexOutOfRangeException.
            for (int i = 0; !double.TryParse(values[i], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out version); i++)
            {
            }

            // Example: "Windows 11 Home" gives "WIN" + 11 = "WIN11", "Windows 8.1" gives "WIN8.1".
            // The number is read and formatted with the invariant culture.
            return osName.Substring(0, 3).ToUpperInvariant() + version.ToString(CultureInfo.InvariantCulture);
        }

        private string GetOsBitness()
        {
            // A null, empty or non-64 architecture string all count as 32-bit, so "AMD64" and
            // "ARM64" give "64" and "x86" gives "32".
            string architecture = this._regQuery.QueryValue($@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "PROCESSOR_ARCHITECTURE", true);

            if(string.IsNullOrEmpty(architecture))
            {
                return "32";
            }

            if (!architecture.Contains("64"))
            {
                return "32";
            }

            return "64";
        }

        /// <summary>
        /// Return a string representing current user locale. If the service registry key contains
        /// a Locale value and impersonation did not succeed, that value is returned. Otherwise the
        /// locale is taken from the current logged on user's main preferred language, falling back
        /// to the current UI culture, and is written back to the registry.
        /// </summary>
        /// <returns>
        /// A string representing current user locale two letter lower invariant culture.
        /// <seealso cref="CultureInfo.TwoLetterISOLanguageName"/>
        /// </returns>
        private string GetLocale()
        {
            // The stored value is kept as the fallback for when impersonation fails.
            _locale = this._regQuery.QueryValue(VantageService, "Locale", readFromX64: false);
            // Impersonation lets the culture and WinRT calls below see the logged-on user's
            // settings rather than the service account's.
            using (ImpersonateHelper helper = new ())
            {
                if (!helper.SuccefullyImpersonated && !string.IsNullOrEmpty(this._locale))
                {
                    return this._locale;
                }

                // Clears cached culture data so a language change made since the last call is
                // picked up.
                CultureInfo.CurrentUICulture.ClearCachedData();
                string currentClutureName = CultureInfo.CurrentUICulture.Name;

                // That API used properly PreferredLanguage from PC Setting, where we could query PreferredLanguage which
                // is similar with this API from .NET
                string currentPreferredLanguage = Windows.System.UserProfile.GlobalizationPreferences.Languages.FirstOrDefault();

                if (currentPreferredLanguage != null)
                {
                    // The first preferred language, when present, overrides the UI culture name.
                    currentClutureName = new CultureInfo(currentPreferredLanguage).Name;
                }

                if (string.IsNullOrEmpty(currentClutureName))
                {
                    return null;
                }

                // Names are lower-cased so the switch labels below can match them exactly.
                string currentLocale = currentClutureName.ToLowerInvariant();

                switch (currentLocale)
                {
                    // Locale
                    // Language   ISO Code Country Code        Routes
                    // Chinese         CHS          CN          devicesettingslocale_chs
                    //                              SG
                    //                              HK
                    //                              MO
                    //                              TW
                    // Region           CN          CN          devicesettingslocalegeo_cn
                    // GeoID          044           CN
                    case "zh":
                    // Every Simplified Chinese variant collapses to "zh-hans".
                    case "zh-cn":    // China
                    case "zh-sg":    // Singapore
                    case "zh-hans":  // Simplified
                    case "zh-hans-cn":
                    case "zh-hans-sg":
                    case "zh-hans-hk":
                    case "zh-hans-mo":
                    case "zh-hans-tw":
                        currentLocale = "zh-hans";
                        break;
                    // Language     ISO Code Country Code  Routes
                    // ChineseTrad      CHT          HK     devicesettingslocale_chtrad
                    //                              TW
                    //                              MO
                    // Region           HK          HK      devicesettingslocalegeo_hk
                    // GeoID          097           HK
                    case "zh-tw":    // Taiwan
                    // Every Traditional Chinese variant collapses to "zh-hant".
                    case "zh-hk":    // Hong Kong
                    case "zh-mo":    // Macau
                    case "zh-hant":  // Traditional
                    case "zh-hant-cn":
                    case "zh-hant-sg":
                    case "zh-hant-hk":
                    case "zh-hant-mo":
                    case "zh-hant-tw":
                        currentLocale = "zh-hant";
                        break;
                    // Language ISO Code Country Code Routes
                    // Norwegian nb            NO      devicesettingslocale_nb (Point to Norwegian - Bokmål)
                    // Region    NO            NO      devicesettingslocalegeo_no
                    case "no":       // Keep backward compatibility for .Net framework
                    // The Norwegian variants map to "nb".
                    case "nn":       // Biz keep in their plugin before
                    case "nn-no":
                    case "no-no":
                        currentLocale = "nb";
                        break;
                    // Language ISO Code Country Code Routes
                    // PortugueseBR ptb        BR      devicesettingslocale_ptb
                    // Region    BR            BR      devicesettingslocalegeo_br
                    case "pt-br": // Keep the lower-case to make the response under pt-br
                        // Brazilian Portuguese is the only tag that keeps its region suffix.
                        currentLocale = "pt-br";
                        break;
                    default:
                        // Any other tag keeps only its language part. Example: "en-us" gives "en",
                        // and any leftover "zh-*" gives "zh-hans".
                        string[] temp = currentLocale.Split('-');

                        // String.Split always returns at least one element, so this condition is
                        // always true.
                        if (temp.Length >= 1)
                        {
                            currentLocale = temp[0];

                            if (currentLocale == "zh")
                            {
                                currentLocale = "zh-hans";
                            }
                        }

                        break;
                }

                _locale = currentLocale;
            }

            // Runs after the using block, so the registry write happens after impersonation ends.
            // A null locale returned earlier skips the write.
            _regQuery.WriteValue(VantageService, "Locale", this._locale, isSystem: false, RegistryValueType.String);
            return _locale;
        }

        private string GetGeoInfo()
        {
            // The stored value is returned only when impersonation failed.
            _region = _regQuery.QueryValue(VantageService, "Region", readFromX64: false);
            using (ImpersonateHelper helper = new ())
            {
                try
                {
                    if (!helper.SuccefullyImpersonated && !string.IsNullOrEmpty(_region))
                    {
                        return _region;
                    }

                    // If this lookup throws, the catch below falls back to the current .NET
                    // region, lower-cased. Example: "US" gives "us".
                    string currentLocation = RegionHelper.GetMachineCurrentLocation();
                    _region = currentLocation;
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Info()?.Invoke(e.Message);
                    // Clears cached culture data so RegionInfo.CurrentRegion reflects current
                    // settings.
                    System.Threading.Thread.CurrentThread.CurrentCulture.ClearCachedData();
                    _region = RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLowerInvariant();
                }
            }

            // The resolved region is persisted, so it becomes the fallback for a later call that
            // cannot impersonate.
            _regQuery.WriteValue(VantageService, "Region", this._region, isSystem: false, RegistryValueType.String);

            return _region;
        }

        /// <summary>
        /// Read first run date from registry or Documents Directory's Last Write time.
        /// </summary>
        /// <returns>The actual first day that current OS running.</returns>
        private DateTime GetFirstRunDate()
        {
            // While the machine is in audit mode, the first-run date is always the current time.
            if (this.IsInAuditMode())
            {
                return DateTime.Now;
            }

            string rootPath = this._regQuery.QueryValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", "Default", readFromX64: true);

            // "Documents" is appended only on a 64-bit OS; otherwise the profile folder's own
            // write time is used.
            if (Environment.Is64BitOperatingSystem && rootPath != null)
            {
                rootPath = Path.Combine(rootPath, "Documents");
            }

            // Directory.GetLastWriteTime does not throw for a missing path; it returns the
            // 1601-01-01 UTC placeholder converted to local time.
            return rootPath == null ? DateTime.Now : Directory.GetLastWriteTime(rootPath);
        }

        private bool IsInAuditMode()
        {
            // Read Audit Mode Status
            string auditBootStatus = this._regQuery.QueryValue(
                @"HKEY_LOCAL_MACHINE\SYSTEM\Setup\Status", "AuditBoot", readFromX64: true);

            // "AuditBoot" value appears if we are in Audit Mode
            return ((auditBootStatus != null)
                && (auditBootStatus != "0")
                );
        }

        private bool IsEnterpriseSku(string osSku)
        {
            // Matches "enterprise" or "education" anywhere in the product name, ignoring case.
            if (osSku == null)
            {
                return false;
            }

            return osSku.Contains("enterprise", StringComparison.InvariantCultureIgnoreCase)
                || osSku.Contains("education", StringComparison.InvariantCultureIgnoreCase);
        }

        private bool CloudDomainExists()
        {
            try
            {
                // Either key being present marks the device as cloud-domain joined; this depends
                // on QueryAll returning null for a missing key.
                Dictionary<string, string> joinInfo = this._regQuery.QueryAll(@"HKLM\System\CurrentControlSet\Control\CloudDomainJoin\JoinInfo", true);
                Dictionary<string, string> tenantInfo = this._regQuery.QueryAll(@"HKLM\System\CurrentControlSet\Control\CloudDomainJoin\TenantInfo", true);

                if ((joinInfo == null) && (tenantInfo == null))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"{e.Message}, Exception thrown trying to check the cloud domain in registry key.");
                return false;
            }

            LogUtil.Logger.Trace($"LE system identified: As cloud domain folder exists.");
            return true;
        }

        /// <summary>
        /// Win32_ComputerSystem.DomainRole is 0 for a standalone workstation; any higher value is
        /// treated as a domain device.
        /// </summary>
        private bool IsLeDomainRole()
        {
            string DomainRoleString  = null;

            try
            {
                ManagementScope ManagementScope = new ManagementScope(@"\\.\root\cimv2");
                ManagementScope.Connect();
                ObjectQuery Oquery = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
                using ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(ManagementScope, Oquery);
                using ManagementObjectCollection objectCollection = objectSearcher.Get();
                foreach (ManagementObject managementObject in objectCollection.Cast<ManagementObject>())
                {
                    // Only the first instance is read.
                    DomainRoleString = managementObject["DomainRole"].ToString();
                    break;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"{e.Message}, Exception thrown trying to check the local domain role.");
                return false;
            }

            // Convert.ToUInt16 throws on non-numeric text, and this line sits outside the try
            // block.
            if (!string.IsNullOrWhiteSpace(DomainRoleString)
                && (Convert.ToUInt16(DomainRoleString) > 0)
                )
            {
                LogUtil.Logger.Info($"LE system identified: Domain Role is not Standalone Workstation (0).");
                return true;
            }

            return false;
        }
    }
}
