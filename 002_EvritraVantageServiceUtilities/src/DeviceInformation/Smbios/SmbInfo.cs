/*
 * Gathers firmware, model and chassis details from four WMI classes in one pass inside the
 * constructor, then serves them as fixed properties. Each class is read through First, so a class
 * with no instance fails the whole construction. Convert.ToString turns null WMI values into empty
 * strings. Brand, sub-brand and machine type are derived from the family and model text rather
 * than read directly.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Management;

namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios
{
    /// <summary>
    /// SMBIOS data read from WMI; the constructor throws when a class has no instance or lacks a
    /// property.
    /// </summary>
    public class SmbInfo : ISmbInfo
    {
        /// <summary>
        /// Win32_SystemEnclosure.ChassisTypes of portable machines: Portable, Laptop, Notebook,
        /// Hand Held, Sub Notebook, Tablet, Convertible, Detachable.
        /// </summary>
        private static readonly ushort[] PortableChassis = { 8, 9, 10, 11, 14, 30, 31, 32 };

        public SmbInfo()
        {
            // BiosDate keeps only the first eight characters of ReleaseDate, the date digits, and
            // rewrites them with dashes; a value shorter than eight characters, a missing one
            // included, makes Substring throw.
            var bios = First("Win32_BIOS");
            BiosVersion = Convert.ToString(bios["SMBIOSBIOSVersion"]);
            // CIM datetime: yyyymmddHHMMSS.mmmmmmsUUU
            BiosDate = DateTime.ParseExact(Convert.ToString(bios["ReleaseDate"]).Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Each part is formatted as it is, so major 1 and minor 24 give "1.24", and two
            // missing parts give ".".
            EcVersion = $"{bios["EmbeddedControllerMajorVersion"]}.{bios["EmbeddedControllerMinorVersion"]}";
            EvritraSerialNumber = Convert.ToString(bios["SerialNumber"]);

            var system = First("Win32_ComputerSystem");
            Manufacturer = Convert.ToString(system["Manufacturer"]);
            Mtm = Convert.ToString(system["Model"]);
            // The machine type is the first four characters of the model, so "ABCD1234" gives
            // "ABCD"; a model of four characters or fewer is kept whole.
            Mt = Mtm.Length > 4 ? Mtm.Substring(0, 4) : Mtm;
            Family = Convert.ToString(system["SystemFamily"]);
            Sku = Convert.ToString(system["SystemSKUNumber"]);
            // OEM strings are "Name:value" entries.
            var oemStrings = system["OEMStringArray"] as string[] ?? new string[0];
            // A missing OEM string array leaves both values empty.
            SmbBrand = OemString(oemStrings, "TypeMenu");
            SmbBrandExtension = OemString(oemStrings, "ODMName");

            // "ThinkPad E14 Gen 2": brand ThinkPad, "E series".
            var words = Family.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Brand is the enum member whose name equals the family's first word, ignoring case;
            // an empty family or no match gives the enum's zero value.
            Brand = Enum.GetValues(typeof(Brand)).Cast<Brand>()
                .FirstOrDefault(brand => words.Length > 0 && brand.ToString().Equals(words[0], StringComparison.OrdinalIgnoreCase));
            // The sub-brand is the second word's first character when that is a letter, so "K14"
            // gives "K series" and "2in1" gives an empty string.
            SubBrand = words.Length > 1 && char.IsLetter(words[1][0]) ? $"{words[1][0]} series" : string.Empty;

            EvritraDeviceId = Convert.ToString(First("Win32_ComputerSystemProduct")["UUID"]);

            // Any listed portable code among the enclosure's codes makes it Notebook, for example
            // a list holding 9; an empty or missing list gives Desktop.
            var chassisTypes = First("Win32_SystemEnclosure")["ChassisTypes"] as ushort[] ?? new ushort[0];
            EvritraEnclosureType = chassisTypes.Any(PortableChassis.Contains) ? EvritraEnclosureType.Notebook : EvritraEnclosureType.Desktop;
        }

        public string BiosVersion { get; }

        public string BiosDate { get; }

        public string EcVersion { get; }

        public string SmbBrand { get; }

        public string SmbBrandExtension { get; }

        public string EvritraSerialNumber { get; }

        public string Family { get; }

        public EvritraEnclosureType EvritraEnclosureType { get; }

        public Brand Brand { get; }

        public string SubBrand { get; }

        public string Manufacturer { get; }

        public string Sku { get; }

        public string Mtm { get; }

        public string Mt { get; }

        public string EvritraDeviceId { get; }

        private static ManagementBaseObject First(string wmiClass)
        {
            using var searcher = new ManagementObjectSearcher($"SELECT * FROM {wmiClass}");
            using var results = searcher.Get();
            return results.Cast<ManagementBaseObject>().First();
        }

        private static string OemString(string[] oemStrings, string name)
        {
            // Each entry is split at its first colon only, so "Name: a:b" yields "a:b". Names are
            // trimmed and compared ignoring case, the first match wins, and no match gives an
            // empty string.
            return oemStrings.Select(entry => entry.Split(new[] { ':' }, 2))
                .Where(pair => pair.Length == 2 && pair[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair[1].Trim())
                .FirstOrDefault() ?? string.Empty;
        }
    }
}
