using Microsoft.FSharp.Core;
using StandIn;
using Xunit;

namespace WelsaRen.Tests;

/// <summary>
/// ServiceWorkflows.DelayedWorkflow, from "Starting" to "Mounted", for a user of its own whose
/// settings point the service at the stand-in server.
/// </summary>
public sealed class ServiceStartTests : IDisposable
{
    readonly ServiceRun service = new ServiceRun();
    readonly Lines serverLog = new Lines();

    /// <summary>
    /// Passing port 0 lets the system choose a free port; the tests pass server.Url to the service,
    /// so it gets the bound address.
    /// </summary>
    StandInServer StartServer(string url, string apiVersion = ServerSettings.ClientApiVersion) =>
        StandInServer.Start(url, new ServerSettings { Log = serverLog, ApiVersion = apiVersion, Accounts = { new("alice", "secret") } });

    /// <summary>
    /// Null, an F# None, while there is no model or no answer to the version check yet; it then
    /// holds the server's verdict.
    /// </summary>
    static FSharpOption<bool> Compatible => CoreState.coreClientProxy.Model?.ApiVersionIsCompatible;

    async Task AssertMountedAndStops()
    {
        Assert.True(await ServiceRun.Until(() => service.Output.Has("Mounted\n"), 20), service.Output.ToString());
        Assert.True(File.Exists(service.ServerBin));
        Assert.True(await ServiceRun.Until(() => serverLog.Has("api ApiVersion"), 20), serverLog.ToString());
        await service.StopAsync();
    }

    [Fact]
    public async Task StartReachesTheMountAndChecksTheApiVersionWithTheServer()
    {
        using var server = StartServer("http://127.0.0.1:0");
        service.Start(server.Url);
        Assert.True(await ServiceRun.Until(() => Compatible != null, 20), service.Output.ToString());
        Assert.True(Compatible.Value);
        await AssertMountedAndStops();
    }

    [Fact]
    public async Task AServerOfAnotherApiVersionIsIncompatibleAndNotLoggedInto()
    {
        // The server reports a version other than the client's, and alice's credentials are
        // stored, so a login would be possible if it were attempted.
        using var server = StartServer("http://127.0.0.1:0", "0.9.1");
        service.Start(server.Url, null, ("Username", "alice"), ("Password", "secret"));
        Assert.True(await ServiceRun.Until(() => Compatible != null, 20), service.Output.ToString());
        Assert.False(Compatible.Value);
        // Gives a login that might follow the version check three seconds to show in the server
        // log before the log is checked.
        await Task.Delay(3000);
        Assert.False(serverLog.Has("api Login"), serverLog.ToString());
        await AssertMountedAndStops();
    }

    [Fact]
    public async Task StartWaitsForAnUnreachableServerThenMounts()
    {
        // FreeUrl releases the port it found, so nothing answers here until StartServer binds this
        // same URL further down.
        var url = ServiceRun.FreeUrl();
        service.Start(url);
        Assert.True(await ServiceRun.Until(() => service.Output.Has("Waiting for internet connection"), 10), service.Output.ToString());
        Assert.False(service.Output.Has("Mounted") || File.Exists(service.ServerBin), service.Output.ToString());
        using var server = StartServer(url);
        await AssertMountedAndStops();
    }

    public void Dispose() => service.Dispose();
}
