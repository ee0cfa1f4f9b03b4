/*
 * Starts the service and keeps it updated. Startup prepares a working folder and a settings file
 * under the mounted user's home, waits for a connection, builds the core client with its
 * dependencies, mounts it, and then waits until cancelled. Meanwhile a background timer asks the
 * service to check for updates. A check runs only when no clients are connected and no update is
 * underway. When the published version text differs from the built-in one, it downloads and
 * extracts the package into a fresh temp folder and launches the updater script, using the
 * settings "LastUpdate", "LastUpdateOn" and "LastUpdatePath" to carry state from one check to the
 * next.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Service;
using static WelsaRen.CoreTypes;

namespace Bootstrap
{
    internal static partial class ServiceWorkflows
    {
        // The internet probe and the update downloads; the setting "DevSettingsWebsite" points both elsewhere.
        internal static string website = "https://app.files.example";
        internal static string downloads = "https://downloads.files.example";

        /// <summary>
        /// Sends the error both to the core's event log, as a NewError event, and to the console.
        /// </summary>
        internal static void LogUnhandledError(Exception e)
        {
            WelsaRen.CoreState.logEvent.Invoke(Shared.EventType.NewError(e.Message, e.StackTrace));
            Console.WriteLine($"Error: {e.Message}\n{e.StackTrace}");
        }

        /// <summary>
        /// Serves as the retry path after a failed probe: it waits ten seconds and then re-enters
        /// the service's waitForInternet workflow. The exception passed in is not used.
        /// </summary>
        internal static async Task RetryWaitForInternet(WelsaRenService service, Exception e)
        {
            Console.WriteLine("Waiting for internet connection...");
            await Task.Delay(10 * 1000);
            await FSharpAsync.StartAsTask(service.waitForInternet(), null, null);
        }

        internal static void LogUpdateDeleteError(Exception e)
        {
            Console.WriteLine($"Error deleting last update: {e}");
        }

        internal static void LogErrorMessage(Exception e)
        {
            Console.WriteLine($"Error: {e.Message}");
        }

        /// <summary>
        /// Entry point for startup. Cancellation ends it quietly, while any other failure is logged
        /// instead of rethrown, so the returned task still completes normally.
        /// </summary>
        internal static async Task DelayedWorkflow(WelsaRenService service, CancellationToken ct)
        {
            try
            {
                await StartingWorkflow(service, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                LogUnhandledError(e);
            }
        }

        static async Task StartingWorkflow(WelsaRenService service, CancellationToken ct)
        {
            Console.WriteLine("Starting");
            // The path comes from the mount's user name; for example, user "ann" gives
            // /Users/ann/.local/share/albevex, which holds settings.json.
            var currentDir = $"/Users/{WelsaRenMount.User}/.local/share/albevex";
            if (!Directory.Exists(currentDir))
            {
                Directory.CreateDirectory(currentDir);
            }
            Console.WriteLine($"Working Dir: {currentDir}");
            var storage = createFileStringStorage(Path.Combine(currentDir, "settings.json"));
            var devSettingsWebsite = storage.ReadSetting.Invoke("DevSettingsWebsite");
            // A non-blank override replaces both the probe address and the download base at once.
            if (!string.IsNullOrWhiteSpace(devSettingsWebsite))
                website = downloads = devSettingsWebsite;
            await FSharpAsync.StartAsTask(service.waitForInternet(), null, null);
            await StartWorkflowAsync(service, ct, storage);
        }

        static async Task StartWorkflowAsync(WelsaRenService service, CancellationToken ct, StringStorage storage)
        {
            System.Timers.Timer? timer = null;
            // On a background task, the timer is set to fire every 3,600,000 ms (one hour) with
            // AutoReset. The task then sleeps 30 seconds and runs a first check, so startup itself
            // is not delayed.
            _ = Task.Run(() =>
            {
                timer = new System.Timers.Timer();
                timer.Interval = 60 * 60 * 1000;
                timer.AutoReset = true;
                timer.Elapsed += (_, _) => service.checkForUpdate(storage);
                timer.Enabled = true;
                Thread.Sleep(30 * 1000);
                service.checkForUpdate(storage);
            });

            // Any OS other than these three becomes NotSupported instead of raising an error.
            var deviceType =
                    RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? Shared.DeviceType.Windows
                    : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? Shared.DeviceType.macOS
                    : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? Shared.DeviceType.Linux
                    : Shared.DeviceType.NotSupported;

            var deviceInfo = $"{RuntimeInformation.FrameworkDescription}, {RuntimeInformation.OSArchitecture.ToString()}, {RuntimeInformation.ProcessArchitecture.ToString()}, {RuntimeInformation.RuntimeIdentifier}, {RuntimeInformation.OSDescription}";

            var notifications = WelsaRen.DependenciesImplementation.notificationProcessor<Notification>(NotificationHandler.Instance, 3.0);

            // After storage, the machine name, notifications and file lookup come three functions:
            // one returns an empty string, one ignores its input, and one returns false for any
            // input.
            var dependencies = new Dependencies(
                storage,
                FuncConvert.FromFunc<Unit, string>(_ => Environment.MachineName),
                new NotificationSender(notifications),
                FileSystemLookup.Instance,
                FuncConvert.FromFunc<Unit, string>(_ => ""),
                FuncConvert.FromAction<string>(_ => { }),
                FuncConvert.FromFunc<string, bool>(_ => false),
                deviceType,
                deviceInfo);
            Console.WriteLine(dependencies.DeviceInfo);

            var coreClient = WelsaRen.CoreClient.createCoreClient<Dependencies, CoreModel, CoreMsg>(
                dependencies,
                InitialModelFactory.Instance,
                ModelUpdater.Instance,
                ModelRenderer.Instance);
            // Test runs are dispatched only when ServiceHelper.runTests holds a value, and this
            // happens before the mount exists.
            if (ServiceHelper.runTests != null)
            {
                Console.WriteLine("Dispatching tests");
                coreClient.Dispatch(CoreMsg.NewRunTests(ServiceHelper.runTests.Value));
            }

            // Both cancellation and process exit dispose the core client, so either way of
            // shutting down stops it.
            ct.Register(() =>
            {
                Console.WriteLine("Cancelled");
                coreClient.Dispose();
            });

            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                Console.WriteLine("Stopping Core");
                coreClient.Dispose();
                Console.WriteLine("Stopped");
            };
            var mount = new WelsaRenMount(coreClient);
            mount.Mount();
            Console.WriteLine("Mounted");
            // This handler is registered after the earlier ProcessExit handler. Event handlers run
            // in the order they subscribed, so on exit the core client is disposed before the
            // mount is unmounted.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                Console.WriteLine("Unmounting");
                ((IDisposable)mount).Dispose();
                Console.WriteLine("Unmounted");
            };
            // An infinite delay that ends only when ct is cancelled, which throws
            // OperationCanceledException; DelayedWorkflow swallows that exception. Referencing the
            // timer after the wait keeps it reachable for as long as the wait lasts.
            await Task.Delay(-1, ct);
            GC.KeepAlive(timer);
        }

        /// <summary>
        /// Probes the website once. Success only logs a message, while a non-success status or an
        /// exception waits ten seconds and hands over to waitForInternet.
        /// </summary>
        internal static async Task DelayedRetry(WelsaRenService service)
        {
            try
            {
                var response = await new HttpClient().GetAsync(website);
                if (response.IsSuccessStatusCode)
                {
                    Console.WriteLine("Internet connection established.");
                }
                else
                {
                    Console.WriteLine("Waiting for internet connection...");
                    await Task.Delay(10 * 1000);
                    await FSharpAsync.StartAsTask(service.waitForInternet(), null, null);
                }
            }
            catch (Exception e)
            {
                await RetryWaitForInternet(service, e);
            }
        }

        /// <summary>
        /// The finally block clears the updating flag whatever CheckForUpdate did, including when
        /// it threw after setting the flag, so a later timer tick can try again.
        /// </summary>
        internal static async Task AttemptUpdate(WelsaRenService service, StringStorage storage)
        {
            Console.WriteLine($"Attempting Update: {DateTime.Now} {(service.updating ? "true" : "false")} {service.clients.Count}");
            try
            {
                try
                {
                    await CheckForUpdate(service, storage);
                }
                catch (Exception e)
                {
                    LogErrorMessage(e);
                }
            }
            finally
            {
                service.updating = false;
            }
        }

        static async Task CheckForUpdate(WelsaRenService service, StringStorage storage)
        {
            // Setting the flag before the first await means a timer tick that arrives during this
            // run sees it set and skips.
            if (service.clients.Count == 0 && !service.updating)
            {
                service.updating = true;
                // Any platform that is neither Windows nor Linux is treated as MacOS.
                // Architectures other than x64 and arm64 throw, and AttemptUpdate logs that error.
                var os =
                    RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" :
                    RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" :
                    "MacOS";
                var architecture =
                    RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "x64" :
                    RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" :
                    throw new Exception("Architecture not supported");
                // For example, Linux on x64 gives {downloads}/Linux/x64/latest/version.txt, with
                // the package.zip file alongside it.
                var versionUrl = $"{downloads}/{os}/{architecture}/latest/version.txt";

                var currentExeDir = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory!.FullName;
                string servicePath;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // Outside an application bundle the service's own folder is its path, as
                    // elsewhere.
                    var appDir = new DirectoryInfo(currentExeDir);
                    // Walks up from the executable's folder to the nearest ancestor whose name
                    // ends in ".app". For example, /Applications/X.app/Contents/MacOS becomes
                    // /Applications/X.app.
                    while (appDir != null && !appDir.Name.EndsWith(".app"))
                    {
                        appDir = appDir.Parent;
                    }
                    servicePath = appDir?.FullName ?? currentExeDir;
                }
                else
                {
                    servicePath = currentExeDir;
                }
                Console.WriteLine($"Service Location: {servicePath}");

                var zipUrl = $"{downloads}/{os}/{architecture}/latest/package.zip";
                using var client = new HttpClient();
                var latestVersion = await client.GetStringAsync(versionUrl);
                await ProcessVersion(service, storage, servicePath, zipUrl, client, latestVersion);
            }
            else
            {
                Console.WriteLine("Clients connected, can't update");
            }
        }

        static async Task ProcessVersion(WelsaRenService service, StringStorage storage, string servicePath, string zipUrl, HttpClient client, string latestVersionText)
        {
            // Keeps only letters, digits and dots, so "1.2.3\n" becomes "1.2.3". The built-in
            // version is filtered the same way, so both sides compare in the same form.
            var latestVersion = string.Join("", latestVersionText.Where(c => char.IsLetterOrDigit(c) || c == '.'));
            var currentVersion = string.Join("", "1.1.20231010".Where(c => char.IsLetterOrDigit(c) || c == '.'));
            Console.WriteLine($"Current Version: {currentVersion}");
            Console.WriteLine($"Latest Version: {latestVersion}");

            var lastUpdatePath = storage.ReadSetting.Invoke("LastUpdatePath");
            // The previous update folder is deleted only if it lies under the temp path and still
            // exists. If the delete fails, the error is logged and the setting is kept, so the
            // delete is tried again on the next check.
            if (!string.IsNullOrEmpty(lastUpdatePath) && lastUpdatePath.StartsWith(Path.GetTempPath()) && Directory.Exists(lastUpdatePath))
            {
                try
                {
                    Console.WriteLine("Deleting last update");
                    Directory.Delete(lastUpdatePath, true);
                    storage.WriteSetting.Invoke("LastUpdatePath").Invoke("");
                }
                catch (Exception e)
                {
                    LogUpdateDeleteError(e);
                }
            }
            else
            {
                Console.WriteLine("No previous update");
            }

            await CheckAndDownloadUpdate(service, storage, servicePath, zipUrl, client, latestVersion, currentVersion);
        }

        static async Task CheckAndDownloadUpdate(WelsaRenService service, StringStorage storage, string servicePath, string zipUrl, HttpClient client, string latestVersion, string currentVersion)
        {
            // This is a plain string comparison, so any difference triggers an update, not only a
            // higher version.
            if (!string.Equals(latestVersion, currentVersion))
            {
                var lastUpdate = storage.ReadSetting.Invoke("LastUpdate");
                // A missing or unparsable timestamp becomes DateTime.MinValue, which always passes
                // the one-day test below.
                var lastUpdateOn = long.TryParse(storage.ReadSetting.Invoke("LastUpdateOn"), out var ticks)
                    ? new DateTime(ticks)
                    : DateTime.MinValue;
                // Skips a version already tried within the past day. The same version tried 5
                // hours ago is skipped; tried 25 hours ago, it is tried again. A different version
                // proceeds at once.
                if (!string.Equals(lastUpdate, latestVersion) || lastUpdateOn.AddDays(1) < DateTime.Now)
                {
                    // The settings are written before the download starts. A failed download
                    // therefore still counts as an attempt for a day, and the temp folder is
                    // recorded so the next check can remove it.
                    storage.WriteSetting.Invoke("LastUpdate").Invoke(latestVersion);
                    storage.WriteSetting.Invoke("LastUpdateOn").Invoke(DateTime.Now.Ticks.ToString());
                    var tmpDir = Directory.CreateDirectory(
                            Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
                    storage.WriteSetting.Invoke("LastUpdatePath").Invoke(tmpDir.FullName);
                    var zipUrlStream = await client.GetStreamAsync(zipUrl);
                    await ExtractUpdate(service, servicePath, tmpDir, zipUrlStream);
                }
            }
        }

        static async Task ExtractUpdate(WelsaRenService service, string servicePath, DirectoryInfo tmpDir, Stream zipUrlStream)
        {
            var zipPath = Path.Combine(tmpDir.FullName, "latestService.zip");
            var extractDir = Directory.CreateDirectory(Path.Combine(tmpDir.FullName, "latestService"));
            // The download is copied synchronously. Both the file and the network stream are
            // disposed even if the copy fails, which releases the zip file before it is extracted.
            var zipFile = File.Create(zipPath);
            try
            {
                zipUrlStream.CopyTo(zipFile);
                zipFile.Flush();
            }
            finally
            {
                zipFile.Dispose();
                zipUrlStream.Dispose();
            }
            // The final true lets extracted files overwrite any that already exist with the same
            // name.
            ZipFile.ExtractToDirectory(zipPath, extractDir.FullName, true);

            var updaterScript = $"updater.{(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "bat" : "sh")}";
            // On macOS the script is read from the bundle's Contents/Resources folder; elsewhere
            // it is read from the service's own folder. Either way, it then runs from a copy in
            // the temp folder.
            var updaterScriptPath = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? Path.Combine(servicePath, "Contents/Resources", updaterScript)
                : Path.Combine(servicePath, updaterScript);
            var updaterScriptTmpPath = Path.Combine(tmpDir.FullName, updaterScript);
            File.Copy(updaterScriptPath, updaterScriptTmpPath);
            Console.WriteLine($"Temp Location: {updaterScriptTmpPath}");

            // On non-Windows systems the copied script is made executable, because it is started
            // directly without the shell.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                MakeExecutable(updaterScriptTmpPath);
            }

            await StartUpdater(service, servicePath, tmpDir, updaterScriptTmpPath);
        }

        /// <summary>
        /// The script gets the service path and the user name as arguments, and its working folder
        /// is the temp update folder. Only on Linux does this method wait for the script to exit
        /// and then stop the host application; on other platforms it returns right after the script
        /// starts.
        /// </summary>
        static async Task StartUpdater(WelsaRenService service, string servicePath, DirectoryInfo tmpDir, string updaterScriptTmpPath)
        {
            using var process = new Process();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WorkingDirectory = tmpDir.FullName;
            process.StartInfo.FileName = updaterScriptTmpPath;
            process.StartInfo.ArgumentList.Add(servicePath);
            process.StartInfo.ArgumentList.Add(WelsaRenMount.User);
            Console.WriteLine("Starting");
            process.Start();
            Console.WriteLine("Started");
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                await process.WaitForExitAsync(CancellationToken.None);
                Console.WriteLine("Script done, exiting app");
                service.hostedLifetime.StopApplication();
            }
        }
    }
}
