/*
 * Turns each message from the signalling hub into a new model and a list of Elmish commands. Relay
 * messages leave the model unchanged and become a single SignalR send on model.Hub. These are
 * candidates, descriptions, signed messages and device connect requests. Messages that change
 * state rebuild CoreModel through its positional constructor, copying every field except the ones
 * being changed. Longer or fallible work, such as checking a new peer or sending the id, becomes a
 * delayed async paired with a fallback message and is handed to Elmish.Cmd.OfAsync.result, so its
 * outcome re-enters this update as a later CoreMsg. Some tags are passed whole to
 * handleReceivedIceCandidate, handleBridgeStateChanged or handleReceivedDescription.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.FSharp.Core;
using Shared;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using SIPSorcery.Net;
using static Shared.BridgeMessages;
using static Library.Holepunch;

namespace WelsaRen
{
    public static partial class CoreState
    {
        /// <summary>
        /// Elmish-style update for messages from the signalling hub. It returns the next model and
        /// the commands to run. Tag 1 goes to handleReceivedIceCandidate, and any tag not listed here
        /// (including 0) goes to handleReceivedDescription.
        /// </summary>
        public static Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> bridgeMessageUpdate(Shared.BridgeMessages.ClientBridgeMsg msg, CoreTypes.CoreModel model)
        {
            // Each case casts msg to the ClientBridgeMsg subclass for its tag.
            switch (msg.Tag)
            {
                // The whole message and model go to the handler unchanged, with null as its third
                // argument; this switch adds no logging or state change for this tag.
                case ClientBridgeMsg.Tags.ReceivedIceCandidate:
                    return handleReceivedIceCandidate(msg, model, null);

                // The candidate is relayed to one named peer through the hub as PassCandidate. The
                // model is returned as it is, so nothing about the peer's connection state is
                // recorded here.
                case ClientBridgeMsg.Tags.SendCandidate:
                {
                    var sendCandidate = (ClientBridgeMsg.SendCandidate)msg;
                    Shared.Client.PeerId target = sendCandidate.Item1;
                    object candidate = sendCandidate.Item2;
                    // %A prints the option as F# structured text, so a missing hub shows as None
                    // here rather than throwing; this runs before the send is built.
                    PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<FSharpOption<Fable.SignalR.Elmish.Elmish.Hub<ServerBridgeMsg, ClientBridgeMsg>>, Unit>>(
                            Console.Out,
                            new PrintfFormat<FSharpFunc<FSharpOption<Fable.SignalR.Elmish.Elmish.Hub<ServerBridgeMsg, ClientBridgeMsg>>, Unit>, TextWriter, Unit, Unit, FSharpOption<Fable.SignalR.Elmish.Elmish.Hub<ServerBridgeMsg, ClientBridgeMsg>>>("Hub:%A"))
                        .Invoke(model.Hub);
                    // Only the public half of the key pair, the device's id, is printed.
                    PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Unit>>(
                            Console.Out,
                            new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Id:%A"))
                        .Invoke(model.KeyPair.PublicStr);
                    // Fable.SignalR's send takes the hub option and yields a command; the command
                    // does the actual send only when Elmish runs it, not during this update.
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        model,
                        Fable.SignalR.Elmish.Cmd.SignalR.send<ServerBridgeMsg, ClientBridgeMsg, CoreTypes.CoreMsg>(model.Hub)
                            .Invoke(ServerBridgeMsg.NewPassCandidate(target, candidate)));
                }

                // Same relay shape as SendCandidate, but the session description goes out as
                // PassDescription and nothing is printed first.
                case ClientBridgeMsg.Tags.SendDescription:
                {
                    var sendDescription = (ClientBridgeMsg.SendDescription)msg;
                    Shared.Client.PeerId target = sendDescription.Item1;
                    var description = sendDescription.Item2;
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        model,
                        Fable.SignalR.Elmish.Cmd.SignalR.send<ServerBridgeMsg, ClientBridgeMsg, CoreTypes.CoreMsg>(model.Hub)
                            .Invoke(ServerBridgeMsg.NewPassDescription(target, description)));
                }

                // A newly announced peer is checked asynchronously; the group set and peer id from
                // the message are captured for checkConnect along with the model as it is at this
                // moment, so later model changes are not seen by that check.
                case ClientBridgeMsg.Tags.NewPeer:
                {
                    var newPeer = (ClientBridgeMsg.NewPeer)msg;
                    FSharpSet<Guid> groups = newPeer.Item1;
                    Shared.Client.PeerId peerId = newPeer.Item2;
                    PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<Shared.Client.PeerId, Unit>>(
                            Console.Out,
                            new PrintfFormat<FSharpFunc<Shared.Client.PeerId, Unit>, TextWriter, Unit, Unit, Shared.Client.PeerId>("Peer Connected: %A"))
                        .Invoke(peerId);
                    // Delay keeps checkConnect from starting until Elmish runs the command.
                    FSharpAsync<CoreTypes.CoreMsg> work = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(u => checkConnect(model, groups, peerId, u)));
                    // The message paired with the work as fallback marks this same peer as
                    // disconnected, so it names the peer id from NewPeer, not any other.
                    CoreTypes.CoreMsg fallback = CoreTypes.CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewPeerDisconnected(peerId));
                    // Both CoreCmdBody and RunWithFallback receive the same fallback message; the
                    // work is nested first inside CoreCmdBody and that result inside
                    // RunWithFallback.
                    FSharpAsync<CoreTypes.CoreMsg> guarded = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new CoreCmdBody(work, fallback));
                    // The model is not changed here; the peer only affects state when the message
                    // produced by the async is dispatched back into update.
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        model,
                        global::Elmish.Cmd.OfAsync.result<CoreTypes.CoreMsg>(
                            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new RunWithFallback(fallback, guarded))));
                }

                // The initial roster arrives as a list of (group set, peer id) pairs, the same
                // shape NewPeer carries one at a time.
                case ClientBridgeMsg.Tags.InitialPeers:
                {
                    var initialPeers = (ClientBridgeMsg.InitialPeers)msg;
                    FSharpList<Tuple<FSharpSet<Guid>, Shared.Client.PeerId>> peers = initialPeers.Item;
                    PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<FSharpList<Tuple<FSharpSet<Guid>, Shared.Client.PeerId>>, Unit>>(
                            Console.Out,
                            new PrintfFormat<FSharpFunc<FSharpList<Tuple<FSharpSet<Guid>, Shared.Client.PeerId>>, Unit>, TextWriter, Unit, Unit, FSharpList<Tuple<FSharpSet<Guid>, Shared.Client.PeerId>>>("Peers: %A"))
                        .Invoke(peers);
                    // The fold runs AddNewPeerFoldStep over each announced peer, carrying the model
                    // and the accumulated commands. An empty peer list leaves the model as it is,
                    // with no commands.
                    Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> folded =
                        ListModule.Fold<Tuple<FSharpSet<Guid>, Shared.Client.PeerId>, Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>>(
                            AddNewPeerFoldStep.Instance,
                            new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                                model,
                                FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty),
                            peers);
                    // Only the model half of the fold result is rebuilt below; the commands
                    // gathered for each peer are returned untouched as folded.Item2.
                    CoreTypes.CoreModel updated = folded.Item1;
                    // The state becomes InGroup after the fold, whatever AddNewPeerFoldStep did, and
                    // even when the peer list was empty. The CoreModel constructor is positional,
                    // so the argument order must follow its field order.
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        new CoreTypes.CoreModel(
                            updated.KeyPair,
                            updated.Peers,
                            updated.Callbacks,
                            Shared.BridgeConnectionState.InGroup,
                            updated.Hub,
                            updated.Dependencies,
                            updated.Name,
                            updated.EncryptedGroups,
                            updated.Token,
                            updated.MappedPaths,
                            updated.MappedPathIds,
                            updated.Devices,
                            updated.Fs,
                            updated.LoginPending,
                            updated.ApiVersionIsCompatible,
                            updated.PendingPeerMessages,
                            updated.SentId),
                        folded.Item2);
                }

                // A disconnect only edits the peer map; connection state, hub and every other
                // field are copied from the incoming model, and no command is issued.
                case ClientBridgeMsg.Tags.PeerDisconnected:
                {
                    var disconnect = (ClientBridgeMsg.PeerDisconnected)msg;
                    Shared.Client.PeerId peerId = disconnect.Item;
                    // F# Map.Change hands the current entry for peerId.Id to the function as an
                    // option (None when the id is absent), then keeps, replaces or removes the key
                    // according to the option it returns.
                    FSharpMap<string, CoreTypes.Peer> activePeers = model.Peers.Change(peerId.Id, new BindDropDisconnectedPeer(peerId));
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        new CoreTypes.CoreModel(
                            model.KeyPair,
                            activePeers,
                            model.Callbacks,
                            model.ConnectionState,
                            model.Hub,
                            model.Dependencies,
                            model.Name,
                            model.EncryptedGroups,
                            model.Token,
                            model.MappedPaths,
                            model.MappedPathIds,
                            model.Devices,
                            model.Fs,
                            model.LoginPending,
                            model.ApiVersionIsCompatible,
                            model.PendingPeerMessages,
                            model.SentId),
                        FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
                }

                // The id is sent in one of two ways depending on whether the hub is ready; both
                // paths keep the model unchanged.
                case ClientBridgeMsg.Tags.SendId:
                {
                    PrintfModule.PrintFormatLineToTextWriter<Unit>(
                        Console.Out,
                        new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Sending key pair"));
                    // Built before the readiness check but returned only inside the ready branch;
                    // GenServerConnectionMsg receives the model captured at this update.
                    FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>> sendIdRetry =
                        waitAndRetry(
                            -1,
                            retryDelayMs,
                            CoreTypes.CoreMsg.NewBridgeMsg(ClientBridgeMsg.SendId),
                            DEFAULT_TIMEOUT,
                            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(u => GenServerConnectionMsg(model))));
                    // All three must hold: the hub option is Some, the state equals
                    // BridgeConnected, and the public key string is neither null nor empty. For
                    // example, a model in state InGroup with a hub and key still takes the other
                    // branch.
                    if (model.Hub != null
                        && model.ConnectionState.Equals(Shared.BridgeConnectionState.BridgeConnected)
                        && !string.IsNullOrEmpty(model.KeyPair.PublicStr))
                    {
                        // Two retry loops start together. One sends the signed id, falling back to
                        // SendId. The other checks the server's API version, falling back to Restart.
                        return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                            model,
                            global::Elmish.Cmd.batch<FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>, CoreTypes.CoreMsg>(
                                FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>.Cons(
                                    waitAndRetry(
                                        -1,
                                        retryDelayMs,
                                        CoreTypes.CoreMsg.Restart,
                                        DEFAULT_TIMEOUT,
                                        ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(u => CheckServerVersion()))),
                                    FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>.Cons(
                                        sendIdRetry,
                                        FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>.Empty))));
                    }
                    // When the hub is not ready, SendId() runs once under the same
                    // work-and-fallback wrapping as NewPeer, and the fallback is this same SendId
                    // message, so a later dispatch can repeat the attempt.
                    CoreTypes.CoreMsg fallback = CoreTypes.CoreMsg.NewBridgeMsg(ClientBridgeMsg.SendId);
                    FSharpAsync<CoreTypes.CoreMsg> work = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(u => SendId()));
                    FSharpAsync<CoreTypes.CoreMsg> guarded = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new CoreCmdBody(work, fallback));
                    // Unlike the ready branch, this path issues no server version check.
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        model,
                        global::Elmish.Cmd.OfAsync.result<CoreTypes.CoreMsg>(
                            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new RunWithFallback(fallback, guarded))));
                }

                // A request to reach a device by its Guid is relayed as ConnectToDevice together
                // with the login token, if any.
                case ClientBridgeMsg.Tags.BeginConnectToDevice:
                {
                    var beginConnect = (ClientBridgeMsg.BeginConnectToDevice)msg;
                    Guid deviceId = beginConnect.Item;
                    // Option.map leaves the token None when no login token exists; otherwise
                    // GetToken turns the TokenResult into the string that is sent.
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        model,
                        Fable.SignalR.Elmish.Cmd.SignalR.send<ServerBridgeMsg, ClientBridgeMsg, CoreTypes.CoreMsg>(model.Hub)
                            .Invoke(ServerBridgeMsg.NewConnectToDevice(
                                OptionModule.Map<Shared.TokenResult, string>(GetToken.Instance, model.Token),
                                deviceId)));
                }

                // A signed connection message is forwarded unchanged to the hub, wrapped as
                // PeerConnected.
                case ClientBridgeMsg.Tags.SendSignedMessage:
                {
                    var signedMessage = (ClientBridgeMsg.SendSignedMessage)msg;
                    Shared.Security.SignedMessage<Shared.Client.ConnectionMsg> signedMsg = signedMessage.Item;
                    PrintfModule.PrintFormatLineToTextWriter<Unit>(
                        Console.Out,
                        new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Sending signed message"));
                    // The hub option is passed as is, with no readiness check like the one in the
                    // SendId case.
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        model,
                        Fable.SignalR.Elmish.Cmd.SignalR.send<ServerBridgeMsg, ClientBridgeMsg, CoreTypes.CoreMsg>(model.Hub)
                            .Invoke(ServerBridgeMsg.NewPeerConnected(signedMsg)));
                }

                // The reported bridge state is compared with the model's current state to decide
                // whether anything must change.
                case ClientBridgeMsg.Tags.BridgeConnected:
                {
                    var bridgeConnected = (ClientBridgeMsg.BridgeConnected)msg;
                    Shared.BridgeConnectionState connState = bridgeConnected.Item;
                    // The format has two %A holes, so printf yields a curried function of two
                    // states; InvokeFast below applies both at once, printing the new state first
                    // and then the current one.
                    FSharpFunc<Shared.BridgeConnectionState, FSharpFunc<Shared.BridgeConnectionState, Unit>> print =
                        PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<Shared.BridgeConnectionState, FSharpFunc<Shared.BridgeConnectionState, Unit>>>(
                            Console.Out,
                            new PrintfFormat<FSharpFunc<Shared.BridgeConnectionState, FSharpFunc<Shared.BridgeConnectionState, Unit>>, TextWriter, Unit, Unit, Tuple<Shared.BridgeConnectionState, Shared.BridgeConnectionState>>("%A %A"));
                    FSharpFunc<Shared.BridgeConnectionState, Shared.BridgeConnectionState>.InvokeFast<Unit>(print, connState, model.ConnectionState);
                    // Equality is structural on BridgeConnectionState. For example,
                    // BridgeConnected arriving while the model is already BridgeConnected skips
                    // the handler and falls through to the no-op return.
                    if (!connState.Equals(model.ConnectionState))
                    {
                        return handleBridgeStateChanged(model, connState, null);
                    }
                    // Repeated reports of the same state cost nothing: the model is unchanged and
                    // no command is produced.
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        model,
                        FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
                }

                // The reply carries a public key and an encrypted group id as strings.
                case ClientBridgeMsg.Tags.LocalGroupsResponse:
                {
                    var response = (ClientBridgeMsg.LocalGroupsResponse)msg;
                    string publicKey = response.publicKey;
                    string encryptedGroupId = response.encryptedGroupId;
                    // Both strings must decode as URI-safe base64. The decoded bytes are used only
                    // as a check, and JoinLocalGroupCmd still receives the original encrypted
                    // string.
                    FSharpOption<byte[]> publicKeyBytes = Shared.Security.FromURIBase64(publicKey);
                    FSharpOption<byte[]> groupIdBytes = Shared.Security.FromURIBase64(encryptedGroupId);
                    // FromURIBase64 returns an option, and null here is F# None, so a single
                    // undecodable string is enough to drop the reply.
                    if (publicKeyBytes != null && groupIdBytes != null)
                    {
                        // JoinLocalGroupCmd is itself a command and is placed directly in the
                        // list; it receives the model as it is at this update.
                        return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                            model,
                            FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Cons(
                                new JoinLocalGroupCmd(model, encryptedGroupId),
                                FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty));
                    }
                    // A malformed reply is ignored: the model is unchanged and no command or log
                    // line is produced.
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        model,
                        FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
                }

                // A request to encrypt the local group for a given public key and connection id.
                case ClientBridgeMsg.Tags.EncryptLocalGroup:
                {
                    var encryptLocalGroup = (ClientBridgeMsg.EncryptLocalGroup)msg;
                    string publicKey = encryptLocalGroup.publicKey;
                    string connectionId = encryptLocalGroup.connectionId;
                    // Only the public key is validated; the connection id is not checked before
                    // being stored in the fallback message.
                    if (Shared.Security.FromURIBase64(publicKey) != null)
                    {
                        // The work is DefaultCmdBody.Instance; neither the public key nor the
                        // connection id is passed to it here.
                        FSharpAsync<CoreTypes.CoreMsg> work = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(DefaultCmdBody.Instance);
                        // The fallback rebuilds the same EncryptLocalGroup message from the
                        // original strings, so dispatching it brings the same request back into
                        // this case.
                        CoreTypes.CoreMsg fallback = CoreTypes.CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewEncryptLocalGroup(publicKey, connectionId));
                        FSharpAsync<CoreTypes.CoreMsg> guarded = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new CoreCmdBody(work, fallback));
                        return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                            model,
                            global::Elmish.Cmd.OfAsync.result<CoreTypes.CoreMsg>(
                                ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new RunWithFallback(fallback, guarded))));
                    }
                    // A key that does not decode produces neither work nor a fallback, so the
                    // request is dropped.
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        model,
                        FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
                }

                // Confirms that the id was delivered; this is the only case that sets the last
                // CoreModel field.
                case ClientBridgeMsg.Tags.IdSent:
                    // Every field is copied except SentId, the final positional argument, which
                    // becomes true. No command follows, so the retries started by SendId are not
                    // cancelled from here.
                    return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                        new CoreTypes.CoreModel(
                            model.KeyPair,
                            model.Peers,
                            model.Callbacks,
                            model.ConnectionState,
                            model.Hub,
                            model.Dependencies,
                            model.Name,
                            model.EncryptedGroups,
                            model.Token,
                            model.MappedPaths,
                            model.MappedPathIds,
                            model.Devices,
                            model.Fs,
                            model.LoginPending,
                            model.ApiVersionIsCompatible,
                            model.PendingPeerMessages,
                            true),
                        FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
            }
            // Every case above returns, so only tags without a case reach this line, and the
            // message is passed through unchanged with a null third argument.
            return handleReceivedDescription(msg, model, null);
        }
    }
}
