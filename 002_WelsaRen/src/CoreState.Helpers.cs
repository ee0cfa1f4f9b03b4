using Elmish;
using Fable.SignalR.Elmish;
using System;
using System.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static WelsaRen.CoreTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System.Security.Cryptography;
using SIPSorcery.Net;
using static WelsaRen.WebRTC;
using Microsoft.AspNetCore.SignalR.Client;
using CoreMsg = WelsaRen.CoreTypes.CoreMsg;
using CoreModel = WelsaRen.CoreTypes.CoreModel;
using Peer = WelsaRen.CoreTypes.Peer;


namespace WelsaRen
{
    public static partial class CoreState
    {
        public static FSharpAsync<CoreMsg> sendCmdAfterBatch (FSharpAsync<CoreMsg> childCommand)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // StartChild with Timeout.Infinite means no timeout; the child is started and its
            // result awaited, and any exception propagates to the caller unhandled.
            return builder.Delay(FSharpFunc<Unit, FSharpAsync<CoreMsg>>.FromConverter(unitVar =>
                builder.Bind(FSharpAsync.StartChild(childCommand, FSharpOption<int>.Some(Timeout.Infinite)),
                    FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>>.FromConverter(child => child))));
    
        }
        public static FSharpAsync<CoreMsg> sendCmdAfter (FSharpAsync<CoreMsg> childCommand, CoreMsg defaultCmd)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            return builder.Delay(FSharpFunc<Unit, FSharpAsync<CoreMsg>>.FromConverter(unitVar =>
            {
                var body = builder.Delay(FSharpFunc<Unit, FSharpAsync<CoreMsg>>.FromConverter(inner =>
                {
                    // The child computation runs as a Task so an exception in it surfaces at
                    // AwaitTask, where the TryWith below can turn it into a message.
                    var computation = FSharpAsync.StartAsTask(childCommand, null, null);
                    return FSharpAsync.AwaitTask(computation);
                }));
                // Any failure of the child becomes sendCmdAfterOnError(defaultCmd, e), so the command always
                // yields a message instead of faulting the Elmish loop.
                return builder.TryWith(body, FSharpFunc<Exception, FSharpAsync<CoreMsg>>.FromConverter(e =>
                {
                    return sendCmdAfterOnError(defaultCmd, e);
                }));
            }));
    
    
        }

        public static  FSharpAsync<CoreMsg> runAfter(Unit unitVar)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            return builder.Delay(FSharpFunc<Unit, FSharpAsync<CoreMsg>>.FromConverter(delayArg =>
            {
                // Waits 5000 ms (5 seconds) before emitting HandlePings, which sets the ping
                // period when the result is dispatched again.
                var runner = FSharpAsync.Sleep(5000);
                Converter<Unit, FSharpAsync<CoreMsg>> binder = _arg10 => {
                    CoreMsg value = CoreTypes.CoreMsg.HandlePings;
                    return builder.Return(value);
                };
                return builder.Bind(runner, FSharpFunc<Unit, FSharpAsync<CoreMsg>>.FromConverter(binder));
            }));
        }
        public static  FSharpAsync<CoreMsg> afterDelay(CoreMsg defaultCmd, Unit unitVal)
        {
            var computation = runAfter(unitVal);
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Only exceptions from the sleep are caught; the given command goes to afterDelayOnError, not
            // HandlePings.
            return builder.TryWith(computation, FSharpFunc<Exception, FSharpAsync<CoreMsg>>.FromConverter(e => 
            {
                return afterDelayOnError(defaultCmd, e);
            }));
    
        }
        public static FSharpAsync<CoreMsg> tryReturnDefaultCmd(CoreMsg defaultCmd, CoreModel model)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Return cannot throw, so the handler only guards the wrapping; the result is
            // defaultCmd.
            var computation = builder.Return(defaultCmd);
            return builder.TryWith(computation, FSharpFunc<Exception, FSharpAsync<CoreMsg>>.FromConverter(e => {
                return delayRequestOnError(defaultCmd, e);
            }));
        }
        public static FSharpAsync<CoreMsg> delayRequest(FSharpAsync<CoreMsg> aCmd)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Same start-and-await as sendCmdAfterBatch, but failures here become a NoOpResponse
            // message through delayRequestOnError.
            var computation = builder.Delay(FSharpFunc<Unit, FSharpAsync<CoreMsg>>.FromConverter(unitVar =>
                builder.Bind(FSharpAsync.StartChild(aCmd, FSharpOption<int>.Some(Timeout.Infinite)),
                    FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>>.FromConverter(child => child))));
            return builder.TryWith(computation, FSharpFunc<Exception, FSharpAsync<CoreMsg>>.FromConverter(e =>
            {
                var defaultCmd = CoreMsg.NoOpResponse;
                return delayRequestOnError(defaultCmd, e);
            }));
        }

        internal static Shared.TokenResult withShareMembers(Guid shareId, FSharpList<Shared.ShareMember> members, Shared.TokenResult tokenResult)
        {
            // OfList keeps the last member when two share the same Member.Id, so duplicates
            // collapse to one entry.
            var memberMap = MapModule.OfList<Guid, Shared.ShareMember>(
                ListModule.Map(
                    FSharpFunc<Shared.ShareMember, Tuple<Guid, Shared.ShareMember>>.FromConverter(m => new Tuple<Guid, Shared.ShareMember>(m.Member.Id, m)),
                    members));
            return new Shared.TokenResult(
                tokenResult.Token,
                tokenResult.SharingWith.Add(shareId, memberMap),
                tokenResult.DeviceId,
                tokenResult.IsEnabled,
                tokenResult.MyPermissions,
                tokenResult.BillingProfileAdded,
                tokenResult.TrialDaysLeft);
        }

        internal static bool isPeerAlive(string key, Peer peer)
        {
            // A peer with no Config gets a 30-second window since its LastSeen time; one with Config gets
            // only 15 seconds. The boundary counts as alive because of >=.
            if (peer.Config == null)
            {
                // Example: LastSeen at 12:00:00 stays alive until 12:00:30 inclusive.
                return peer.LastSeen.AddSeconds(30d) >= DateTime.Now;
            }
            return peer.LastSeen.AddSeconds(15d) >= DateTime.Now;
        }

        internal static void pingPeer(CoreModel model, string key, Peer peer)
        {
            // Peers without Config are skipped, and a failed send is only logged, so one bad peer
            // does not stop pinging the rest.
            if (peer.Config != null)
            {
                try
                {
                    peer.DataChannel.Value.SendPeerMsg(model.KeyPair.Private, WebRTC.PeerMsg.Ping);
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine("Error Pinging: " + e.Message);
                }
            }
        }
    }
}
