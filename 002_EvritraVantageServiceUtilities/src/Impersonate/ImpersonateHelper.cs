/*
 * Lets code running as LocalSystem act as the user signed in at the console. The constructor takes
 * that session's token and impersonates it on the current thread, and Dispose returns the thread
 * to its prior identity, so the helper belongs in a using block. IsSystem and IsAdministrator are
 * separate checks of the current identity that return false on any error.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.Impersonate
{
    /// <summary>
    /// When the process runs as LocalSystem, impersonates the user of the active console session
    /// until disposed. Any failure leaves SuccefullyImpersonated false and does not throw.
    /// </summary>
    public sealed class ImpersonateHelper : IDisposable
    {
        /// <summary>
        /// The value WTSGetActiveConsoleSessionId returns when no session is attached to the
        /// console.
        /// </summary>
        private const uint NoConsoleSession = 0xFFFFFFFF;

        private WindowsImpersonationContext _context;

        public ImpersonateHelper()
        {
            try
            {
                // WTSQueryUserToken succeeds only for a LocalSystem caller, so other callers skip
                // it and keep their own identity.
                if (!IsSystem())
                {
                    return;
                }

                var sessionId = WTSGetActiveConsoleSessionId();
                if (sessionId == NoConsoleSession || !WTSQueryUserToken(sessionId, out var userToken))
                {
                    return;
                }

                try
                {
                    // WindowsIdentity keeps its own duplicate of the token, so the raw handle can
                    // be closed right after impersonating.
                    using var identity = new WindowsIdentity(userToken);
                    _context = identity.Impersonate();
                    SuccefullyImpersonated = true;
                }
                finally
                {
                    CloseHandle(userToken);
                }
            }
            catch (Exception e)
            {
                // When Debug() gives null, the null-conditional call skips its argument, so no
                // message text is built.
                Logger.Debug()?.Invoke($"Impersonation failed: {e.Message}");
            }
        }

        public bool SuccefullyImpersonated { get; }

        public static bool IsSystem()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return identity.IsSystem;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsAdministrator()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose do nothing.
            _context?.Undo();
            _context?.Dispose();
            _context = null;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
