// The stand-in server's state (see Program.cs), in memory only: what the clients have sent, the
// accounts it was started with, the devices registered by Login, the tokens it gave, and the
// bridge hub's connections and the peers it accepted on them.
using System.Security.Cryptography;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;

namespace StandIn
{
  /// <summary>
  /// One Event call: the sender's login token (None before login) and the event.
  /// </summary>
  public sealed record ReceivedEvent(FSharpOption<string> Token, Shared.EventType Event, DateTime ReceivedUtc)
  {
    /// <summary>
    /// One line: the sender and the event as the client's JSON, e.g. ["Error","message","details"].
    /// </summary>
    public override string ToString() =>
      $"from {(Token == null ? "(no token)" : Token.Value)}: {Encode.Auto.toString(0, Event, null, FSharpOption<ExtraCoders>.Some(DefaultApi.Extra), null)}";
  }

  /// <summary>
  /// An account the server was started with; its trial runs from CreatedUtc.
  /// </summary>
  public sealed record Account(Guid Id, string Username, string Password, DateTime CreatedUtc);

  /// <summary>
  /// A device registered by Login under an account; it is known by its PublicKey (URI base64 of
  /// its Ed25519 public key).
  /// </summary>
  public sealed record RegisteredDevice(Guid Id, Guid AccountId, string PublicKey, string Name, Shared.DeviceType Platform, string AppVersion, FSharpOption<string> FcmToken);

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
  /// A PeerConnected the bridge refused, and why.
  /// </summary>
  public sealed record RefusedPeer(string ConnectionId, string Reason, DateTime RefusedUtc);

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

    readonly List<string> connections = new List<string>();

    readonly List<OnlinePeer> online = new List<OnlinePeer>();

    readonly List<RefusedPeer> refused = new List<RefusedPeer>();

    /// <summary>
    /// Raised after each event is kept, on the thread of the call that sent it.
    /// </summary>
    public event Action<ReceivedEvent> EventReceived;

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
      var received = new ReceivedEvent(token, @event, DateTime.UtcNow);
      lock (gate)
        events.Add(received);
      EventReceived?.Invoke(received);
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
    /// The ids of the bridge hub connections open now, accepted or not.
    /// </summary>
    public IReadOnlyList<string> Connections
    {
      get
      {
        lock (gate)
          return connections.ToArray();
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
        var device = new RegisteredDevice(index < 0 ? Guid.NewGuid() : devices[index].Id, account.Id, registration.PublicKey, registration.Name, registration.Platform, registration.AppVersion, registration.FcmToken);
        if (index < 0)
          devices.Add(device);
        else
          devices[index] = device;
        var token = Shared.Security.ToURIBase64(RandomNumberGenerator.GetBytes(32));
        sessions.Add(token, new Session(token, account.Id, device.Id));
        var trialDaysLeft = Math.Max(0, TrialDays - (int)Math.Floor((nowUtc - account.CreatedUtc).TotalDays));
        return FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>.NewOk(new Shared.TokenResult(
          token, MapModule.Empty<Guid, FSharpMap<Guid, Shared.ShareMember>>(), device.Id, true, 0L, false, trialDaysLeft));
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

    public void Connect(string connectionId)
    {
      lock (gate)
        connections.Add(connectionId);
    }

    public void Refuse(string connectionId, string reason)
    {
      lock (gate)
        refused.Add(new RefusedPeer(connectionId, reason, DateTime.UtcNow));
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
        connections.Remove(connectionId);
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
