/*
 * Runs one hosted background service under the Windows service lifetime, and offers a helper that
 * runs a command line and reports success by its exit code. Main copies the user name and an
 * optional test selector from the arguments into static state before the host is built, so both
 * are set before the hosted service starts. On Linux it first calls the group-folder unmount
 * helper. Any exception that escapes startup or the run is unwrapped, logged as an error event and
 * printed.
 */
namespace Service;

using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.FSharp.Core;

public static partial class Program
{
    // looks at the method used for the API but waits for the return
    public static bool runForResult(string command, string args) {
        // Echoes the command, then blocks until the process exits; the result is true only for
        // exit code 0, so any nonzero code gives false.
        Console.WriteLine($"{command} {args}");
        var psi = new ProcessStartInfo(command, args);
        psi.CreateNoWindow = true;
        psi.UseShellExecute = false;

        using var proc = Process.Start(psi);
        proc.WaitForExit();

        return proc.ExitCode == 0;
    }

    /// <summary>
    /// Exposes runForResult to F# code as a function value that always runs sc.exe with the given
    /// argument string.
    /// </summary>
    public static FSharpFunc<string, bool> runSC { get; } = FuncConvert.FromFunc<string, bool>(args => runForResult("sc.exe", args));

    internal static void ConfigureServiceName(WindowsServiceLifetimeOptions options) {
        options.ServiceName = "AlbeVex Service";
    }

    internal static void ConfigureServices(HostBuilderContext hostContext, IServiceCollection services) {
        services.AddHostedService<WelsaRenService>();
    }

    internal static IHostBuilder createHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args).UseWindowsService(ConfigureServiceName).ConfigureServices(ConfigureServices);

    public static int Main(string[] args) {
        try
        {
            // The user whose folders the service works in comes first, before "-t <name>".
            WelsaRenMount.User = args.Length > 0 ? args[0] : "";
            // Tests are selected only with at least three arguments whose second is exactly "-t";
            // for example "<user> -t smoke" sets runTests to Some "smoke".
            if (args.Length > 2 && string.Equals(args[1], "-t"))
            {
                Console.WriteLine("Starting tests");

                ServiceHelper.runTests = FSharpOption<string>.Some(args[2]);
            }

            Console.WriteLine("Running");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                ServiceHelper.unmountGroupFolder();

            createHostBuilder(args).Build().Run();

            Thread.Sleep(2000);
        }
        catch (Exception x)
        {
            // A RuntimeWrappedException carries a thrown object that is not an Exception; the
            // wrapped object is reported in its place.
            var ex = x is RuntimeWrappedException wrapped ? (Exception)wrapped.WrappedException : x;

            WelsaRen.CoreState.logEvent.Invoke(Shared.EventType.NewError(ex.Message, ex.StackTrace));

            Console.WriteLine($"Error: {ex.Message}\n{ex.StackTrace}");
        }

        return 0;
    }
}
