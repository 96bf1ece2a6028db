// Stands in for WMI (System.Management), which Mono does not implement, answering from the JSON
// repository file named by WMI_REPOSITORY.
namespace System.Management
{
    /// <summary>
    /// A query text, run by ManagementObjectSearcher.
    /// </summary>
    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            this.QueryString = query;
        }

        public string QueryString { get; }
    }

    /// <summary>
    /// A query in WQL, the only language the stand-in understands.
    /// </summary>
    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery(string query)
            : base(query)
        {
        }
    }
}
