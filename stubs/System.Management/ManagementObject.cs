// Stands in for WMI (System.Management), which Mono does not implement, answering from the JSON
// repository file named by WMI_REPOSITORY.
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// A WMI instance, either returned by a query or loaded by its object path.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        // Namespace:Class.Key="value"[,Key2="value"]; a key value escapes \" and \\.
        private static readonly Regex ObjectPath = new (
            @"^(?:(?<ns>[^:""]*):)?(?<class>\w+)\.(?<key>\w+)=""(?<value>(?:\\.|[^""\\])*)""" +
            @"(?:,(?<key>\w+)=""(?<value>(?:\\.|[^""\\])*)"")*$");

        internal ManagementObject(JObject instance)
            : base(instance)
        {
        }

        /// <summary>
        /// Loads the instance of the path's class whose keys all equal the path's values.
        /// </summary>
        public ManagementObject(ManagementPath path)
            : base(null)
        {
            Match match = ObjectPath.Match(path.Path);
            if (!match.Success)
            {
                throw new ManagementException($"Invalid object path '{path.Path}'");
            }

            var keys = WmiRepository.Conditions(match, "key");
            string scope = match.Groups["ns"].Success ? match.Groups["ns"].Value : null;
            this.Instance = WmiRepository.Instances(scope, match.Groups["class"].Value)
                .FirstOrDefault(instance => WmiRepository.Matches(instance, keys))?.Instance
                ?? throw new ManagementException($"Not found: {path.Path}");
        }
    }
}
