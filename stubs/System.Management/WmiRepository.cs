// Stands in for WMI (System.Management), which Mono does not implement, answering from the JSON
// repository file named by WMI_REPOSITORY.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// The JSON file named by WMI_REPOSITORY: { "namespace": { "Class": [ { instance }, ... ] } },
    /// read afresh on every lookup.
    /// </summary>
    internal static class WmiRepository
    {
        internal const string DefaultNamespace = @"root\cimv2";

        /// <summary>
        /// The instances of a class; none when the file, the namespace or the class is missing.
        /// </summary>
        internal static IEnumerable<ManagementObject> Instances(string scope, string className)
        {
            string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return Enumerable.Empty<ManagementObject>();
            }

            string wanted = NormalizeNamespace(scope);
            JObject classes = JObject.Parse(File.ReadAllText(file)).Properties()
                .FirstOrDefault(ns => string.Equals(NormalizeNamespace(ns.Name), wanted, StringComparison.OrdinalIgnoreCase))
                ?.Value as JObject;
            var instances = classes?.GetValue(className, StringComparison.OrdinalIgnoreCase) as JArray;
            return instances?.Cast<JObject>().Select(instance => new ManagementObject(instance)).ToList()
                ?? Enumerable.Empty<ManagementObject>();
        }

        /// <summary>
        /// True when every named property's invariant text equals its value, ignoring case.
        /// </summary>
        internal static bool Matches(ManagementBaseObject instance, IEnumerable<(string Name, string Value)> conditions) =>
            conditions.All(condition => instance.TryGetValue(condition.Name, out object value)
                && value != null
                && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), condition.Value, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The Name = 'value' pairs that a WQL WHERE or an object path matched, in the match's name group and
        /// its "value" group, with the backslash escapes of the values undone.
        /// </summary>
        internal static List<(string Name, string Value)> Conditions(Match match, string nameGroup) =>
            match.Groups[nameGroup].Captures.Cast<Capture>()
                .Zip(match.Groups["value"].Captures.Cast<Capture>(), (name, value) => (name.Value, Regex.Replace(value.Value, @"\\(.)", "$1")))
                .ToList();

        /// <summary>
        /// "\\server\root/cimv2", "\root\cimv2" and "root\cimv2" all name root\cimv2; null is root\cimv2.
        /// </summary>
        private static string NormalizeNamespace(string path)
        {
            string ns = (path ?? DefaultNamespace).Replace('/', '\\');
            return Regex.Replace(ns, @"^(\\\\[^\\]*\\|\\)", string.Empty);
        }
    }
}
