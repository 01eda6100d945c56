// Stands in for the Windows Runtime (Windows.System): a running app is a file LOCALAPPDATA/Running/<PackageFamilyName>,
// and nothing can be launched here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace Windows.System
{
    public class AppDiagnosticInfo
    {
        private readonly string _runningFile;

        private AppDiagnosticInfo(string runningFile)
        {
            _runningFile = runningFile;
            AppInfo = new AppInfo(Path.GetFileName(runningFile));
        }

        public AppInfo AppInfo { get; }

        public static Task<IList<AppDiagnosticInfo>> RequestInfoAsync()
        {
            var runningFolder = LocalAppData.Combine("Running");
            var runningFiles = Directory.Exists(runningFolder) ? Directory.GetFiles(runningFolder) : new string[0];
            return Task.FromResult<IList<AppDiagnosticInfo>>(runningFiles.Select(x => new AppDiagnosticInfo(x)).ToList());
        }

        public IList<AppResourceGroupInfo> GetResourceGroups()
        {
            return new List<AppResourceGroupInfo> { new AppResourceGroupInfo(_runningFile) };
        }
    }

    public class AppResourceGroupInfo
    {
        private readonly string _runningFile;

        public AppResourceGroupInfo(string runningFile)
        {
            _runningFile = runningFile;
        }

        public Task StartTerminateAsync()
        {
            File.Delete(_runningFile);
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            // Only prints the URI and always reports success; Windows starts the app registered
            // for the URI's scheme and returns whether that launch worked.
            Console.WriteLine($"Launched {uri}");
            return Task.FromResult(true);
        }
    }
}
