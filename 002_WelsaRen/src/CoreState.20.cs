using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;

namespace WelsaRen
{
    public static partial class CoreState
    {
        private static FSharpAsyncBuilder asyncBuilder => ExtraTopLevelOperators.DefaultAsyncBuilder;

        private static FSharpFunc<T, TResult> toFSharpFunc<T, TResult>(Func<T, TResult> f) => FuncConvert.FromFunc(f);

        /// <summary>
        /// Fire-and-forget start with no cancellation token; returns null as the Unit value.
        /// </summary>
        internal static readonly FSharpFunc<FSharpAsync<Unit>, Unit> startAsync =
            toFSharpFunc<FSharpAsync<Unit>, Unit>(x => { FSharpAsync.Start(x, null); return null; });

        /// <summary>
        /// The attempt number is ignored; every retry waits a fixed 1000 ms.
        /// </summary>
        internal static readonly FSharpFunc<int, int> retryDelayMs =
            toFSharpFunc<int, int>(_arg1 => 1000);

        internal static readonly FSharpFunc<TokenResult, Guid> deviceIdOf =
            toFSharpFunc<TokenResult, Guid>(l => l.DeviceId);

        internal static readonly FSharpFunc<TokenResult, string> tokenOf =
            toFSharpFunc<TokenResult, string>(t => t.Token);

        public static FSharpAsync<CoreTypes.CoreMsg> checkConnect(CoreTypes.CoreModel model, FSharpSet<Guid> permissions, Client.PeerId peerId, Unit _arg4)
        {
            return asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(_ =>
            {
                FSharpOption<CoreTypes.Peer> found = model.cea.TryFind(peerId.Id);
                bool reuse = false;
                // A stored peer is reused only if its nonce matches the requested one; a different
                // nonce means a new session, so a fresh connection is built even for the same Id.
                if (found != null && found.Value.ccr.Nonce == peerId.Nonce)
                {
                    FSharpOption<WebRTC.RTCDataChannelState> state = OptionModule.Map(toFSharpFunc<WebRTC.RTCDataChannelBase, WebRTC.RTCDataChannelState>(_arg5 => _arg5.dcState), found.Value.ccv);
                    // The channel is optional; no channel or a channel that is not open counts as
                    // unusable, so a new connection is created.
                    reuse = state != null && state.Value.IsOpen;
                }
                // Both branches are wrapped in Delay so that neither reuse nor creation begins
                // until the returned async is itself run.
                FSharpAsync<CoreTypes.Peer> peer = reuse
                    ? asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>>(__ => reuseConnectedPeer(found.Value)))
                    : asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>>(__ => createPeerConnection(model, permissions, peerId)));
                return asyncBuilder.Bind(peer, toFSharpFunc<CoreTypes.Peer, FSharpAsync<CoreTypes.CoreMsg>>(p => connectPeer(model, peerId, p)));
            }));
        }

        /// <summary>
        /// Wraps a command so any exception becomes onCmdError's result built from defaultCmd, and
        /// the caller always gets a message back.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> safeCmd(FSharpAsync<CoreTypes.CoreMsg> cmd, CoreTypes.CoreMsg defaultCmd)
        {
            return asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(_ =>
                asyncBuilder.TryWith(
                    asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(__ => cmd)),
                    toFSharpFunc<Exception, FSharpAsync<CoreTypes.CoreMsg>>(e => onCmdError(defaultCmd, e)))));
        }

        /// <summary>
        /// Runs the runner as a child with DEFAULT_TIMEOUT; if it overruns, awaiting the child
        /// raises a TimeoutException, which is handled the same way as any failure inside the
        /// runner.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> runWithTimeout(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> runner)
        {
            return asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(_ =>
                asyncBuilder.TryWith(
                    asyncBuilder.Delay(toFSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>(__ =>
                        asyncBuilder.Bind(
                            FSharpAsync.StartChild(runner, FSharpOption<int>.Some(DEFAULT_TIMEOUT)),
                            toFSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>>(child => child)))),
                    toFSharpFunc<Exception, FSharpAsync<CoreTypes.CoreMsg>>(e => onRunnerError(defaultCmd, e)))));
        }

        /// <summary>
        /// Waits for the signature, then pairs the message with its URI-safe Base64 text.
        /// </summary>
        internal static FSharpAsync<Security.SignedMessage<Client.ConnectionMsg>> signedConnectionMsg(Client.ConnectionMsg connectionMsg, FSharpAsync<byte[]> signature)
        {
            return asyncBuilder.Bind(signature, toFSharpFunc<byte[], FSharpAsync<Security.SignedMessage<Client.ConnectionMsg>>>(mySignature =>
                asyncBuilder.Return(new Security.SignedMessage<Client.ConnectionMsg>(connectionMsg, Security.ToURIBase64(mySignature)))));
        }
    }
}
