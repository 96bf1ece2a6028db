/*
 * Reads the processor name and architecture from WMI once, at construction, and keeps them as
 * read-only strings.
 */
using System.Linq;
using System.Management;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// The first Win32_Processor instance; the constructor throws when WMI has none.
    /// </summary>
    public class ProcessorInfo : IProcessor
    {
        public ProcessorInfo()
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, Architecture FROM Win32_Processor");
            using var processors = searcher.Get();
            // First throws InvalidOperationException when the query returns no instance.
            var processor = processors.Cast<ManagementBaseObject>().First();
            Name = processor["Name"] as string;
            // The unbox needs the value to be a boxed ushort; codes other than the four mapped
            // ones come out as their decimal text, so 6 gives "6".
            ProcessorArchitecture = (ushort)processor["Architecture"] switch
            {
                0 => "x86",
                5 => "ARM",
                9 => "x64",
                12 => "ARM64",
                var other => other.ToString()
            };
        }

        public string Name { get; }

        public string ProcessorArchitecture { get; }
    }
}
