using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
namespace WelsaRen
{
    public static partial class CoreState
    {
        /// <summary>
        /// Used when applying a remote answer fails (SetRemoteDescriptionCommand). It logs the error
        /// event, prints it and dispatches PeerDisconnected for the peer, since the flow runs outside
        /// the update and can only report through dispatch.
        /// </summary>
        internal static FSharpAsync<Unit> remoteDescriptionOnError(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch, Exception e)
        {
            logEvent.Invoke(Shared.EventType.NewError((e).Message, (e).StackTrace));
            PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string> patternInput = new PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string>("Error setting remote description: %s");
            PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, patternInput).Invoke((e).Message);
            dispatch.Invoke(CoreTypes.CoreMsg.NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg.NewPeerDisconnected(peer.PeerId)));
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        /// <summary>
        /// Handles a received connection description for a peer. The incoming message must be a
        /// ReceivedDescription case: the cast on the next line yields null for any other case, and
        /// reading Item1 would then throw.
        /// </summary>
        internal static Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> handleReceivedDescription(Shared.BridgeMessages.ClientBridgeMsg msg, CoreTypes.CoreModel model, Unit unitVar)
        {
            var received = msg as Shared.BridgeMessages.ClientBridgeMsg.ReceivedDescription;
            var peerId = received.Item1;
            var desc = received.Item2;
            // Peers are looked up by Id only. The nonce is not checked here, unlike the candidate
            // handler below, so a description from a stale session still reaches the known peer.
            var matchValue = model.Peers.TryFind((peerId).Id);
            Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, System.IO.TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit> patternInput;
            FSharpMap<string, FSharpList<Shared.BridgeMessages.ClientBridgeMsg>> patternInput_1;

            // An unknown peer is not an error. The message is queued in PendingPeerMessages under the peer Id and
            // no command is issued, so it can be handled once the peer is known.
            if (matchValue == null)
            {
                patternInput = new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, System.IO.TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>("Peer not found");
                Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter<Unit>(System.Console.Out, patternInput);
                // Change lets the prependReceivedDescription function decide the new queue for this Id from the existing
                // entry, which is absent when nothing was queued yet. Every other model field is
                // copied unchanged, and only the queue field is replaced.
                patternInput_1 = model.PendingPeerMessages.Change((peerId).Id, prependReceivedDescription(peerId, desc));
                return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(new CoreTypes.CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, patternInput_1, model.SentId), FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
            }

            var peer = matchValue.Value;
            FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>> cmd;
            // Only Offer and Answer descriptions produce work. Any other tag yields an
            // empty command list, so the model is returned as is.
            switch (desc.Type.Tag)
            {
                case Shared.RTC.RTCSdpType.Tags.Offer:
                    {
                        // The PeerDisconnected message is built once and handed to both wrappers
                        // and the outer async. Every failure path in this branch therefore falls
                        // back to the same disconnect for this peer.
                        var disconnected = CoreTypes.CoreMsg.NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg.NewPeerDisconnected(peer.PeerId));
                        FSharpAsync<CoreTypes.CoreMsg> answer = consumeRemoteDescription(desc, peer);
                        FSharpAsync<CoreTypes.CoreMsg> guarded = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new TryCommandBody(disconnected, answer));
                        // The answer async is nested in two further layers, guarded and then the
                        // outer Delay, each carrying the fallback. Cmd.OfAsyncWith.result runs the
                        // result through StartAsyncFunc and dispatches whatever message the async
                        // produces.
                        cmd = Elmish.Cmd.OfAsyncWith.result<CoreTypes.CoreMsg>(StartAsyncFunc.Instance, ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new TryWithTimeoutBody(disconnected, guarded)));
                        break;
                    }
                case Shared.RTC.RTCSdpType.Tags.Answer:
                    {
                        // A single command is built from SetRemoteDescriptionCommand, which captures the description and
                        // the peer. Nothing runs until the runtime executes the command with its
                        // dispatch function.
                        cmd = FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Cons(new SetRemoteDescriptionCommand(desc, peer), FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
                        break;
                    }
                default:
                    {
                        cmd = FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty;
                        break;
                    }
            }
            // The model is returned unchanged for a known peer. Only the command carries the work.
            return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(model, cmd);
        }

        internal static FSharpAsync<T> peerMessageLoopBody<T>(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch, FSharpMailboxProcessor<string> inbox, Unit unitVar0)
        {
            return peerMessageLoop<T>(peer, dispatch, inbox);
        }

        internal static FSharpFunc<T, Unit> reportDataChannelOpened<T>(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch)
        {
            return new ReportDataChannelOpened<T>(peer, dispatch);
        }

        internal static FSharpFunc<T, Unit> reportConnectionStateChanged<T>(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch)
        {
            return new ReportConnectionStateChanged<T>(peer, dispatch);
        }

        /// <summary>
        /// Event callback built by reportDataChannelOpened: whatever the event carries, it dispatches DataChannelOpened
        /// for the peer's PeerId, so the update sends Hello once the stored channel is open.
        /// </summary>
        [Serializable]
        internal sealed class ReportDataChannelOpened<T> : FSharpFunc<T, Unit>
        {
            public CoreTypes.Peer peer;
            public FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch;

            internal ReportDataChannelOpened(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch)
            {
                this.peer = peer;
                this.dispatch = dispatch;
            }

            public override Unit Invoke(T _arg)
            {
                this.dispatch.Invoke(CoreTypes.CoreMsg.NewRTCConfigMsg(CoreTypes.RTCConfigMsg.NewDataChannelOpened(this.peer.PeerId)));
                return null;
            }
        }

        /// <summary>
        /// Event callback built by reportConnectionStateChanged: it dispatches ConnectionStateChanged for the peer's PeerId, so
        /// the update checks the stored channel and drops the peer when it is closed or closing.
        /// </summary>
        [Serializable]
        internal sealed class ReportConnectionStateChanged<T> : FSharpFunc<T, Unit>
        {
            public CoreTypes.Peer peer;
            public FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch;

            internal ReportConnectionStateChanged(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch)
            {
                this.peer = peer;
                this.dispatch = dispatch;
            }

            public override Unit Invoke(T _arg)
            {
                this.dispatch.Invoke(CoreTypes.CoreMsg.NewRTCConfigMsg(CoreTypes.RTCConfigMsg.NewConnectionStateChanged(this.peer.PeerId)));
                return null;
            }
        }

        /// <summary>
        /// Used when setting up an initiating peer fails. It logs the error event first, then
        /// prints it, and resolves to a PeerDisconnected message for the peer's PeerId.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> initiatePeerOnError(CoreTypes.Peer peer, Exception e)
        {
            logEvent.Invoke(Shared.EventType.NewError((e).Message, (e).StackTrace));
            PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string> patternInput = new PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string>("Error setting up peer initiating: %s");
            PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, patternInput).Invoke((e).Message);
            var defaultCmd = CoreTypes.CoreMsg.NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg.NewPeerDisconnected(peer.PeerId));
            return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnDefaultCommand(defaultCmd));
        }

        /// <summary>
        /// This handler and the five that follow differ only in the async type they wrap. Each logs
        /// and prints the exception, then resolves to the caller's defaultCmd instead of
        /// rethrowing. Unlike initiatePeerOnError, they print without a trailing newline.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> bso(CoreTypes.CoreMsg defaultCmd, Exception e)
        {
            logEvent.Invoke(Shared.EventType.NewError((e).Message, (e).StackTrace));
            PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string> patternInput = new PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string>("Error: %s");
            PrintfModule.PrintFormatToTextWriter(System.Console.Out, patternInput).Invoke((e).Message);
            return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnDefaultCommand(defaultCmd));
        }

        internal static FSharpAsync<CoreTypes.CoreMsg> bsp(CoreTypes.CoreMsg defaultCmd, Exception e)
        {
            logEvent.Invoke(Shared.EventType.NewError((e).Message, (e).StackTrace));
            PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string> patternInput = new PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string>("Error: %s");
            PrintfModule.PrintFormatToTextWriter(System.Console.Out, patternInput).Invoke((e).Message);
            return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnDefaultCommand(defaultCmd));
        }

        internal static FSharpAsync<CoreTypes.CoreMsg> bsq(CoreTypes.CoreMsg defaultCmd, Exception e)
        {
            logEvent.Invoke(Shared.EventType.NewError((e).Message, (e).StackTrace));
            PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string> patternInput = new PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string>("Error: %s");
            PrintfModule.PrintFormatToTextWriter(System.Console.Out, patternInput).Invoke((e).Message);
            return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnDefaultCommand(defaultCmd));
        }

        internal static FSharpAsync<CoreTypes.CoreMsg> bsr(CoreTypes.CoreMsg defaultCmd, Exception e)
        {
            logEvent.Invoke(Shared.EventType.NewError((e).Message, (e).StackTrace));
            PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string> patternInput = new PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string>("Error: %s");
            PrintfModule.PrintFormatToTextWriter(System.Console.Out, patternInput).Invoke((e).Message);
            return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnDefaultCommand(defaultCmd));
        }

        internal static FSharpAsync<CoreTypes.CoreMsg> coreCmdOnError(CoreTypes.CoreMsg defaultCmd, Exception e)
        {
            logEvent.Invoke(Shared.EventType.NewError((e).Message, (e).StackTrace));
            PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string> patternInput = new PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string>("Error: %s");
            PrintfModule.PrintFormatToTextWriter(System.Console.Out, patternInput).Invoke((e).Message);
            return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnDefaultCmd(defaultCmd));
        }

        internal static FSharpAsync<CoreTypes.CoreMsg> timedCmdOnError(CoreTypes.CoreMsg defaultCmd, Exception e)
        {
            logEvent.Invoke(Shared.EventType.NewError((e).Message, (e).StackTrace));
            PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string> patternInput = new PrintfFormat<FSharpFunc<string, Unit>, System.IO.TextWriter, Unit, Unit, string>("Error: %s");
            PrintfModule.PrintFormatToTextWriter(System.Console.Out, patternInput).Invoke((e).Message);
            return Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnTimedDefaultCmd(defaultCmd));
        }

        /// <summary>
        /// Handles a received network candidate. The message must be a ReceivedIceCandidate case,
        /// for the same reason as in handleReceivedDescription.
        /// </summary>
        internal static Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> handleReceivedIceCandidate(Shared.BridgeMessages.ClientBridgeMsg msg, CoreTypes.CoreModel model, Unit unitVar)
        {
            var received = msg as Shared.BridgeMessages.ClientBridgeMsg.ReceivedIceCandidate;
            var peerId = received.Item1;
            var cand = received.Item2;
            var matchValue = model.Peers.TryFind((peerId).Id);
            Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, System.IO.TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit> patternInput;
            FSharpMap<string, FSharpList<Shared.BridgeMessages.ClientBridgeMsg>> patternInput_1;

            // A candidate that arrives before its peer is known is queued under the peer Id rather
            // than dropped.
            if (matchValue == null)
            {
                patternInput = new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, System.IO.TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>("Peer not found for candidate. Scheduling");
                Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, patternInput);
                patternInput_1 = model.PendingPeerMessages.Change((peerId).Id, new AppendIceCandidate(peerId, cand));
                return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(new CoreTypes.CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, patternInput_1, model.SentId), FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
            }

            var peer = (matchValue).Value;
            // A known peer whose stored nonce differs from the incoming one belongs to another
            // session. The candidate is queued, not applied, so it can be applied once a peer with
            // the matching nonce is in place.
            if (peer.PeerId.Nonce != (peerId).Nonce)
            {
                patternInput = new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, System.IO.TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>("Nonces do not match. Scheduling");
                Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, patternInput);
                patternInput_1 = model.PendingPeerMessages.Change((peerId).Id, new AppendPendingIceCandidate(peerId, cand));
                return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(new CoreTypes.CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, patternInput_1, model.SentId), FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
            }

            // The candidate must be a JObject with candidate, sdpMid and sdpMLineIndex fields. A
            // failed cast throws, and a missing field makes GetValue return null, so ToString
            // throws. A non-integer sdpMLineIndex makes int.Parse throw. Each of these escapes the
            // update function.
            var jObject = (Newtonsoft.Json.Linq.JObject) cand;
            var candidateFormat = new PrintfFormat<FSharpFunc<Tuple<string, string, string>, Unit>, System.IO.TextWriter, Unit, Unit, Tuple<string, string, string>>("Received Candidate from peer: %A");
            var printCandidate = Microsoft.FSharp.Core.PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, candidateFormat);
            var content = ((jObject).GetValue("candidate")).ToString();
            var sdpMid = ((jObject).GetValue("sdpMid")).ToString();
            var sdpMLine = ((jObject).GetValue("sdpMLineIndex")).ToString();
            printCandidate.Invoke(new Tuple<string, string, string>(content, sdpMid, sdpMLine));
            var cmd = peer.Connection.AddIceCandidate(((jObject).GetValue("candidate")).ToString(), ((jObject).GetValue("sdpMid")).ToString(), int.Parse(((jObject).GetValue("sdpMLineIndex")).ToString()), null);
            // Adding the candidate is started fire-and-forget. Its outcome never reaches the model
            // or dispatch, so this handler always returns the unchanged model with no command.
            Microsoft.FSharp.Control.FSharpAsync.Start(cmd, null);
            return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
        }
    }
}
