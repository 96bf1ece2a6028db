/*
 * Tests app version detection and the WMI readers against files, registry entries and WMI data the
 * tests control. Each test gets a fresh temporary folder and a random id, made in the constructor
 * and removed in Dispose together with the registry keys that the Win32 test writes. xUnit makes a
 * new instance per test, so nothing carries over. The "Process state" collection keeps xUnit from
 * running these tests alongside the others in that collection, which matters because they change
 * the registry and the static add-in root folder.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation.Disk;
using Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil;
using Evritra.VantageService.Utilities.Jsonlogic.Model.WMI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("Process state")]
    public class DetectorTests : IClassFixture<DeviceFixture>, IDisposable
    {
        private const string Uninstall = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// MsiProductKey ends with MsiKey's GUID in Windows Installer's packed form: the digits of
        /// the first three groups are reversed, and the digit pairs of the last two groups are
        /// swapped. That ties the Uninstall entry to the product record whose ProductName is looked
        /// up.
        /// </summary>
        private const string MsiKey = "{12345678-1234-1234-1234-123456789ABC}";
        private const string MsiProductKey = @"HKLM\Software\Classes\Installer\Products\8765432143214321214321436587A9CB";
        /// <summary>
        /// File version of the referenced Newtonsoft.Json assembly, which the tests copy in as
        /// plugin and tool DLLs; it must follow any update of that package.
        /// </summary>
        private const string NewtonsoftVersion = "13.0.3.27908";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "detector-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _id = Guid.NewGuid().ToString("N");
        private readonly ImcPluginModel _plugins = new();
        private readonly DefaultAppsVersionDetector _detector;

        public DetectorTests()
        {
            Directory.CreateDirectory(_folder);
            // Plugins are looked up under the test folder, where the plugin test lays out its
            // DLLs.
            _plugins.SetupPlguinRootFolder(_folder);
            _detector = new DefaultAppsVersionDetector(new Win32AppModel(), new UapAppModel(), _plugins);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
            foreach (var key in new[] { Uninstall + _id + "-plain", Uninstall + _id + "-hidden", Uninstall + MsiKey, MsiProductKey })
            {
                DeviceFixture.Registry.DeleteKey(key, true);
            }
        }

        private static string Copy(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // File.Copy does not overwrite, so each destination can be written only once per test.
            File.Copy(source, destination);
            return destination;
        }

        [Fact]
        public void AddinVersionComesFromItsManifest()
        {
            // The add-in root is static, so it is saved and then restored in finally even when an
            // assertion fails, which keeps other tests on the real root.
            var root = VantageConfigUtil.AddinRootFolder;
            VantageConfigUtil.AddinRootFolder = _folder;
            try
            {
                Directory.CreateDirectory(Path.Combine(_folder, "DemoAddin"));
                // The version is the Version element of the manifest in the folder named by the
                // add-in id; an add-in with no folder gives an empty string.
                File.WriteAllText(Path.Combine(_folder, "DemoAddin", "AddinManifest.xml"), "<AddinManifest><Version>2.1.0</Version></AddinManifest>");
                Assert.Equal("2.1.0", _detector.DetectVersion("DemoAddin"));
                Assert.Equal(string.Empty, _detector.DetectVersion("MissingAddin"));
            }
            finally
            {
                VantageConfigUtil.AddinRootFolder = root;
            }
        }

        [Fact]
        public void PluginVersionPrefersX86OverX64()
        {
            // The two architecture folders hold assemblies with different versions, so the result
            // shows which one was read: x86 while it exists, then x64.
            var x86 = Copy(typeof(JToken).Assembly.Location, Path.Combine(_folder, "DemoPlugin", "x86", "DemoPlugin.dll"));
            Copy(typeof(DetectorTests).Assembly.Location, Path.Combine(_folder, "DemoPlugin", "x64", "DemoPlugin.dll"));
            Assert.Equal(NewtonsoftVersion, _detector.DetectVersion("DemoPlugin"));
            File.Delete(x86);
            Assert.Equal("1.0.0.0", _detector.DetectVersion("DemoPlugin"));
        }

        /// <summary>
        /// An app id is either a file path or a folder and a file pattern joined by '|'. The
        /// pattern case finds lib\tool.dll one level down, so the search reaches subfolders, and no
        /// match gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("{0}/lib/tool.dll", NewtonsoftVersion)]
        [InlineData("{0}|tool*.dll", NewtonsoftVersion)]
        [InlineData("{0}|none*.exe", "")]
        public void FileVersionByPathOrFolderPattern(string appid, string expected)
        {
            Copy(typeof(JToken).Assembly.Location, Path.Combine(_folder, "lib", "tool.dll"));
            Assert.Equal(expected, _detector.DetectVersion(string.Format(appid, _folder)));
        }

        [Fact]
        public void Win32VersionComesFromUninstallEntries()
        {
            // The random id keeps these names apart from real entries on the machine. The plain
            // entry is found by DisplayName, and the entry marked SystemComponent is skipped. The
            // entry marked WindowsInstaller is found by the ProductName of its packed-GUID product
            // key, not by its own DisplayName.
            DeviceFixture.Write(Uninstall + _id + "-plain", "DisplayName", _id + " plain");
            DeviceFixture.Write(Uninstall + _id + "-plain", "DisplayVersion", "3.2.1");
            DeviceFixture.Write(Uninstall + _id + "-hidden", "DisplayName", _id + " hidden");
            DeviceFixture.Write(Uninstall + _id + "-hidden", "DisplayVersion", "9.9");
            DeviceFixture.Write(Uninstall + _id + "-hidden", "SystemComponent", 1);
            DeviceFixture.Write(Uninstall + MsiKey, "DisplayName", "setup");
            DeviceFixture.Write(Uninstall + MsiKey, "DisplayVersion", "4.5");
            DeviceFixture.Write(Uninstall + MsiKey, "WindowsInstaller", 1);
            DeviceFixture.Write(MsiProductKey, "ProductName", _id + " msi");
            Assert.Equal("3.2.1", _detector.DetectVersion(_id + " plain"));
            Assert.Equal("4.5", _detector.DetectVersion(_id + " msi"));
            Assert.Equal(string.Empty, _detector.DetectVersion(_id + " hidden"));
        }

        [Fact]
        public void PnpDeviceDetectorReadsTheFirstDeviceOfTheClass()
        {
            var pnp = new PnpDeviceDetector();
            // The second argument is a device class and a property joined by '|'. A malformed
            // query, a missing '|', a missing property or another device class all give null
            // rather than throwing.
            Assert.Equal("11.7.0.1027", pnp.DetectPnpDevice("Win32_PnPSignedDriver", "SYSTEM|DriverVersion"));
            Assert.Null(pnp.DetectPnpDevice("Win32_PnPSignedDriver where 1", "SYSTEM|DriverVersion"));
            Assert.Null(pnp.DetectPnpDevice("Win32_PnPSignedDriver", "SYSTEM"));
            Assert.Null(pnp.DetectPnpDevice("Win32_PnPSignedDriver", "SYSTEM|Missing"));
            Assert.Null(pnp.DetectPnpDevice("Win32_PnPSignedDriver", "DISPLAY|DriverVersion"));
        }

        [Fact]
        public void WmiPropertyDetectorReadsTheFirstInstance()
        {
            var wmi = new WmiPropertyDetector();
            // The second argument is a class, optionally followed by a where clause; a missing
            // property or a malformed query gives null.
            Assert.Equal("Evritra Test CPU @ 2.40GHz", wmi.DetectWmiProperty("Name", "Win32_Processor"));
            Assert.Equal("1.0", wmi.DetectWmiProperty("DriverVersion", "Win32_PnPSignedDriver where DeviceClass='NET'"));
            Assert.Null(wmi.DetectWmiProperty("Missing", "Win32_Processor"));
            Assert.Null(wmi.DetectWmiProperty("Name", "Win32_Processor where"));
        }

        /// <summary>
        /// WithWmi runs the check against WMI data given as JSON: namespaces, then classes, then
        /// instance lists, with typed numbers such as {'uint32': 0} and references as object paths.
        /// Each MSFT_Disk.Path holds its drive's PNPDeviceID in lower case, with backslashes
        /// written as '#'. Each Number equals a physical disk's DeviceId, and MSFT_DiskToPartition
        /// pairs disks with partitions by ObjectId.
        /// </summary>
        [Fact]
        public void FetchPhysicalDisksReadsDisksAndTheirVisiblePartitions() => DeviceFixture.WithWmi(
            @"{'root\\cimv2': {'Win32_DiskDrive': [
                {'PNPDeviceID': 'SCSI\\DISK&VEN_NVME&PROD_980\\5&1A2B3C&0&000000', 'Model': 'Samsung SSD 980'},
                {'PNPDeviceID': 'USBSTOR\\DISK&VEN_KINGSTON\\0123456789', 'Model': 'Kingston DataTraveler'}]},
              'ROOT\\Microsoft\\Windows\\Storage': {
                'MSFT_Disk': [
                  {'Path': '\\\\?\\scsi#disk&ven_nvme&prod_980#5&1a2b3c&0&000000#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}', 'Number': {'uint32': 0}, 'ObjectId': 'disk0'},
                  {'Path': '\\\\?\\usbstor#disk&ven_kingston#0123456789#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}', 'Number': {'uint32': 1}, 'ObjectId': 'disk1'}],
                'MSFT_PhysicalDisk': [
                  {'DeviceId': '0', 'MediaType': {'uint16': 4}, 'BusType': {'uint16': 17}, 'SerialNumber': 'S64DNX0R', 'Size': {'uint64': 500107862016}},
                  {'DeviceId': '1', 'MediaType': {'uint16': 0}, 'BusType': {'uint16': 7}, 'SerialNumber': 'KS01', 'Size': {'uint64': 32000000000}}],
                'MSFT_Partition': [
                  {'ObjectId': 'p0-1', 'PartitionNumber': {'uint32': 1}, 'Size': {'uint64': 1000}, 'DriveLetter': {'char16': 'C'}, 'IsHidden': false},
                  {'ObjectId': 'p0-2', 'PartitionNumber': {'uint32': 2}, 'Size': {'uint64': 2000}, 'DriveLetter': {'char16': 0}, 'IsHidden': false},
                  {'ObjectId': 'p0-3', 'PartitionNumber': {'uint32': 3}, 'Size': {'uint64': 3000}, 'DriveLetter': {'char16': 0}, 'IsHidden': true},
                  {'ObjectId': 'p1-1', 'PartitionNumber': {'uint32': 1}, 'Size': {'uint64': 4000}, 'DriveLetter': {'char16': 'E'}, 'IsHidden': false}],
                'MSFT_DiskToPartition': [
                  {'Disk': {'reference': 'ROOT\\Microsoft\\Windows\\Storage:MSFT_Disk.ObjectId=""disk0""'}, 'Partition': {'reference': 'ROOT\\Microsoft\\Windows\\Storage:MSFT_Partition.ObjectId=""p0-1""'}},
                  {'Disk': {'reference': 'ROOT\\Microsoft\\Windows\\Storage:MSFT_Disk.ObjectId=""disk1""'}, 'Partition': {'reference': 'ROOT\\Microsoft\\Windows\\Storage:MSFT_Partition.ObjectId=""p1-1""'}},
                  {'Disk': {'reference': 'ROOT\\Microsoft\\Windows\\Storage:MSFT_Disk.ObjectId=""disk0""'}, 'Partition': {'reference': 'ROOT\\Microsoft\\Windows\\Storage:MSFT_Partition.ObjectId=""p0-2""'}},
                  {'Disk': {'reference': 'ROOT\\Microsoft\\Windows\\Storage:MSFT_Disk.ObjectId=""disk0""'}, 'Partition': {'reference': 'ROOT\\Microsoft\\Windows\\Storage:MSFT_Partition.ObjectId=""p0-3""'}}]}}",
            () =>
            {
                var disks = new DiskInformation().FetchPhysicalDisks();
                Assert.Equal(2, disks.Length);
                var (nvme, usb) = (disks[0], disks[1]);
                // MediaType 4 reads as the name "SSD" and BusType 17 as NVMe, while Path is the
                // drive's PNPDeviceID.
                Assert.Equal(
                    (@"SCSI\DISK&VEN_NVME&PROD_980\5&1A2B3C&0&000000", "Samsung SSD 980", DiskBusType.NVMe, "SSD", "S64DNX0R", 500107862016UL),
                    (nvme.Path, nvme.Model, nvme.BusType, nvme.MediaType, nvme.SerialNumber, nvme.Size));
                // The hidden partition p0-3 is left out, and a partition whose letter is 0 reports
                // '\0'.
                Assert.Equal(new[] { (1u, 1000UL, 'C'), (2u, 2000UL, '\0') }, nvme.Partitions.Select(p => (p.Index, p.Size, p.DriveLetter)));
                // An unspecified media type takes the lettered partition's drive type; Mono cannot open E:\, so it is Unknown.
                Assert.Equal(("Kingston DataTraveler", DiskBusType.USB, "Unknown"), (usb.Model, usb.BusType, usb.MediaType));
                Assert.Equal(new[] { (1u, 4000UL, 'E') }, usb.Partitions.Select(p => (p.Index, p.Size, p.DriveLetter)));
            });
    }
}
