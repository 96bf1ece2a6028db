using System;
using System.IO;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// Inputs of the shared Device providers, which are created once per process: a WMI repository,
    /// an empty package list, LANG and the Windows version keys, set before Device is first touched.
    /// Test classes that touch Device take this as a class fixture.
    /// </summary>
    public class DeviceFixture
    {
        internal const string NtKey = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        internal const string EnvironmentKey = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        internal const string ServiceKey = @"HKLM\SOFTWARE\Evritra\VantageService";

        internal const string TagsKey = ServiceKey + @"\DeviceTags";

        internal static readonly RegistryHelper Registry = new();

        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "device-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string WmiFile = Path.Combine(Folder, "wmi.json");
        internal static readonly string AppxFile = Path.Combine(Folder, "appx.txt");

        /// <summary>
        /// Written with single quotes for readability; JObject.Parse accepts them.
        /// </summary>
        internal const string Wmi = @"{'root\\cimv2': {
            'Win32_Processor': [{'Name': 'Evritra Test CPU @ 2.40GHz', 'Architecture': {'uint16': 9}}],
            'Win32_BIOS': [{'SMBIOSBIOSVersion': 'N32ET86W (1.62 )', 'ReleaseDate': {'datetime': '20230515000000.000000+000'},
                'EmbeddedControllerMajorVersion': {'uint8': 1}, 'EmbeddedControllerMinorVersion': {'uint8': 33}, 'SerialNumber': 'PF3ABCDE'}],
            'Win32_ComputerSystem': [{'Manufacturer': 'EVRITRA', 'Model': '20XWCTO1WW', 'SystemFamily': 'ThinkPad E14 Gen 2',
                'SystemSKUNumber': 'EVRITRA_MT_20XW_FM_ThinkPad E14', 'OEMStringArray': ['FRU:1', 'TypeMenu:Commercial', 'ODMName:Foxconn'],
                'DomainRole': {'uint16': 0}}],
            'Win32_ComputerSystemProduct': [{'UUID': 'A1B2C3D4-0000-1111-2222-333344445555'}],
            'Win32_SystemEnclosure': [{'ChassisTypes': {'uint16': [10]}}],
            'Win32_PnPSignedDriver': [{'DeviceClass': 'NET', 'DriverVersion': '1.0'}, {'DeviceClass': 'SYSTEM', 'DriverVersion': '11.7.0.1027'}]}}";

        static DeviceFixture()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(WmiFile, JObject.Parse(Wmi).ToString());
            File.WriteAllText(AppxFile, string.Empty);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", WmiFile);
            Environment.SetEnvironmentVariable("APPX_PACKAGES", AppxFile);
            Environment.SetEnvironmentVariable("LANGUAGE", null);
            Environment.SetEnvironmentVariable("LANG", "de_DE.UTF-8");
            WriteWindowsVersion("22631", "Windows 10 Pro", "AMD64");
            _ = Device.Os;
            DeleteWindowsVersion();
            // xunit runs the tests in an AppDomain of their own, unloaded at the end.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Directory.Delete(Folder, true);
        }

        internal static void WriteWindowsVersion(string build, string productName, string architecture)
        {
            Write(NtKey, "CurrentMajorVersionNumber", 10);
            Write(NtKey, "CurrentMinorVersionNumber", 0);
            Write(NtKey, "CurrentBuildNumber", build);
            Write(NtKey, "UBR", 3447);
            Write(NtKey, "ProductName", productName);
            Write(EnvironmentKey, "PROCESSOR_ARCHITECTURE", architecture);
        }

        internal static void DeleteWindowsVersion()
        {
            Registry.DeleteKey(NtKey, true);
            Registry.DeleteKey(EnvironmentKey, true);
        }

        /// <summary>
        /// Writes a string or DWord value through the project's RegistryHelper.
        /// </summary>
        internal static void Write(string key, string name, object value) =>
            Registry.WriteValue(key, name, value, true, value is int ? RegistryValueType.DWord : RegistryValueType.String);

        /// <summary>
        /// Removes what the device code and the tests store under the service key.
        /// </summary>
        internal static void DeleteServiceValues()
        {
            Registry.DeleteValue(ServiceKey, "Locale", false);
            Registry.DeleteValue(ServiceKey, "Region", false);
            Registry.DeleteKey(TagsKey, true);
        }

        /// <summary>
        /// Runs the test against another WMI repository, then restores the shared one.
        /// </summary>
        internal static void WithWmi(string json, Action test)
        {
            var file = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, JObject.Parse(json).ToString());
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", file);
            try
            {
                test();
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", WmiFile);
                File.Delete(file);
            }
        }
    }
}
