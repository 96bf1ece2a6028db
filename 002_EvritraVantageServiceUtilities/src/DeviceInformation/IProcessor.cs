namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// The device's processor.
    /// </summary>
    public interface IProcessor
    {
        /// <summary>
        /// Gets the processor's description.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the architecture: x86, ARM, x64 or ARM64.
        /// </summary>
        string ProcessorArchitecture { get; }
    }
}
