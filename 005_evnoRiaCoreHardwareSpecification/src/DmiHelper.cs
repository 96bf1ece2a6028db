/*
 * Gives internal DMI code a static route to SMBIOS.Instance.
 */
using evnoRia.Core.Hardware.Specification.Smbios;

namespace evnoRia.Core.Hardware.Specification.Dmi
{
    internal static class DmiHelper
    {
        #region properties

        /// <summary>
        /// Reads Instance again on every access rather than caching it.
        /// </summary>
        public static SMBIOS Smbios => SMBIOS.Instance;

        #endregion
    }
}
