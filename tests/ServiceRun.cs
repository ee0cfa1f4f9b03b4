using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Bootstrap;
using Microsoft.Extensions.Hosting;
using Microsoft.FSharp.Core;
using Service;
using Xunit;

// The service start works on static state (Config.server, WelsaRenMount.User,
// ServiceWorkflows.website, CoreState.currentModel, CoreState.dispatch, Console.Out...).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelsaRen.Tests;

/// <summary>Text that may be read while other threads write to it.</summary>
sealed class Lines : TextWriter
{
    readonly StringBuilder text = new StringBuilder();
    public override Encoding Encoding => Encoding.UTF8;
    public override void Write(char value) { lock (text) text.Append(value); }
    public override void Write(string value) { lock (text) text.Append(value); }
    public override string ToString() { lock (text) return text.ToString(); }
    public bool Has(string text) => ToString().Contains(text);
    public int Count(string text) => ToString().Split(text).Length - 1;
}

/// <summary>
/// ServiceWorkflows.DelayedWorkflow for a user of its own, printing to Output; Dispose stops it,
/// restores the static state it changed and removes the user's folder.
/// </summary>
sealed class ServiceRun : IDisposable
{
    sealed class Lifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => default;
        public CancellationToken ApplicationStopping => default;
        public CancellationToken ApplicationStopped => default;
        public void StopApplication() { }
    }

    readonly string user = "welsaren-test-" + Guid.NewGuid().ToString("N")[..8];
    readonly string savedUser = WelsaRenMount.User, savedServer = Config.server;
    readonly string savedWebsite = ServiceWorkflows.website, savedDownloads = ServiceWorkflows.downloads;
    readonly CoreTypes.CoreModel savedModel = CoreState.currentModel;
    readonly FSharpFunc<Shared.EventType, Unit> savedLogEvent = CoreState.logEvent;
    readonly FSharpFunc<CoreTypes.CoreMsg, Unit> savedDispatch = CoreState.dispatch;
    readonly TextWriter savedOut = Console.Out;
    readonly CancellationTokenSource cts = new CancellationTokenSource();

    public Lines Output { get; } = new Lines();

    public Task Run { get; private set; }

    public string Home => $"/Users/{user}";

    public string ServerBin => $"{Home}/Library/Group Containers/TEAMID0000.group.io.albevex.albevexMacOS/server.bin";

    public string Settings => $"{Home}/.local/share/albevex";

    public string Setting(string key) => File.ReadAllText(Path.Combine(Settings, "settings.json." + key));

    /// <summary>Starts the workflow with the API and hub at server, the probe at website (default: server) and the given settings stored.</summary>
    public void Start(string server, string website = null, params (string Key, string Value)[] settings)
    {
        WelsaRenMount.User = user;
        Prepare(user, server, website ?? server, settings);
        Console.SetOut(Output);
        CoreState.currentModel = null;
        var service = new WelsaRenService(new Lifetime());
        // A connected client: the update check the start schedules 30 s in then downloads nothing.
        service.clients.Add(Guid.Empty, null);
        Run = ServiceWorkflows.DelayedWorkflow(service, cts.Token);
    }

    /// <summary>Makes the user's group folder and stores the given settings, with the API and hub at server and the probe at website.</summary>
    internal static void Prepare(string user, string server, string website, (string Key, string Value)[] settings)
    {
        Directory.CreateDirectory($"/Users/{user}/Library/Group Containers/TEAMID0000.group.io.albevex.albevexMacOS");
        var folder = Directory.CreateDirectory($"/Users/{user}/.local/share/albevex").FullName;
        foreach (var (key, value) in settings.Append(("DevSettingsServer", server)).Append(("DevSettingsWebsite", website)))
            File.WriteAllText(Path.Combine(folder, "settings.json." + key), value);
    }

    /// <summary>An address on which nothing listens (yet).</summary>
    public static string FreeUrl()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
        free.Stop();
        return url;
    }

    public static async Task<bool> Until(Func<bool> condition, int seconds)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            if (DateTime.UtcNow > end)
                return false;
        return true;
    }

    /// <summary>Cancels the run; it ends cancelled, not by an error of its own.</summary>
    public async Task StopAsync()
    {
        Assert.False(Run.IsCompleted);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    public void Dispose()
    {
        cts.Cancel();
        try { Run?.Wait(TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
        Console.SetOut(savedOut);
        WelsaRenMount.User = savedUser;
        Config.server = savedServer;
        ServiceWorkflows.website = savedWebsite;
        ServiceWorkflows.downloads = savedDownloads;
        CoreState.currentModel = savedModel;
        CoreState.logEvent = savedLogEvent;
        CoreState.dispatch = savedDispatch;
        ServiceHelper.runTests = null;
        if (Directory.Exists(Home))
            Directory.Delete(Home, true);
    }
}

/// <summary>
/// The service as a process of its own (another device) for a user of its own; Dispose stops it and
/// removes the user's folder.
/// </summary>
sealed class ServiceProcess : IDisposable
{
    readonly StringBuilder output = new StringBuilder();
    Process process;

    public string User { get; } = "welsaren-test-" + Guid.NewGuid().ToString("N")[..8];

    public string Settings => $"/Users/{User}/.local/share/albevex";

    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>Stores the given settings, with the API, hub and probe at server, and starts it.</summary>
    public ServiceProcess(string server, params (string Key, string Value)[] settings)
    {
        ServiceRun.Prepare(User, server, server, settings);
        Start();
    }

    public void Start()
    {
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Service.dll")}\" {User}") { RedirectStandardOutput = true, RedirectStandardError = true });
        process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
        process.ErrorDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public void Stop()
    {
        if (!process.HasExited)
            process.Kill(true);
        process.WaitForExit(10000);
    }

    public void Dispose()
    {
        Stop();
        if (Directory.Exists($"/Users/{User}"))
            Directory.Delete($"/Users/{User}", true);
    }
}
