// The stand-in server's state (see Program.cs), in memory only: what the clients have sent, the
// accounts it was started with, the devices registered by Login, the tokens it gave, and the
// bridge hub's connections and the peers it accepted on them; the shares between accounts it was
// started with, and a local group id per account.
using System.Security.Cryptography;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;

namespace StandIn
{
  /// <summary>
  /// One Event call: the sender's login token (None before login) and the event.
  /// </summary>
  public sealed record ReceivedEvent(FSharpOption<string> Token, Shared.EventType Event)
  {
    /// <summary>
    /// One line: the sender and the event as the client's JSON, e.g. ["Error","message","details"].
    /// </summary>
    public override string ToString() =>
      $"from {(Token == null ? "(no token)" : Token.Value)}: {Encode.Auto.toString(0, Event, null, FSharpOption<ExtraCoders>.Some(WelsaRen.Config.extra), null)}";
  }

  /// <summary>
  /// An account the server was started with; its trial runs from CreatedUtc.
  /// </summary>
  public sealed record Account(Guid Id, string Username, string Password, DateTime CreatedUtc);

  /// <summary>
  /// A device registered by Login under an account; it is known by its PublicKey (URI base64 of
  /// its Ed25519 public key).
  /// </summary>
  public sealed record RegisteredDevice(Guid Id, Guid AccountId, string PublicKey, string Name, Shared.DeviceType Platform);

  /// <summary>
  /// A token given by Login, bound to the account and the device that logged in.
  /// </summary>
  public sealed record Session(string Token, Guid AccountId, Guid DeviceId);

  /// <summary>
  /// A bridge hub connection whose signed PeerConnected was accepted: it is the peer PeerId of that
  /// device, and the device is online while it lasts.
  /// </summary>
  public sealed record OnlinePeer(string ConnectionId, Guid AccountId, Guid DeviceId, Shared.Client.PeerId PeerId, DateTime AcceptedUtc);

  /// <summary>
  /// A share the server was started with: the owner's folder ShareId (on the owner's device, the id
  /// of a mapped path) named Name, shared with the member account with the permission bits the
  /// owner's device grants it.
  /// </summary>
  public sealed record Share(Guid OwnerAccountId, Guid ShareId, string Name, Guid MemberAccountId, long Permissions);

  /// <summary>
  /// A PeerConnected the bridge refused, and why.
  /// </summary>
  public sealed record RefusedPeer(string ConnectionId, string Reason);

  public sealed class ServerState
  {
    /// <summary>
    /// Days of trial an account has from its creation; the stand-in never takes a billing profile.
    /// </summary>
    public const int TrialDays = 30;

    readonly object gate = new object();

    readonly List<ReceivedEvent> events = new List<ReceivedEvent>();

    readonly List<Account> accounts = new List<Account>();

    readonly List<RegisteredDevice> devices = new List<RegisteredDevice>();

    readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

    readonly List<OnlinePeer> online = new List<OnlinePeer>();

    readonly List<RefusedPeer> refused = new List<RefusedPeer>();

    readonly List<Share> shares = new List<Share>();

    /// <summary>
    /// Per account, the device that logged in last: the device of the account's shares.
    /// </summary>
    readonly Dictionary<Guid, Guid> lastDevice = new Dictionary<Guid, Guid>();

    /// <summary>
    /// Per account, its local group id, made when first asked for.
    /// </summary>
    readonly Dictionary<Guid, Guid> localGroups = new Dictionary<Guid, Guid>();

    /// <summary>
    /// Per open bridge hub connection, the remote address it came from (when known).
    /// </summary>
    readonly Dictionary<string, string> addresses = new Dictionary<string, string>();

    /// <summary>
    /// The events received so far, oldest first.
    /// </summary>
    public IReadOnlyList<ReceivedEvent> Events
    {
      get
      {
        lock (gate)
          return events.ToArray();
      }
    }

    public ReceivedEvent AddEvent(FSharpOption<string> token, Shared.EventType @event)
    {
      var received = new ReceivedEvent(token, @event);
      lock (gate)
        events.Add(received);
      return received;
    }

    public IReadOnlyList<Account> Accounts
    {
      get
      {
        lock (gate)
          return accounts.ToArray();
      }
    }

    /// <summary>
    /// The devices registered so far, of every account, in the order they were first registered.
    /// </summary>
    public IReadOnlyList<RegisteredDevice> Devices
    {
      get
      {
        lock (gate)
          return devices.ToArray();
      }
    }

    /// <summary>
    /// The tokens given so far (each Login gives a new one; none expires).
    /// </summary>
    public IReadOnlyList<Session> Sessions
    {
      get
      {
        lock (gate)
          return sessions.Values.ToArray();
      }
    }

    /// <summary>
    /// The accepted peers of the open bridge hub connections, oldest first.
    /// </summary>
    public IReadOnlyList<OnlinePeer> Online
    {
      get
      {
        lock (gate)
          return online.ToArray();
      }
    }

    /// <summary>
    /// The PeerConnected messages refused so far, oldest first.
    /// </summary>
    public IReadOnlyList<RefusedPeer> Refused
    {
      get
      {
        lock (gate)
          return refused.ToArray();
      }
    }

    /// <summary>
    /// Adds a share of the account owner's folder shareId, named name, with the account member;
    /// throws ArgumentException for an unknown account, an owner sharing with itself, or the same
    /// share given twice for one member or under two names.
    /// </summary>
    public Share AddShare(string owner, Guid shareId, string name, string member, long permissions)
    {
      lock (gate)
      {
        var ownerAccount = accounts.FirstOrDefault(a => a.Username == owner) ?? throw new ArgumentException($"share {shareId}: no account {owner}");
        var memberAccount = accounts.FirstOrDefault(a => a.Username == member) ?? throw new ArgumentException($"share {shareId}: no account {member}");
        if (ownerAccount.Id == memberAccount.Id)
          throw new ArgumentException($"share {shareId}: {owner} cannot share with itself");
        if (shares.Any(s => s.ShareId == shareId && (s.MemberAccountId == memberAccount.Id || s.OwnerAccountId != ownerAccount.Id || s.Name != name)))
          throw new ArgumentException($"share {shareId} is given twice for {member} or under two owners or names");
        var share = new Share(ownerAccount.Id, shareId, name, memberAccount.Id, permissions);
        shares.Add(share);
        return share;
      }
    }

    /// <summary>
    /// The TokenResult.SharingWith of an account: share id -> member group id (the member's account
    /// id, the group the hub gives its peers) -> ShareMember with the share's permissions.
    /// </summary>
    public FSharpMap<Guid, FSharpMap<Guid, Shared.ShareMember>> SharingWithOf(Guid accountId)
    {
      lock (gate)
        return MapModule.OfSeq(shares.Where(s => s.OwnerAccountId == accountId).GroupBy(s => s.ShareId).Select(g =>
          Tuple.Create(g.Key, MapModule.OfSeq(g.Select(s => Tuple.Create(s.MemberAccountId, new Shared.ShareMember(new Shared.Member(s.MemberAccountId), s.Permissions)))))));
    }

    /// <summary>
    /// The device that serves a share with this id to the member account, or null.
    /// </summary>
    public RegisteredDevice DeviceOfShare(Guid shareId, Guid memberAccountId)
    {
      lock (gate)
      {
        var share = shares.FirstOrDefault(s => s.ShareId == shareId && s.MemberAccountId == memberAccountId);
        return share != null && lastDevice.TryGetValue(share.OwnerAccountId, out var deviceId) ? devices.First(d => d.Id == deviceId) : null;
      }
    }

    Shared.SharedWithMe AsSharedWithMe(Share share)
    {
      if (!lastDevice.TryGetValue(share.OwnerAccountId, out var deviceId))
        return null;
      var d = devices.First(d => d.Id == deviceId);
      return new Shared.SharedWithMe(share.Name, share.ShareId, share.Permissions,
        new Shared.Device(d.Name, d.PublicKey, d.Platform, online.Any(p => p.DeviceId == d.Id)), Shared.EntryMetadata.Folder);
    }

    /// <summary>
    /// GetSharedWithMe: owner account id -> the shares with the token's account (those whose owner
    /// has a device). Throws for an unknown token.
    /// </summary>
    public FSharpMap<Guid, FSharpList<Shared.SharedWithMe>> SharedWithMe(string token)
    {
      lock (gate)
      {
        var session = KnownSession(token);
        return MapModule.OfSeq(shares.Where(s => s.MemberAccountId == session.AccountId)
          .Select(s => (s.OwnerAccountId, Shared: AsSharedWithMe(s))).Where(s => s.Shared != null)
          .GroupBy(s => s.OwnerAccountId, s => s.Shared)
          .Select(g => Tuple.Create(g.Key, ListModule.OfSeq(g))));
      }
    }

    /// <summary>
    /// IsSharedWithMe: the share shareId of the account ownerId when it is shared with the token's
    /// account (and the owner has a device), else None; None without a token. Throws for an unknown token.
    /// </summary>
    public FSharpOption<Shared.SharedWithMe> IsSharedWithMe(FSharpOption<string> token, Guid ownerId, Guid shareId)
    {
      if (token == null)
        return null;
      lock (gate)
      {
        var session = KnownSession(token.Value);
        var share = shares.FirstOrDefault(s => s.OwnerAccountId == ownerId && s.ShareId == shareId && s.MemberAccountId == session.AccountId);
        var shared = share == null ? null : AsSharedWithMe(share);
        return shared == null ? null : FSharpOption<Shared.SharedWithMe>.Some(shared);
      }
    }

    /// <summary>
    /// Whether the account owner shares anything with the account member.
    /// </summary>
    public bool SharesWith(Guid owner, Guid member)
    {
      lock (gate)
        return shares.Any(s => s.OwnerAccountId == owner && s.MemberAccountId == member);
    }

    /// <summary>
    /// The local group id of an account (made on first use, kept while the server runs).
    /// </summary>
    public Guid LocalGroupOf(Guid accountId)
    {
      lock (gate)
      {
        if (!localGroups.TryGetValue(accountId, out var group))
          localGroups.Add(accountId, group = Guid.NewGuid());
        return group;
      }
    }

    /// <summary>
    /// Adds an account (created now unless told); throws ArgumentException for a username taken.
    /// </summary>
    public Account AddAccount(string username, string password, DateTime? createdUtc = null)
    {
      var account = new Account(Guid.NewGuid(), username, password, createdUtc ?? DateTime.UtcNow);
      lock (gate)
      {
        if (accounts.Any(a => a.Username == username))
          throw new ArgumentException($"account {username} is given twice");
        accounts.Add(account);
      }
      return account;
    }

    /// <summary>
    /// Login: InvalidCredentials unless username and password (or a token it was given) are an account's; else registers the
    /// device under the account (its PublicKey again: the same DeviceId, the rest updated) and
    /// gives a new token bound to both.
    /// </summary>
    public FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>> Login(Shared.LoginModel login, Shared.DeviceRegistration registration, DateTime nowUtc)
    {
      lock (gate)
      {
        // The client keeps the token it was given in place of the password, so a token this
        // account was given also logs in.
        var account = accounts.FirstOrDefault(a => a.Username == login.Username && (a.Password == login.Password || sessions.TryGetValue(login.Password ?? "", out var s) && s.AccountId == a.Id));
        if (account == null)
          return FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>.NewError(FSharpList<Shared.LoginError>.Cons(Shared.LoginError.InvalidCredentials, FSharpList<Shared.LoginError>.Empty));
        var index = devices.FindIndex(d => d.AccountId == account.Id && d.PublicKey == registration.PublicKey);
        var device = new RegisteredDevice(index < 0 ? Guid.NewGuid() : devices[index].Id, account.Id, registration.PublicKey, registration.Name, registration.Platform);
        if (index < 0)
          devices.Add(device);
        else
          devices[index] = device;
        var token = Shared.Security.ToURIBase64(RandomNumberGenerator.GetBytes(32));
        sessions.Add(token, new Session(token, account.Id, device.Id));
        lastDevice[account.Id] = device.Id;
        var trialDaysLeft = Math.Max(0, TrialDays - (int)Math.Floor((nowUtc - account.CreatedUtc).TotalDays));
        // The device itself is shared with its own account, with every permission (31): the
        // account's other devices browse it under My Devices by its id.
        var ownDevice = MapModule.OfSeq(new[] { Tuple.Create(account.Id, new Shared.ShareMember(new Shared.Member(account.Id), 31L)) });
        return FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>.NewOk(new Shared.TokenResult(
          token, SharingWithOf(account.Id).Add(device.Id, ownDevice), device.Id, true, 0L, false, trialDaysLeft));
      }
    }

    /// <summary>
    /// The session of a token; null for a token never given.
    /// </summary>
    public Session SessionOf(string token)
    {
      lock (gate)
        return token != null && sessions.TryGetValue(token, out var session) ? session : null;
    }

    Session KnownSession(string token) =>
      token != null && sessions.TryGetValue(token, out var session) ? session : throw new ArgumentException("unknown token");

    public Account AccountOf(Guid accountId)
    {
      lock (gate)
        return accounts.FirstOrDefault(a => a.Id == accountId);
    }

    public RegisteredDevice DeviceOf(Guid deviceId)
    {
      lock (gate)
        return devices.FirstOrDefault(d => d.Id == deviceId);
    }

    /// <summary>
    /// GetDevicesForUser: the devices of the token's account (only those of ids when ids is not
    /// empty), a device being online while it has an accepted bridge peer. Throws for an unknown token.
    /// </summary>
    public FSharpMap<Guid, Shared.Device> DevicesOf(string token, FSharpList<Guid> ids)
    {
      lock (gate)
      {
        var session = KnownSession(token);
        return MapModule.OfSeq(devices
          .Where(d => d.AccountId == session.AccountId && (ids.IsEmpty || ids.Contains(d.Id)))
          .Select(d => Tuple.Create(d.Id, new Shared.Device(d.Name, d.PublicKey, d.Platform, online.Any(p => p.DeviceId == d.Id)))));
      }
    }

    /// <summary>
    /// SetDeviceName: renames a device of the token's account; throws for an unknown token or a
    /// device that is not the account's.
    /// </summary>
    public RegisteredDevice RenameDevice(string token, Guid deviceId, string name)
    {
      lock (gate)
      {
        var session = KnownSession(token);
        var index = devices.FindIndex(d => d.Id == deviceId && d.AccountId == session.AccountId);
        if (index < 0)
          throw new ArgumentException($"the account has no device {deviceId}");
        return devices[index] = devices[index] with { Name = name };
      }
    }

    /// <summary>
    /// Remembers the remote address an open connection came from (null if not known).
    /// </summary>
    public void Connect(string connectionId, string remoteAddress = null)
    {
      lock (gate)
      {
        if (remoteAddress != null)
          addresses[connectionId] = remoteAddress;
      }
    }

    /// <summary>
    /// The accepted peers of other accounts whose connections came from the same remote address as
    /// peer's (none when its address is not known).
    /// </summary>
    public OnlinePeer[] Neighbours(OnlinePeer peer)
    {
      lock (gate)
      {
        if (!addresses.TryGetValue(peer.ConnectionId, out var address))
          return Array.Empty<OnlinePeer>();
        return online.Where(p => p.AccountId != peer.AccountId && addresses.TryGetValue(p.ConnectionId, out var a) && a == address).ToArray();
      }
    }

    /// <summary>
    /// The latest accepted peer of a device; null while it is offline.
    /// </summary>
    public OnlinePeer PeerOfDevice(Guid deviceId)
    {
      lock (gate)
        return online.LastOrDefault(p => p.DeviceId == deviceId);
    }

    public void Refuse(string connectionId, string reason)
    {
      lock (gate)
        refused.Add(new RefusedPeer(connectionId, reason));
    }

    /// <summary>
    /// Remembers connectionId as the peer peerId of the session's device. previous: the peer it was
    /// before (null if none); others: the accepted peers of the same account on other connections.
    /// </summary>
    public OnlinePeer Accept(string connectionId, Session session, Shared.Client.PeerId peerId, out OnlinePeer previous, out OnlinePeer[] others)
    {
      var peer = new OnlinePeer(connectionId, session.AccountId, session.DeviceId, peerId, DateTime.UtcNow);
      lock (gate)
      {
        var index = online.FindIndex(p => p.ConnectionId == connectionId);
        previous = index < 0 ? null : online[index];
        if (index >= 0)
          online.RemoveAt(index);
        online.Add(peer);
        others = online.Where(p => p.AccountId == session.AccountId && p.ConnectionId != connectionId).ToArray();
      }
      return peer;
    }

    /// <summary>
    /// Forgets a closed connection; its peer if it had one (else null), and the accepted peers of
    /// the same account on other connections.
    /// </summary>
    public OnlinePeer Disconnect(string connectionId, out OnlinePeer[] others)
    {
      lock (gate)
      {
        addresses.Remove(connectionId);
        var index = online.FindIndex(p => p.ConnectionId == connectionId);
        if (index < 0)
        {
          others = Array.Empty<OnlinePeer>();
          return null;
        }
        var peer = online[index];
        online.RemoveAt(index);
        others = online.Where(p => p.AccountId == peer.AccountId).ToArray();
        return peer;
      }
    }

    /// <summary>
    /// The accepted peer of a connection; null if it has none.
    /// </summary>
    public OnlinePeer PeerOf(string connectionId)
    {
      lock (gate)
        return online.FirstOrDefault(p => p.ConnectionId == connectionId);
    }

    /// <summary>
    /// The latest accepted peer whose PeerId.Id (its public key) is id; null if none.
    /// </summary>
    public OnlinePeer PeerById(string id)
    {
      lock (gate)
        return online.LastOrDefault(p => p.PeerId.Id == id);
    }
  }
}
