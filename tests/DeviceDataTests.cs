/*
 * Checks the device-information layer against a fixture that supplies a registry and canned WMI
 * data. It covers the Windows version and edition read from registry keys, locale and region taken
 * from LANG or from values stored under the service key, and SMBIOS fields read from WMI. It also
 * checks the lower-cased name-to-value view that filter data expose. Each test writes the registry
 * values it needs through DeviceFixture, and Dispose removes them afterwards. WithCulture swaps
 * the thread culture for one callback and always restores it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Xunit;

namespace Tests
{
    /// <summary>
    /// In the "Process state" collection, so xUnit never runs these tests in parallel with other
    /// tests of that collection. They change process-wide state such as LANG and the fixture's
    /// registry.
    /// </summary>
    [Collection("Process state")]
    public class DeviceDataTests : IClassFixture<DeviceFixture>, IDisposable
    {
        /// <summary>
        /// The enterprise test creates this key as the cloud-join signal, and Dispose deletes it so
        /// a later test does not see the device as joined.
        /// </summary>
        private const string JoinInfoKey = @"HKLM\System\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";

        /// <summary>
        /// xUnit makes a new instance for each test and calls Dispose after each one, so every
        /// test's registry writes are undone before the next test starts.
        /// </summary>
        public void Dispose()
        {
            DeviceFixture.DeleteWindowsVersion();
            DeviceFixture.DeleteServiceValues();
            DeviceFixture.Registry.DeleteKey(JoinInfoKey, true);
            // The locale theories overwrite LANG for the whole process, so it is set back to one
            // fixed value after every test.
            Environment.SetEnvironmentVariable("LANG", "de_DE.UTF-8");
        }

        /// <summary>
        /// The cases show that the build number, not the product name, decides the release: build
        /// 22631 named Windows 10 Pro comes out as WIN11 and Windows 11 Pro. AMD64 gives bitness 64
        /// and x86 gives 32. Only the Enterprise product sets IsEnterpriseDomain, and the full
        /// version is 10.0.&lt;build&gt;.3447.
        /// </summary>
        [Theory]
        [InlineData("22631", "Windows 10 Pro", "AMD64", "WIN11", "Windows 11 Pro", "64", false)]
        [InlineData("19045", "Windows 10 Enterprise", "x86", "WIN10", "Windows 10 Enterprise", "32", true)]
        public void WindowsInfoReadsTheCurrentVersionKey(string build, string product, string architecture, string sku, string name, string bitness, bool enterprise)
        {
            DeviceFixture.WriteWindowsVersion(build, product, architecture);
            var info = new WindowsInfo(DeviceFixture.Registry);
            Assert.Equal(($"10.0.{build}.3447", sku, name, bitness, enterprise), (info.OsFullVersion, info.OsSku, info.OsName, info.OsBitness, info.IsEnterpriseDomain));
        }

        [Fact]
        public void WindowsInfoOfAKeyWithoutVersionNumbersUnderACommaCulture()
        {
            // Only three values are written, without the version numbers WriteWindowsVersion also
            // adds. The absent parts of OsFullVersion stay empty, but the dots remain, giving
            // ..9600.
            DeviceFixture.Write(DeviceFixture.NtKey, "CurrentBuildNumber", "9600");
            DeviceFixture.Write(DeviceFixture.NtKey, "ProductName", "Windows 8.1 Pro");
            DeviceFixture.Write(DeviceFixture.EnvironmentKey, "PROCESSOR_ARCHITECTURE", "AMD64");
            // Under de-DE the decimal separator is a comma, so this checks that the dotted version
            // and the WIN8.1 SKU are not formatted through the current culture.
            WithCulture("de-DE", () =>
            {
                var info = new WindowsInfo(DeviceFixture.Registry);
                Assert.Equal(("..9600.", "WIN8.1", "Windows 8.1 Pro", "64"), (info.OsFullVersion, info.OsSku, info.OsName, info.OsBitness));
            });
        }

        /// <summary>
        /// Either signal alone must make IsEnterpriseDomain true: the join key with DomainRole 0,
        /// or no key with DomainRole 1. The product is a Home edition, so the name cannot be the
        /// reason.
        /// </summary>
        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void EnterpriseByCloudDomainKeyOrDomainRole(bool cloudJoined, int domainRole)
        {
            DeviceFixture.WriteWindowsVersion("22631", "Windows 10 Home", "AMD64");
            if (cloudJoined)
            {
                DeviceFixture.Write(JoinInfoKey, "TenantId", "contoso");
            }

            // WMI data in the fixture's JSON shape: namespace, then class, then a list of
            // instances whose values carry their type, here uint16. ROLE is replaced by the role
            // number.
            var wmi = @"{'root\\cimv2': {'Win32_ComputerSystem': [{'DomainRole': {'uint16': ROLE}}]}}".Replace("ROLE", domainRole.ToString());
            // The WindowsInfo is built inside WithWmi so that it reads the substituted data.
            DeviceFixture.WithWmi(wmi, () => Assert.True(new WindowsInfo(DeviceFixture.Registry).IsEnterpriseDomain));
        }

        /// <summary>
        /// LANG territories decide the Chinese script: SG gives zh-hans and TW gives zh-hant. nn
        /// maps to nb, and Portuguese keeps its territory as pt-br while German drops it to de. The
        /// region is always the lower-cased territory.
        /// </summary>
        [Theory]
        [InlineData("zh_SG.UTF-8", "zh-hans", "sg")]
        [InlineData("zh_TW.UTF-8", "zh-hant", "tw")]
        [InlineData("nn_NO.UTF-8", "nb", "no")]
        [InlineData("pt_BR.UTF-8", "pt-br", "br")]
        [InlineData("de_AT.UTF-8", "de", "at")]
        public void LocaleAndRegionComeFromTheUserLanguageAndAreStored(string lang, string locale, string region)
        {
            Environment.SetEnvironmentVariable("LANG", lang);
            // Stored Locale and Region win over LANG, so they are removed first to make the value
            // come from LANG.
            DeviceFixture.DeleteServiceValues();
            Assert.Equal((locale, region), (Device.Os.CurrentLocale, Device.Os.CurrentGeo));
            // Reading the values also writes both of them under the service key, which is what
            // lets them win on later reads.
            Assert.Equal((locale, region), (DeviceFixture.Registry.QueryValue(DeviceFixture.ServiceKey, "Locale", false), DeviceFixture.Registry.QueryValue(DeviceFixture.ServiceKey, "Region", false)));
        }

        [Fact]
        public void StoredLocaleAndRegionWinWhenNotImpersonating()
        {
            // With values already stored, LANG is ignored and fr and be come back unchanged.
            DeviceFixture.Write(DeviceFixture.ServiceKey, "Locale", "fr");
            DeviceFixture.Write(DeviceFixture.ServiceKey, "Region", "be");
            Assert.Equal(("fr", "be"), (Device.Os.CurrentLocale, Device.Os.CurrentGeo));
        }

        [Fact]
        public void RegionFallsBackToTheCurrentCultureWhenLangHasNoTerritory()
        {
            // LANG names a language without a territory, so the region comes from the current
            // culture: fr-CH gives ch.
            Environment.SetEnvironmentVariable("LANG", "de");
            DeviceFixture.DeleteServiceValues();
            WithCulture("fr-CH", () => Assert.Equal("ch", Device.Os.CurrentGeo));
        }

        /// <summary>
        /// Runs test under the named culture and restores the previous one in finally, so a failing
        /// assertion cannot leave the thread's culture changed for later tests.
        /// </summary>
        private static void WithCulture(string name, Action test)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                test();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Without WithWmi, SmbInfo reads the fixture's default WMI data. Mt is the first four
        /// characters of the model here, so 20XWCTO1WW gives 20XW.
        /// </summary>
        [Fact]
        public void SmbInfoReadsWmi()
        {
            var smb = new SmbInfo();
            Assert.Equal(("N32ET86W (1.62 )", "2023-05-15", "1.33", "PF3ABCDE"), (smb.BiosVersion, smb.BiosDate, smb.EcVersion, smb.EvritraSerialNumber));
            Assert.Equal(("EVRITRA", "20XWCTO1WW", "20XW", "EVRITRA_MT_20XW_FM_ThinkPad E14"), (smb.Manufacturer, smb.Mtm, smb.Mt, smb.Sku));
            Assert.Equal(("ThinkPad E14 Gen 2", Brand.ThinkPad, "E series", EvritraEnclosureType.Notebook), (smb.Family, smb.Brand, smb.SubBrand, smb.EvritraEnclosureType));
            Assert.Equal(("Commercial", "Foxconn", "A1B2C3D4-0000-1111-2222-333344445555"), (smb.SmbBrand, smb.SmbBrandExtension, smb.EvritraDeviceId));
        }

        /// <summary>
        /// A desktop override: OEMStringArray is null and ChassisTypes is [3]. SmbBrand and
        /// SmbBrandExtension come out empty instead of failing, Brand is Unknown, SubBrand is empty
        /// and the enclosure is Desktop.
        /// </summary>
        [Fact]
        public void SmbInfoOfADesktopWithoutBrandOrOemStrings() => DeviceFixture.WithWmi(
            @"{'root\\cimv2': {
                'Win32_BIOS': [{'SMBIOSBIOSVersion': 'M3AKT10A', 'ReleaseDate': {'datetime': '20211231000000.000000+000'},
                    'EmbeddedControllerMajorVersion': {'uint8': 255}, 'EmbeddedControllerMinorVersion': {'uint8': 255}, 'SerialNumber': 'S1'}],
                'Win32_ComputerSystem': [{'Manufacturer': 'EVRITRA', 'Model': '90T1', 'SystemFamily': 'IdeaCentre 5 14IAB7', 'SystemSKUNumber': 'X', 'OEMStringArray': null}],
                'Win32_ComputerSystemProduct': [{'UUID': 'U'}],
                'Win32_SystemEnclosure': [{'ChassisTypes': {'uint16': [3]}}]}}",
            () =>
            {
                var smb = new SmbInfo();
                Assert.Equal((Brand.Unknown, string.Empty, EvritraEnclosureType.Desktop), (smb.Brand, smb.SubBrand, smb.EvritraEnclosureType));
                Assert.Equal((string.Empty, string.Empty, "90T1"), (smb.SmbBrand, smb.SmbBrandExtension, smb.Mt));
            });

        /// <summary>
        /// String device data come back lower-cased. Processor, ProcessorArchitecture, Os,
        /// OsVersion and OsBitness keep their case. DeviceTags holds the values written under
        /// TagsKey with case kept, and UserTags is null when no user tags exist.
        /// </summary>
        [Fact]
        public void FilterDataExposeDeviceDataLowerCased()
        {
            DeviceFixture.Write(DeviceFixture.TagsKey, "Pilot", "Yes");
            var expected = new Dictionary<string, object>
            {
                ["BiosVersion"] = "n32et86w (1.62 )", ["BiosDate"] = "2023-05-15", ["EcVersion"] = "1.33", ["SerialNumber"] = "pf3abcde",
                ["SmbBrand"] = "commercial", ["SmbBrandExtension"] = "foxconn", ["Family"] = "thinkpad e14 gen 2", ["Enclosure"] = "notebook",
                ["Brand"] = "thinkpad", ["SubBrand"] = "e series", ["Manufacturer"] = "evritra", ["Mtm"] = "20xwcto1ww", ["Mt"] = "20xw",
                ["EvritraDeviceId"] = "a1b2c3d4-0000-1111-2222-333344445555", ["Processor"] = "Evritra Test CPU @ 2.40GHz",
                ["ProcessorArchitecture"] = "x64", ["Os"] = "Windows", ["OsVersion"] = "10.0.22631.3447", ["OsBitness"] = "64",
                ["DeviceTags"] = new Dictionary<string, string> { ["Pilot"] = "Yes" }, ["UserTags"] = null,
            };
            // Both filter-data implementations are checked against one expected dictionary, so
            // they must agree on every name and value.
            foreach (var data in new object[] { new DefaultFilterData(), new DefaultFilterDataDict() })
            {
                // The actual dictionary is built from expected's keys through GetValueByName, so
                // one assertion compares every named value.
                Assert.Equal(expected, expected.Keys.ToDictionary(name => name, data.GetValueByName));
            }
        }
    }
}
