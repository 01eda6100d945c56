// Stands in for the Windows Runtime (Windows.Storage): a package's data is its folder under LOCALAPPDATA/Packages,
// its publisher's cache folders are under LOCALAPPDATA/Publishers/<PublisherId>.
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace Windows.Storage
{
    public class ApplicationData
    {
        private readonly PackageId _packageId;

        public ApplicationData(PackageId packageId)
        {
            _packageId = packageId;
        }

        public Task ClearAsync()
        {
            var packageFolder = new DirectoryInfo(LocalAppData.Combine("Packages", _packageId.FamilyName));
            if (!packageFolder.Exists)
            {
                throw new DirectoryNotFoundException($"Package {_packageId.FamilyName} is not installed.");
            }

            // Deletes everything in the package folder, synchronously, whereas Windows clears only
            // the app's local, roaming and temporary data and does so asynchronously.
            foreach (var entry in packageFolder.GetFileSystemInfos())
            {
                if (entry is DirectoryInfo directory)
                {
                    directory.Delete(true);
                }
                else
                {
                    entry.Delete();
                }
            }

            return Task.CompletedTask;
        }

        public StorageFolder GetPublisherCacheFolder(string folderName)
        {
            return new StorageFolder(Directory.CreateDirectory(LocalAppData.Combine("Publishers", _packageId.PublisherId, folderName)).FullName);
        }
    }

    public class StorageFolder
    {
        public StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
