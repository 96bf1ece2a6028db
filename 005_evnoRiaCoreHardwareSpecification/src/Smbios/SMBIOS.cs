namespace evnoRia.Core.Hardware.Specification.Smbios
{
    /// <summary>
    /// The SMBIOS object shared by every caller through DmiHelper.
    /// </summary>
    public sealed class SMBIOS
    {
        private SMBIOS()
        {
        }

        public static SMBIOS Instance { get; } = new SMBIOS();
    }
}
