// Stands in for WMI (System.Management), which Mono does not implement, answering from the JSON
// repository file named by WMI_REPOSITORY.
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL query: SELECT * | prop[, prop...] FROM Class [WHERE Prop = 'value' [AND ...]].
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        // The selected properties are not kept: whole instances come back.
        private static readonly Regex Wql = new (
            @"^\s*SELECT\s+(?:\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)" +
            @"(?:\s+WHERE\s+(?<prop>\w+)\s*=\s*'(?<value>(?:\\.|[^'\\])*)'" +
            @"(?:\s+AND\s+(?<prop>\w+)\s*=\s*'(?<value>(?:\\.|[^'\\])*)')*)?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _scope;
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
            : this((string)null, queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this._scope = scope;
            this._query = queryString;
        }

        /// <summary>
        /// A null scope means the default namespace, root\cimv2.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
            : this(scope?.Path, query.QueryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            Match match = Wql.Match(this._query);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            var conditions = WmiRepository.Conditions(match, "prop");
            return new ManagementObjectCollection(WmiRepository.Instances(this._scope, match.Groups["class"].Value)
                .Where(instance => WmiRepository.Matches(instance, conditions))
                .Cast<ManagementBaseObject>()
                .ToList());
        }

        public void Dispose()
        {
        }
    }
}
