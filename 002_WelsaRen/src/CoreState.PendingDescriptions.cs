using System;
using static WelsaRen.CoreTypes;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Shared.BridgeMessages;
using static Shared.Client;

namespace WelsaRen
{
    public static partial class CoreState
    {
        #region Update helpers

        /// <summary>
        /// Prepends a received description to the pending messages of a peer, starting a new list when there is none.
        /// </summary>
        internal static FSharpFunc<FSharpOption<FSharpList<ClientBridgeMsg>>, FSharpOption<FSharpList<ClientBridgeMsg>>> prependReceivedDescription(PeerId peerId, Shared.RTC.RTCSessionDescription description) {
            return FSharpFunc<FSharpOption<FSharpList<ClientBridgeMsg>>, FSharpOption<FSharpList<ClientBridgeMsg>>>.FromConverter(existing => {
                var received = ClientBridgeMsg.NewReceivedDescription(peerId, description);
                // An F# option's None arrives in C# as null, so a null here means the peer has no
                // pending list yet.
                if (existing == null) {
                    return FSharpOption<FSharpList<ClientBridgeMsg>>.Some(
                        FSharpList<ClientBridgeMsg>.Cons(received, FSharpList<ClientBridgeMsg>.Empty)
                    );
                }
                // Cons puts the newest description at the head, so the list holds descriptions in
                // reverse arrival order.
                return FSharpOption<FSharpList<ClientBridgeMsg>>.Some(
                    FSharpList<ClientBridgeMsg>.Cons(received, existing.Value)
                );
            });
        }

        /// <summary>
        /// Applies the remote peer's description once ice gathering is done, then creates our answer and sends it back.
        /// </summary>
        public static FSharpAsync<CoreTypes.CoreMsg> consumeRemoteDescription(Shared.RTC.RTCSessionDescription description, CoreTypes.Peer peer) {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Delay keeps every step, including the log lines, from running until the async is
            // started, and reruns them each time it is started.
            return builder.Delay(FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(_unit => {
                var attempt = builder.Delay(FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(_start => {
                    Console.WriteLine("Verifying ice gathered");
                    return builder.Bind(peer.Connection.IceGathered, FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(_iceGathered => {
                        Console.WriteLine("Ice gathered verified");
                        // The remote description must be applied before CreateAnswer, and the
                        // answer must be set locally before it is sent back.
                        return builder.Bind(peer.Connection.SetRemoteDescription(description), FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(_remoteSet => {
                            return builder.Bind(peer.Connection.CreateAnswer(), FSharpFunc<Shared.RTC.RTCSessionDescription, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(answer => {
                                return builder.Bind(peer.Connection.SetLocalDescription(answer), FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(_localSet => {
                                    return builder.Return(CoreTypes.CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewSendDescription(peer.PeerId, answer)));
                                }));
                            }));
                        }));
                    }));
                }));
                // An exception from any step, ice wait included, goes to HandlePeerConnectionError with the peer instead
                // of reaching the caller.
                return builder.TryWith(attempt, FSharpFunc<Exception, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(e => HandlePeerConnectionError(peer, e)));
            }));
        }

        /// <summary>
        /// Runs the computation and hands any failure to the handler for the default message.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> withDefaultOnError(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> computation) {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Only exceptions raised by computation reach HandleCmdError; a normal result passes through
            // unchanged.
            return builder.TryWith(computation, FSharpFunc<Exception, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(e => HandleCmdError(defaultCmd, e)));
        }

        #endregion Update helpers
    }
}
