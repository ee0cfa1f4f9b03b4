using System.Diagnostics;
using System.Text;
using FSharp.Control;
using Microsoft.FSharp.Control;
using StandIn;
using Xunit;
using static Shared.BridgeMessages;

namespace WelsaRen.Tests;

/// <summary>
/// A share between two accounts: alice's device ("Studio", a Service.dll process) shares its
/// folder Photos with carol, whose service runs in this process and browses the share through its
/// VFS under Shared With Me. Both come to the server from 127.0.0.1, so carol, connecting second,
/// is sent alice's local-group invite.
/// </summary>
public sealed class SharingTests : IClassFixture<SharingTests.TwoAccounts>
{
    const string SharedWithMe = "/e6a7bfe6-74ce-4d55-9811-1286e53230f3";

    public sealed class TwoAccounts : IDisposable
    {
        readonly ServiceProcess owner;
        internal readonly ServiceRun Member = new ServiceRun();
        public readonly Guid ShareId = Guid.NewGuid();
        public readonly StandInServer Server;
        public readonly Guid OwnerAccount;
        public readonly RegisteredDevice OwnerDevice;

        /// <summary>
        /// The owner's device learns its id at its first login; its mapped path, a path of its VFS
        /// under This Device ("/{device id}/..."), is stored while it is stopped, and it starts
        /// again before the member does.
        /// </summary>
        public TwoAccounts()
        {
            Server = StandInServer.Start("http://127.0.0.1:0", new ServerSettings
            {
                Accounts = { new("alice", "secret"), new("carol", "secret") },
                Shares = { new("alice", ShareId, "Photos", "carol", 1) },
                Log = TextWriter.Synchronized(TextWriter.Null),
            });
            OwnerAccount = Server.State.Accounts.Single(a => a.Username == "alice").Id;
            owner = new ServiceProcess(Server.Url, ("Username", "alice"), ("Password", "secret"), ("Name", "Studio"));
            Assert.True(ServiceRun.Until(() => Server.State.Devices.Any(d => d.AccountId == OwnerAccount), 60).Result, OwnerOutput);
            OwnerDevice = Server.State.Devices.Single(d => d.AccountId == OwnerAccount);
            owner.Stop();
            var photos = Directory.CreateDirectory($"/Users/{Owner}/Photos").FullName;
            File.WriteAllText($"{photos}/a.txt", "a");
            Directory.CreateDirectory($"{photos}/trip");
            File.WriteAllText(Path.Combine(owner.Settings, "settings.json.MappedPaths"), $"{{\"{ShareId}\": \"/{OwnerDevice.Id}{photos}\"}}");
            var restarted = DateTime.UtcNow;
            owner.Start();
            Assert.True(ServiceRun.Until(() => Server.State.PeerOfDevice(OwnerDevice.Id)?.AcceptedUtc > restarted, 60).Result, OwnerOutput);
            Member.Start(Server.Url, null, ("Username", "carol"), ("Password", "secret"), ("Name", "Laptop"));
            Assert.True(ServiceRun.Until(() => CoreState.currentModel?.Fs.MountedFileSystems().ContainsKey(SharePath) == true, 60).Result, Member.Output + "\n=== owner\n" + OwnerOutput);
        }

        /// <summary>The share in the member's VFS: under Shared With Me, its owner's account id, its id.</summary>
        public string SharePath => $"{SharedWithMe}/{OwnerAccount}/{ShareId}";

        public string Owner => owner.User;

        public string OwnerOutput => owner.Output;

        public void Dispose()
        {
            Member.Dispose();
            owner.Dispose();
            Server.Dispose();
        }
    }

    readonly TwoAccounts accounts;

    public SharingTests(TwoAccounts accounts) { this.accounts = accounts; }

    static Task<T> Run<T>(FSharpAsync<T> work) => FSharpAsync.StartAsTask(work, null, null).WaitAsync(TimeSpan.FromSeconds(60));

    static Dependencies.VFS Vfs => CoreState.currentModel.Fs;

    static Task Browse(string path) => Run(CoreState.mountBrowsedPath(Vfs, path, false));

    [Fact]
    public async Task TheShareIsListedUnderSharedWithMeFromTheOwnersDevice()
    {
        Assert.Equal(new[] { "/Shared With Me/Studio" }, (await Run(AsyncSeq.toListAsync(Vfs.ListEntries("/Shared With Me")))).Select(e => e.Item1));
        Assert.Equal(new[] { "/Shared With Me/Studio/Photos" }, (await Run(AsyncSeq.toListAsync(Vfs.ListEntries("/Shared With Me/Studio")))).Select(e => e.Item1));
        var entries = await Run(AsyncSeq.toListAsync(Vfs.ListEntries("/Shared With Me/Studio/Photos")));
        Assert.Equal(new[] { ("/Shared With Me/Studio/Photos/a.txt", 1), ("/Shared With Me/Studio/Photos/trip", 0) }, entries.Select(e => (e.Item1, e.Item2.Tag)));
    }

    [Fact]
    public async Task BrowsingTheRootOrASharePathMountsTheShareAndAPathNotSharedMountsNothing()
    {
        Assert.True(Vfs.UnMount(accounts.SharePath));
        await Browse(SharedWithMe);
        Assert.True(Vfs.MountedFileSystems().ContainsKey(accounts.SharePath));
        Assert.True(Vfs.UnMount(accounts.SharePath));
        await Browse(accounts.SharePath + "/trip");
        Assert.True(Vfs.MountedFileSystems().ContainsKey(accounts.SharePath));
        var notShared = $"{SharedWithMe}/{accounts.OwnerAccount}/{Guid.NewGuid()}";
        var printed = accounts.Member.Output.ToString().Length;
        await Browse(notShared);
        // The server's answer that nothing is shared there is no error.
        Assert.DoesNotContain("Error:", accounts.Member.Output.ToString()[printed..]);
        Assert.Equal(new[] { accounts.SharePath }, Vfs.MountedFileSystems().Keys.Where(k => k.StartsWith(SharedWithMe)));
    }

    [Fact]
    public async Task ALocalGroupInviteGivenTwiceAddsTheGroupOnceWithOneNotification()
    {
        var group = Shared.Security.ToURIBase64(accounts.Server.State.LocalGroupOf(accounts.OwnerAccount).ToByteArray());
        var joined = $"Notification: Join local group: {group}:";
        Assert.True(await ServiceRun.Until(() => accounts.Member.Output.Has(joined) && CoreState.currentModel.EncryptedGroups.Contains(group), 30), accounts.Member.Output.ToString());
        // The same invite again, as a new connection of the owner's device brings it, then another
        // group's, whose notification comes after any the first would raise.
        var other = Shared.Security.ToURIBase64(Guid.NewGuid().ToByteArray());
        CoreState.dispatch.Invoke(CoreTypes.CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewLocalGroupsResponse(accounts.OwnerDevice.PublicKey, group)));
        CoreState.dispatch.Invoke(CoreTypes.CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewLocalGroupsResponse(accounts.OwnerDevice.PublicKey, other)));
        Assert.True(await ServiceRun.Until(() => accounts.Member.Output.Has($"Notification: Join local group: {other}:"), 30), accounts.Member.Output.ToString());
        Assert.Equal(1, accounts.Member.Output.Count(joined));
        Assert.True(await ServiceRun.Until(() => CoreState.currentModel.EncryptedGroups.Count == 2, 5));
        Assert.Equal(new[] { group, other }.OrderBy(g => g, StringComparer.Ordinal), CoreState.currentModel.EncryptedGroups.OrderBy(g => g, StringComparer.Ordinal));
    }
}
