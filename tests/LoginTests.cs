using System.Security.Cryptography;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using StandIn;
using Xunit;
using CoreMsg = WelsaRen.CoreTypes.CoreMsg;
using ClientBridgeMsg = Shared.BridgeMessages.ClientBridgeMsg;

namespace WelsaRen.Tests;

/// <summary>
/// The service against the stand-in server with stored credentials: the bridge hub, the login,
/// this device registered and mounted, the account's other devices, a rename, a wrong password.
/// </summary>
public sealed class LoginTests : IDisposable
{
    const string MyDevices = "/8ddcca43-3362-48cb-b076-bdd604e05722";

    readonly ServiceRun service = new ServiceRun();
    readonly Lines serverLog = new Lines();

    static CoreTypes.CoreModel Model => CoreState.coreClientProxy.Model;

    StandInServer StartServer(string url) =>
        StandInServer.Start(url, new ServerSettings { Accounts = { new("alice", "secret") }, Log = serverLog });

    string Shown => service.Output + "\n---- server\n" + serverLog;

    [Fact]
    public async Task LoginRegistersThisDeviceMountsItAndTheAccountsOtherDevicesAndRenamesIt()
    {
        using var server = StartServer("http://127.0.0.1:0");
        // Another device of the account, registered by a login of its own.
        Config.server = server.Url;
        var other = FSharpAsync.RunSynchronously(CoreTypes.API.Login.Invoke(Tuple.Create(new Shared.LoginModel("alice", "secret"),
            new Shared.DeviceRegistration(Shared.Security.ToURIBase64(RandomNumberGenerator.GetBytes(32)), null, "Laptop", Shared.DeviceType.Windows, "1.0"))), null, null).ResultValue.DeviceId;
        var otherPath = $"{MyDevices}/{other}";

        service.Start(server.Url, null, ("Username", "alice"), ("Password", "secret"));
        Assert.True(await ServiceRun.Until(() => Model?.Token != null && Model.Fs.MountedFileSystems().ContainsKey(otherPath) && server.State.Online.Count == 1, 20), Shown);

        var model = Model;
        var token = model.Token.Value;
        // Registered under this device's key, its token stored in place of the password, its
        // signed PeerConnected accepted on the hub.
        Assert.Equal(model.KeyPair.PublicStr, Assert.Single(server.State.Devices, d => d.Id == token.DeviceId).PublicKey);
        Assert.Equal(token.DeviceId, server.State.SessionOf(token.Token).DeviceId);
        Assert.Equal((token.Token, token.DeviceId.ToString()), (service.Setting("Password"), service.Setting("DeviceId")));
        Assert.Equal(token.DeviceId, Assert.Single(server.State.Online).DeviceId);
        Assert.Empty(server.State.Refused);
        // Both devices loaded; This Device and the other one under My Devices mounted.
        Assert.Equal(new[] { token.DeviceId, other }.Order(), model.Devices.Keys.Order());
        Assert.True(model.Fs.MountedFileSystems().ContainsKey($"/{token.DeviceId}"));
        Assert.Contains($"Mount /{token.DeviceId} (/This Device)\n", service.Output.ToString());
        Assert.Equal(otherPath, model.Fs.Resolve("/My Devices/Laptop"));

        CoreState.coreClientProxy.Dispatch(CoreMsg.NewName("New name"));
        Assert.True(await ServiceRun.Until(() => server.State.DeviceOf(token.DeviceId).Name == "New name", 10), Shown);
        var devices = FSharpAsync.RunSynchronously(CoreTypes.API.GetDevicesForUser.Invoke(Tuple.Create(token.Token, (FSharpOption<Guid>)null, FSharpList<Guid>.Empty)), null, null);
        Assert.Equal(("New name", "Laptop"), (devices[token.DeviceId].Name, devices[other].Name));
        await service.StopAsync();
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedOnceAndNotRetried()
    {
        using var server = StartServer("http://127.0.0.1:0");
        service.Start(server.Url, null, ("Username", "alice"), ("Password", "wrong"));
        Assert.True(await ServiceRun.Until(() => serverLog.Has("login alice: invalid credentials"), 20), Shown);
        // HandleLoginResult's error path: onFail, then the login flag reset. The retries of the
        // login (RequeueLogin after 500 ms, retryLoginAfterDelay after 5 s, SafeLogin's and the
        // timeout's LoginAttempt) follow a login in progress or one that throws, not a refusal.
        Assert.True(await ServiceRun.Until(() => !Model.LoginPending, 5), Shown);
        await Task.Delay(6000);
        Assert.Equal(1, serverLog.Count("api Login"));
        Assert.Empty(server.State.Sessions);
        Assert.Empty(server.State.Devices);
        Assert.Empty(server.State.Online);
        Assert.Null(Model.Token);
        Assert.False(Model.LoginPending);
        Assert.Equal("wrong", service.Setting("Password"));
        await service.StopAsync();
    }

    [Fact]
    public async Task AHubThatFailedToStartIsRegisteredAgainByTheHubCheck()
    {
        // The probe answers, so the core starts; the API and hub server is not up yet.
        using var probe = StandInServer.Start("http://127.0.0.1:0", new ServerSettings { Log = TextWriter.Null });
        var url = ServiceRun.FreeUrl();
        var seen = new List<string>();
        var handler = new FSharpHandler<Tuple<CoreTypes.CoreModel, CoreTypes.CoreModel, CoreMsg>>((_, e) =>
        {
            var name = e.Item3 switch
            {
                CoreMsg.RegisterHub => "RegisterHub",
                _ when e.Item3.Tag == CoreMsg.Tags.CheckHubStatus => "CheckHubStatus",
                CoreMsg.BridgeMsg { Item.Tag: ClientBridgeMsg.Tags.BridgeConnected } => "BridgeConnected",
                _ => null,
            };
            if (name != null)
                lock (seen) seen.Add(name);
        });
        CoreState.msgEvents.Publish.AddHandler(handler);
        try
        {
            service.Start(url, probe.Url, ("Username", "alice"), ("Password", "secret"));
            Assert.True(await ServiceRun.Until(() => service.Output.Has("Hub: "), 20), Shown);
            using var server = StartServer(url);
            // WaitThenCheckHub: 30 s after RegisterHub, CheckHubStatus finds the hub never
            // connected, disposes it and runs registerHubCmd again.
            Assert.True(await ServiceRun.Until(() => server.State.Online.Count == 1, 60), Shown);
            lock (seen)
                Assert.Equal(new[] { "RegisterHub", "CheckHubStatus", "RegisterHub", "BridgeConnected" }, seen.Take(4));
            Assert.Equal(Model.Token.Value.DeviceId, server.State.Online[0].DeviceId);
            await service.StopAsync();
        }
        finally
        {
            CoreState.msgEvents.Publish.RemoveHandler(handler);
        }
    }

    public void Dispose() => service.Dispose();
}
