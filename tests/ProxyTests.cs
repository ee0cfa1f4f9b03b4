/*
 * Tests the core serving proxies over frame files. Each IPCClientMessage travels as a UTF-8 JSON
 * frame: requests go to the core, and answers are appended to {client}.bin in the folder group,
 * where Next reads them from a per-client offset. One test drives a running service through its
 * server.bin. The others call Listen, which runs CoreClient.listenForProxies in this process on
 * frames from an unbounded channel, with a temp disk mounted as This Device. group and send must
 * be set before any Send or Next. Dispose disposes the handlers, clears the CoreState client
 * tables and restores the saved statics.
 */
using System.Text;
using System.Threading.Channels;
using Foundation;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using StandIn;
using Thoth.Json.Net;
using Xunit;
using static WelsaRen.CoreTypes.IPCTypes;

namespace WelsaRen.Tests;

/// <summary>
/// A proxy's messages and the core's answers over the files of the mount's transport
/// (Bootstrap.Mac): server.bin and {id}.bin in the group folder. A local folder holds a.txt and docs.
/// </summary>
public sealed class ProxyTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("proxies-").FullName;
    readonly string disk;
    /// <summary>The folder of the core's answers, and how a message reaches the core.</summary>
    string group;
    /// <summary>
    /// Listen sets this to write into requests; the service test sets it to append to the service's
    /// server.bin.
    /// </summary>
    Action<byte[]> send;
    readonly Channel<byte[]> requests = Channel.CreateUnbounded<byte[]>();
    readonly Dictionary<Guid, CoreClient.IPCHandler> clients = new();
    /// <summary>
    /// The byte offset already read in each client's file, so Next returns every answer once and in
    /// order.
    /// </summary>
    readonly Dictionary<Guid, long> read = new();
    readonly List<string> logged = new();
    readonly CoreTypes.CoreModel savedModel = CoreState.currentModel;
    readonly FSharpFunc<Shared.EventType, Unit> savedLogEvent = CoreState.logEvent;
    static readonly FSharpOption<ExtraCoders> Coders = FSharpOption<ExtraCoders>.Some(CoreTypes.IPCTypes.extra);

    public ProxyTests()
    {
        // The listings below expect exactly these two entries, a.txt then docs.
        disk = Directory.CreateDirectory(Path.Combine(folder, "disk")).FullName;
        Directory.CreateDirectory(Path.Combine(disk, "docs"));
        File.WriteAllText(Path.Combine(disk, "a.txt"), "a");
    }

    /// <summary>
    /// CoreClient.listenForProxies on its own, fed the frames of server.bin through a channel (as
    /// the mount's presenter feeds it) and answering in a folder of its own; the core's VFS has
    /// the local folder mounted as This Device.
    /// </summary>
    void Listen()
    {
        // Each logged event is taken as an Error and its text kept for the malformed-message test.
        CoreState.logEvent = FuncConvert.FromAction<Shared.EventType>(e => { lock (logged) logged.Add(((Shared.EventType.Error)e).Item1); });
        group = folder;
        send = frame => requests.Writer.TryWrite(frame);
        var model = Core.Init(Core.Deps());
        // The disk is mounted at /dev, and the next line gives that mount the /This Device path
        // that requests use.
        model.Fs.Mount("/dev", Dependencies.createWrapperFS("/dev", new Bootstrap.LocalFileSystem(disk)), null, FSharpOption<int>.Some(-100), null);
        model.Fs.AddMountNormalizedPath("/dev", "/This Device");
        CoreState.currentModel = model;
        var url = NSUrl.FromFilename(folder);
        // The creators get the folder's URL, so answers land in {client}.bin under group, where
        // Next reads them.
        CoreClient.listenForProxies(CoreState.coreClientProxy, new Bootstrap.Mac.ChannelReaderFunction(requests), clients, Bootstrap.Mac.ProxyHandlerCreator<Guid>(url), Bootstrap.Mac.StreamHandlerCreator<Guid>(url));
    }

    void Send(IPCClientMessage message) => send(Encoding.UTF8.GetBytes(Encode.Auto.toString(0, message, null, Coders, null)));

    /// <summary>The next message the core wrote to the client's file.</summary>
    async Task<IPCClientMessage> Next(Guid client)
    {
        var offset = read.GetValueOrDefault(client);
        // Polls every 20 ms for up to 10 s; ReadFrame yields a frame past offset or nothing yet,
        // and moves offset past what it read.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; await Task.Delay(20))
            if (Bootstrap.Mac.ReadFrame(Path.Combine(group, $"{client}.bin"), ref offset) is { } frame)
            {
                read[client] = offset;
                return Decode.Auto.unsafeFromString<IPCClientMessage>(Encoding.UTF8.GetString(frame), null, Coders);
            }
        throw new TimeoutException($"No message to {client}");
    }

    async Task<Guid> CreateProxy()
    {
        var client = Guid.NewGuid();
        Send(IPCClientMessage.NewCreateProxy(client));
        Assert.Equal(client, Assert.IsType<IPCClientMessage.CreateProxyReceived>(await Next(client)).Item);
        return client;
    }

    async Task<IPCClientMessage.ReceivedReady> ListNext(Guid client)
    {
        // A fresh callback id, checked against the answer, ties each ReceivedReady to this
        // request.
        var callback = Guid.NewGuid();
        Send(IPCClientMessage.NewAsyncListNext(client, callback));
        var ready = Assert.IsType<IPCClientMessage.ReceivedReady>(await Next(client));
        Assert.Equal(callback, ready.Item1);
        return ready;
    }

    /// <summary>Through the running service's mount, as a proxy writes to it.</summary>
    [Fact]
    public async Task AFolderIsListedEntryByEntryToTheEndOfTheList()
    {
        using var server = StandInServer.Start("http://127.0.0.1:0", new ServerSettings { Log = TextWriter.Null, Accounts = { new("alice", "secret") } });
        using var service = new ServiceRun();
        service.Start(server.Url, null, ("Username", "alice"), ("Password", "secret"));
        Assert.True(await ServiceRun.Until(() => service.Output.Has("(/This Device)"), 30), service.Output.ToString());
        group = Path.GetDirectoryName(service.ServerBin);
        send = frame => Bootstrap.Mac.AppendFrame(service.ServerBin, frame);
        var client = await CreateProxy();
        var chunks = new List<int>();
        // Records the second item of each event the core raises for this client; this listing is
        // expected to give 1, 2, 3.
        CoreState.currentClients[client.ToString()].ev.Publish.AddHandler(new FSharpHandler<CoreServerEvents>((_, chunk) => chunks.Add(chunk.Item2)));
        Send(IPCClientMessage.NewNewAsyncList(client, Guid.NewGuid(), $"\"/This Device{disk}\""));
        var entries = new List<string>();
        var ready = await ListNext(client);
        // Item3 is null at the end of the list; the cap of 10 makes an endless list fail instead
        // of hang.
        for (; ready.Item3 != null && entries.Count < 10; ready = await ListNext(client))
            entries.Add($"{ready.Item2} {(ready.Item3.Value.Item2.Tag == Shared.EntryMetadata.Folder.Tag ? "Folder" : "File")}");
        Assert.Equal([$"/This Device{disk}/a.txt File", $"/This Device{disk}/docs Folder"], entries);
        Assert.Equal("NONE", ready.Item2);
        Assert.Equal([1, 2, 3], chunks);
        // Once the list has ended, the client's sequence entry is removed.
        Assert.False(CoreState.currentClientSequences.ContainsKey(client));
    }

    [Fact]
    public async Task AFailingRequestDropsItsClientAndLeavesTheOtherClientsListing()
    {
        Listen();
        var listing = await CreateProxy();
        var failing = await CreateProxy();
        Send(IPCClientMessage.NewNewAsyncList(listing, Guid.NewGuid(), "\"/This Device\""));
        await ListNext(listing);
        // These are the streams open while the first list is part-way through; each must still
        // accept a send at the end.
        var streams = CoreState.currentStreamIds.Values.ToList();
        Assert.NotEmpty(streams);
        // An object where the path string belongs makes this request fail.
        Send(IPCClientMessage.NewNewAsyncList(failing, Guid.NewGuid(), "{\"no\": \"path\"}"));
        // Waits up to 10 s for the failing client to be dropped from clients.
        for (var end = DateTime.UtcNow.AddSeconds(10); clients.ContainsKey(failing) && DateTime.UtcNow < end; await Task.Delay(20)) { }
        Assert.False(clients.ContainsKey(failing));
        Assert.True(clients.ContainsKey(listing));
        // The other client's list goes on to its end, and its streams stay open.
        var ready = await ListNext(listing);
        Assert.Equal("/This Device/docs", ready.Item2);
        Assert.Equal("NONE", (await ListNext(listing)).Item2);
        Assert.All(streams, stream => Assert.True(FSharpAsync.RunSynchronously(stream.Send([1]), null, null)));
    }

    [Fact]
    public async Task AMalformedMessageIsLoggedAndTheNextOneServed()
    {
        Listen();
        // Written to the channel directly, since it is not an IPCClientMessage that Send could
        // encode.
        requests.Writer.TryWrite(Encoding.UTF8.GetBytes("[\"NoSuchMessage\"]"));
        // A proxy created after the bad frame shows that the listener went on serving.
        await CreateProxy();
        lock (logged)
            Assert.Contains(logged, line => line.Contains("NoSuchMessage"));
    }

    /// <summary>The listener stays waiting on its empty channel.</summary>
    public void Dispose()
    {
        foreach (var handler in clients.Values.Concat(CoreState.currentStreamIds.Values))
            handler.Dispose();
        // These CoreState tables outlive the test instance, so they are emptied for the next test.
        CoreState.currentStreamIds.Clear();
        CoreState.currentClientSequences.Clear();
        CoreState.currentClients.Clear();
        CoreState.currentClientMessageNumbers.Clear();
        CoreState.currentModel = savedModel;
        CoreState.logEvent = savedLogEvent;
        Directory.Delete(folder, true);
    }
}
