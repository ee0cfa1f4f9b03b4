/*
 * Wires the core's connection to the bridge hub and provides a few async helpers around it.
 * ConfigureBridgeHub takes a hub builder and sets the URL, the HTTP and WebSocket options, a
 * stepped retry policy and four callbacks. The callbacks turn hub events into CoreMsg values:
 * closing and reconnecting both report BridgeDisconnected, a completed reconnect reports
 * BridgeConnected, and each incoming ClientBridgeMsg is wrapped as a bridge message.
 * SearchProcessorBody starts a mailbox loop over (search string, callback) pairs, beginning from
 * an empty search string. The catch helpers log an exception, print it and fall back to a default
 * value.
 */
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace WelsaRen
{
    public static partial class CoreState
    {
        internal sealed partial class SearchLoop<a> : FSharpFunc<Unit, FSharpAsync<a>>
        {
            /// <summary>
            /// Builds one step of the search loop. It waits for the next mailbox message and hands
            /// it to HandleSearchMessage, which is given the same inbox and the same search-string
            /// cell.
            /// </summary>
            public override FSharpAsync<a> Invoke(Unit unitVar)
            {
                // Passing null as the timeout means Receive waits with no time limit until a
                // (string, callback) pair arrives.
                FSharpAsync<Tuple<string, FSharpFunc<Unit, Unit>>> receive = inbox.Receive(null);
                FSharpFunc<Tuple<string, FSharpFunc<Unit, Unit>>, FSharpAsync<a>> handleMessage = new CoreState.HandleSearchMessage<a>(inbox, currentSearchString);
                // Combines the receive and the handler through BindReceive into one async value.
                // F# asyncs are cold, so nothing is received until the caller runs the result.
                return AsyncPrimitives.MakeAsync<a>(new CoreState.BindReceive<a>(receive, handleMessage));
            }
        }

        /// <summary>
        /// Mailbox processor body for search requests. Each run creates its own search-string cell,
        /// so processors started from this body do not share a current search string.
        /// </summary>
        [Serializable]
        internal sealed class SearchProcessorBody : FSharpFunc<FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>>, FSharpAsync<Unit>>
        {
            internal static readonly CoreState.SearchProcessorBody Instance = new CoreState.SearchProcessorBody();
            [DebuggerNonUserCode()]
            internal SearchProcessorBody()
            {
            }
            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>> inbox)
            {
                // FSharpRef is a mutable reference cell, so every holder of this object sees the
                // same current value, starting from the empty string.
                var currentSearchString = new FSharpRef<string>("");
                return CoreState.searchLoop<Unit>(inbox, currentSearchString, null);
            }
        }

        /// <summary>
        /// Turns the hub produced by the builder into a CoreMsg.RegisterHub message.
        /// </summary>
        [Serializable]
        internal sealed class NewRegisterHubMsg : FSharpFunc<Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg>, CoreTypes.CoreMsg>
        {
            internal static readonly CoreState.NewRegisterHubMsg Instance = new CoreState.NewRegisterHubMsg();
            [DebuggerNonUserCode()]
            internal NewRegisterHubMsg()
            {
            }

            public override CoreTypes.CoreMsg Invoke(Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg> hub)
            {
                return CoreTypes.CoreMsg.NewRegisterHub(hub);
            }
        }

        /// <summary>
        /// Second half of the curried "%s%s" formatter. It holds the function already given the
        /// first string and applies it to the second string.
        /// </summary>
        [Serializable]
        internal sealed class BridgeUrlFormatTail : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;
            [DebuggerNonUserCode()]
            internal BridgeUrlFormatTail(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }
            public override string Invoke(string value)
            {
                return clo2.Invoke(value);
            }
        }

        /// <summary>
        /// First half of the curried formatter. Applying it to the first string yields a
        /// BridgeUrlFormatTail that waits for the second string.
        /// </summary>
        [Serializable]
        internal sealed class BridgeUrlFormat : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;
            [DebuggerNonUserCode()]
            internal BridgeUrlFormat(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }
            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> rest = clo1.Invoke(value);
                return new CoreState.BridgeUrlFormatTail(rest);
            }
        }

        /// <summary>
        /// Handler factory for the hub's HTTP requests. When SignalR supplies an HttpClientHandler,
        /// Config.getHandler decides what is used instead; any other handler type is returned
        /// unchanged.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal static class GetBridgeHttpHandler
        {
            internal static HttpMessageHandler Invoke(HttpMessageHandler httpHandler)
            {
                if (httpHandler is HttpClientHandler clientHandler)
                {
                    return Config.getHandler(clientHandler);
                }
                return httpHandler;
            }
        }

        /// <summary>
        /// Certificate check for the WebSocket transport. It writes "Validating websocket" to
        /// standard output on every handshake.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal static class ValidateBridgeCertificate
        {
            internal static bool Invoke(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                PrintfFormat<Unit, TextWriter, Unit, Unit> format = new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Validating websocket");
                PrintfModule.PrintFormatLineToTextWriter(Console.Out, format);
                // The certificate is accepted only when there are no SSL policy errors, so a name
                // mismatch or an untrusted chain fails the TLS handshake and the connection
                // attempt.
                return sslPolicyErrors == SslPolicyErrors.None;
            }
        }

        [Serializable]
        internal sealed partial class ConfigureBridgeHttpOptions : FSharpFunc<HttpConnectionOptions, Unit>
        {
            internal static readonly CoreState.ConfigureBridgeHttpOptions Instance = new CoreState.ConfigureBridgeHttpOptions();
            [DebuggerNonUserCode()]
            internal ConfigureBridgeHttpOptions()
            {
            }

            /// <summary>
            /// Fills in the connection options passed by WithUrl. HTTP requests, including
            /// negotiation, go through the handler factory, while WebSocket handshakes go through
            /// the certificate callback.
            /// </summary>
            public override Unit Invoke(HttpConnectionOptions options)
            {
                options.HttpMessageHandlerFactory = CoreState.GetBridgeHttpHandler.Invoke;
                options.WebSocketConfiguration = ws => ws.RemoteCertificateValidationCallback = CoreState.ValidateBridgeCertificate.Invoke;
                // Returning null is how the unit result is represented here.
                return null;
            }
        }

        /// <summary>
        /// Reconnect schedule keyed on how many retries have already been made. SignalR stops
        /// reconnecting when the policy returns null; this policy never does, so retries continue
        /// until the connection returns or is stopped.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class BridgeRetryPolicy : IRetryPolicy
        {
            TimeSpan? IRetryPolicy.NextRetryDelay(RetryContext context)
            {
                switch (context.PreviousRetryCount)
                {
                    case 0L:
                        // The first retry after a drop is immediate, the second waits 2 seconds
                        // and the third waits 10 seconds.
                        return TimeSpan.Zero;
                    case 1L:
                        return TimeSpan.FromSeconds(2);
                    case 2L:
                        return TimeSpan.FromSeconds(10);
                    // A count of 3 or more lands here; for example, after four failed attempts the
                    // count is 4, so every later wait is capped at 30 seconds.
                    default:
                        return TimeSpan.FromSeconds(30);
                }
            }
        }

        /// <summary>
        /// Continuation that completes the closed-event async with the message captured at
        /// construction.
        /// </summary>
        [Serializable]
        internal sealed class ReturnBridgeClosedMsg : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreTypes.CoreMsg value;
            [DebuggerNonUserCode()]
            internal ReturnBridgeClosedMsg(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }
            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// Body of the closed handler. It builds a fresh BridgeDisconnected bridge message each
        /// time the async runs.
        /// </summary>
        [Serializable]
        internal sealed class OnBridgeClosedBody : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            internal static readonly CoreState.OnBridgeClosedBody Instance = new CoreState.OnBridgeClosedBody();
            [DebuggerNonUserCode()]
            internal OnBridgeClosedBody()
            {
            }
            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                CoreTypes.CoreMsg msg = CoreTypes.CoreMsg.NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg.NewBridgeConnected(Shared.BridgeConnectionState.BridgeDisconnected));
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.ReturnBridgeClosedMsg(msg));
            }
        }

        /// <summary>
        /// Closed callback. The optional exception is ignored, so a clean stop and a failure
        /// produce the same BridgeDisconnected message.
        /// </summary>
        [Serializable]
        internal sealed class OnBridgeClosed : FSharpFunc<FSharpOption<Exception>, FSharpAsync<CoreTypes.CoreMsg>>
        {
            internal static readonly CoreState.OnBridgeClosed Instance = new CoreState.OnBridgeClosed();
            [DebuggerNonUserCode()]
            internal OnBridgeClosed()
            {
            }
            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(FSharpOption<Exception> error)
            {
                // Delay postpones building the message until the returned async is actually run.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(CoreState.OnBridgeClosedBody.Instance);
            }
        }

        /// <summary>
        /// Completes the reconnected-event async with the BridgeConnected message captured at
        /// construction.
        /// </summary>
        [Serializable]
        internal sealed class ReturnBridgeReconnectedMsg : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {          
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreTypes.CoreMsg value;
            [DebuggerNonUserCode()]
            internal ReturnBridgeReconnectedMsg(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }
            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        [Serializable]
        internal sealed class OnBridgeReconnectedBody : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            internal static readonly CoreState.OnBridgeReconnectedBody Instance = new CoreState.OnBridgeReconnectedBody();
            [DebuggerNonUserCode()]
            internal OnBridgeReconnectedBody()
            {
            }
            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                CoreTypes.CoreMsg msg = CoreTypes.CoreMsg.NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg.NewBridgeConnected(Shared.BridgeConnectionState.BridgeConnected));
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.ReturnBridgeReconnectedMsg(msg));
            }
        }

        /// <summary>
        /// Reconnected callback. The new connection id is ignored, and the state reported becomes
        /// BridgeConnected again.
        /// </summary>
        [Serializable]
        internal sealed class OnBridgeReconnected : FSharpFunc<FSharpOption<string>, FSharpAsync<CoreTypes.CoreMsg>>
        {
            internal static readonly CoreState.OnBridgeReconnected Instance = new CoreState.OnBridgeReconnected();
            [DebuggerNonUserCode()]
            internal OnBridgeReconnected()
            {
            }
            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(FSharpOption<string> connectionId)
            {
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(CoreState.OnBridgeReconnectedBody.Instance);
            }
        }

        /// <summary>
        /// Wraps every message pushed from the bridge, unchanged, in CoreMsg.BridgeMsg. Server
        /// pushes and connection-state reports therefore reach the core through the same case.
        /// </summary>
        [Serializable]
        internal sealed class OnBridgeMessage : FSharpFunc<Shared.BridgeMessages.ClientBridgeMsg, CoreTypes.CoreMsg>
        {
            internal static readonly CoreState.OnBridgeMessage Instance = new CoreState.OnBridgeMessage();
            [DebuggerNonUserCode()]
            internal OnBridgeMessage()
            {
            }

            public override CoreTypes.CoreMsg Invoke(Shared.BridgeMessages.ClientBridgeMsg msg)
            {
                return CoreTypes.CoreMsg.NewBridgeMsg(msg);
            }
        }

        /// <summary>
        /// Completes the reconnecting-event async with the BridgeDisconnected message captured at
        /// construction.
        /// </summary>
        [Serializable]
        internal sealed class ReturnBridgeReconnectingMsg : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreTypes.CoreMsg value;
            [DebuggerNonUserCode()]
            internal ReturnBridgeReconnectingMsg(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }
            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        [Serializable]
        internal sealed class OnBridgeReconnectingBody : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            internal static readonly CoreState.OnBridgeReconnectingBody Instance = new CoreState.OnBridgeReconnectingBody();
            [DebuggerNonUserCode()]
            internal OnBridgeReconnectingBody()
            {
            }
            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                CoreTypes.CoreMsg msg = CoreTypes.CoreMsg.NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg.NewBridgeConnected(Shared.BridgeConnectionState.BridgeDisconnected));
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.ReturnBridgeReconnectingMsg(msg));
            }
        }

        /// <summary>
        /// Reconnecting callback. Like the closed callback, it drops the exception and reports
        /// BridgeDisconnected, so the core sees no difference between a connection that is retrying
        /// and one that has ended.
        /// </summary>
        [Serializable]
        internal sealed class OnBridgeReconnecting : FSharpFunc<FSharpOption<Exception>, FSharpAsync<CoreTypes.CoreMsg>>
        {
            internal static readonly CoreState.OnBridgeReconnecting Instance = new CoreState.OnBridgeReconnecting();
            [DebuggerNonUserCode()]
            internal OnBridgeReconnecting()
            {
            }
            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(FSharpOption<Exception> error)
            {
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(CoreState.OnBridgeReconnectingBody.Instance);
            }
        }

        /// <summary>
        /// Applies the whole bridge setup to a hub builder in one chain and returns the configured
        /// builder.
        /// </summary>
        [Serializable]
        internal sealed class ConfigureBridgeHub : FSharpFunc<Fable.SignalR.Elmish.Elmish.HubConnectionBuilder<Shared.BridgeMessages.ServerBridgeMsg, Unit, Unit, Shared.BridgeMessages.ClientBridgeMsg, Unit, CoreTypes.CoreMsg>, Fable.SignalR.Elmish.Elmish.HubConnectionBuilder<Shared.BridgeMessages.ServerBridgeMsg, Unit, Unit, Shared.BridgeMessages.ClientBridgeMsg, Unit, CoreTypes.CoreMsg>>
        {
            internal static readonly CoreState.ConfigureBridgeHub Instance = new CoreState.ConfigureBridgeHub();
            [DebuggerNonUserCode()]
            internal ConfigureBridgeHub()
            {
            }
            public override Fable.SignalR.Elmish.Elmish.HubConnectionBuilder<Shared.BridgeMessages.ServerBridgeMsg, Unit, Unit, Shared.BridgeMessages.ClientBridgeMsg, Unit, CoreTypes.CoreMsg> Invoke(Fable.SignalR.Elmish.Elmish.HubConnectionBuilder<Shared.BridgeMessages.ServerBridgeMsg, Unit, Unit, Shared.BridgeMessages.ClientBridgeMsg, Unit, CoreTypes.CoreMsg> hub)
            {
                // Curried "%s%s" formatter that joins its two strings with no separator added or
                // trimmed. For example, a server value S yields S followed directly by
                // /socket/bridge.
                FSharpFunc<string, FSharpFunc<string, string>> formatUrl = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s%s"));
                // BridgeUrlFormat is applied first to Config.server and then to the path.
                // OnMessage carries data, while OnClosed, OnReconnecting and OnReconnected only
                // report connection state.
                return hub.WithUrl(FSharpFunc<string, string>.InvokeFast<string>(new CoreState.BridgeUrlFormat(formatUrl), Config.server, "/socket/bridge"), CoreState.ConfigureBridgeHttpOptions.Instance).WithAutomaticReconnect(new CoreState.BridgeRetryPolicy()).OnClosed(CoreState.OnBridgeClosed.Instance).OnReconnected(CoreState.OnBridgeReconnected.Instance).OnMessage(CoreState.OnBridgeMessage.Instance).OnReconnecting(CoreState.OnBridgeReconnecting.Instance);
            }
        }

        /// <summary>
        /// Delay body that returns the wrapped computation as is. The guarded work therefore starts
        /// only when the whole try-with expression runs.
        /// </summary>
        [Serializable]
        internal sealed class CatchWithDefaultBody<a> : FSharpFunc<Unit, FSharpAsync<a>>
        {
            public FSharpAsync<a> aCmd;
            [DebuggerNonUserCode()]
            internal CatchWithDefaultBody(FSharpAsync<a> aCmd)
            {
                this.aCmd = aCmd;
            }
            public override FSharpAsync<a> Invoke(Unit unitVar)
            {
                return aCmd;
            }
        }

        /// <summary>
        /// Completes an async with the fallback value used when the guarded computation threw.
        /// </summary>
        [Serializable]
        internal sealed class ReturnCatchDefault<a> : FSharpFunc<AsyncActivation<a>, AsyncReturn>
        {
            public a defaultCmd;
            [DebuggerNonUserCode()]
            internal ReturnCatchDefault(a defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }
            public override AsyncReturn Invoke(AsyncActivation<a> ctxt)
            {
                return ctxt.OnSuccess(defaultCmd);
            }
        }

        /// <summary>
        /// Error handler for the catch-with-default pattern. It records the exception through
        /// logEvent as an Error event with message and stack trace, prints "Error: " followed by
        /// the message to standard output, and yields the default instead of rethrowing.
        /// </summary>
        [Serializable]
        internal sealed class LogErrorCatchDefault<a> : FSharpFunc<Exception, FSharpAsync<a>>
        {
            public a defaultCmd;
            [DebuggerNonUserCode()]
            internal LogErrorCatchDefault(a defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }
            public override FSharpAsync<a> Invoke(Exception e)
            {
                CoreState.logEvent.Invoke(Shared.EventType.NewError(e.Message, e.StackTrace));
                ExtraTopLevelOperators.PrintFormat<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Error: %s")).Invoke(e.Message);
                return AsyncPrimitives.MakeAsync<a>(new CoreState.ReturnCatchDefault<a>(defaultCmd));
            }
        }

        /// <summary>
        /// Adapts a handler to the option-returning catch shape. Because it always returns Some,
        /// every exception counts as handled and none is rethrown.
        /// </summary>
        [Serializable]
        internal sealed class WrapCatchDefaultHandler<a> : FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Exception, FSharpAsync<a>> catchHandler;
            [DebuggerNonUserCode()]
            internal WrapCatchDefaultHandler(FSharpFunc<Exception, FSharpAsync<a>> catchHandler)
            {
                this.catchHandler = catchHandler;
            }
            public override FSharpOption<FSharpAsync<a>> Invoke(Exception exn)
            {
                return FSharpOption<FSharpAsync<a>>.Some(catchHandler.Invoke(exn));
            }
        }

        /// <summary>
        /// Passes the exception straight to the stored catch function and keeps its Some or None
        /// answer.
        /// </summary>
        [Serializable]
        internal sealed class ForwardTryWithCatch<a> : FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>>
        {         
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> catchFunction;

            [DebuggerNonUserCode()]
            internal ForwardTryWithCatch(FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> catchFunction)
            {
                this.catchFunction = catchFunction;
            }
            public override FSharpOption<FSharpAsync<a>> Invoke(Exception e)
            {
                return catchFunction.Invoke(e);
            }
        }

        [Serializable]
        internal sealed partial class TryWithCatch<a> : FSharpFunc<AsyncActivation<a>, AsyncReturn>
        {
            /// <summary>
            /// The guarded async computation.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<a> computation;
            /// <summary>
            /// Decides for each exception: Some gives the async to continue with, while None lets
            /// the exception propagate.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> catchFunction;
            [DebuggerNonUserCode()]
            internal TryWithCatch(FSharpAsync<a> computation, FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> catchFunction)
            {
                this.computation = computation;
                this.catchFunction = catchFunction;
            }
        }     
    }
}
