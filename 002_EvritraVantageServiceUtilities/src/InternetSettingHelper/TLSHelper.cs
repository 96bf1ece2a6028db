/*
 * Makes sure flag bit 0x800 is set in the current user's SecureProtocols value under Internet
 * Settings, while an ImpersonateHelper scope is open; that scope is disposed when the method
 * returns, and any exception is logged and swallowed.
 */
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using System;

namespace Evritra.VantageService.Utilities.InternetSettingHelper
{
    public class TLSHelper
    {
        public static void ForceEnableTLS1_2()
        {
            try
            {
                using var impersonate = new ImpersonateHelper();
                var registryHelper = new RegistryHelper();
                var root = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";
                var key = "SecureProtocols";
                // A missing or non-integer value aborts without writing, so the value is never
                // created here.
                if (!int.TryParse(registryHelper.QueryValue(root, key, false), out int secureProtocols))
                {
                    return;
                }

                // OR keeps the existing bits: 0xA0 becomes 0x8A0, and a value that already holds
                // 0x800 is written back unchanged.
                secureProtocols |= 0x800;
                registryHelper.WriteValue(root, key, secureProtocols, false, RegistryValueType.DWord);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info()?.Invoke("Exception while ForceEnableTLS1_2. Msg: "  + ex.Message);
            }
        }
    }
}
