using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Police.Utility.Tests
{
    // Runs the built program as a user's solnoVio app does, on a fresh LOCALAPPDATA folder that the Windows stand-in acts on.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// PackageId splits this at the last underscore: Name "solnovio.Start365", PublisherId
        /// "3jfz5e5zwcf9t".
        /// </summary>
        private const string _start365 = "solnovio.Start365_3jfz5e5zwcf9t";
        private readonly string _localAppData = Directory.CreateTempSubdirectory("police-").FullName;

        public void Dispose()
        {
            Directory.Delete(_localAppData, true);
        }

        [Fact]
        public void ClearStart365ClosesStart365AndClearsOnlyItsData()
        {
            Install(_start365, true);
            Install("Other.App_1234567890abc", true);

            var (output, _) = Run("/ClearStart365");

            Assert.Contains("Clearing Start365 Data...", output);
            Assert.Contains("Launched police:", output);
            Assert.Contains("Done. Press any key to close.", output);
            Assert.False(IsRunning(_start365));
            Assert.False(HasData(_start365));
            Assert.True(IsRunning("Other.App_1234567890abc"));
            Assert.True(HasData("Other.App_1234567890abc"));
        }

        [Fact]
        public void ClearStart365ReportsStart365NotInstalledAndFinishes()
        {
            // Nothing is installed and LOCALAPPDATA is empty. The test requires only the failure
            // message and that the run still reaches its last line.
            var (output, _) = Run("/ClearStart365");

            Assert.Contains("Unable to clear data for Start365.", output);
            Assert.Contains("Done. Press any key to close.", output);
        }

        [Fact]
        public void ClearAllAppsExceptRmsClearsEverySolnoVioAppButRmsAndTheSharedCache()
        {
            var cleared = new[] { _start365, "PrivaVia.Browser_8wekyb3d8bbwe", "CrashDiagram_abcdefghijklm" };
            var kept = new[] { "solnoVio.RMS_3jfz5e5zwcf9t", "Other.App_1234567890abc" };
            Install(cleared[0], true);
            Install(cleared[1], true);
            // CrashDiagram has data but no running marker, so the clearing must also cover an app
            // that is not running.
            Install(cleared[2], false);
            Install(kept[0], true);
            Install(kept[1], true);
            // Both folders sit under the publisher ID parsed from the solnoVio family names, where
            // GetPublisherCacheFolder resolves, and the final assertion expects both to be
            // emptied.
            var cacheFolders = new[] { "solnoVioRoot", "Other" }.Select(x => Path.Combine(_localAppData, "Publishers", "3jfz5e5zwcf9t", x)).ToList();
            // A nested folder with a file checks that clearing reaches below the top level.
            Directory.CreateDirectory(Path.Combine(cacheFolders[0], "Nested"));
            File.WriteAllText(Path.Combine(cacheFolders[0], "Nested", "cached.txt"), "cached");
            Directory.CreateDirectory(cacheFolders[1]);
            File.WriteAllText(Path.Combine(cacheFolders[1], "cached.txt"), "cached");

            var (output, _) = Run("/ClearAllAppsExceptRms");

            Assert.Contains("Clearing solnoVio Shared Cache...", output);
            Assert.Contains("Launched police:", output);
            Assert.All(cleared, x => Assert.False(IsRunning(x) || HasData(x), x));
            Assert.All(kept, x => Assert.True(IsRunning(x) && HasData(x), x));
            // The cache folders must still exist but be empty; EnumerateFileSystemEntries would
            // throw if a folder had been deleted.
            Assert.All(cacheFolders, x => Assert.Empty(Directory.EnumerateFileSystemEntries(x)));
        }

        [Fact]
        public void UnknownOptionIsReportedAndTouchesNothing()
        {
            Install(_start365, true);

            var (output, _) = Run("/ClearEverything");

            Assert.Contains("Invalid clear option provided: /ClearEverything", output);
            Assert.True(IsRunning(_start365));
            Assert.True(HasData(_start365));
        }

        [Fact]
        public void MigrateToNewCertStartsTheMigratorAndExits()
        {
            // No package is needed. This is the only test that checks the exit code, and it must
            // be 0.
            var (output, exitCode) = Run("/MigrateToNewCert");

            Assert.Contains("solnoVioAppMigrator started", output);
            Assert.Equal(0, exitCode);
        }

        private void Install(string packageFamilyName, bool running)
        {
            // The LocalState folder and its file give HasData something to find before clearing.
            var localState = Directory.CreateDirectory(Path.Combine(_localAppData, "Packages", packageFamilyName, "LocalState"));
            File.WriteAllText(Path.Combine(localState.FullName, "settings.json"), "{}");
            if (running)
            {
                Directory.CreateDirectory(Path.Combine(_localAppData, "Running"));
                File.WriteAllText(Path.Combine(_localAppData, "Running", packageFamilyName), "");
            }
        }

        private bool IsRunning(string packageFamilyName)
        {
            return File.Exists(Path.Combine(_localAppData, "Running", packageFamilyName));
        }

        private bool HasData(string packageFamilyName)
        {
            // Counts entries rather than checking that the folder exists, because ClearAsync
            // empties the package folder but keeps it.
            return Directory.EnumerateFileSystemEntries(Path.Combine(_localAppData, "Packages", packageFamilyName)).Any();
        }

        // Standard input is redirected, so the program's last Console.ReadKey throws once it has printed "Done. Press any key to close.".
        private (string output, int exitCode) Run(string option)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Runs the program's assembly from the test's output folder through dotnet, passing
            // one option as its only argument.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Police.Utility.dll"));
            startInfo.ArgumentList.Add(option);
            // This changes only the child's environment, not the test process.
            startInfo.Environment["LOCALAPPDATA"] = _localAppData;

            using var process = Process.Start(startInfo);
            // Standard error is read in the background and thrown away, so a full error pipe
            // cannot stall the child while standard output is being read.
            _ = process.StandardError.ReadToEndAsync();
            // ReadToEnd returns once the child closes its output, which normally happens when it
            // exits.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, process.ExitCode);
        }
    }
}
