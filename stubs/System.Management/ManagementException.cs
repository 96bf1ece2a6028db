// Stands in for WMI (System.Management), which Mono does not implement, answering from the JSON
// repository file named by WMI_REPOSITORY.
namespace System.Management
{
    /// <summary>
    /// Thrown for a query, object path or property that WMI cannot answer.
    /// </summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
