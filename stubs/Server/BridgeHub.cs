// The bridge hub of the stand-in server (see Program.cs), at /socket/bridge. The client
// (stubs/Fable.SignalR.Elmish) invokes "Send" with a Shared.BridgeMessages.ServerBridgeMsg as Thoth
// Auto JSON (int64 as strings, an ICE candidate object as plain JSON) and gets each
// Shared.BridgeMessages.ClientBridgeMsg the same way through "Receive". A connection is told
// BridgeConnected when it opens; it becomes a peer of its account once its signed PeerConnected is
// verified against the device Login registered; peers of one account are told of each other and
// pass each other ICE candidates and session descriptions. ConnectToDevice from a share's member
// tells it and the owner's online device of each other (NewPeer both ways), after which they connect
// as two peers of one account do. Local groups, in their plainest form: a peer accepted from the same
// remote address as an accepted peer of another account is sent LocalGroupsResponse(that peer's key,
// that account's local group id as URI base64), and that peer EncryptLocalGroup(the newcomer's key,
// the newcomer's connection id).
using Microsoft.AspNetCore.SignalR;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
using Shared;
using Thoth.Json.Net;
using static Shared.BridgeMessages;
using static Shared.Client;

namespace StandIn
{
  /// <summary>
  /// What every BridgeHub (one per call) shares: the server's state and where it prints its lines.
  /// </summary>
  public sealed class Bridge
  {
    /// <summary>
    /// How far the Ticks of a PeerConnected may be from the server's clock.
    /// </summary>
    public static readonly TimeSpan TicksTolerance = TimeSpan.FromMinutes(5);

    static readonly FSharpFunc<string, FSharpFunc<JToken, FSharpResult<ServerBridgeMsg, Tuple<string, ErrorReason>>>> decoder = Thoth.Json.Net.Decode.Auto.generateDecoder<ServerBridgeMsg>(null, FSharpOption<ExtraCoders>.Some(Fable.SignalR.Elmish.Elmish.extra));

    public ServerState State { get; }

    public TextWriter Log { get; }

    public Bridge(ServerState state, TextWriter log)
    {
      State = state;
      Log = log;
    }

    public static string Encode(ClientBridgeMsg msg) =>
      Thoth.Json.Net.Encode.Auto.toString<ClientBridgeMsg>(0, msg, null, FSharpOption<ExtraCoders>.Some(Fable.SignalR.Elmish.Elmish.extra), null);

    public static FSharpResult<ServerBridgeMsg, string> Decode(string json) => Thoth.Json.Net.Decode.fromString(decoder, json);

    /// <summary>
    /// Why a PeerConnected is refused, or null when it is accepted, with the session of its token.
    /// Accepted: the token is one Login gave; the device it was given to has PeerId.Id as its public
    /// key and is PeerId.DeviceId; Ticks is within TicksTolerance of nowUtc; and PeerSignature is
    /// that key's Ed25519 signature of the MD5 of the message's JSON as the client signs it
    /// (002_WelsaRen/src/CoreState.ServerCmds.cs SignConnectionMsgAsync).
    /// </summary>
    public static string Refusal(ServerState state, Security.SignedMessage<ConnectionMsg> signed, DateTime nowUtc, out Session session)
    {
      session = null;
      var msg = signed?.Message;
      if (msg?.PeerId == null)
        return "no message";
      if (msg.Token == null)
        return "no token";
      var known = state.SessionOf(msg.Token.Value);
      if (known == null)
        return "unknown token";
      var device = state.DeviceOf(known.DeviceId);
      if (device == null || device.PublicKey != msg.PeerId.Id)
        return "the key is not the token's device's";
      if (msg.PeerId.DeviceId == null || msg.PeerId.DeviceId.Value != device.Id)
        return "the device id is not the token's device";
      if (!long.TryParse(msg.Ticks, out var ticks) || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
        return $"ticks {msg.Ticks} do not parse";
      if ((nowUtc - new DateTime(ticks, DateTimeKind.Utc)).Duration() > TicksTolerance)
        return $"ticks {msg.Ticks} are not recent";
      var signature = Security.FromURIBase64(signed.PeerSignature);
      var publicKey = Security.FromURIBase64(msg.PeerId.Id);
      if (signature == null || publicKey == null)
        return "the signature or the key is not URI base64";
      var json = Thoth.Json.Net.Encode.Auto.toString<ConnectionMsg>(4, msg, null, FSharpOption<ExtraCoders>.Some(WelsaRen.Config.extra), null);
      var hash = WelsaRen.DependenciesImplementation.md5.Hash(json);
      if (!FSharpAsync.RunSynchronously(WelsaRen.DependenciesImplementation.ed25519.Verify(signature.Value, hash, publicKey.Value), null, null))
        return "bad signature";
      session = known;
      return null;
    }
  }

  public sealed class BridgeHub : Hub
  {
    public const string Path = "/socket/bridge";

    readonly Bridge bridge;

    public BridgeHub(Bridge bridge)
    {
      this.bridge = bridge;
    }

    TextWriter Log => bridge.Log;

    ServerState State => bridge.State;

    string Id => Context.ConnectionId;

    Task Tell(string connectionId, ClientBridgeMsg msg) => Clients.Client(connectionId).SendAsync("Receive", Bridge.Encode(msg));

    static string Name(PeerId peerId) => $"{peerId.Id} ({peerId.Nonce})";

    static FSharpSet<Guid> GroupsOf(OnlinePeer peer) => SetModule.Singleton(peer.AccountId);

    public override async Task OnConnectedAsync()
    {
      var address = Context.GetHttpContext()?.Connection.RemoteIpAddress;
      State.Connect(Id, address?.ToString());
      Log.WriteLine($"bridge {Id}: connected{(address == null ? "" : $" from {address}")}");
      await Tell(Id, ClientBridgeMsg.NewBridgeConnected(BridgeConnectionState.BridgeConnected));
    }

    public override async Task OnDisconnectedAsync(Exception exception)
    {
      var peer = State.Disconnect(Id, out var others);
      Log.WriteLine(peer == null ? $"bridge {Id}: disconnected" : $"bridge {Id}: disconnected, peer {Name(peer.PeerId)} left ({others.Length} told)");
      foreach (var other in others)
        await Tell(other.ConnectionId, ClientBridgeMsg.NewPeerDisconnected(peer.PeerId));
    }

    /// <summary>
    /// The one hub method: a ServerBridgeMsg as JSON.
    /// </summary>
    public async Task Send(string json)
    {
      var decoded = Bridge.Decode(json);
      if (decoded.IsError)
      {
        Log.WriteLine($"bridge {Id}: message does not decode: {decoded.ErrorValue}");
        return;
      }
      switch (decoded.ResultValue)
      {
        case ServerBridgeMsg.PeerConnected connected:
          await PeerConnected(connected.Item);
          break;
        case ServerBridgeMsg.PassCandidate candidate:
          await Pass("candidate", candidate.Item1, sender => ClientBridgeMsg.NewReceivedIceCandidate(sender, candidate.Item2));
          break;
        case ServerBridgeMsg.PassDescription description:
          await Pass("description", description.Item1, sender => ClientBridgeMsg.NewReceivedDescription(sender, description.Item2));
          break;
        case ServerBridgeMsg.ConnectToDevice connect:
          await ConnectToDevice(connect.Item1, connect.Item2);
          break;
      }
    }

    async Task PeerConnected(Security.SignedMessage<ConnectionMsg> signed)
    {
      var refusal = Bridge.Refusal(State, signed, DateTime.UtcNow, out var session);
      if (refusal != null)
      {
        State.Refuse(Id, refusal);
        Log.WriteLine($"bridge {Id}: PeerConnected refused: {refusal}");
        return;
      }
      var peerId = signed.Message.PeerId;
      var peer = State.Accept(Id, session, peerId, out var previous, out var others);
      Log.WriteLine($"bridge {Id}: peer {Name(peerId)} of {State.AccountOf(session.AccountId)?.Username}, device {session.DeviceId}, accepted ({others.Length} other peers)");
      await Tell(Id, ClientBridgeMsg.IdSent);
      await Tell(Id, ClientBridgeMsg.NewInitialPeers(ListModule.OfSeq(others.Select(other => Tuple.Create(GroupsOf(other), other.PeerId)))));
      foreach (var other in others)
      {
        // A connection that was another peer before has left as that peer.
        if (previous != null)
          await Tell(other.ConnectionId, ClientBridgeMsg.NewPeerDisconnected(previous.PeerId));
        await Tell(other.ConnectionId, ClientBridgeMsg.NewNewPeer(GroupsOf(peer), peerId));
      }
      await LocalGroups(peer);
    }

    /// <summary>
    /// A member asks for the owner's device of a share: when the token's account has a share from
    /// the device's account, the device is online and this connection is the token account's peer,
    /// each side is sent NewPeer of the other (its groups: its account id); else dropped.
    /// </summary>
    async Task ConnectToDevice(FSharpOption<string> token, Guid deviceId)
    {
      var session = token == null ? null : State.SessionOf(token.Value);
      var requester = State.PeerOf(Id);
      // The id is a device's, or a share's (the member knows a share by its id only).
      var device = State.DeviceOf(deviceId) ?? (session == null ? null : State.DeviceOfShare(deviceId, session.AccountId));
      var owner = device == null ? null : State.PeerOfDevice(device.Id);
      var refusal = session == null ? "no known token"
        : requester == null || requester.AccountId != session.AccountId ? "the connection is no peer of the token's account"
        : device == null ? "unknown device"
        : !State.SharesWith(device.AccountId, session.AccountId) ? $"{State.AccountOf(device.AccountId)?.Username} shares nothing with {State.AccountOf(session.AccountId)?.Username}"
        : owner == null ? "the device is offline"
        : null;
      if (refusal != null)
      {
        Log.WriteLine($"bridge {Id}: ConnectToDevice {deviceId} dropped: {refusal}");
        return;
      }
      Log.WriteLine($"bridge {Id}: ConnectToDevice {deviceId}: {requester.PeerId.Id} of {State.AccountOf(requester.AccountId)?.Username} and {owner.PeerId.Id} of {State.AccountOf(owner.AccountId)?.Username} told of each other");
      await Tell(Id, ClientBridgeMsg.NewNewPeer(GroupsOf(owner), owner.PeerId));
      await Tell(owner.ConnectionId, ClientBridgeMsg.NewNewPeer(GroupsOf(requester), requester.PeerId));
    }

    /// <summary>
    /// The local-group invites of a newly accepted peer (see the top of this file).
    /// </summary>
    async Task LocalGroups(OnlinePeer peer)
    {
      foreach (var other in State.Neighbours(peer))
      {
        var group = State.LocalGroupOf(other.AccountId);
        Log.WriteLine($"bridge {Id}: local group of {State.AccountOf(other.AccountId)?.Username} ({other.PeerId.Id}) offered to {peer.PeerId.Id} of {State.AccountOf(peer.AccountId)?.Username}");
        await Tell(Id, ClientBridgeMsg.NewLocalGroupsResponse(other.PeerId.Id, Security.ToURIBase64(group.ToByteArray())));
        await Tell(other.ConnectionId, ClientBridgeMsg.NewEncryptLocalGroup(peer.PeerId.Id, Id));
      }
    }

    async Task Pass(string what, PeerId target, Func<PeerId, ClientBridgeMsg> received)
    {
      var sender = State.PeerOf(Id);
      if (sender == null)
      {
        Log.WriteLine($"bridge {Id}: {what} from a connection that is no peer dropped");
        return;
      }
      var to = target == null ? null : State.PeerById(target.Id);
      if (to == null)
      {
        Log.WriteLine($"bridge {Id}: {what} to unknown peer {target?.Id} dropped");
        return;
      }
      Log.WriteLine($"bridge {Id}: {what} from {sender.PeerId.Id} to {to.PeerId.Id}");
      await Tell(to.ConnectionId, received(sender.PeerId));
    }
  }
}
