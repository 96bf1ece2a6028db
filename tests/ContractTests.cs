/*
 * Checks how the contract types serialize and tests two helpers. Every contract must survive a
 * JSON round trip through SerializationReflect, and an XML one where the type has an XML form.
 * Request.Id must keep its contract and command while taking a new suffix. JsonUtil.Prettify must
 * expand only object payloads and leave other text alone.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.LocalConfig;
using Evritra.VantageService.Utilities.Contract.Messaging;
using Evritra.VantageService.Utilities.Contract.Setup;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.TelemetryClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ContractTests
    {
        /// <summary>
        /// Each contract read back from its JSON, and from its XML where the type has an XML form, gives the same JSON.
        /// LocalSettings holds a Dictionary, which XmlSerializer cannot take: JSON only. Response's XML leaves out its
        /// performance data.
        /// </summary>
        [Fact]
        public void ContractsRoundTripThroughJsonAndXml()
        {
            // The flag says whether the type is also round-tripped through XML. Values such as "v
            // & <w>" and the CR-LF message check that escaping and line breaks survive.
            var contracts = new (object Value, bool Xml)[]
            {
                (new Request { Contract = EventContract.Contract, Command = EventContract.FireEventCommand, Payload = "<Event a=\"1\"/>", TargetAddin = "Addin", ClientId = "pc", CallerPid = 42 }, true),
                (new Response { Type = ResponseType.Progress, ErrorCode = 2, ErrorDesc = "busy", Payload = "{}", Performance = new Dictionary<string, string> { ["ms"] = "12" } }, false),
                (new MessageQueueRequest { Id = "HPD_AUTO_LOCK", AssociatedApp = "HPD", RequestingComponent = "toast", FileLocation = @"C:\m.xml", Resources = new[] { new Substitution { Key = "k", Value = "v & <w>" } } }, true),
                (new MessageRequestResult { Result = Result.Failed, Description = "queue full" }, true),
                (new LocalSetting { Key = "k", Value = "v", Component = "c", UserName = "u" }, true),
                (new LocalSettings { AllSettings = new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" } }, false),
                (new SetupResult { LastException = new ExceptionReport { ExceptionType = "IOException", ExceptionMessage = "line1\r\nline2", ExceptionStack = "at X" } }, true),
                (new ProgressReport { StepName = "copy", Percentage = 55 }, true),
                (new FullEventSubscrition { EventSubscriptions = new[] { new EventSubscription(), new EventSubscription() } }, true),
                (new LogEventRequest { AppKey = "KEY", AppName = "App", AppVersion = "1.0", EventName = "E", EData = "{\"a\":1}", EventDate = "2024-01-01", SID = "S-1-5-21-1" }, true),
            };

            foreach (var (value, xml) in contracts)
            {
                var type = value.GetType();
                var json = SerializationReflect.ToJson(value, type);
                // Results are compared as JSON text, so the types need no Equals of their own, but
                // the serializer must write properties in a fixed order.
                Assert.Equal(json, SerializationReflect.ToJson(SerializationReflect.FromJson(json, type), type));
                if (xml)
                {
                    Assert.Equal(json, SerializationReflect.ToJson(SerializationReflect.FromXml(SerializationReflect.ToXml(value, type), type), type));
                }
            }

            // Response is checked field by field instead: once with a Progress type, and once with
            // the default type and a plain-text payload.
            var response = Response.FromXml(((Response)contracts[1].Value).ToXml());
            Assert.Equal((ResponseType.Progress, 2, "busy", "{}"), (response.Type, response.ErrorCode, response.ErrorDesc, response.Payload));
            response = Response.FromXml(new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = "done" }.ToXml());
            Assert.Equal((0, "Succeed", "done"), (response.ErrorCode, response.ErrorDesc, response.Payload));
        }

        [Fact]
        public void RequestIdKeepsContractAndCommandAndTakesOnlyThePartAfterTheHash()
        {
            var request = new Request { Contract = EventContract.Contract, Command = EventContract.FireEventCommand };
            // A new Request's id is the contract, a hyphen, the command, a hash and 32 lowercase
            // hex digits.
            Assert.Matches(@"^Evritra\.Vantage\.EventHub-FireEvent#[0-9a-f]{32}$", request.Id);

            // Only the text after the hash is taken, so "Other-Command#abc123" gives the request's
            // own prefix followed by "#abc123".
            request.Id = "Other-Command#abc123";
            Assert.Equal("Evritra.Vantage.EventHub-FireEvent#abc123", request.Id);
            // Each of these values leaves the id unchanged: null, text with no hash, a hash with
            // no hyphen before it, and an empty part after the hash.
            foreach (var ignored in new[] { null, "abc123", "Other#xyz", "Other-Command#" })
            {
                request.Id = ignored;
                Assert.Equal("Evritra.Vantage.EventHub-FireEvent#abc123", request.Id);
            }
        }

        [Fact]
        public void PrettifyIndentsAndNestsOnlyAnObjectPayload()
        {
            // The payload is a JSON object in string form, which Prettify nests as a real object,
            // so Percentage reads as the number 5.
            var request = new Request { Contract = "A", Command = "B", Payload = new ProgressReport { StepName = "copy", Percentage = 5 }.ToJson() };
            var pretty = JsonUtil.Prettify(request.ToJson());
            Assert.Contains("\n", pretty);
            Assert.Equal(5, (int)JObject.Parse(pretty)["payload"]["Percentage"]);

            // XML and JSON array payloads stay plain strings.
            foreach (var payload in new[] { "<xml/>", "[1]" })
            {
                request.Payload = payload;
                Assert.Equal(payload, (string)JObject.Parse(JsonUtil.Prettify(request.ToJson()))["payload"]);
            }

            // Input that is not a JSON object comes back unchanged, even text that is not JSON,
            // rather than throwing.
            Assert.Equal("[1, 2]", JsonUtil.Prettify("[1, 2]"));
            Assert.Equal("not json", JsonUtil.Prettify("not json"));
        }
    }
}
