/*
 * Runs the built HPDToast.exe under mono and checks what each argument does. It checks which toast
 * XML the program prints and under which app id, and whether it makes and then deletes a temporary
 * shortcut. With the service host running, it also checks which messages the program queues on the
 * messaging contract. HPDToastProcess gives each test a fresh working directory, points
 * APPX_PACKAGES at a package list written there, and deletes the directory in Dispose. Output
 * waits within a limit and kills a process that overruns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using Evritra.VantageService.Utilities.Contract.Messaging;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built HPDToast.exe under mono in a temporary working directory, as it runs here:
    /// without MONO_IOMAP, so Mono and the native shortcut helper name the same file.
    /// </summary>
    public abstract class HPDToastProcess : IDisposable
    {
        /// <summary>
        /// The expected app ids keep only the name and publisher id of these full names, e.g.
        /// E046963F.EvritraCompanion_k1h2ywk1493x8.
        /// </summary>
        protected const string ConsumerPackage = "E046963F.EvritraCompanion_1.2.3.0_x64__k1h2ywk1493x8";
        protected const string EnterprisePackage = "E046963F.EvritraSettingsforEnterprise_1.0.0.0_x64__k1h2ywk1493x8";

        /// <summary>
        /// AssertToast also loads the program's resources and expects its logo from this directory.
        /// </summary>
        protected static readonly string ExeDir = VantageServiceHost.BuiltOutput("004_HPDMessage", "src", "HPDToast");

        /// <summary>
        /// A new GUID-named directory for each instance, and xUnit makes an instance per test, so
        /// tests never share files.
        /// </summary>
        protected readonly string WorkDir = Path.Combine(Path.GetTempPath(), $"hpdtoast-{Guid.NewGuid():N}");

        protected Process Start(string arg, params string[] packages)
        {
            Directory.CreateDirectory(WorkDir);
            var packageList = Path.Combine(WorkDir, "packages.txt");
            // With no packages the list file is empty, which the tests use as the no-app-installed
            // case.
            File.WriteAllLines(packageList, packages);
            // The exe path is quoted so that a directory containing spaces stays one argument.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(ExeDir, "HPDToast.exe")}\" {arg}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = WorkDir
            };
            start.EnvironmentVariables.Remove("MONO_IOMAP");
            start.EnvironmentVariables["APPX_PACKAGES"] = packageList;
            // The caller owns and disposes the process. Standard output is redirected so that
            // Output can read it.
            return Process.Start(start);
        }

        /// <summary>
        /// What the process printed, once it has ended by itself within the limit.
        /// </summary>
        protected static string Output(Process process, TimeSpan limit)
        {
            // Reading starts before the wait, so a process that fills the output pipe cannot stall
            // and run into the limit.
            var output = process.StandardOutput.ReadToEndAsync();
            var exited = process.WaitForExit((int)limit.TotalMilliseconds);
            if (!exited)
            {
                // Killing on overrun keeps the process from outliving the test before the
                // assertion below fails it.
                process.Kill();
            }
            Assert.True(exited, $"HPDToast still running after {limit}");
            // Result completes once the process has ended and its output is closed.
            return output.Result;
        }

        public void Dispose()
        {
            // Recursive, so it also removes whatever the program left in the directory.
            Directory.Delete(WorkDir, true);
        }
    }

    public class HPDToastTests : HPDToastProcess
    {
        [Theory]
        [InlineData("")]
        [InlineData("HPD_AIRPLANEMODE")]
        public void AirplaneModeNoticeIsShownUnderATemporaryDummyShortcut(string arg)
        {
            // The user's Start menu Programs folder, which Mono leaves empty, so the shortcut lies in the working directory.
            var shortcut = Path.Combine(WorkDir, "Evritra Vantage.lnk");
            // Collects the .lnk files seen while polling.
            var seen = new List<string>();

            using var process = Start(arg);
            // The shortcut is there from before the 5 s pause until just after the toast is shown.
            for (var i = 0; i < 300 && seen.Count == 0 && !process.WaitForExit(100); i++)
            {
                // Polls every 100 ms for at most 300 rounds. It stops at the first sighting or
                // when the process exits.
                seen.AddRange(Directory.GetFiles(WorkDir, "*.lnk", SearchOption.AllDirectories));
            }
            // 60 s leaves room for the 5 s pause and the rest of the run.
            var output = Output(process, TimeSpan.FromSeconds(60));

            // Exactly one shortcut was seen, with this name and in this place.
            Assert.Equal(new[] { shortcut }, seen);
            // Deleted only when the helper finds the dummy app id in it.
            Assert.Empty(Directory.GetFiles(WorkDir, "*.lnk", SearchOption.AllDirectories));
            // The empty argument gives the same notice as HPD_AIRPLANEMODE.
            AssertToast(output, "EvritraVantage.Dummy", "UserPresenceMessage");
        }

        [Fact]
        public void CameraShutterNoticeUsesTheConsumerAppWithoutShortcut()
        {
            using var process = Start("HPD_CAMERA_SHUTTER_CLOSED", ConsumerPackage);

            // The app id comes from the installed consumer package, so no dummy shortcut is
            // needed.
            AssertToast(Output(process, TimeSpan.FromSeconds(60)), "E046963F.EvritraCompanion_k1h2ywk1493x8!App", "CameraShutterClosedMessage");
            // No shortcut was made.
            Assert.Equal(new[] { "packages.txt" }, Directory.GetFileSystemEntries(WorkDir).Select(Path.GetFileName));
        }

        private static void AssertToast(string output, string appId, string messageName)
        {
            // Expected texts come from the exe's own resources, so the test follows any change of
            // wording.
            var resources = new ResourceManager("HPDToast.Properties.Resources", Assembly.LoadFrom(Path.Combine(ExeDir, "HPDToast.exe")));
            // Splits into at most two parts: the header line, then the rest, which is the toast
            // XML.
            var lines = output.Split(new[] { '\n' }, 2);

            Assert.Equal($"Toast for {appId}:", lines[0]);
            var toast = XDocument.Parse(lines[1]);
            // Exactly two text elements, title first and message second.
            Assert.Equal(new[] { resources.GetString("UserPresenceTitle"), resources.GetString(messageName) },
                toast.Descendants("text").Select(t => t.Value));
            // The logo path is joined with a backslash, not the platform separator.
            Assert.Equal(ExeDir + "\\HPDToastLogo.png", toast.Descendants("image").Single().Attribute("src").Value);
            Assert.True(File.Exists(Path.Combine(ExeDir, "HPDToastLogo.png")));
        }
    }

    /// <summary>
    /// Shares the "Process state" collection because the service host and its journal are shared
    /// across tests.
    /// </summary>
    [Collection("Process state")]
    public class HPDToastServiceTests : HPDToastProcess, IClassFixture<VantageServiceHost>
    {
        /// <summary>
        /// Message ids queued per app. When both packages are installed, the enterprise message is
        /// queued.
        /// </summary>
        private const string ConsumerMessage = "FC3D39B3-60A7-67DB-60AC-FC1A325C0208";
        private const string ConsumerApp = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string EnterpriseMessage = "1C1D2E2C-8364-DA4E-A4B6-00BDECAD6345";
        private const string EnterpriseApp = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        private readonly VantageServiceHost _service;

        public HPDToastServiceTests(VantageServiceHost service)
        {
            _service = service;
        }

        private (string Output, MessageQueueRequest[] Queued) RunWithService(string arg, TimeSpan limit, params string[] packages)
        {
            // Journal entries already present are skipped, so only requests made during this run
            // are compared.
            var before = _service.JournalRequests().Length;
            using var process = Start(arg, packages);
            var output = Output(process, limit);
            // Only requests on the messaging contract are kept and parsed from their XML payload.
            return (output, _service.JournalRequests().Skip(before)
                .Where(r => r.Contract == MessagingContract.Contract).Select(r => MessageQueueRequest.FromXml(r.Payload)).ToArray());
        }

        [Theory]
        [InlineData(EnterpriseMessage, EnterpriseApp, EnterprisePackage)]
        [InlineData(EnterpriseMessage, EnterpriseApp, ConsumerPackage, EnterprisePackage)]
        [InlineData(ConsumerMessage, ConsumerApp, ConsumerPackage)]
        [InlineData(null, null)]
        public void AutoLockQueuesTheMessageOfTheInstalledApp(string message, string app, params string[] packages)
        {
            var (output, queued) = RunWithService("HPD_AUTOLOCK", TimeSpan.FromSeconds(30), packages);

            // Auto-lock prints no toast. It queues at most one message, and none when no package
            // is installed.
            Assert.Empty(output);
            Assert.Equal(message == null ? new (string, string)[0] : new[] { (message, app) }, queued.Select(q => (q.Id, q.AssociatedApp)));
        }

        [Theory]
        [InlineData("HPD_SCREEN_OFF")]
        [InlineData("hpd_autolock")]
        public void OtherArgumentsEndAtOnceWithoutNotice(string arg)
        {
            // Every path that shows a toast first pauses 5 s.
            var (output, queued) = RunWithService(arg, TimeSpan.FromSeconds(5), ConsumerPackage, EnterprisePackage);

            // hpd_autolock queues nothing, so the argument is matched with case.
            Assert.Empty(output);
            Assert.Empty(queued);
        }
    }
}
