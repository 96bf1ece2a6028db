// Stands in for Windows' WinRT API of namespace Windows.Management.Deployment on machines without Windows:
// the installed packages are the full names listed, one a line, in the file named by APPX_PACKAGES.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        /// <summary>
        /// Packages of the user; an empty SID means the current user. All listed packages count
        /// as installed for every user.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            return ReadPackages(null);
        }

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            return ReadPackages(packageFamilyName);
        }

        public IEnumerable<Package> FindPackages(string packageFamilyName)
        {
            return ReadPackages(packageFamilyName);
        }

        // Reads the list on every call; a null family name takes every package.
        private static List<Package> ReadPackages(string packageFamilyName)
        {
            var packages = new List<Package>();
            string path = Environment.GetEnvironmentVariable("APPX_PACKAGES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return packages;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                string fullName = line.Trim();
                if (fullName.Length == 0)
                {
                    continue;
                }

                // Name_Version_Arch_ResourceId_PublisherId
                string[] parts = fullName.Split('_');
                string familyName = parts[0] + "_" + parts[4];
                if (packageFamilyName != null && !string.Equals(familyName, packageFamilyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string[] numbers = parts[1].Split('.');
                var version = new PackageVersion
                {
                    Major = ushort.Parse(numbers[0]),
                    Minor = ushort.Parse(numbers[1]),
                    Build = ushort.Parse(numbers[2]),
                    Revision = ushort.Parse(numbers[3]),
                };
                packages.Add(new Package(new PackageId(parts[0], fullName, familyName, version)));
            }

            return packages;
        }
    }
}
