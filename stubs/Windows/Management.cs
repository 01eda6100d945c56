// Stands in for the Windows Runtime (Windows.Management.*): the user's packages are the folders under LOCALAPPDATA/Packages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel;
using Windows.Storage;

namespace Windows.Management.Deployment
{
    [Flags]
    public enum PackageTypes
    {
        Main = 1,
        Framework = 2,
        Resource = 4,
        Bundle = 8,
        Optional = 32
    }

    public class PackageManager
    {
        public IEnumerable<Package> FindPackagesForUserWithPackageTypes(string userSecurityId, PackageTypes packageTypes)
        {
            // Ignores both the user security ID and the package types and returns every folder
            // under Packages, where Windows filters by user and by type.
            return Directory.GetDirectories(LocalAppData.Combine("Packages")).Select(x => new Package(Path.GetFileName(x))).ToList();
        }
    }
}

namespace Windows.Management.Core
{
    public static class ApplicationDataManager
    {
        public static ApplicationData CreateForPackageFamily(string packageFamilyName)
        {
            return new ApplicationData(new PackageId(packageFamilyName));
        }
    }
}
