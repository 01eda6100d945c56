// Stands in for the Windows Runtime (Windows.ApplicationModel): a package is a folder Packages/<PackageFamilyName> under LOCALAPPDATA.
using System;
using System.IO;

namespace Windows.ApplicationModel
{
    public class Package
    {
        public Package(string familyName)
        {
            Id = new PackageId(familyName);
        }

        public PackageId Id { get; }

        /// <summary>
        /// Gives the name parsed from the family name, whereas in Windows DisplayName is the
        /// display name from the package manifest.
        /// </summary>
        public string DisplayName => Id.Name;
    }

    public class PackageId
    {
        public PackageId(string familyName)
        {
            var separator = familyName.LastIndexOf('_');
            FamilyName = familyName;
            Name = familyName.Substring(0, separator);
            PublisherId = familyName.Substring(separator + 1);
        }

        public string FamilyName { get; }

        public string Name { get; }

        public string PublisherId { get; }
    }

    public class AppInfo
    {
        public AppInfo(string packageFamilyName)
        {
            PackageFamilyName = packageFamilyName;
        }

        public string PackageFamilyName { get; }
    }

    static class LocalAppData
    {
        public static string Combine(params string[] parts)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), Path.Combine(parts));
        }
    }
}
