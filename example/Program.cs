/*
 * Console demo that calls each referenced library once and prints the outcome. It reads an enum
 * member's description attribute through reflection, checks that DmiHelper.Smbios hands back one
 * shared instance, evaluates a JsonLogic rule against the default filter data, and sends one
 * telemetry record.
 */
using System;
using System.Reflection;
using evnoRia.Core.ComponentModel;
using evnoRia.Core.ComponentModel.Enums;
using evnoRia.Core.Hardware.Specification.Dmi;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json.Linq;
using TelemetrylibAddinbridge;

namespace Example
{
    /// <summary>
    /// Runs one job of each library and prints what comes back.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var field = typeof(MacProgram).GetField(nameof(MacProgram.IoReg));
            // GetCustomAttribute gives null when the member has no such attribute, which would
            // throw here.
            Console.WriteLine("001 MacProgram.IoReg description: " + field.GetCustomAttribute<EnumDescriptionAttribute>().Description);
            Console.WriteLine("005 DmiHelper.Smbios is shared: " + ReferenceEquals(DmiHelper.Smbios, DmiHelper.Smbios));

            // The rule is true only when the data's Os equals "Windows" and its OsBitness is "32"
            // or "64".
            var rule = JToken.Parse(@"{""and"": [{""=="": [{""var"": ""Os""}, ""Windows""]}, {""in"": [{""var"": ""OsBitness""}, [""32"", ""64""]]}]}");
            var result = new LogicProcessor().Evaluate(rule, new DefaultFilterDataDict());
            Console.WriteLine($"002 rule {rule.ToString(Newtonsoft.Json.Formatting.None)} over DefaultFilterDataDict: {result}");

            Console.WriteLine("003 MetricCollection.SendTelemetryDataAsVantage: " + MetricCollection.SendTelemetryDataAsVantage("Example", "1", "ok"));
        }
    }
}
