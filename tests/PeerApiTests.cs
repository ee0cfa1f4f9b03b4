using System.Diagnostics;
using System.Text;
using FSharp.Control;
using Microsoft.FSharp.Control;
using StandIn;
using Xunit;

namespace WelsaRen.Tests;

/// <summary>
/// Two devices of one account connected as peers: this process runs the service of one (the core
/// is CoreState's static state, so there is room for one core only), a Service.dll process the
/// other ("Desk"). From this one, through its VFS under My Devices, as a proxy browses it.
/// </summary>
public sealed class PeerApiTests : IClassFixture<PeerApiTests.TwoDevices>
{
    const string MyDevices = "/8ddcca43-3362-48cb-b076-bdd604e05722";

    public sealed class TwoDevices : IDisposable
    {
        readonly ServiceProcess other;
        internal readonly ServiceRun Device = new ServiceRun();
        public readonly StringWriter ServerLog = new StringWriter();
        public readonly StandInServer Server;
        public readonly RegisteredDevice OtherDevice;

        /// <summary>
        /// The other device starts first, so that this one finds it among the account's devices
        /// when it logs in and mounts it under My Devices.
        /// </summary>
        public TwoDevices()
        {
            Server = StandInServer.Start("http://127.0.0.1:0", new ServerSettings { Accounts = { new("alice", "secret") }, Log = TextWriter.Synchronized(ServerLog) });
            other = new ServiceProcess(Server.Url, ("Username", "alice"), ("Password", "secret"), ("Name", "Desk"));
            Assert.True(ServiceRun.Until(() => Server.State.Devices.Any(d => d.Name == "Desk"), 60).Result, OtherOutput);
            OtherDevice = Server.State.Devices.Single(d => d.Name == "Desk");
            Device.Start(Server.Url, null, ("Username", "alice"), ("Password", "secret"), ("Name", "Laptop"));
            Assert.True(ServiceRun.Until(() => CoreState.currentModel?.Fs.MountedFileSystems().ContainsKey($"{MyDevices}/{OtherDevice.Id}") == true && Peer is { } peer && peer.Api != PeerAPIImplementation.emptyProxy, 60).Result, Device.Output + "\n=== other\n" + OtherOutput);
        }

        public string Other => other.User;

        public string OtherOutput => other.Output;

        /// <summary>The other device as this one's peer.</summary>
        public CoreTypes.Peer Peer => CoreState.currentModel?.Peers.TryFind(OtherDevice.PublicKey)?.Value;

        /// <summary>A folder of the other device's user, as its own path.</summary>
        public string OtherFolder(string name) => Directory.CreateDirectory($"/Users/{Other}/{name}").FullName;

        public void Dispose()
        {
            Device.Dispose();
            other.Dispose();
            Server.Dispose();
        }
    }

    readonly TwoDevices devices;

    public PeerApiTests(TwoDevices devices) { this.devices = devices; }

    static Task<T> Run<T>(FSharpAsync<T> work) => FSharpAsync.StartAsTask(work, null, null).WaitAsync(TimeSpan.FromSeconds(30));

    /// <summary>A path of the other device as this one's VFS holds it under My Devices.</summary>
    string Remote(string localPath) => $"{MyDevices}/{devices.OtherDevice.Id}{localPath}";

    [Fact]
    public async Task AMoveIsAnsweredAndAFailingCallAnsweredAsResponseError()
    {
        var folder = devices.OtherFolder("moves");
        File.WriteAllText($"{folder}/a.txt", "moved");
        var api = devices.Peer.Api;
        Assert.True(await Run(api.MovePath.Invoke(CoreTypes.PeerPathOperations.NewMove($"/{devices.OtherDevice.Id}{folder}/b.txt", $"/{devices.OtherDevice.Id}{folder}/a.txt", CoreTypes.PeerEntryType.File))));
        Assert.False(File.Exists($"{folder}/a.txt"));
        Assert.Equal("moved", File.ReadAllText($"{folder}/b.txt"));
        var notShared = $"/{Guid.NewGuid()}/tmp";
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Run(api.ListEntries.Invoke(Tuple.Create(notShared, 10, "", "name", true, false, 0))));
        // The other device's own error text, carried back by its ResponseError.
        Assert.Equal("Not shared: " + notShared, error.Message);
        Assert.True(await ServiceRun.Until(() => CoreState.currentModel.Callbacks.IsEmpty, 5));
    }

    [Fact]
    public async Task AFolderOfTheOtherIsListedAndAFileOfManyChunksReadWithEqualBytesAndWrittenBack()
    {
        var folder = devices.OtherFolder("files");
        var bytes = new byte[3 * 1024 * 1024 + 123];
        new Random(8).NextBytes(bytes);
        File.WriteAllBytes($"{folder}/big.bin", bytes);
        Directory.CreateDirectory($"{folder}/sub");
        var vfs = CoreState.currentModel.Fs;
        var entries = await Run(AsyncSeq.toListAsync(vfs.ListEntries(Remote(folder))));
        Assert.Equal(new[] { (Remote($"{folder}/big.bin"), 1), (Remote($"{folder}/sub"), 0) }, entries.Select(e => (e.Item1, e.Item2.Tag)));
        var copy = $"{devices.Device.Home}/copy.bin";
        using (var remote = await Run(vfs.OpenFile(Remote($"{folder}/big.bin"))))
        {
            using (var local = File.Create(copy))
            {
                var buffer = new byte[1024 * 1024];
                for (int read; (read = await Run(remote.ReadAsync(buffer, 0, buffer.Length))) > 0;)
                    local.Write(buffer, 0, read);
            }
            Assert.True(bytes.Length > 100 * Config.chunkSize);
            Assert.Equal(bytes, File.ReadAllBytes(copy));
            // Written back in two chunks, in place on the other device once flushed.
            var patch = bytes.AsSpan(0, (int)Config.chunkSize).ToArray();
            remote.Position = 1000;
            await Run(remote.WriteAsync(patch, 0, patch.Length));
            await Run(remote.FlushAsync());
            patch.CopyTo(bytes, 1000);
            Assert.Equal(bytes, File.ReadAllBytes($"{folder}/big.bin"));
        }
    }

    [Fact]
    public async Task APathTheOtherDoesNotServeIsRefused()
    {
        var folder = devices.OtherFolder("refused");
        File.WriteAllText($"{folder}/secret.txt", "secret");
        var outside = Remote($"{folder}/../refused/secret.txt");
        Assert.False(await Run(CoreState.currentModel.Fs.FileExists(outside)));
        await Assert.ThrowsAsync<FileNotFoundException>(() => Run(CoreState.currentModel.Fs.OpenFile(outside)));
    }
}
