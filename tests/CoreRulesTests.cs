/*
 * Tests the client core's update rules, path mapping and command wrappers against a model from
 * CoreState.init whose storage is a dictionary. Core builds that model, patches in a token's
 * sharing map or a connected peer, and Run executes commands by handing each one a dispatch that
 * collects the messages it sends. CommandWrapperTests swaps the static CoreState.logEvent for a
 * collector in each test and puts it back on Dispose, so one test's logged errors are not seen by
 * another.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;
using CoreMsg = WelsaRen.CoreTypes.CoreMsg;
using Cmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<WelsaRen.CoreTypes.CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

namespace WelsaRen.Tests;

/// <summary>A model built by CoreState.init over a storage held in a dictionary.</summary>
static class Core
{
    /// <summary>
    /// Made once when Core is first used; tests only compare them with each other, so their values
    /// never matter.
    /// </summary>
    public static readonly Guid GroupA = Guid.NewGuid(), GroupB = Guid.NewGuid(), GroupC = Guid.NewGuid();

    /// <summary>Dependencies whose storage is a dictionary.</summary>
    public static CoreTypes.Dependencies Deps()
    {
        // The storage functions capture this dictionary, so a second init over the same
        // Dependencies reads what the first one wrote; the restart check depends on it.
        var store = new Dictionary<string, string>();
        // A missing key reads as null through GetValueOrDefault, and the generator always gives
        // "Generated".
        var deps = new CoreTypes.Dependencies(new CoreTypes.StringStorage(
            FuncConvert.FromFunc<string, string>(k => store.GetValueOrDefault(k)),
            FuncConvert.FromFunc<string, FSharpFunc<string, Unit>>(k => FuncConvert.FromAction<string>(v => store[k] = v)),
            FuncConvert.FromAction<string>(k => store.Remove(k))),
            FuncConvert.FromFunc<Unit, string>(_ => "Generated"), null, null, null, null, null, Shared.DeviceType.Linux, "");
        return deps;
    }

    public static CoreTypes.CoreModel Init(CoreTypes.Dependencies deps, FSharpMap<Guid, FSharpMap<Guid, Shared.ShareMember>> sharingWith = null, CoreTypes.Peer peer = null)
    {
        var m = CoreState.init(deps).Item1;
        // With a sharing map, the model gets a token carrying it as SharingWith, and the path
        // tests' permissions come from that map; without one, the token stays None.
        var token = sharingWith == null ? null : FSharpOption<Shared.TokenResult>.Some(new Shared.TokenResult("t", sharingWith, Guid.NewGuid(), true, 0L, false, 0));
        // Peers are keyed by PeerId.Id, and every Peer() uses "peer-1", so adding a second one
        // would replace the first.
        var peers = peer == null ? m.Peers : m.Peers.Add(peer.PeerId.Id, peer);
        return new(m.KeyPair, peers, m.Callbacks, m.ConnectionState, m.Hub, m.Dependencies, m.Name, m.EncryptedGroups, token, m.MappedPaths, m.MappedPathIds, m.Devices, m.Fs, m.LoginPending, m.ApiVersionIsCompatible, m.PendingPeerMessages, m.SentId);
    }

    /// <summary>
    /// Connected, seen now, and in exactly the given groups; no arguments give a peer in no group.
    /// </summary>
    public static CoreTypes.Peer Peer(params Guid[] groups) => new(new Shared.Client.PeerId("peer-1", Guid.NewGuid(), null),
        CoreTypes.ConnectionStatus.Connected, null, null, null, null, SetModule.OfSeq(groups), DateTime.Now);

    public static FSharpMap<Guid, Shared.ShareMember> Members(params (Guid group, long permissions)[] members) =>
        MapModule.OfSeq(members.Select(m => Tuple.Create(m.group, new Shared.ShareMember(new Shared.Member(m.group), m.permissions))));

    /// <summary>Runs the commands and gives the messages they dispatch, waiting for the first `count`.</summary>
    public static async Task<List<CoreMsg>> Run(Cmd cmd, int count)
    {
        var sent = new List<CoreMsg>();
        var done = new TaskCompletionSource();
        // Every command gets the same dispatch. The lock is there because commands may dispatch
        // from other threads. The task completes when the count-th message arrives, but later
        // messages are still added.
        foreach (var sub in cmd)
            sub.Invoke(FuncConvert.FromAction<CoreMsg>(m => { lock (sent) { sent.Add(m); if (sent.Count == count) done.TrySetResult(); } }));
        // With count 0 nothing is awaited, and only what was dispatched synchronously is returned;
        // a missing message fails after ten seconds with a TimeoutException.
        if (count > 0) await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return sent;
    }
}

public class PathMapperTests
{
    const string Share = "0c7c1d52-6a1e-4b8e-9a57-3f7e4a1f2b10", Unshared = "5d2e0f41-93b7-4c6a-8e1d-2b4c6d8e0f12";

    [Theory]
    [InlineData("/" + Share + "/2024/a.jpg", "/home/me/Photos/2024/a.jpg")]
    [InlineData("/" + Share, "/home/me/Photos")]
    [InlineData("/" + Share + "/2024/../../Private", null)]
    [InlineData("/" + Unshared + "/notes.txt", null)]
    [InlineData("/9f1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d/a.jpg", null)]
    public void ASharePathMapsUnderItsLocalRootWithThePeersPermissions(string path, string expected)
    {
        var deps = Core.Deps();
        // The Share root has a trailing slash, yet the bare share path expects "/home/me/Photos"
        // without it.
        deps.Storage.SetMappedPaths(MapModule.OfSeq(new[] { Tuple.Create(Guid.Parse(Share), "/home/me/Photos/"), Tuple.Create(Guid.Parse(Unshared), "/home/me/Private") }));
        // Only Share has members. Unshared is mapped but not shared, so its paths map to null, as
        // does an id that is not mapped at all.
        var sharing = MapModule.OfSeq(new[] { Tuple.Create(Guid.Parse(Share), Core.Members((Core.GroupA, 1L), (Core.GroupB, 4L), (Core.GroupC, 2L))) });
        var model = Core.Init(deps, sharing);

        // The peer is in GroupA (1) and GroupB (4) but not GroupC (2), so the expected permissions
        // are 5, the two combined. The ".." path climbs out of the share's root and maps to null.
        var mapped = PeerAPI.pathMapper(Core.Peer(Core.GroupA, Core.GroupB), model, path);

        if (expected == null)
            Assert.Null(mapped);
        else
            Assert.Equal(Tuple.Create(Guid.Parse(Share), 5L, expected), mapped.Value);
    }
}

public class CoreUpdateTests
{
    [Fact]
    public void AddMappedPathSharesTheFolderWithItsMembersAndKeepsItAcrossARestart()
    {
        var share = Guid.NewGuid();
        var deps = Core.Deps();
        var model = Core.Init(deps, MapModule.Empty<Guid, FSharpMap<Guid, Shared.ShareMember>>());

        var (updated, cmd) = CoreState.update(CoreMsg.NewAddMappedPath(share, "/data/Music",
            ListModule.OfSeq(new[] { new Shared.ShareMember(new Shared.Member(Core.GroupA), 3L) })), model);

        // Adding a mapped path dispatches nothing; all its effects are in the returned model and
        // the storage.
        Assert.Empty(cmd);
        Assert.Equal(Tuple.Create(share, 3L, "/data/Music/x.mp3"), PeerAPI.pathMapper(Core.Peer(Core.GroupA), updated, "/" + share + "/x.mp3").Value);
        Assert.Equal(share, updated.MappedPathIds["/data/Music"]);
        // A fresh init over the same deps reads the mapped path back from the dictionary, which
        // acts as the restart.
        Assert.Equal("/data/Music", CoreState.init(deps).Item1.MappedPaths[share]);
    }

    [Fact]
    public async Task NameRenamesTheDeviceAndTellsEachPeer()
    {
        var peer = Core.Peer();
        var model = Core.Init(Core.Deps(), peer: peer);

        var (updated, cmd) = CoreState.update(CoreMsg.NewName("Kitchen"), model);

        Assert.Equal("Kitchen", updated.Name);
        // The one command sends DataChannelOpened for the only peer, carrying that peer's own
        // PeerId instance.
        var sent = Assert.Single(await Core.Run(cmd, 1));
        var opened = Assert.IsType<CoreTypes.RTCConfigMsg.DataChannelOpened>(Assert.IsType<CoreMsg.RTCConfigMsg>(sent).Item);
        Assert.Same(peer.PeerId, opened.Item);
    }

    [Fact]
    public void ACandidateIsRelayedToTheHubWithoutPrintingThePrivateKey()
    {
        var model = Core.Init(Core.Deps());
        // Output is captured while the update runs, so the private key can be searched for in it.
        var printed = new StringWriter();
        var savedOut = Console.Out;
        Console.SetOut(printed);
        try
        {
            var (updated, cmd) = CoreState.update(CoreMsg.NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg.NewSendCandidate(Core.Peer().PeerId, "candidate")), model);
            Assert.Same(model, updated);
            Assert.Single(cmd);
        }
        finally
        {
            // Restored in finally, so a failed assertion doesn't leave later tests writing into
            // this buffer.
            Console.SetOut(savedOut);
        }
        Assert.DoesNotContain(model.KeyPair.PrivateStr, printed.ToString());
    }
}

public class CommandWrapperTests : IDisposable
{
    /// <summary>
    /// logEvent is static and shared by all tests; this keeps the value it had before the
    /// constructor replaced it.
    /// </summary>
    readonly FSharpFunc<Shared.EventType, Unit> savedLog = CoreState.logEvent;
    readonly List<string> logged = new();
    static readonly CoreMsg Default = CoreMsg.NewName("default"), Ok = CoreMsg.NewName("ok");

    public CommandWrapperTests() =>
        CoreState.logEvent = FuncConvert.FromAction<Shared.EventType>(e => { lock (logged) logged.Add((e as Shared.EventType.Error)?.Item1); });

    public void Dispose() => CoreState.logEvent = savedLog;

    static readonly FSharpAsyncBuilder A = ExtraTopLevelOperators.DefaultAsyncBuilder;

    /// <summary>
    /// Delay runs body only when the async starts, so each attempt calls it again, and a throw in
    /// it fails that attempt.
    /// </summary>
    static FSharpAsync<T> Async<T>(Func<FSharpAsync<T>> body) => A.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<T>>(_ => body()));

    [Theory]
    [InlineData("fails once", "ok")]
    [InlineData("fails", "default")]
    [InlineData("slow", "default")]
    public async Task WaitAndRetryRunsAFailedOrSlowCommandOnceMoreThenFallsBackToTheDefault(string behaviour, string final)
    {
        var calls = 0;
        // && binds tighter than ||, and ++calls is evaluated first, so every start is counted.
        // "fails once" throws only on call 1, "fails" throws on every call, and "slow" sleeps 30
        // s, which the 300 ms timeout cuts short.
        var cmd = Async(() => ++calls == 1 && behaviour == "fails once" || behaviour == "fails"
            ? throw new InvalidOperationException("boom")
            : behaviour == "slow" ? A.Bind(FSharpAsync.Sleep(30000), FuncConvert.FromFunc<Unit, FSharpAsync<CoreMsg>>(_ => A.Return(Ok)))
            : A.Return(Ok));

        // The first run yields a single AsyncUpdate, not the final message; invoking its function
        // with null gives the retry command as Item2.
        var first = Assert.Single(await Core.Run(CoreState.waitAndRetry(0, FuncConvert.FromFunc<int, int>(_ => 0), Default, behaviour == "slow" ? 300 : 10000, cmd), 1));
        var retry = Assert.IsType<CoreMsg.AsyncUpdate>(first).Item.Invoke(null).Item2;
        var last = Assert.Single(await Core.Run(retry, 1));

        Assert.Same(final == "ok" ? Ok : Default, last);
        if (behaviour != "slow") // a slow retry may time out before its body starts
            Assert.Equal(2, calls);
        Assert.Contains(logged, e => e == (behaviour == "slow" ? new TimeoutException().Message : "boom"));
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(3, false)]
    public void RetryTriesTheWorkUpToItsAttemptsAndLetsTheLastFailureThrough(int failures, bool succeeds)
    {
        var calls = 0;
        var work = Async(() => ++calls <= failures ? throw new InvalidOperationException("boom") : A.Return(42));
        // The attempts are 3. With 2 failures, the third call returns 42; with 3 failures, the
        // third exception reaches the caller.
        var run = () => FSharpAsync.RunSynchronously(CoreHelpers.retry("test", 3, 1, work), null, null);

        if (succeeds)
            Assert.Equal(42, run());
        else
            Assert.Throws<InvalidOperationException>(() => run());
        // Both cases make exactly three calls: nothing after a success and nothing past the limit.
        Assert.Equal(3, calls);
    }

    [Fact]
    public void TheTimeoutGuardedCommandGivesItsDefaultWhenItFails()
    {
        var failing = Async<CoreMsg>(() => throw new InvalidOperationException("boom"));
        // The body wraps the failing command with Default as its fallback; running it returns
        // Default and logs "boom" through the collector.
        var run = A.Delay(new CoreState.TryWithTimeoutBody(Default, failing));

        Assert.Same(Default, FSharpAsync.RunSynchronously(run, null, null));
        Assert.Contains("boom", logged);
    }
}
