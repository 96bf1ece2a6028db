/*
 * Unit tests for the utility helpers: RSA block encryption, waiting on a WinRT action, string
 * extensions, per-string lock objects, run-once disposal, and the error paths that Windows-only
 * APIs take on Mono running as root. ProcessStateUtilityTests touches global state, namely the
 * Trace listeners and the identity-derived config folders, so it sits in the "Process state"
 * collection.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.CryptographyUtil;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.InternetSettingHelper;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.StringUtil;
using Evritra.VantageService.Utilities.WinRTHelper;
using Evritra.VantageService.Utilities.WinService;
using Windows.Foundation;
using Xunit;

namespace Tests
{
    public class UtilityTests
    {
        [Fact]
        public void RsaHelperRoundTripsAPayloadLongerThanOneBlock()
        {
            using var rsa = new RSACryptoServiceProvider(1024);
            // Two-byte characters land on block edges; the blocks are joined before decoding.
            var payload = string.Concat(Enumerable.Repeat("Grüße, Vantage! ", 30));
            var cipher = RsaHelper.Encrypt(payload, rsa.ToXmlString(false), 1024);

            // A 1024-bit key gives 128-byte blocks, each holding at most 117 payload bytes.
            // "Grüße, Vantage! " is 18 UTF-8 bytes, so 30 copies make 540 bytes; (540 + 116) / 117
            // = 5 blocks, or 640 bytes.
            Assert.Equal((Encoding.UTF8.GetByteCount(payload) + 116) / 117 * 128, Convert.FromBase64String(cipher).Length);
            Assert.Equal(payload, RsaHelper.Decrypt(cipher, rsa.ToXmlString(true), 1024));
            Assert.Equal("short", RsaHelper.Decrypt(RsaHelper.Encrypt("short", rsa.ToXmlString(false), 1024), rsa.ToXmlString(true), 1024));
            // A null key gives an empty string rather than an exception.
            Assert.Equal(string.Empty, RsaHelper.Encrypt(payload, null, 1024));
        }

        /// <summary>
        /// An action that has not finished: GetResults throws, as WinRT's does, until it completes.
        /// </summary>
        private class UnfinishedAction : IAsyncAction
        {
            public AsyncActionCompletedHandler Completed { get; set; }

            public void GetResults() => throw new InvalidOperationException("not finished");
        }

        [Fact]
        public void WaitSurfacesAnUnfinishedActionAndToleratesItsLateCompletion()
        {
            var action = new UnfinishedAction();

            // Waiting on an action that never completes surfaces GetResults' exception to the
            // caller.
            Assert.Throws<InvalidOperationException>(() => action.Wait(10));
            // Firing Completed after Wait has given up must not throw. It also only works because
            // Wait assigned a handler; a null Completed would throw here.
            action.Completed(action, AsyncStatus.Completed);
        }

        [Fact]
        public void StringExtensionsCleanAndCheckText()
        {
            // Sanitize keeps letters, digits, spaces and . @ - _ +, and drops / : < > ;.
            Assert.Equal("abc.txt @x-y_z+1", "a/b:c.txt <@x-y_z+1>;".Sanitize());
            Assert.Equal("abc", " a\tb\r\n c ".RemoveAllWhiteSpace());
            Assert.Null(((string)null).Sanitize());
            Assert.Null(((string)null).RemoveAllWhiteSpace());
            Assert.True("<a><b/></a>".IsXmlString());
            Assert.False("<a>".IsXmlString());
            Assert.False(((string)null).IsXmlString());
            Assert.True("Hello".Contains("ELL", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void StringLockerGivesOneObjectPerString()
        {
            var key = Guid.NewGuid().ToString("N");
            // new string builds a distinct instance with equal contents, so the lock objects must
            // be keyed by value, not by reference.
            Assert.Same(StringLocker.GetLockObject(key), StringLocker.GetLockObject(new string(key.ToCharArray())));
            Assert.NotSame(StringLocker.GetLockObject(key), StringLocker.GetLockObject(key + "x"));
        }

        [Fact]
        public void DisposeActionRunsOnce()
        {
            var runs = 0;
            // The second Dispose must be a no-op, and a null action must be tolerated.
            var action = new DisposeAction(() => runs++);
            action.Dispose();
            action.Dispose();
            Assert.Equal(1, runs);
            new DisposeAction(null).Dispose();
        }

        /// <summary>
        /// As root on Mono the identity counts as SYSTEM, so ImpersonateHelper goes on to wtsapi32, which is absent;
        /// the user's SID is unknown, so HKEY_CURRENT_USER cannot be resolved.
        /// </summary>
        [Fact]
        public void WindowsOnlyCodeTakesItsOwnErrorPaths()
        {
            using (var impersonation = new ImpersonateHelper())
            {
                Assert.False(impersonation.SuccefullyImpersonated);
            }

            TLSHelper.ForceEnableTLS1_2();
            var registry = new RegistryHelper();
            const string key = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            Assert.False(registry.WriteValue(key, "SecureProtocols", 0xA0, false, RegistryValueType.DWord));
            Assert.Null(registry.QueryValue(key, "SecureProtocols"));
            Assert.Null(registry.QueryAll(key));
            Assert.Null(registry.QuerySubKeys(key));

            // CancelEventHandle opens a named wait handle taken from the request. With a random
            // command no such handle exists, so it throws.
            Assert.Throws<WaitHandleCannotBeOpenedException>(() => new Request { Contract = "A", Command = Guid.NewGuid().ToString("N") }.CancelEventHandle);

            // DllNotFoundException or EntryPointNotFoundException, both TypeLoadExceptions.
            Assert.ThrowsAny<TypeLoadException>(() => ProcessHelper.GetProcessFullPath(1));
            Assert.ThrowsAny<TypeLoadException>(() => ProcessHelper.GetProcessFullPath2(1));
            Assert.ThrowsAny<TypeLoadException>(() => ProcessHelper.GetParentProcessId(1));

            // ServiceBase internals that Mono's ServiceBase lacks are skipped.
            ((IDisposable)Activator.CreateInstance(typeof(ExtendedServiceBase), true)).Dispose();
        }
    }

    [Collection("Process state")]
    public class ProcessStateUtilityTests
    {
        private sealed class Lines : TraceListener
        {
            /// <summary>
            /// The queue is concurrent because Trace output may arrive from other threads while the
            /// test reads it.
            /// </summary>
            public readonly ConcurrentQueue<string> All = new();

            /// <summary>
            /// Write is ignored; the test relies on Logger emitting whole lines through WriteLine.
            /// </summary>
            public override void Write(string message)
            {
            }

            public override void WriteLine(string message) => All.Enqueue(message);
        }

        [Fact]
        public void LoggerWritesThroughTraceFromInfoUp()
        {
            var id = Guid.NewGuid().ToString("N");
            var lines = new Lines();
            Trace.Listeners.Add(lines);
            try
            {
                Logger.Trace("t" + id);
                Logger.Debug("d" + id);
                Logger.Info("i" + id);
                Logger.Warn("w" + id);
                Logger.Error("e" + id);
                // Info() returns a delegate for an enabled level and null for a disabled one, as
                // Debug() shows, so ?.Invoke skips disabled levels.
                Logger.Info()?.Invoke("a" + id);
                Assert.Null(Logger.Debug());
            }
            finally
            {
                // Removing the listener in finally keeps it from outliving this test.
                Trace.Listeners.Remove(lines);
            }

            var mine = lines.All.Where(line => line.Contains(id)).ToArray();
            // The first 24 characters are the timestamp "yyyy-MM-dd HH:mm:ss.fff" plus a space.
            // Trace and Debug lines must be absent.
            Assert.Equal(new[] { "[Info] i", "[Warn] w", "[Error] e", "[Info] a" }.Select(text => text + id), mine.Select(line => line.Substring(24)));
            Assert.All(mine, line => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[", line));
        }

        /// <summary>
        /// As root on Mono WindowsIdentity reports both SYSTEM and administrator, so the machine-wide folder is chosen;
        /// the process has no package identity, so the configuration root is not redirected.
        /// </summary>
        [Fact]
        public void ConfigFoldersAreMachineWideForSystemAndAdministrator()
        {
            Assert.True(ImpersonateHelper.IsSystem());
            Assert.True(ImpersonateHelper.IsAdministrator());
            // The root is joined with backslashes even on Mono, and the config properties must
            // match that text exactly.
            var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evritra\Vantage\";
            Assert.Equal(root, VantageConfigUtil.ConfigurationRoot);
            Assert.Equal(root, VantageConfigUtil.ServiceConfigRoot);
            Assert.Equal(root + "AddinData", VantageConfigUtil.AddinConfigRoot);
            Assert.Equal(root + "Addins", VantageConfigUtil.AddinRootFolder);
        }
    }
}
