/*
 * Builds the closure objects that the core Elmish update passes around as F# function values for
 * bridge and peer handling. RunWithFallback delays a runner, starts it as a child async and awaits
 * it through BindChild and ReturnChild. TryWithDefault and HandleException turn any exception from
 * that run into a CoreMsg via runnerOnError. AddNewPeerFoldStep and AddNewPeer thread a (model,
 * command) pair through bridgeMessageUpdate once per new peer. The remaining closures filter peers
 * by nonce, prepend received ICE candidates to optional pending lists, curry a two-state callback,
 * and turn peer entries into PeerDisconnected messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Elmish;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using static Shared.BridgeMessages;
using static Shared.Client;
using Shared;
using CoreMsg = WelsaRen.CoreTypes.CoreMsg;
using CoreModel = WelsaRen.CoreTypes.CoreModel;
using Peer = WelsaRen.CoreTypes.Peer;
using CoreCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<WelsaRen.CoreTypes.CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;


namespace WelsaRen
{
    public static partial class CoreState
    {
        internal sealed partial class ReturnChild : FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>>
        {
            /// <summary>
            /// Identity binder. It returns the awaiting computation from StartChild unchanged, so
            /// binding the started child with it gives an Async that completes with the child's
            /// CoreMsg.
            /// </summary>
            public override FSharpAsync<CoreMsg> Invoke(FSharpAsync<CoreMsg> child)
            {
                return child;
            }

            /// <summary>
            /// The closure has no state, so one shared instance serves every bind.
            /// </summary>
            internal static readonly ReturnChild Instance = new ReturnChild();
        }

        /// <summary>
        /// Bind step over an Async that produces another Async. It runs computation in the given
        /// activation and hands the result to binder, which picks the continuation.
        /// </summary>
        [Serializable]
        internal sealed class BindChild : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
        {
            public FSharpAsync<FSharpAsync<CoreMsg>> computation;
            public FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder;

            internal BindChild(FSharpAsync<FSharpAsync<CoreMsg>> computation, FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
            {
                return AsyncPrimitives.Bind<CoreMsg, FSharpAsync<CoreMsg>>(ctxt, computation, binder);
            }
        }

        [Serializable]
        internal sealed class StartChildRunner : FSharpFunc<Unit, FSharpAsync<CoreMsg>>
        {
            public FSharpAsync<CoreMsg> runner;

            internal StartChildRunner(FSharpAsync<CoreMsg> runner)
            {
                this.runner = runner;
            }

            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar)
            {
                // -1 is the infinite timeout, so the child is never cancelled for taking too long.
                // StartChild returns an outer Async that starts the runner and yields an inner
                // Async that waits for its result.
                FSharpAsync<FSharpAsync<CoreMsg>> startedChild = FSharpAsync.StartChild<CoreMsg>(runner, FSharpOption<int>.Some(-1));
                FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder = ReturnChild.Instance;
                // Binding with ReturnChild flattens Async<Async<CoreMsg>> into Async<CoreMsg>,
                // meaning the child is started and then awaited.
                return AsyncPrimitives.MakeAsync<CoreMsg>(new BindChild(startedChild, binder));
            }
        }

        /// <summary>
        /// Activation body that completes successfully with the captured defaultCmd without running
        /// anything else.
        /// </summary>
        [Serializable]
        internal sealed class ReturnDefault : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
        {
            public CoreMsg defaultCmd;

            internal ReturnDefault(CoreMsg defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(defaultCmd);
            }
        }

        /// <summary>
        /// Exception filter for TryWith. It returns Some for every exception, so none propagates,
        /// and the recovery computation comes from runnerOnError with the captured defaultCmd.
        /// </summary>
        [Serializable]
        internal sealed class HandleException : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>>
        {
            public CoreMsg defaultCmd;

            internal HandleException(CoreMsg defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }

            public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception e)
            {
                return FSharpOption<FSharpAsync<CoreMsg>>.Some(runnerOnError(defaultCmd, e));
            }
        }

        [Serializable]
        internal sealed class TryWithDefault : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
        {
            public CoreMsg defaultCmd;
            public FSharpAsync<CoreMsg> computation;

            internal TryWithDefault(CoreMsg defaultCmd, FSharpAsync<CoreMsg> computation)
            {
                this.defaultCmd = defaultCmd;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
            {
                return AsyncPrimitives.TryWith<CoreMsg>(ctxt, computation, new HandleException(defaultCmd));
            }
        }

        [Serializable]
        internal sealed class RunWithFallback : FSharpFunc<Unit, FSharpAsync<CoreMsg>>
        {
            public CoreMsg defaultCmd;
            public FSharpAsync<CoreMsg> runner;

            internal RunWithFallback(CoreMsg defaultCmd, FSharpAsync<CoreMsg> runner)
            {
                this.defaultCmd = defaultCmd;
                this.runner = runner;
            }

            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar)
            {
                // Delay defers StartChild until the Async is actually run, so each run starts a
                // fresh child of the runner rather than starting one here at construction.
                FSharpAsync<CoreMsg> delayed = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreMsg>(new StartChildRunner(runner));
                // Any exception from the runner becomes runnerOnError(defaultCmd, ex), so the Cmd
                // always yields a CoreMsg rather than faulting the Elmish loop.
                return AsyncPrimitives.MakeAsync<CoreMsg>(new TryWithDefault(defaultCmd, delayed));
            }
        }

        /// <summary>
        /// Projection from a TokenResult to its Token string. It is stateless, so the single
        /// Instance is reused.
        /// </summary>
        [Serializable]
        internal sealed class GetToken : FSharpFunc<TokenResult, string>
        {
            internal GetToken()
            {
            }

            public override string Invoke(TokenResult t)
            {
                return t.Token;
            }

            internal static readonly GetToken Instance = new GetToken();
        }

        /// <summary>
        /// Fold body for one new peer. It feeds NewPeer(set, peerId) through bridgeMessageUpdate
        /// against the accumulated model and batches the accumulated command before the new one,
        /// keeping the order in which peers were added. Starting from c0 with peers A then B, the
        /// result is batch [batch [c0; cmdA]; cmdB], and the model from A's update is the input for
        /// B's.
        /// </summary>
        [Serializable]
        internal sealed class AddNewPeer : FSharpFunc<Tuple<FSharpSet<Guid>, PeerId>, Tuple<CoreModel, CoreCmd>>
        {
            public CoreModel model;
            public CoreCmd cmd;

            internal AddNewPeer(CoreModel model, CoreCmd cmd)
            {
                this.model = model;
                this.cmd = cmd;
            }

            public override Tuple<CoreModel, CoreCmd> Invoke(Tuple<FSharpSet<Guid>, PeerId> peer)
            {
                Tuple<CoreModel, CoreCmd> updated = bridgeMessageUpdate(ClientBridgeMsg.NewNewPeer(peer.Item1, peer.Item2), model);
                CoreModel newModel = updated.Item1;
                CoreCmd newCmd = updated.Item2;
                return new Tuple<CoreModel, CoreCmd>(
                    newModel,
                    Cmd.batch<FSharpList<CoreCmd>, CoreMsg>(
                        FSharpList<CoreCmd>.Cons(cmd, FSharpList<CoreCmd>.Cons(newCmd, FSharpList<CoreCmd>.Empty))));
            }
        }

        /// <summary>
        /// Curried fold folder. It takes the (model, command) state and returns an AddNewPeer that
        /// captures that state and then waits for the (set, peerId) element.
        /// </summary>
        [Serializable]
        internal sealed class AddNewPeerFoldStep : FSharpFunc<Tuple<CoreModel, CoreCmd>, FSharpFunc<Tuple<FSharpSet<Guid>, PeerId>, Tuple<CoreModel, CoreCmd>>>
        {
            internal AddNewPeerFoldStep()
            {
            }

            public override FSharpFunc<Tuple<FSharpSet<Guid>, PeerId>, Tuple<CoreModel, CoreCmd>> Invoke(Tuple<CoreModel, CoreCmd> tupledArg)
            {
                CoreModel model = tupledArg.Item1;
                CoreCmd cmd = tupledArg.Item2;
                return new AddNewPeer(model, cmd);
            }

            internal static readonly AddNewPeerFoldStep Instance = new AddNewPeerFoldStep();
        }

        /// <summary>
        /// Keeps a stored peer unless its nonce equals the captured peer's nonce. Only Nonce is
        /// compared, not the whole PeerId. A match prints "peer disconnected" and returns null,
        /// which is the F# None, so the peer is dropped. Any other peer prints "New peer already
        /// connected" and is kept as Some.
        /// </summary>
        [Serializable]
        internal sealed class DropDisconnectedPeer : FSharpFunc<Peer, FSharpOption<Peer>>
        {
            public PeerId peer;

            internal DropDisconnectedPeer(PeerId peer)
            {
                this.peer = peer;
            }

            public override FSharpOption<Peer> Invoke(Peer p)
            {
                PrintfFormat<Unit, TextWriter, Unit, Unit> format;
                if (p.PeerId.Nonce.Equals(peer.Nonce))
                {
                    format = new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("peer disconnected");
                    PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, format);
                    return null;
                }
                format = new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("New peer already connected");
                PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, format);
                return FSharpOption<Peer>.Some(p);
            }
        }

        /// <summary>
        /// Option.bind wrapper around DropDisconnectedPeer. A None input stays None and prints
        /// nothing, while Some p is checked against the captured peer's nonce.
        /// </summary>
        [Serializable]
        internal sealed class BindDropDisconnectedPeer : FSharpFunc<FSharpOption<Peer>, FSharpOption<Peer>>
        {
            public PeerId peer;

            internal BindDropDisconnectedPeer(PeerId peer)
            {
                this.peer = peer;
            }

            public override FSharpOption<Peer> Invoke(FSharpOption<Peer> p)
            {
                return OptionModule.Bind<Peer, Peer>(new DropDisconnectedPeer(peer), p);
            }
        }

        /// <summary>
        /// Option-to-Option updater for a pending list of bridge messages. A missing list starts
        /// empty, the new ReceivedIceCandidate is consed onto the front, and the result is always
        /// Some. Candidates c1 then c2 give [c2; c1], newest first, so a reader that needs arrival
        /// order must reverse the list.
        /// </summary>
        [Serializable]
        internal sealed class AppendIceCandidate : FSharpFunc<FSharpOption<FSharpList<ClientBridgeMsg>>, FSharpOption<FSharpList<ClientBridgeMsg>>>
        {
            public PeerId peerId;
            public object candidate;

            internal AppendIceCandidate(PeerId peerId, object candidate)
            {
                this.peerId = peerId;
                this.candidate = candidate;
            }

            public override FSharpOption<FSharpList<ClientBridgeMsg>> Invoke(FSharpOption<FSharpList<ClientBridgeMsg>> v)
            {
                FSharpList<ClientBridgeMsg> pending = v == null ? FSharpList<ClientBridgeMsg>.Empty : v.Value;
                return FSharpOption<FSharpList<ClientBridgeMsg>>.Some(
                    FSharpList<ClientBridgeMsg>.Cons(ClientBridgeMsg.NewReceivedIceCandidate(peerId, candidate), pending));
            }
        }

        /// <summary>
        /// Performs the same steps as AppendIceCandidate. It prepends ReceivedIceCandidate(peerId,
        /// candidate) to the existing list, or to an empty one, and always returns Some.
        /// </summary>
        [Serializable]
        internal sealed class AppendPendingIceCandidate : FSharpFunc<FSharpOption<FSharpList<ClientBridgeMsg>>, FSharpOption<FSharpList<ClientBridgeMsg>>>
        {
            public PeerId peerId;
            public object candidate;

            internal AppendPendingIceCandidate(PeerId peerId, object candidate)
            {
                this.peerId = peerId;
                this.candidate = candidate;
            }

            public override FSharpOption<FSharpList<ClientBridgeMsg>> Invoke(FSharpOption<FSharpList<ClientBridgeMsg>> v)
            {
                FSharpList<ClientBridgeMsg> pending = v == null ? FSharpList<ClientBridgeMsg>.Empty : v.Value;
                return FSharpOption<FSharpList<ClientBridgeMsg>>.Some(
                    FSharpList<ClientBridgeMsg>.Cons(ClientBridgeMsg.NewReceivedIceCandidate(peerId, candidate), pending));
            }
        }

        /// <summary>
        /// Second stage of a curried two-argument callback. It forwards the second
        /// BridgeConnectionState to the function already applied to the first.
        /// </summary>
        [Serializable]
        internal sealed class ApplySecondState : FSharpFunc<BridgeConnectionState, Unit>
        {
            public FSharpFunc<BridgeConnectionState, Unit> inner;

            internal ApplySecondState(FSharpFunc<BridgeConnectionState, Unit> inner)
            {
                this.inner = inner;
            }

            public override Unit Invoke(BridgeConnectionState newState)
            {
                return inner.Invoke(newState);
            }
        }

        /// <summary>
        /// Wraps a curried callback. Applying the first state invokes inner immediately, and the
        /// second state is delivered later through ApplySecondState.
        /// </summary>
        [Serializable]
        internal sealed class ApplyFirstState : FSharpFunc<BridgeConnectionState, FSharpFunc<BridgeConnectionState, Unit>>
        {
            public FSharpFunc<BridgeConnectionState, FSharpFunc<BridgeConnectionState, Unit>> inner;

            internal ApplyFirstState(FSharpFunc<BridgeConnectionState, FSharpFunc<BridgeConnectionState, Unit>> inner)
            {
                this.inner = inner;
            }

            public override FSharpFunc<BridgeConnectionState, Unit> Invoke(BridgeConnectionState oldState)
            {
                // inner runs here, when the first state is supplied, not when the second one
                // arrives.
                FSharpFunc<BridgeConnectionState, Unit> applied = inner.Invoke(oldState);
                return new ApplySecondState(applied);
            }
        }

        /// <summary>
        /// Maps one dictionary entry to a command that immediately dispatches
        /// BridgeMsg(PeerDisconnected) with the entry's PeerId; the string key is ignored. Mapped
        /// over a collection, it yields one disconnect message per entry.
        /// </summary>
        [Serializable]
        internal sealed class DisconnectPeer : FSharpFunc<KeyValuePair<string, Peer>, CoreCmd>
        {
            internal DisconnectPeer()
            {
            }

            public override CoreCmd Invoke(KeyValuePair<string, Peer> peer)
            {
                return Cmd.OfFunc.result<CoreMsg>(CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewPeerDisconnected(peer.Value.PeerId)));
            }

            internal static readonly DisconnectPeer Instance = new DisconnectPeer();
        }

        [Serializable]
        internal sealed partial class AddEncryptedGroup : FSharpFunc<CoreModel, Tuple<CoreModel, CoreCmd>>
        {
            /// <summary>
            /// String captured when the closure is created and kept for the point at which it is
            /// applied to a CoreModel.
            /// </summary>
            public string encryptedGroup;

            internal AddEncryptedGroup(string encryptedGroup)
            {
                this.encryptedGroup = encryptedGroup;
            }
        }
    }
}
