using System.Net;
using System.Net.Sockets;
using System.Text;
using Bootstrap;
using Microsoft.Extensions.Hosting;
using Microsoft.FSharp.Core;
using Service;
using StandIn;
using Xunit;

// The service start works on static state (Config.server, FQFS.User, ServiceWorkflows.website, Console.Out...).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelsaRen.Tests;

/// <summary>
/// ServiceWorkflows.DelayedWorkflow, from "Starting" to "Mounted", for a user of its own whose
/// settings point the service at the stand-in server.
/// </summary>
public sealed class ServiceStartTests : IDisposable
{
    /// <summary>Text that may be read while other threads write to it.</summary>
    sealed class Lines : TextWriter
    {
        readonly StringBuilder text = new StringBuilder();
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { lock (text) text.Append(value); }
        public override void Write(string value) { lock (text) text.Append(value); }
        public override string ToString() { lock (text) return text.ToString(); }
        public bool Has(string text) => ToString().Contains(text);
    }

    sealed class Lifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => default;
        public CancellationToken ApplicationStopping => default;
        public CancellationToken ApplicationStopped => default;
        public void StopApplication() { }
    }

    readonly string user = "welsaren-test-" + Guid.NewGuid().ToString("N")[..8];
    readonly string savedUser = FQFS.User, savedServer = Config.server;
    readonly string savedWebsite = ServiceWorkflows.website, savedDownloads = ServiceWorkflows.downloads;
    readonly CoreTypes.CoreModel savedModel = CoreState.currentModel;
    readonly FSharpFunc<Shared.EventType, Unit> savedLogEvent = CoreState.logEvent;
    readonly TextWriter savedOut = Console.Out;
    readonly Lines output = new Lines(), serverLog = new Lines();
    readonly CancellationTokenSource cts = new CancellationTokenSource();
    Task run;

    string Home => $"/Users/{user}";
    string ServerBin => $"{Home}/Library/Group Containers/TEAMID0000.group.io.albevex.albevexMacOS/server.bin";

    /// <summary>Starts the workflow with the probe, API and hub at url, printing to output.</summary>
    void StartService(string url)
    {
        FQFS.User = user;
        Directory.CreateDirectory(Path.GetDirectoryName(ServerBin));
        var settings = Directory.CreateDirectory($"{Home}/.local/share/albevex").FullName;
        File.WriteAllText(Path.Combine(settings, "settings.json.DevSettingsServer"), url);
        File.WriteAllText(Path.Combine(settings, "settings.json.DevSettingsWebsite"), url);
        Console.SetOut(output);
        var service = new WelsaRenService(new Lifetime());
        // A connected client: the update check the start schedules 30 s in then downloads nothing.
        service.clients.Add(Guid.Empty, null);
        run = ServiceWorkflows.DelayedWorkflow(service, cts.Token);
    }

    StandInServer StartServer(string url) => StandInServer.Start(url, new ServerSettings { Log = serverLog });

    static async Task<bool> Until(Func<bool> condition, int seconds)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            if (DateTime.UtcNow > end)
                return false;
        return true;
    }

    async Task AssertMountedAndStops()
    {
        Assert.True(await Until(() => output.Has("Mounted\n"), 20), output.ToString());
        Assert.True(File.Exists(ServerBin));
        Assert.True(await Until(() => serverLog.Has("api ApiVersion"), 20), serverLog.ToString());
        Assert.False(run.IsCompleted);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task StartReachesTheMountAndChecksTheApiVersionWithTheServer()
    {
        using var server = StartServer("http://127.0.0.1:0");
        StartService(server.Url);
        await AssertMountedAndStops();
    }

    [Fact]
    public async Task StartWaitsForAnUnreachableServerThenMounts()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
        free.Stop();
        StartService(url);
        Assert.True(await Until(() => output.Has("Waiting for internet connection"), 10), output.ToString());
        Assert.False(output.Has("Mounted") || File.Exists(ServerBin), output.ToString());
        using var server = StartServer(url);
        await AssertMountedAndStops();
    }

    public void Dispose()
    {
        cts.Cancel();
        try { run?.Wait(TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
        Console.SetOut(savedOut);
        FQFS.User = savedUser;
        Config.server = savedServer;
        ServiceWorkflows.website = savedWebsite;
        ServiceWorkflows.downloads = savedDownloads;
        CoreState.currentModel = savedModel;
        CoreState.logEvent = savedLogEvent;
        if (Directory.Exists(Home))
            Directory.Delete(Home, true);
    }
}
