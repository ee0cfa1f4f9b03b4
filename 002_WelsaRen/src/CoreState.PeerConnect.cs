/*
 * Sets up and manages WebRTC connections to peers for the core update loop, along with a few small
 * async and function helpers. checkConnect either reuses a stored peer or creates a new one, then
 * passes it to connectPeer. connectPeer attaches connection and channel handlers that feed
 * messages back through the shared dispatch function, and on the side that owns the channel it
 * sends an offer. addConnectedPeer is the model step for an added peer: it stores the peer and
 * replays the bridge messages queued for it. safeCmd and runWithTimeout turn a failure or a
 * timeout into a fallback message through their OnError handlers.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;

namespace WelsaRen
{
    public static partial class CoreState
    {
        /// <summary>
        /// Every async block in this class is built with F#'s default builder, so Delay, Bind,
        /// TryWith and Return behave as they would inside an F# async { } expression.
        /// </summary>
        private static FSharpAsyncBuilder asyncBuilder => ExtraTopLevelOperators.DefaultAsyncBuilder;

        private static FSharpFunc<T, TResult> toFSharpFunc<T, TResult>(Func<T, TResult> f) => FuncConvert.FromFunc(f);

        /// <summary>
        /// Starts an async without waiting for it, passing no cancellation token. It returns null
        /// because F# represents unit as null.
        /// </summary>
        internal static readonly FSharpFunc<FSharpAsync<Unit>, Unit> startAsync =
            toFSharpFunc<FSharpAsync<Unit>, Unit>(x => { FSharpAsync.Start(x, null); return null; });

        /// <summary>
        /// Ignores the retry count, so every retry waits 1000 ms.
        /// </summary>
        internal static readonly FSharpFunc<int, int> retryDelayMs =
            toFSharpFunc<int, int>(_arg1 => 1000);

        internal static readonly FSharpFunc<TokenResult, Guid> deviceIdOf =
            toFSharpFunc<TokenResult, Guid>(l => l.DeviceId);

        internal static readonly FSharpFunc<TokenResult, string> tokenOf =
            toFSharpFunc<TokenResult, string>(t => t.Token);

        public static FSharpAsync<CoreTypes.CoreMsg> checkConnect(CoreTypes.CoreModel model, FSharpSet<Guid> permissions, Client.PeerId peerId, Unit _arg4)
        {
            // Delay postpones the peer lookup until the returned async runs, rather than doing it
            // when checkConnect is called.
            return asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(_ =>
            {
                FSharpOption<CoreTypes.Peer> found = model.Peers.TryFind(peerId.Id);
                bool reuse = false;
                // A stored peer is reused only if it has the same id and the same nonce. A stored
                // peer with the same id but a different nonce is replaced by a newly created one.
                if (found != null && found.Value.PeerId.Nonce == peerId.Nonce)
                {
                    // A peer with no DataChannel gives None here, so reuse stays false and a new
                    // peer is created.
                    FSharpOption<WebRTC.RTCDataChannelState> state = OptionModule.Map(toFSharpFunc<WebRTC.RTCDataChannelBase, WebRTC.RTCDataChannelState>(_arg5 => _arg5.ReadyState), found.Value.DataChannel);
                    reuse = state != null && state.Value.IsOpen;
                }
                FSharpAsync<CoreTypes.Peer> peer = reuse
                    ? asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>>(__ => reuseConnectedPeer(found.Value)))
                    : asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>>(__ => createPeer(model, permissions, peerId)));
                // Both branches end in connectPeer. For a reused peer whose channel is open,
                // connectPeer only returns AddNewPeerMsg.
                return asyncBuilder.Bind(peer, toFSharpFunc<CoreTypes.Peer, FSharpAsync<CoreTypes.CoreMsg>>(p => connectPeer(model, peerId, p)));
            }));
        }

        /// <summary>
        /// Wires a new peer's connection to the update loop (channel messages through the signed
        /// message loop peerMessageLoop, channel open reportDataChannelOpened, connection state reportConnectionStateChanged, ICE candidates, channels the
        /// other side opens), adds the peer to the model and, on the side that opened the channel,
        /// sends the offer. A reused peer, whose channel is open, is wired already and only added.
        /// A failure ends the peer through initiatePeerOnError.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> connectPeer(CoreTypes.CoreModel model, Client.PeerId peerId, CoreTypes.Peer peer)
        {
            return asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(_ =>
                asyncBuilder.TryWith(
                    asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(__ =>
                    {
                        CoreTypes.CoreMsg addPeer = CoreTypes.CoreMsg.NewAddNewPeerMsg(peer);
                        // Returning early for an open channel keeps the handlers below from being
                        // attached a second time to a peer that already has them.
                        if (peer.DataChannel != null && peer.DataChannel.Value.ReadyState.IsOpen)
                            return asyncBuilder.Return(addPeer);
                        FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch = CoreState.dispatch;
                        // Each new peer gets its own mailbox. The message handler posts incoming
                        // text into it, and peerMessageLoop takes the messages out one at a time.
                        FSharpMailboxProcessor<string> inbox = FSharpMailboxProcessor<string>.Start(toFSharpFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>>(box => peerMessageLoop<Unit>(peer, dispatch, box)), null);
                        Action<WebRTC.RTCDataChannelBase> setupChannel = dc =>
                        {
                            dc.OnOpen = reportDataChannelOpened<Unit>(peer, dispatch);
                            // Only string messages are posted to the mailbox. This handler drops
                            // any other payload.
                            WebRTC.AttachMessageHandler(dc, toFSharpFunc<object, Unit>(message => { if (message is string text) inbox.Post(text); return null; }), null);
                        };
                        peer.Connection.OnConnectionStateChange = reportConnectionStateChanged<Unit>(peer, dispatch);
                        // The other side reads candidate, sdpMid and sdpMLineIndex from a JSON object.
                        peer.Connection.OnIceCandidate = toFSharpFunc<WebRTC.RTCPeerConnectionIceEvent, Unit>(ice =>
                        {
                            // An event with no candidate sends nothing to the bridge.
                            if (ice.Candidate != null)
                            {
                                WebRTC.RTCIceCandidate c = ice.Candidate.Value;
                                Newtonsoft.Json.Linq.JObject candidate = new Newtonsoft.Json.Linq.JObject(
                                    new Newtonsoft.Json.Linq.JProperty("candidate", c.candidate),
                                    new Newtonsoft.Json.Linq.JProperty("sdpMid", OptionModule.DefaultValue("", c.sdpMid)),
                                    new Newtonsoft.Json.Linq.JProperty("sdpMLineIndex", OptionModule.DefaultValue(0u, c.sdpMLineIndex)));
                                dispatch.Invoke(CoreTypes.CoreMsg.NewBridgeMsg(BridgeMessages.ClientBridgeMsg.NewSendCandidate(peer.PeerId, candidate)));
                            }
                            return null;
                        });
                        peer.Connection.OnDataChannel = toFSharpFunc<WebRTC.RTCDataChannelBase, Unit>(dc =>
                        {
                            // A channel labelled with a transfer request carries that one transfer
                            // (PeerAPI.SharedFileSystem.OpenFile); any other is the peer's main channel.
                            FSharpResult<CoreTypes.TransferRequest, string> transfer = Thoth.Json.Net.Decode.Auto.fromString<CoreTypes.TransferRequest>(dc.Label, null, FSharpOption<Thoth.Json.Net.ExtraCoders>.Some(Config.extra));
                            if (transfer.IsOk)
                            {
                                // A transfer channel is not passed through setupChannel, so it
                                // gets no open handler here and never reaches the peer's mailbox.
                                dispatch.Invoke(CoreTypes.CoreMsg.NewPeerDataChannelMsg(peer.PeerId, dc, CoreTypes.PeerDataChannelMsg.NewTransferRequested(transfer.ResultValue)));
                                return null;
                            }
                            setupChannel(dc);
                            dispatch.Invoke(CoreTypes.CoreMsg.NewRTCConfigMsg(CoreTypes.RTCConfigMsg.NewReceivedDataChannel(peer.PeerId, dc)));
                            // A channel can arrive open already, and then its open event has passed.
                            if (dc.ReadyState.IsOpen)
                                dispatch.Invoke(CoreTypes.CoreMsg.NewRTCConfigMsg(CoreTypes.RTCConfigMsg.NewDataChannelOpened(peer.PeerId)));
                            return null;
                        });
                        // With no channel of its own, this side waits for the other side's offer.
                        // Its peer is added through the returned message, and no offer is created.
                        if (peer.DataChannel == null)
                            return asyncBuilder.Return(addPeer);
                        // This side opened the channel: the peer is in the model before the answer comes.
                        setupChannel(peer.DataChannel.Value);
                        dispatch.Invoke(addPeer);
                        // The offer is set as the local description before it is sent. If any step
                        // here throws, the TryWith handler passes the exception to
                        // initiatePeerOnError.
                        return asyncBuilder.Bind(peer.Connection.CreateOffer(), toFSharpFunc<Shared.RTC.RTCSessionDescription, FSharpAsync<CoreTypes.CoreMsg>>(offer =>
                            asyncBuilder.Bind(peer.Connection.SetLocalDescription(offer), toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(___ =>
                                asyncBuilder.Return(CoreTypes.CoreMsg.NewBridgeMsg(BridgeMessages.ClientBridgeMsg.NewSendDescription(peer.PeerId, offer)))))));
                    })),
                    toFSharpFunc<Exception, FSharpAsync<CoreTypes.CoreMsg>>(e => initiatePeerOnError(peer, e)))));
        }

        /// <summary>
        /// Puts the peer in the model unless the model holds it already under the same nonce, and
        /// replays in arrival order the descriptions and candidates queued for it in PendingPeerMessages before it
        /// was there.
        /// </summary>
        internal static Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> addConnectedPeer(CoreTypes.CoreModel model, CoreTypes.Peer peer)
        {
            FSharpOption<CoreTypes.Peer> existing = model.Peers.TryFind(peer.PeerId.Id);
            // If the peer is already present with the same nonce, the map is left as it is.
            // Otherwise Add stores the peer under its id, replacing any older entry.
            FSharpMap<string, CoreTypes.Peer> peers = existing != null && existing.Value.PeerId.Nonce == peer.PeerId.Nonce ? model.Peers : model.Peers.Add(peer.PeerId.Id, peer);
            FSharpOption<FSharpList<BridgeMessages.ClientBridgeMsg>> queued = model.PendingPeerMessages.TryFind(peer.PeerId.Id);
            FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> replay = queued == null
                ? FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>.Empty
                : ListModule.Map(toFSharpFunc<BridgeMessages.ClientBridgeMsg, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(m => Elmish.Cmd.OfFunc.result<CoreTypes.CoreMsg>(CoreTypes.CoreMsg.NewBridgeMsg(m))), ListModule.Reverse(queued.Value));
            // The pending entry for this id is removed even when the peer was already present, so
            // the same queued messages are never replayed twice.
            return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                new CoreTypes.CoreModel(model.KeyPair, peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages.Remove(peer.PeerId.Id), model.SentId),
                Elmish.Cmd.batch<FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>, CoreTypes.CoreMsg>(replay));
        }

        /// <summary>
        /// Wraps a command so any exception becomes safeCmdOnError's result built from defaultCmd, and
        /// the caller always gets a message back.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> safeCmd(FSharpAsync<CoreTypes.CoreMsg> cmd, CoreTypes.CoreMsg defaultCmd)
        {
            // Delay and TryWith catch exceptions raised while cmd runs, not only those raised when
            // it starts.
            return asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(_ =>
                asyncBuilder.TryWith(
                    asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(__ => cmd)),
                    toFSharpFunc<Exception, FSharpAsync<CoreTypes.CoreMsg>>(e => safeCmdOnError(defaultCmd, e)))));
        }

        /// <summary>
        /// Runs runner as a child async limited to DEFAULT_TIMEOUT milliseconds. Awaiting the child
        /// raises a TimeoutException when the limit passes, and the handler below turns that, like
        /// any other exception, into runWithTimeoutOnError's result built from defaultCmd.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> runWithTimeout(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> runner)
        {
            return asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(_ =>
                asyncBuilder.TryWith(
                    asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(__ =>
                        asyncBuilder.Bind(
                            FSharpAsync.StartChild(runner, FSharpOption<int>.Some(DEFAULT_TIMEOUT)),
                            toFSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>>(child => child)))),
                    toFSharpFunc<Exception, FSharpAsync<CoreTypes.CoreMsg>>(e => runWithTimeoutOnError(defaultCmd, e)))));
        }

        /// <summary>
        /// Waits for the signature bytes, encodes them with Security.ToURIBase64 and pairs them
        /// with the unchanged message. Any failure in the signature async passes straight to the
        /// caller.
        /// </summary>
        internal static FSharpAsync<Security.SignedMessage<Client.ConnectionMsg>> signedConnectionMsg(Client.ConnectionMsg connectionMsg, FSharpAsync<byte[]> signature)
        {
            return asyncBuilder.Bind(signature, toFSharpFunc<byte[], FSharpAsync<Security.SignedMessage<Client.ConnectionMsg>>>(mySignature =>
                asyncBuilder.Return(new Security.SignedMessage<Client.ConnectionMsg>(connectionMsg, Security.ToURIBase64(mySignature)))));
        }
    }
}
