/*
 * Tests the JsonLogic evaluator first against a fixed data tree, then against live device data,
 * tags, WMI queries, installed app versions and subscription XML. In JsonLogicTests every rule is
 * parsed with JToken.Parse and run by a fresh LogicProcessor over the static Data dictionary, so
 * nothing is shared between cases. DeviceRuleTests writes tag values and an app list file through
 * DeviceFixture, and its Dispose restores both after every test. It sits in the "Process state"
 * collection, so it never runs in parallel with the other tests that touch that state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class JsonLogicTests
    {
        /// <summary>
        /// The key "b.c" contains a dot, so the cases can show that the var path "a.b.c" still
        /// reaches it. "n" is an int, which makes comparisons against JSON numbers cross types.
        /// </summary>
        private static readonly Dictionary<string, object> Data = new()
        {
            ["a"] = new Dictionary<string, object> { ["b.c"] = "dotted", ["n"] = 2 },
            ["list"] = new object[] { "x", "y" },
        };

        [Theory]
        [InlineData("{'var': 'a.b.c'}", "dotted")]
        [InlineData("{'var': ['a.missing', 'fallback']}", "fallback")]
        [InlineData("{'var': 'list.1'}", "y")]
        [InlineData("{'and': [true, 'x', 0]}", 0.0)]
        [InlineData("{'or': [0, '', 'x']}", "x")]
        [InlineData("{'!': ['']}", true)]
        [InlineData("{'!!': [{'var': 'list'}]}", true)]
        [InlineData("{'if': [false, 'a', {'==': [1, 1]}, 'b', 'c']}", "b")]
        [InlineData("{'if': [false, 'a', 'c']}", "c")]
        [InlineData("{'in': ['y', {'var': 'list'}]}", true)]
        [InlineData("{'in': ['b.c', {'var': 'a'}]}", true)]
        [InlineData("{'in': ['Pro', 'Windows 11 Pro']}", true)]
        [InlineData("{'==': ['WINDOWS', 'windows']}", true)]
        [InlineData("{'===': ['WINDOWS', 'windows']}", false)]
        [InlineData("{'!=': [{'var': 'a.n'}, 2]}", false)]
        [InlineData("{'!==': [1, '1']}", true)]
        [InlineData("{'>': ['1.10', '1.9']}", true)]
        [InlineData("{'<': ['b', 'C']}", true)]
        [InlineData("{'<=': [1, {'var': 'a.n'}, 3]}", true)]
        [InlineData("{'>': [true, false]}", true)]
        [InlineData("{'<': [1, 'a']}", false)]
        [InlineData("{'>=': [null, null]}", false)]
        [InlineData("{'nope': [1]}", null)]
        public void RulesEvaluate(string rule, object expected)
        {
            Assert.Equal(expected, new LogicProcessor().Evaluate(JToken.Parse(rule), Data));
        }
    }

    [Collection("Process state")]
    public class DeviceRuleTests : IClassFixture<DeviceFixture>, System.IDisposable
    {
        public void Dispose()
        {
            // Empties the app list and deletes the written service values, so the next test in the
            // collection starts from a clean state.
            File.WriteAllText(DeviceFixture.AppxFile, string.Empty);
            DeviceFixture.DeleteServiceValues();
        }

        /// <summary>
        /// Every device rule runs over both the object-based and the dictionary-based filter data,
        /// so the two shapes must give the same answers.
        /// </summary>
        private static IEnumerable<object> FilterData() => new object[] { new DefaultFilterData(), new DefaultFilterDataDict() };

        [Fact]
        public void RulesReadDeviceDataTagsAndWmi()
        {
            DeviceFixture.Write(DeviceFixture.TagsKey, "Pilot", "yes");
            foreach (var data in FilterData())
            {
                // The cast requires each rule to return a bool; a null or any other type would
                // throw here instead of failing the assertion.
                bool Rule(string rule) => (bool)new LogicProcessor().Evaluate(JToken.Parse(rule), data);
                Assert.True(Rule("{'==': [{'var': 'Os'}, 'Windows']}"));
                Assert.True(Rule("{'in': ['Pilot', {'var': 'DeviceTags'}]}"));
                Assert.True(Rule("{'==': [{'var': 'DeviceTags.Pilot'}, 'yes']}"));
                Assert.True(Rule("{'==': [{'pnpDevice': ['Win32_PnPSignedDriver', 'SYSTEM|DriverVersion']}, '11.7.0.1027']}"));
                Assert.True(Rule("{'in': ['Test CPU', {'wmiProperty': ['Name', 'Win32_Processor']}]}"));
            }
        }

        [Theory]
        [InlineData("1.10.2.0", true)]
        [InlineData("1.9.0.0", false)]
        public void AppVersionRuleComparesVersions(string installed, bool expected)
        {
            File.WriteAllText(DeviceFixture.AppxFile, $"Evritra.Vantage_{installed}_x64__k1h2ywk1493x8\n");
            var rule = JToken.Parse("{'>=': [{'appVersion': 'Evritra.Vantage_k1h2ywk1493x8'}, '1.10']}");
            Assert.All(FilterData(), data => Assert.Equal(expected, new LogicProcessor().Evaluate(rule, data)));
        }

        [Fact]
        public void SubscriptionReadsServiceAndAddins()
        {
            var subscription = VantageSubscription.FromXml(
                "<VantageSubscription><Service /><Addins><Addin><Version>1.2</Version></Addin><Addin><Version>3.4</Version></Addin></Addins></VantageSubscription>");
            Assert.NotNull(subscription.Service);
            Assert.Equal(new[] { "1.2", "3.4" }, subscription.Addins.Select(addin => addin.Version));
            // A subscription with no Addins element gives an empty collection, not null.
            Assert.Empty(VantageSubscription.FromXml("<VantageSubscription />").Addins);
        }
    }
}
