using System.Diagnostics;
using System.Text;
using Bootstrap;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Service;
using StandIn;
using Thoth.Json.Net;
using Xunit;

namespace WelsaRen.Tests;

/// <summary>
/// Two devices of one account meet through the stand-in bridge hub. CoreState keeps one core per
/// process in statics (currentModel, dispatch), so device A is the core started in this process and
/// device B is the service run as a process of its own, seen through its output.
/// </summary>
public sealed class PeerConnectionTests : IDisposable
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

    readonly string userA = "welsaren-test-" + Guid.NewGuid().ToString("N")[..8];
    readonly string userB = "welsaren-test-" + Guid.NewGuid().ToString("N")[..8];
    readonly string savedUser = FQFS.User, savedServer = Config.server;
    readonly string savedWebsite = ServiceWorkflows.website, savedDownloads = ServiceWorkflows.downloads;
    readonly CoreTypes.CoreModel savedModel = CoreState.currentModel;
    readonly FSharpFunc<Shared.EventType, Unit> savedLogEvent = CoreState.logEvent;
    readonly TextWriter savedOut = Console.Out;
    readonly Lines outputA = new Lines(), outputB = new Lines();
    readonly CancellationTokenSource cts = new CancellationTokenSource();
    Task run;
    Process processB;

    /// <summary>The user's folders, with settings that log it in to alice's account as name.</summary>
    static void PrepareUser(string user, string url, string name)
    {
        Directory.CreateDirectory($"/Users/{user}/Library/Group Containers/TEAMID0000.group.io.albevex.albevexMacOS");
        var settings = Directory.CreateDirectory($"/Users/{user}/.local/share/albevex").FullName;
        foreach (var (key, value) in new[] { ("DevSettingsServer", url), ("DevSettingsWebsite", url), ("Username", "alice"), ("Password", "secret"), ("Name", name) })
            File.WriteAllText(Path.Combine(settings, "settings.json." + key), value);
    }

    static async Task<bool> Until(Func<bool> condition, int seconds)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            if (DateTime.UtcNow > end)
                return false;
        return true;
    }

    static FSharpOption<CoreTypes.Peer> PeerOfA(string id) => CoreState.currentModel?.cea.TryFind(id);

    [Fact]
    public async Task TwoDevicesOfOneAccountSayHelloAndDropEachOtherWhenOneStops()
    {
        using var server = StandInServer.Start("http://127.0.0.1:0", new ServerSettings { Accounts = { new("alice", "secret") }, Log = TextWriter.Null });
        PrepareUser(userA, server.Url, "Laptop");
        PrepareUser(userB, server.Url, "Desk");

        FQFS.User = userA;
        Console.SetOut(outputA);
        var service = new WelsaRenService(null);
        // A connected client: the update check the start schedules 30 s in then downloads nothing.
        service.clients.Add(Guid.Empty, null);
        run = ServiceWorkflows.DelayedWorkflow(service, cts.Token);

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Service.dll"));
        start.ArgumentList.Add(userB);
        processB = Process.Start(start);
        processB.OutputDataReceived += (_, e) => outputB.WriteLine(e.Data);
        processB.ErrorDataReceived += (_, e) => outputB.WriteLine(e.Data);
        processB.BeginOutputReadLine();
        processB.BeginErrorReadLine();

        string Logs() => $"A:\n{outputA}\nB:\n{outputB}";
        Assert.True(await Until(() => server.State.Devices.Any(d => d.Name == "Desk"), 60), Logs());
        var deviceB = server.State.Devices.Single(d => d.Name == "Desk");
        Assert.True(await Until(() => PeerOfA(deviceB.PublicKey)?.Value.cct != null, 60), Logs());

        var peer = PeerOfA(deviceB.PublicKey).Value;
        Assert.Same(CoreTypes.ConnectionStatus.Connected, peer.ccs);
        Assert.Equal("Desk", peer.cct.Value.Name);
        Assert.Equal(deviceB.Platform, peer.cct.Value.DeviceType);
        Assert.Equal(server.State.Online.Single(p => p.DeviceId == deviceB.Id).PeerId.Nonce, peer.ccr.Nonce);
        // B got A's Hello, and pings A (pingPeer skips a peer whose Hello has not come): each ping
        // B sends moves A's last-seen time of B on.
        Assert.True(await Until(() => outputB.Has("Hello from Laptop"), 30), Logs());
        Assert.True(await Until(() => PeerOfA(deviceB.PublicKey)?.Value.ccy > peer.ccy, 15), Logs());

        processB.Kill(true);
        Assert.True(await Until(() => PeerOfA(deviceB.PublicKey) == null, 30), Logs());
        Assert.True(outputA.Has("peer disconnected"), Logs());
    }

    public void Dispose()
    {
        if (processB != null)
        {
            if (!processB.HasExited)
                processB.Kill(true);
            processB.WaitForExit(10000);
            processB.Dispose();
        }
        cts.Cancel();
        try { run?.Wait(TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
        Console.SetOut(savedOut);
        FQFS.User = savedUser;
        Config.server = savedServer;
        ServiceWorkflows.website = savedWebsite;
        ServiceWorkflows.downloads = savedDownloads;
        CoreState.currentModel = savedModel;
        CoreState.logEvent = savedLogEvent;
        foreach (var user in new[] { userA, userB })
            if (Directory.Exists($"/Users/{user}"))
                Directory.Delete($"/Users/{user}", true);
    }
}

/// <summary>
/// The message loop of a peer's channel (CoreState.hubStartUp) dispatches only messages whose
/// signature, by the peer's key, matches their body.
/// </summary>
public class SignedPeerMessageCheckTests
{
    [Fact]
    public async Task AMessageChangedAfterSigningIsNotDispatchedAndTheSignedOneIs()
    {
        var privateKey = Enumerable.Range(0, 32).Select(i => (byte)(i * 5 + 3)).ToArray();
        var publicKey = FSharpAsync.RunSynchronously(DependenciesImplementation.ed25519.GetPublicKey(privateKey), null, null);
        var channel = new RecordingChannel();
        var hello = WebRTC.PeerMsg.NewHello(new WebRTC.PeerConfig("Laptop", Shared.DeviceType.Linux, "0.5.3242", 3L, 3L));
        channel.SendPeerMsg(privateKey, hello);
        var signed = await channel.Sent.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var changed = signed.Replace("Laptop", "Desktop");
        // The change keeps the message well formed: only the signature can tell it apart.
        var decoded = Decode.fromString(Decode.Auto.generateDecoder<Shared.Security.SignedMessage<WebRTC.PeerMsg>>(null, FSharpOption<ExtraCoders>.Some(Config.extra)), changed);
        Assert.True(decoded.IsOk && ((WebRTC.PeerMsg.Hello)decoded.ResultValue.Message).Item.Name == "Desktop", changed);

        var peerId = new Shared.Client.PeerId(Shared.Security.ToURIBase64(publicKey), Guid.NewGuid(), null);
        var peer = new CoreTypes.Peer(peerId, CoreTypes.ConnectionStatus.Connecting, null, null, null, null, null, DateTime.Now);
        var dispatched = new List<CoreTypes.CoreMsg>();
        var firstDispatch = new TaskCompletionSource();
        var dispatch = FuncConvert.FromAction<CoreTypes.CoreMsg>(msg => { lock (dispatched) dispatched.Add(msg); firstDispatch.TrySetResult(); });
        var inbox = FSharpMailboxProcessor<string>.Start(FuncConvert.FromFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>>(box => CoreState.hubStartUp<Unit>(peer, dispatch, box)), null);
        // One at a time, in order: the changed message is checked before the signed one.
        inbox.Post(changed);
        inbox.Post(signed);
        await firstDispatch.Task.WaitAsync(TimeSpan.FromSeconds(10));

        lock (dispatched)
        {
            var received = Assert.IsType<CoreTypes.CoreMsg.PeerMsg>(Assert.Single(dispatched));
            Assert.Same(peerId, received.Item1);
            Assert.Equal(hello, received.Item2);
        }
    }
}
