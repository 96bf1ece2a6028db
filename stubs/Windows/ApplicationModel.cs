// Stands in for Windows' WinRT API of namespace Windows.ApplicationModel on machines without Windows:
// an installed app package and its identity.

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        internal PackageId(string name, string fullName, string familyName, PackageVersion version)
        {
            this.Name = name;
            this.FullName = fullName;
            this.FamilyName = familyName;
            this.Version = version;
        }

        public string Name { get; }

        public string FullName { get; }

        public string FamilyName { get; }

        public PackageVersion Version { get; }
    }

    public sealed class Package
    {
        internal Package(PackageId id)
        {
            this.Id = id;
        }

        public PackageId Id { get; }
    }
}
