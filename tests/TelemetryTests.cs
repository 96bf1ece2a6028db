/*
 * Launches the service executable under mono as a class fixture, sends telemetry and messaging
 * requests through the client libraries, and reads back the journal file the service writes.
 * VantageServiceHost owns the process and the journal: its constructor blocks until the process
 * prints its first line, and Dispose kills it and deletes the journal. Each test puts a fresh GUID
 * into its event name, message id or app name, so it can pick its own entry out of a journal that
 * other tests share. Other classes check what happens with no service, or test validation alone.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Messaging;
using Evritra.VantageService.Utilities.Messaging;
using Evritra.VantageService.Utilities.TelemetryClient;
using Newtonsoft.Json.Linq;
using TelemetrylibAddinbridge;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the service stand-in (stubs/VantageService) on its pipe with a temporary journal.
    /// </summary>
    public sealed class VantageServiceHost : IDisposable
    {
        private readonly Process _process;

        /// <summary>
        /// The output folder of a project built beside the tests: tests/bin/&lt;configuration&gt;/net48 gives
        /// &lt;project folder&gt;/bin/&lt;configuration&gt;/net48. CodeBase is the built assembly's place; Location
        /// may be a shadow copy.
        /// </summary>
        internal static string BuiltOutput(params string[] projectFolder)
        {
            // CodeBase is a file URI, and LocalPath turns it into a path. From
            // /r/tests/bin/Debug/net48 the configuration is "Debug" and the repository root /r
            // lies four levels up. For ("stubs", "VantageService") the result is
            // /r/stubs/VantageService/bin/Debug/net48.
            var testDir = Path.GetDirectoryName(new Uri(typeof(VantageServiceHost).Assembly.CodeBase).LocalPath);
            var configuration = Path.GetFileName(Path.GetDirectoryName(testDir));
            var repoRoot = Path.Combine(testDir, "..", "..", "..", "..");
            return Path.GetFullPath(Path.Combine(repoRoot, Path.Combine(projectFolder), "bin", configuration, "net48"));
        }

        public VantageServiceHost()
        {
            var exe = Path.Combine(BuiltOutput("stubs", "VantageService"), "VantageService.exe");
            // A GUID in the file name keeps each host's journal separate.
            JournalPath = Path.Combine(Path.GetTempPath(), $"vantage-journal-{Guid.NewGuid():N}.jsonl");

            // The executable receives the journal path as its argument. Output is redirected so
            // the readiness line can be observed, and redirection requires UseShellExecute to be
            // false.
            _process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", $"\"{exe}\" \"{JournalPath}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // Its first line is written once the pipe is open; end of output (null) means it exited.
            string firstLine = null;
            var started = new ManualResetEventSlim(false);
            _process.OutputDataReceived += (s, e) =>
            {
                // Only the first event is captured. firstLine is assigned before Set, so the
                // waiting thread sees the value.
                if (!started.IsSet)
                {
                    firstLine = e.Data;
                    started.Set();
                }
            };
            _process.Start();
            _process.BeginOutputReadLine();
            // On a timeout or an immediate exit, the process is disposed before throwing, so it is
            // not left running.
            if (!started.Wait(TimeSpan.FromSeconds(30)) || firstLine == null)
            {
                Dispose();
                throw new InvalidOperationException($"{exe} did not start");
            }
        }

        public string JournalPath { get; }

        /// <summary>
        /// Each journal line holds one JSON request. A missing file means nothing has arrived yet,
        /// so an empty array is returned.
        /// </summary>
        public Request[] JournalRequests() =>
            File.Exists(JournalPath) ? File.ReadAllLines(JournalPath).Select(Request.FromJson).ToArray() : new Request[0];

        public void Dispose()
        {
            // Kill only works on a running process. WaitForExit ensures the process has ended
            // before the journal is deleted.
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            _process.Dispose();
            File.Delete(JournalPath);
        }
    }

    [Collection("Process state")]
    public class TelemetryServiceTests : IClassFixture<VantageServiceHost>
    {
        private const string UserSid = "S-1-5-21-1004336348-1177238915-682003330-1001";
        private readonly VantageServiceHost _service;

        public TelemetryServiceTests(VantageServiceHost service)
        {
            _service = service;
        }

        /// <summary>
        /// The subclass exists only to reach the protected LogPrioritizedEvent.
        /// </summary>
        private sealed class PrioritizingLogger : TelemetryLogger
        {
            public PrioritizingLogger() : base("TestApp", "1.2.3", "TEST_APP_KEY")
            {
            }

            public Task<bool> LogPrioritized(string eventName, object eData, string userSid) =>
                LogPrioritizedEvent(eventName, eData, userSid);
        }

        [Theory]
        [InlineData(false, TelemetryContract.LogEvent)]
        [InlineData(true, TelemetryContract.LogPrioritizedEvent)]
        public async Task LoggedEventReachesTheServiceJournal(bool prioritized, string command)
        {
            var eventName = $"KbdHotkeyPress{Guid.NewGuid():N}";
            var logger = new PrioritizingLogger();
            var data = new { Action = "click", Count = 3 };

            var sent = prioritized ? logger.LogPrioritized(eventName, data, UserSid) : logger.LogEvent(eventName, data, UserSid);

            Assert.True(await sent);
            // Single requires exactly one journal line to carry this test's event name.
            var request = _service.JournalRequests().Single(r => r.Payload.Contains(eventName));
            Assert.Equal((TelemetryContract.Contract, command), (request.Contract, request.Command));
            var logged = LogEventRequest.FromJson(request.Payload);
            Assert.Equal(("TEST_APP_KEY", "TestApp", "1.2.3", eventName, UserSid),
                (logged.AppKey, logged.AppName, logged.AppVersion, logged.EventName, logged.SID));
            // EData holds the data object serialized as JSON, so its fields are read back by name.
            var eData = JObject.Parse(logged.EData);
            Assert.Equal(("click", 3), ((string)eData["Action"], (int)eData["Count"]));
            // The timestamp carries a UTC offset. A five-minute window allows for clock skew and
            // slow runs.
            var eventDate = DateTimeOffset.ParseExact(logged.EventDate, "yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            Assert.True(Math.Abs((DateTimeOffset.Now - eventDate).TotalMinutes) < 5);
        }

        [Fact]
        public async Task ActivateUploadingIsAccepted()
        {
            Assert.True(await new TelemetryLogger("TestApp", "1.2.3", "TEST_APP_KEY").ActivateUploading());
            Assert.Contains(_service.JournalRequests(),
                r => r.Contract == TelemetryContract.Contract && r.Command == TelemetryContract.ActivateUploading);
        }

        [Fact]
        public void MetricCollectionSendsNothingWithoutTheUserSid()
        {
            // Mono does not implement WindowsIdentity.User, so the logger's SID lookup throws before
            // anything is sent and MetricCollection reports false on both channels.
            Assert.Throws<NotImplementedException>(() => new TelemetryLogger("TestApp", "1.2.3", "TEST_APP_KEY").GetLogUserId());
            Assert.False(MetricCollection.SendTelemetryDataAsVantage("Fn+F4", "12", "ok"));
            Assert.False(MetricCollection.SendTelemetryDataAsAddin("Fn+F4", "12", "ok"));
            // Beyond returning false, neither channel may have left a journaled request containing
            // this name.
            Assert.DoesNotContain(_service.JournalRequests(), r => r.Payload.Contains("EvritraHotkeysAppDriver"));
        }

        [Fact]
        public void QueueMessageQueuesTheMessage()
        {
            var id = $"HPD_AUTO_LOCK_{Guid.NewGuid():N}";

            // The substitution is expected back as the single Resources entry of the queued
            // message.
            var result = MessagingHelper.QueueMessage(id, new[] { new Substitution { Key = "name", Value = "HPD" } }, "E046963F.Companion_k1h2ywk1493x8");

            Assert.Equal(Result.Success, result.Result);
            var request = _service.JournalRequests().Single(r => r.Payload.Contains(id));
            Assert.Equal((MessagingContract.Contract, MessagingContract.QueueMessageCommand), (request.Contract, request.Command));
            // Unlike the JSON telemetry payloads, the messaging payload is XML.
            var queued = MessageQueueRequest.FromXml(request.Payload);
            Assert.Equal((id, "E046963F.Companion_k1h2ywk1493x8"), (queued.Id, queued.AssociatedApp));
            Assert.Equal(("name", "HPD"), (queued.Resources.Single().Key, queued.Resources.Single().Value));
        }

        [Fact]
        public void QueueMessageWithoutIdFails()
        {
            var app = $"App{Guid.NewGuid():N}";

            // An empty id fails before anything is sent; the random app name proves that nothing
            // reached the journal.
            Assert.Equal(Result.Failed, MessagingHelper.QueueMessage("", null, app).Result);
            Assert.DoesNotContain(_service.JournalRequests(), r => r.Payload.Contains(app));
        }
    }

    [Collection("Process state")]
    public class TelemetryWithoutServiceTests
    {
        [Fact]
        public async Task CallsFailQuicklyWhenNoServiceAnswers()
        {
            // This class has no service fixture. The watch checks that both calls give up within
            // ten seconds instead of waiting on the pipe.
            var watch = Stopwatch.StartNew();

            Assert.False(await new TelemetryLogger("TestApp", "1.2.3", "TEST_APP_KEY").LogEvent("NoService", null, "S-1-5-21-1"));
            Assert.Equal(Result.Failed, MessagingHelper.QueueMessage("HPD_AUTO_LOCK", null, "App").Result);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"took {watch.Elapsed}");
        }
    }

    public class TelemetryRequestTests
    {
        [Fact]
        public void LoggerRejectsConfigurationWithoutAppKey()
        {
            // An empty app key (or name, version) never reaches the service: construction throws.
            Assert.Throws<Exception>(() => new TelemetryLogger(new Configuration { AppName = "TestApp", AppVersion = "1.2.3" }));
        }

        [Theory]
        [InlineData("KEY", "S-1-5-21-1", "", ErrorCode.InvalidFormatWarn, "unknown")]
        [InlineData("", "S-1-5-21-1", "", ErrorCode.InvalidFormatError, "")]
        [InlineData("KEY", null, "", ErrorCode.InvalidFormatError, "")]
        [InlineData("KEY", "S-1-5-21-1", "TestApp", ErrorCode.Success, "TestApp")]
        public void ValidateFormatGradesTheRequest(string appKey, string sid, string appName, ErrorCode expected, string expectedAppName)
        {
            // Only AppName varies in how it is graded. When it is empty but the key and SID are
            // present, the result is a warning and AppName becomes "unknown"; a missing key or SID
            // is an error and leaves AppName untouched.
            var request = new LogEventRequest { AppKey = appKey, SID = sid, AppName = appName, AppVersion = "1.2.3", EventName = "E" };

            Assert.Equal(expected, request.ValidateFormat());
            Assert.Equal(expectedAppName, request.AppName);
        }
    }
}
