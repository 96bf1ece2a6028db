/*
 * Creates the device information providers once, in the static constructor that runs on the first
 * use of any Device member, and hands the same instances to every caller. The registry helper is
 * built first because the Windows and tag readers take it.
 */
using System;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;
using Evritra.VantageService.Utilities.DeviceInformation.Tag;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// The device information providers, created once on first use and shared.
    /// A provider that cannot be read is null; Tag is always there.
    /// </summary>
    public static class Device
    {
        static Device()
        {
            Registry = new RegistryHelper();
            Os = Read(() => new WindowsInfo(Registry));
            Smbios = Read(() => new SmbInfo());
            Processor = Read(() => new ProcessorInfo());
            // Tag is not wrapped in Read, so if its constructor throws, the static constructor
            // fails and every later use of Device throws TypeInitializationException.
            Tag = new DeviceTagAgent(Registry);
        }

        public static IRegistryQuery Registry { get; }

        public static IWindowsInfo Os { get; }

        public static ISmbInfo Smbios { get; }

        public static IProcessor Processor { get; }

        public static IDeviceTagAgent Tag { get; }

        private static T Read<T>(Func<T> create) where T : class
        {
            try
            {
                return create();
            }
            catch (Exception e)
            {
                // Only the type name and the exception message are logged, not the stack.
                LogUtil.Logger.Warn($"Cannot read {typeof(T).Name}: {e.Message}");
                return null;
            }
        }
    }
}
