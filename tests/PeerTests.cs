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
    readonly ServiceRun a = new ServiceRun();
    ServiceProcess b;

    static FSharpOption<CoreTypes.Peer> PeerOfA(string id) => CoreState.currentModel?.Peers.TryFind(id);

    [Fact]
    public async Task TwoDevicesOfOneAccountSayHelloAndDropEachOtherWhenOneStops()
    {
        using var server = StandInServer.Start("http://127.0.0.1:0", new ServerSettings { Accounts = { new("alice", "secret") }, Log = TextWriter.Null });
        b = new ServiceProcess(server.Url, ("Username", "alice"), ("Password", "secret"), ("Name", "Desk"));
        a.Start(server.Url, null, ("Username", "alice"), ("Password", "secret"), ("Name", "Laptop"));

        string Logs() => $"A:\n{a.Output}\nB:\n{b.Output}";
        Assert.True(await ServiceRun.Until(() => server.State.Devices.Any(d => d.Name == "Desk"), 60), Logs());
        var deviceB = server.State.Devices.Single(d => d.Name == "Desk");
        Assert.True(await ServiceRun.Until(() => PeerOfA(deviceB.PublicKey)?.Value.Config != null, 60), Logs());

        var peer = PeerOfA(deviceB.PublicKey).Value;
        Assert.Same(CoreTypes.ConnectionStatus.Connected, peer.Status);
        Assert.Equal("Desk", peer.Config.Value.Name);
        Assert.Equal(deviceB.Platform, peer.Config.Value.DeviceType);
        Assert.Equal(server.State.Online.Single(p => p.DeviceId == deviceB.Id).PeerId.Nonce, peer.PeerId.Nonce);
        // B got A's Hello, and pings A (pingPeer skips a peer whose Hello has not come): each ping
        // B sends moves A's last-seen time of B on.
        Assert.True(await ServiceRun.Until(() => b.Output.Contains("Hello from Laptop"), 30), Logs());
        Assert.True(await ServiceRun.Until(() => PeerOfA(deviceB.PublicKey)?.Value.LastSeen > peer.LastSeen, 15), Logs());

        b.Stop();
        Assert.True(await ServiceRun.Until(() => PeerOfA(deviceB.PublicKey) == null, 30), Logs());
        Assert.True(a.Output.Has("peer disconnected"), Logs());
    }

    public void Dispose()
    {
        b?.Dispose();
        a.Dispose();
    }
}

/// <summary>
/// The message loop of a peer's channel (CoreState.peerMessageLoop) dispatches only messages whose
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
        var inbox = FSharpMailboxProcessor<string>.Start(FuncConvert.FromFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>>(box => CoreState.peerMessageLoop<Unit>(peer, dispatch, box)), null);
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
