// Stands in for WMI (System.Management), which Mono does not implement, answering from the JSON
// repository file named by WMI_REPOSITORY.
namespace System.Management
{
    /// <summary>
    /// An object path: Namespace:Class.Key="value"[,Key2="value"], the namespace part optional.
    /// </summary>
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            this.Path = path;
        }

        public string Path { get; }

        public override string ToString() => this.Path;
    }
}
