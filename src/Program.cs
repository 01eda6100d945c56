/*
 * Command-line maintenance tool that reads one switch from the first argument. Depending on the
 * switch, it either stops the running packaged apps of one publisher and wipes their app data, or
 * it hands off to a separate migrator executable. Main first builds a dependency-injection
 * container for logging and Application Insights telemetry, then branches on the switch. Each
 * clearing branch polls AppDiagnosticInfo to terminate resource groups before calling
 * ApplicationDataManager.ClearAsync, so data is cleared only after the apps are asked to stop.
 * Failures on single items are tracked and logged without stopping the run. Apart from the
 * no-argument and migrator paths, every path ends by flushing telemetry, relaunching via a URI and
 * waiting for a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Management.Core;
using Windows.Management.Deployment;
using Windows.System;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Police.Utility
{
    class Program
    {
        /// <summary>
        /// Publisher ID used twice: to select packages for clearing, and to pick the package whose
        /// publisher cache locates the shared cache root.
        /// </summary>
        private const string _solnoVioPublisher = "3jfz5e5zwcf9t";
        /// <summary>
        /// Connection string handed to the Application Insights worker-service setup; every
        /// TrackException call below sends through the client built from it.
        /// </summary>
        private const string _appInsightsConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=https://southcentralus-3.in.applicationinsights.azure.com/;LiveEndpoint=https://southcentralus.livediagnostics.monitor.azure.com/";

        static async Task Main(string[] args)
        {
            var services = new ServiceCollection();
            // The Trace minimum lets every message reach the providers. The two filters then
            // narrow it per provider: the console shows Information and above, while Application
            // Insights receives everything.
            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.SetMinimumLevel(LogLevel.Trace);
                loggingBuilder.AddFilter<Microsoft.Extensions.Logging.ApplicationInsights.ApplicationInsightsLoggerProvider>("*", LogLevel.Trace);
                loggingBuilder.AddFilter<SimpleConsoleLoggerProvider>("*", LogLevel.Information);
                loggingBuilder.AddProvider(new SimpleConsoleLoggerProvider());
            });

            // Registers TelemetryClient in the container, which Main resolves after the provider
            // is built; Azure instance metadata collection is switched off.
            services.AddApplicationInsightsTelemetryWorkerService(options =>
            {
                options.ConnectionString = _appInsightsConnectionString;
                options.EnableAzureInstanceMetadataTelemetryModule = false;
            });

            var serviceProvider = services.BuildServiceProvider();

            var logger = serviceProvider.GetRequiredService<ILogger<Program>>();
            var telemetryClient = serviceProvider.GetRequiredService<TelemetryClient>();

            try
            {
                // Without a switch the tool waits for a key and returns at once, so the telemetry
                // flush and relaunch at the end are skipped.
                if (args.Length < 1)
                {
                    logger.LogError("No options provided. Press any key to exit.");
                    Console.ReadKey();
                    return;
                }

                var option = args[0];
                switch (option)
                {
                    case "/ClearStart365":
                        var start365PackageFamilyName = "solnovio.Start365_3jfz5e5zwcf9t";
                        var start365Killed = false;

                        logger.LogInformation("Making sure Start365 is closed...");
                        // Polls once per second with no attempt limit. The loop ends when no
                        // diagnostic entry matches the family, or when a matching entry reports no
                        // resource groups. StartTerminateAsync only requests termination, so each
                        // pass queries again to see whether it took effect.
                        while (!start365Killed)
                        {
                            var appDiagnostics = await AppDiagnosticInfo.RequestInfoAsync();
                            var start365Apps = appDiagnostics.Where(x => x.AppInfo.PackageFamilyName == start365PackageFamilyName);

                            if (!start365Apps.Any())
                                start365Killed = true;

                            foreach (var start365App in start365Apps)
                            {
                                var resourceGroups = start365App.GetResourceGroups().ToList();
                                if (!resourceGroups.Any())
                                    start365Killed = true;
                                foreach (var resourceGroup in resourceGroups)
                                {
                                    await resourceGroup.StartTerminateAsync();
                                }
                            }

                            await Task.Delay(1000);
                        }

                        logger.LogInformation("Clearing Start365 Data...");

                        // Runs only after the polling loop has ended, so the clear follows the
                        // termination requests. A failure is reported and the run continues to the
                        // shared ending.
                        try
                        {
                            var start365ApplicationData = ApplicationDataManager.CreateForPackageFamily(start365PackageFamilyName);
                            await start365ApplicationData.ClearAsync();
                        }
                        catch (Exception e)
                        {
                            telemetryClient.TrackException(e);
                            logger.LogError("Unable to clear data for Start365.");
                        }

                        break;

                    case "/ClearAllAppsExceptRms":
                        var packageManager = new PackageManager();
                        // Asks for every listed package type, so framework, resource, bundle and
                        // optional packages are filtered alongside main packages.
                        var packages = packageManager.FindPackagesForUserWithPackageTypes("", PackageTypes.Framework
                                                                                            | PackageTypes.Main
                                                                                            | PackageTypes.Resource
                                                                                            | PackageTypes.Bundle
                                                                                            | PackageTypes.Optional);
                        // A package is selected if any one test matches: either family-name prefix
                        // (case-insensitive), the exact package name, or the publisher ID
                        // constant.
                        var apps365Packages = packages.Where(x => x.Id.FamilyName.StartsWith("solnoVio.", StringComparison.OrdinalIgnoreCase)
                                                              || x.Id.FamilyName.StartsWith("PrivaVia.", StringComparison.OrdinalIgnoreCase)
                                                              || x.Id.Name.Equals("CrashDiagram", StringComparison.OrdinalIgnoreCase)
                                                              || x.Id.PublisherId.Equals(_solnoVioPublisher, StringComparison.OrdinalIgnoreCase)
                                                        ).ToList();
                        // Drops only the package whose Name equals the excluded value; that
                        // package is neither terminated nor cleared.
                        var otherApps365Packages = apps365Packages.Where(x => !x.Id.Name.Equals("solnoVio.RMS", StringComparison.OrdinalIgnoreCase)).ToList();
                        logger.LogInformation("Making sure all solnoVio apps are closed...");

                        var attempt = 0;
                        var apps = new List<(Package app, AppDiagnosticInfo processStatus)>();


                        // Up to 10 passes, one second apart. Join is an inner join on family name,
                        // so a package with two running diagnostic entries yields two tuples and a
                        // package not running yields none. For example, 3 selected packages with
                        // one of them running give 1 tuple.
                        while (attempt < 10)
                        {
                            var appDiagnostics = await AppDiagnosticInfo.RequestInfoAsync();
                            apps = otherApps365Packages.Join(
                                appDiagnostics,
                                    app => app.Id.FamilyName,
                                    processStatus => processStatus.AppInfo.PackageFamilyName,
                                    (app, processStatus) => (app, processStatus)
                            ).ToList();

                            // Leaves early once nothing selected is running; apps is then empty,
                            // so no warning follows.
                            if (!apps.Any())
                                break;

                            foreach (var runningApp in apps)
                            {
                                var resourceGroups = runningApp.processStatus.GetResourceGroups().ToList();
                                foreach (var resourceGroup in resourceGroups)
                                {
                                    await resourceGroup.StartTerminateAsync();
                                }
                            }
                            attempt++;
                            await Task.Delay(1000);
                        }

                        // After 10 passes, apps holds what the last pass saw before it sent one
                        // more round of termination requests, so the list may include apps that
                        // have since closed.
                        if (apps.Any())
                        {
                            logger.LogWarning("Unable to close some apps, data may not fully clear for the below apps:");
                            foreach (var app in apps)
                                logger.LogInformation($"- {app.app.DisplayName} ({app.app.Id.Name})");
                        }

                        logger.LogInformation("Clearing all solnoVio apps data (except RMS)...");

                        // Clears every selected package whether or not it was seen to close; each
                        // failure is logged and the loop moves on.
                        foreach (var app in otherApps365Packages)
                        {
                            try
                            {
                                var appData = ApplicationDataManager.CreateForPackageFamily(app.Id.FamilyName);
                                await appData.ClearAsync();
                            }
                            catch (Exception e)
                            {
                                telemetryClient.TrackException(e);
                                logger.LogError($"Unable to clear data for {app.DisplayName} ({app.Id.Name})");
                            }
                        }

                        // The first selected package with the publisher ID serves only to locate
                        // the publisher cache root; if none matches, the shared cache step is
                        // skipped.
                        var sharedCachePackage = otherApps365Packages.FirstOrDefault(x => x.Id.PublisherId.Equals(_solnoVioPublisher, StringComparison.OrdinalIgnoreCase));
                        if (sharedCachePackage != null)
                        {
                            logger.LogInformation("Clearing solnoVio Shared Cache...");

                            try
                            {
                                var appData = ApplicationDataManager.CreateForPackageFamily(sharedCachePackage.Id.FamilyName);
                                var appDataPath = appData.GetPublisherCacheFolder("solnoVioRoot").Path;
                                // The parent of the named publisher cache folder becomes the root.
                                // Each subdirectory of the root is treated as a publisher folder
                                // whose child folders and files are deleted. The publisher folders
                                // themselves, and any files lying directly in the root, stay in
                                // place.
                                var rootPath = Path.GetFullPath(Path.Combine(appDataPath, ".."));
                                var publishersDirectories = Directory.GetDirectories(rootPath);

                                foreach (var publisherDirectory in publishersDirectories)
                                {
                                    var appDirectories = Directory.GetDirectories(publisherDirectory);

                                    foreach (var appDirectory in appDirectories)
                                    {
                                        // Separate try blocks per folder and per file let one
                                        // locked item fail without stopping the rest; the outer
                                        // catch covers failures in resolving the root or listing
                                        // its directories.
                                        try
                                        {
                                            Directory.Delete(appDirectory, true);
                                        }
                                        catch (Exception e)
                                        {
                                            telemetryClient.TrackException(e);
                                            logger.LogError($"Unable to clear shared cache folder {appDirectory}.");
                                        }
                                    }

                                    var fileNames = Directory.GetFiles(publisherDirectory);

                                    foreach (var fileName in fileNames)
                                    {
                                        try
                                        {
                                            File.Delete(fileName);
                                        }
                                        catch (Exception e)
                                        {
                                            telemetryClient.TrackException(e);
                                            logger.LogError($"Unable to clear shared cache file {fileName}.");
                                        }
                                    }
                                }

                            }
                            catch (Exception e)
                            {
                                telemetryClient.TrackException(e);
                                logger.LogError("Unable to clear shared cache");
                            }
                        }

                        break;

                    case "/MigrateToNewCert":

                        try
                        {
                            // The migrator is looked up in this executable's base directory.
                            var migratorAppFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "solnoVioAppMigrator.exe");

                            if (File.Exists(migratorAppFilePath))
                            {
                                System.Diagnostics.Process.Start(migratorAppFilePath);
                                // Exiting here skips the telemetry flush, the delay and the
                                // relaunch that follow the switch.
                                Environment.Exit(0);
                            }
                            else
                            {
                                logger.LogError("Unable to start solnoVioAppMigrator");
                            }
                        }
                        catch (Exception e)
                        {
                            telemetryClient.TrackException(e);
                            logger.LogError("solnoVioAppMigrator was unable to start");
                        }

                        break;
                    default:
                        // args holds at least one element by this point, so the first argument
                        // itself is shown.
                        logger.LogError($"Invalid clear option provided: {args.FirstOrDefault() ?? "(no option provided)"}");
                        await Task.Delay(1000);
                        break;
                }
            }
            catch (Exception e)
            {
                // Catches anything not handled inside a branch, such as a failing package or
                // diagnostic query, and still falls through to the ending below.
                telemetryClient.TrackException(e);
                logger.LogError("Unable to clear 365 app data. Please try again later.");
            }

            logger.LogInformation("Finishing up...");
            // Flush pushes buffered telemetry, and the five-second delay gives the send time to
            // finish before the relaunch and exit.
            telemetryClient.Flush();
            await Task.Delay(5000);

            logger.LogInformation("Re-starting Start365...");
            // Runs after both clearing branches and after an invalid switch alike; the system
            // resolves the handler for the custom URI scheme.
            await Windows.System.Launcher.LaunchUriAsync(new Uri("police:"));

            logger.LogInformation("Done. Press any key to close.");
            // Keeps the console window open until a key is pressed.
            Console.ReadKey();
        }
    }
}
