// Stands in for WMI (System.Management), which Mono does not implement, answering from the JSON
// repository file named by WMI_REPOSITORY.
namespace System.Management
{
    /// <summary>
    /// A WMI namespace, such as \\.\root\cimv2 or ROOT\Microsoft\Windows\Storage.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            this.Path = path;
        }

        internal string Path { get; }

        /// <summary>
        /// The repository is a local file, so there is nothing to connect to.
        /// </summary>
        public void Connect()
        {
        }
    }
}
