/*
 * Closure classes serve as F# function values for the core state's WebRTC data-channel work. They
 * report a peer as disconnected when its channel is closed or closing, and replace a peer's
 * channel inside an optional Peer record. They send the Hello message and await the channel's
 * close event. They also serve remote API calls. For those calls, HandleCallbackCmd decodes the
 * JSON arguments and starts InvokeApiBody, which calls the API record field by reflection.
 * BindCallbackResult then hands the result to SendCallbackResult, which answers with a Response or
 * ResponseError keyed by the same callbackId.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;
using Thoth.Json.Net;
using static WelsaRen.WebRTC;

namespace WelsaRen
{
    public static partial class CoreState
    {
        /// <summary>
        /// Builds the async for a child run. StartChildRunner is created only when the async
        /// actually starts, and TryWithDefault receives that delayed runner together with
        /// defaultCmd.
        /// </summary>
        [Serializable]
        internal sealed class StartChildWithFallback : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            /// <summary>
            /// Message passed to TryWithDefault alongside the delayed runner.
            /// </summary>
            public CoreTypes.CoreMsg defaultCmd;
            public FSharpAsync<CoreTypes.CoreMsg> runner;

            internal StartChildWithFallback(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> runner)
            {
                this.defaultCmd = defaultCmd;
                this.runner = runner;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // Delay defers invoking StartChildRunner until the returned async runs, so each
                // run of it builds its own runner work instead of sharing one built up front.
                FSharpAsync<CoreTypes.CoreMsg> delayedRunner = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new CoreState.StartChildRunner(runner));
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.TryWithDefault(defaultCmd, delayedRunner));
            }
        }

        /// <summary>
        /// Elmish-style check that turns a data channel into a command list. Closed or Closing
        /// yields one command carrying PeerDisconnected for the captured peer, and any other state
        /// yields the empty list.
        /// </summary>
        [Serializable]
        internal sealed class DisconnectIfChannelClosed : FSharpFunc<RTCDataChannelBase, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>
        {
            /// <summary>
            /// Peer named in the PeerDisconnected message; the channel itself carries no peer id
            /// here.
            /// </summary>
            public Shared.Client.PeerId peer;

            internal DisconnectIfChannelClosed(Shared.Client.PeerId peer)
            {
                this.peer = peer;
            }

            public override FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>> Invoke(RTCDataChannelBase dc)
            {
                // Logs the ready state with %A on every call, whether or not a command results.
                PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<RTCDataChannelState, Unit>>(
                    Console.Out,
                    new PrintfFormat<FSharpFunc<RTCDataChannelState, Unit>, TextWriter, Unit, Unit, RTCDataChannelState>("Ready state = %A"))
                    .Invoke(dc.ReadyState);
                // Closing is treated the same as Closed, so the peer is reported gone as soon as
                // shutdown begins, not only after it completes.
                if (dc.ReadyState.Equals(RTCDataChannelState.Closed, LanguagePrimitives.GenericEqualityComparer)
                    || dc.ReadyState.Equals(RTCDataChannelState.Closing, LanguagePrimitives.GenericEqualityComparer))
                {
                    return Elmish.Cmd.OfFunc.result<CoreTypes.CoreMsg>(CoreTypes.CoreMsg.NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg.NewPeerDisconnected(peer)));
                }
                // The empty command list dispatches nothing, leaving the peer's status unchanged.
                return FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty;
            }
        }

        [Serializable]
        internal sealed class PeerDataChannel : FSharpFunc<CoreTypes.Peer, FSharpOption<RTCDataChannelBase>>
        {
            internal PeerDataChannel()
            {
            }

            public override FSharpOption<RTCDataChannelBase> Invoke(CoreTypes.Peer peer)
            {
                return peer.DataChannel;
            }

            internal static readonly PeerDataChannel Instance = new PeerDataChannel();
        }

        /// <summary>
        /// Copies the peer record with DataChannel replaced by Some(dataChannel). The input peer is
        /// not modified, which keeps the model immutable.
        /// </summary>
        [Serializable]
        internal sealed class SetDataChannel : FSharpFunc<CoreTypes.Peer, CoreTypes.Peer>
        {
            public RTCDataChannelBase dataChannel;

            internal SetDataChannel(RTCDataChannelBase dataChannel)
            {
                this.dataChannel = dataChannel;
            }

            public override CoreTypes.Peer Invoke(CoreTypes.Peer peer)
            {
                // Arguments are positional in the Peer record's field order. Adding or reordering
                // a Peer field means updating this call, or values land in the wrong fields.
                return new CoreTypes.Peer(peer.PeerId, peer.Status, peer.Config, peer.Connection, FSharpOption<RTCDataChannelBase>.Some(dataChannel), peer.Api, peer.Permissions, peer.LastSeen);
            }
        }

        /// <summary>
        /// Lifts mapping over an option. None stays None, and Some p becomes Some(mapping p), so a
        /// missing peer passes through untouched.
        /// </summary>
        [Serializable]
        internal sealed class MapPeer : FSharpFunc<FSharpOption<CoreTypes.Peer>, FSharpOption<CoreTypes.Peer>>
        {
            public FSharpFunc<CoreTypes.Peer, CoreTypes.Peer> mapping;

            internal MapPeer(FSharpFunc<CoreTypes.Peer, CoreTypes.Peer> mapping)
            {
                this.mapping = mapping;
            }

            public override FSharpOption<CoreTypes.Peer> Invoke(FSharpOption<CoreTypes.Peer> option)
            {
                return OptionModule.Map<CoreTypes.Peer, CoreTypes.Peer>(mapping, option);
            }
        }

        /// <summary>
        /// Body of a delayed async. The Hello message is sent only when the async runs, and it then
        /// finishes at once with the unit value.
        /// </summary>
        [Serializable]
        internal sealed class SendHelloBody : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public CoreTypes.CoreModel model;
            public RTCDataChannelBase dataChannel;

            internal SendHelloBody(CoreTypes.CoreModel model, RTCDataChannelBase dataChannel)
            {
                this.model = model;
                this.dataChannel = dataChannel;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // Config.SupportedCapabilities fills both capability positions of the PeerConfig,
                // and the name and device type come from the model.
                PeerConfig peerConfig = new PeerConfig(model.Name, model.Dependencies.DeviceType, "0.5.3242", Config.SupportedCapabilities, Config.SupportedCapabilities);
                // The model's private key goes to SendPeerMsg with every outgoing peer message in
                // this file.
                dataChannel.SendPeerMsg(model.KeyPair.Private, PeerMsg.NewHello(peerConfig));
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        /// <summary>
        /// Predicate for picking a PropertyInfo by name. string.Equals is ordinal and
        /// case-sensitive, so "Foo" does not match "foo".
        /// </summary>
        [Serializable]
        internal sealed class FieldNameEquals : FSharpFunc<PropertyInfo, bool>
        {
            public string name;

            internal FieldNameEquals(string name)
            {
                this.name = name;
            }

            public override bool Invoke(PropertyInfo field)
            {
                return string.Equals(field.Name, name);
            }
        }

        /// <summary>
        /// Turns the outcome of an API call into exactly one reply on the channel. Error sends
        /// ResponseError with the exception message, and Ok JSON-encodes the value and sends
        /// Response, both tagged with callbackId so the caller can pair them.
        /// </summary>
        [Serializable]
        internal sealed class SendCallbackResult : FSharpFunc<FSharpResult<object, Exception>, FSharpAsync<Unit>>
        {
            public CoreTypes.CoreModel model;
            public Guid callbackId;
            public RTCDataChannelBase dataChannel;
            public PropertyInfo propertyInfo;

            internal SendCallbackResult(CoreTypes.CoreModel model, Guid callbackId, RTCDataChannelBase dataChannel, PropertyInfo propertyInfo)
            {
                this.model = model;
                this.callbackId = callbackId;
                this.dataChannel = dataChannel;
                this.propertyInfo = propertyInfo;
            }

            public override FSharpAsync<Unit> Invoke(FSharpResult<object, Exception> result)
            {
                if (result.IsError)
                {
                    Exception error = result.ErrorValue;
                    dataChannel.SendPeerMsg(model.KeyPair.Private, PeerMsg.NewResponseError(callbackId, error.Message));
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                object value = result.ResultValue;
                // The property's type is read as a generic whose second argument is itself
                // generic, taking that inner first argument. For FSharpFunc<string,
                // FSharpAsync<int>>, [1] gives FSharpAsync<int> and [0] gives int.
                Type resultType = propertyInfo.PropertyType.GetGenericArguments()[1].GetGenericArguments()[0];
                // Encoder generation is driven by the runtime type found above, not by the static
                // object type. Config.extra is passed so custom coders apply, and the cached
                // variant reuses the encoder per type.
                FSharpFunc<object, Newtonsoft.Json.Linq.JToken> encode = Encode.AutoModule.LowLevel.generateEncoderCached<object>(resultType, null, FSharpOption<ExtraCoders>.Some(Config.extra), null);
                // Encode.toString with 4 produces indented JSON, so the response text includes
                // whitespace.
                string encoded = Encode.toString(4, encode.Invoke(value));
                dataChannel.SendPeerMsg(model.KeyPair.Private, PeerMsg.NewResponse(callbackId, encoded));
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        /// <summary>
        /// The let! step of the async: runs computation under ctxt and continues with binder's
        /// async on its result.
        /// </summary>
        [Serializable]
        internal sealed class BindCallbackResult : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            public FSharpAsync<FSharpResult<object, Exception>> computation;
            public FSharpFunc<FSharpResult<object, Exception>, FSharpAsync<Unit>> binder;

            internal BindCallbackResult(FSharpAsync<FSharpResult<object, Exception>> computation, FSharpFunc<FSharpResult<object, Exception>, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, FSharpResult<object, Exception>>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Delayed body that performs one API call. It reflects the function stored in the api
        /// record field, runs it with the decoded arguments and recovers its typed async result. It
        /// then chains a reply through SendCallbackResult.
        /// </summary>
        [Serializable]
        internal sealed class InvokeApiBody : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public CoreTypes.CoreModel model;
            public Guid callbackId;
            public RTCDataChannelBase dataChannel;
            public PropertyInfo propertyInfo;
            public CoreTypes.IPeerAPI api;
            public object args;

            internal InvokeApiBody(CoreTypes.CoreModel model, Guid callbackId, RTCDataChannelBase dataChannel, PropertyInfo propertyInfo, CoreTypes.IPeerAPI api, object args)
            {
                this.model = model;
                this.callbackId = callbackId;
                this.dataChannel = dataChannel;
                this.propertyInfo = propertyInfo;
                this.api = api;
                this.args = args;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // api is read as an F# record and propertyInfo must be one of its fields, or
                // GetRecordField cannot return the function value.
                object apiFunction = FSharpValue.GetRecordField(api, propertyInfo);
                // The field value is a function object whose Invoke is found by name at runtime,
                // because its type is only known through propertyInfo.
                MethodInfo invokeMethod = apiFunction.GetType().GetMethod("Invoke");
                // The decoded arguments are passed as a single value, so a multi-argument field
                // must receive them already packed in the one decoded object.
                object rawResult = invokeMethod.Invoke(apiFunction, new object[] { args });
                // Same derivation as in SendCallbackResult: FSharpFunc<A, FSharpAsync<R>> gives R.
                Type resultType = propertyInfo.PropertyType.GetGenericArguments()[1].GetGenericArguments()[0];
                // Unbox is closed over the runtime result type through MakeGenericMethod, since R
                // is not known at compile time here.
                MethodInfo unboxMethod = typeof(CoreTypes.AsyncMethods).GetMethod("Unbox", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(new Type[] { resultType });
                FSharpAsync<object> call = (FSharpAsync<object>)unboxMethod.Invoke(null, new object[] { rawResult });
                // catchResult wraps the call so the continuation gets an FSharpResult<object,
                // Exception>, whose Error branch SendCallbackResult turns into ResponseError.
                FSharpAsync<FSharpResult<object, Exception>> caught = CoreTypes.catchResult<object>(call);
                FSharpFunc<FSharpResult<object, Exception>, FSharpAsync<Unit>> sendResult = new SendCallbackResult(model, callbackId, dataChannel, propertyInfo);
                return AsyncPrimitives.MakeAsync<Unit>(new BindCallbackResult(caught, sendResult));
            }
        }

        /// <summary>
        /// Elmish-style command for an incoming API request. It needs dispatch to build the peer
        /// API, so API functions can feed messages back into the update loop. It decodes the JSON
        /// arguments, then either replies with an error or starts the call.
        /// </summary>
        [Serializable]
        internal sealed class HandleCallbackCmd<TMsg> : FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>
        {
            public CoreTypes.CoreModel model;
            public Guid callbackId;
            public string args;
            public CoreTypes.Peer peer;
            public RTCDataChannelBase dataChannel;
            public PropertyInfo propertyInfo;

            internal HandleCallbackCmd(CoreTypes.CoreModel model, Guid callbackId, string args, CoreTypes.Peer peer, RTCDataChannelBase dataChannel, PropertyInfo propertyInfo)
            {
                this.model = model;
                this.callbackId = callbackId;
                this.args = args;
                this.peer = peer;
                this.dataChannel = dataChannel;
                this.propertyInfo = propertyInfo;
            }

            public override Unit Invoke(FSharpFunc<TMsg, Unit> dispatch)
            {
                // A fresh API is built per request from this peer, the core client proxy and the
                // dispatch supplied when the command runs.
                CoreTypes.IPeerAPI api = PeerAPI.buildApi<FSharpFunc<TMsg, Unit>>(peer, CoreState.coreClientProxy, dispatch);
                // The argument type is the property type's first generic argument. For
                // FSharpFunc<string, FSharpAsync<int>>, the JSON in args is decoded as string.
                FSharpResult<object, string> decoded = Decode.AutoModule.LowLevel.fromString<object>(args, propertyInfo.PropertyType.GetGenericArguments()[0], null, FSharpOption<ExtraCoders>.Some(Config.extra));
                // On decode failure the API is never invoked. The error is logged and the
                // decoder's message goes back as ResponseError for callbackId.
                if (decoded.IsError)
                {
                    string resultMessage = decoded.ErrorValue;
                    Console.WriteLine("Error Decoding " + resultMessage);
                    dataChannel.SendPeerMsg(model.KeyPair.Private, PeerMsg.NewResponseError(callbackId, resultMessage));
                    return null;
                }
                object decodedArgs = decoded.ResultValue;
                FSharpAsync<Unit> call = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new InvokeApiBody(model, callbackId, dataChannel, propertyInfo, api, decodedArgs));
                // Started without awaiting, with no cancellation token supplied, so the command
                // returns at once. The reply is sent later from the started async.
                FSharpAsync.Start(call, null);
                return null;
            }
        }

        /// <summary>
        /// Adapts the channel's binary send to a byte[] -&gt; Async&lt;unit&gt; function by
        /// returning SendPeerBinary's async.
        /// </summary>
        [Serializable]
        internal sealed class SendBinaryHandler : FSharpFunc<byte[], FSharpAsync<Unit>>
        {
            public RTCDataChannelBase dataChannel;

            internal SendBinaryHandler(RTCDataChannelBase dataChannel)
            {
                this.dataChannel = dataChannel;
            }

            public override FSharpAsync<Unit> Invoke(byte[] bytes)
            {
                return dataChannel.SendPeerBinary(bytes);
            }
        }

        /// <summary>
        /// Text alternative to the binary sender. The bytes are turned into URI-style base64 by
        /// ToURIBase64 and sent through SendMsg.
        /// </summary>
        [Serializable]
        internal sealed class SendBase64Message : FSharpFunc<byte[], FSharpAsync<Unit>>
        {
            public RTCDataChannelBase dataChannel;

            internal SendBase64Message(RTCDataChannelBase dataChannel)
            {
                this.dataChannel = dataChannel;
            }

            public override FSharpAsync<Unit> Invoke(byte[] bytes)
            {
                return dataChannel.SendMsg(Shared.Security.ToURIBase64(bytes));
            }
        }

        /// <summary>
        /// Wraps the success continuation so it fits as the channel's OnClose callback, calling it
        /// with unit.
        /// </summary>
        [Serializable]
        internal sealed class InvokeSuccess : FSharpFunc<Unit, Unit>
        {
            public FSharpFunc<Unit, Unit> success;

            internal InvokeSuccess(FSharpFunc<Unit, Unit> success)
            {
                this.success = success;
            }

            public override Unit Invoke(Unit unitVar)
            {
                return success.Invoke(null);
            }
        }

        /// <summary>
        /// Callback shaped for Async.FromContinuations. Only the success continuation is used,
        /// installed as OnClose, so the resulting async completes when the channel closes. Until
        /// then it stays pending, and it is never ended through the error or cancel continuations.
        /// </summary>
        [Serializable]
        internal sealed class SetCloseHandler : FSharpFunc<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>
        {
            public RTCDataChannelBase dataChannel;

            internal SetCloseHandler(RTCDataChannelBase dataChannel)
            {
                this.dataChannel = dataChannel;
            }

            public override Unit Invoke(Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>> continuations)
            {
                FSharpFunc<Unit, Unit> success = continuations.Item1;
                // Assignment replaces any OnClose handler the channel already had.
                dataChannel.OnClose = new InvokeSuccess(success);
                return null;
            }
        }

        /// <summary>
        /// Completes the async immediately with the captured stream, like a plain return.
        /// </summary>
        [Serializable]
        internal sealed class ReturnStream : FSharpFunc<AsyncActivation<Streams.IStream>, AsyncReturn>
        {
            public Streams.IStream value;

            internal ReturnStream(Streams.IStream value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<Streams.IStream> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// Delayed body yielding a new NullStream each time the async runs. It holds no state, so
        /// one Instance is shared.
        /// </summary>
        [Serializable]
        internal sealed class NullStreamBody : FSharpFunc<Unit, FSharpAsync<Streams.IStream>>
        {
            internal NullStreamBody()
            {
            }

            public override FSharpAsync<Streams.IStream> Invoke(Unit unitVar)
            {
                Streams.IStream stream = new Streams.NullStream();
                return AsyncPrimitives.MakeAsync<Streams.IStream>(new ReturnStream(stream));
            }

            internal static readonly NullStreamBody Instance = new NullStreamBody();
        }

        /// <summary>
        /// Continuation run after a write reaches its flush point. It sends a flush
        /// acknowledgement, then re-enters receiveLoop with the same channel, stream, inbox and
        /// shared byte total.
        /// </summary>
        [Serializable]
        internal sealed class SendFlushAck : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public RTCDataChannelBase dataChannel;
            public Streams.IStream writeFileStream;
            public FSharpMailboxProcessor<byte[]> inbox;
            public FSharpRef<long> totalBytesRead;
            public long bytesWritten;
            public long flushAt;

            internal SendFlushAck(RTCDataChannelBase dataChannel, Streams.IStream writeFileStream, FSharpMailboxProcessor<byte[]> inbox, FSharpRef<long> totalBytesRead, long bytesWritten, long flushAt)
            {
                this.dataChannel = dataChannel;
                this.writeFileStream = writeFileStream;
                this.inbox = inbox;
                this.totalBytesRead = totalBytesRead;
                this.bytesWritten = bytesWritten;
                this.flushAt = flushAt;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // The FlushResponse is built from flushAt and bytesWritten and encoded as indented
                // JSON with the extra coders.
                string flushResponse = Encode.Auto.toString<CoreTypes.FlushResponse>(4, new CoreTypes.FlushResponse(flushAt, bytesWritten), null, FSharpOption<ExtraCoders>.Some(Config.extra), null);
                // A "!" is prepended to the JSON before sending, so the receiving side must strip
                // it before decoding.
                dataChannel.Send("!" + flushResponse);
                // 0 and long.MaxValue fill the positions matching bytesWritten and flushAt. The
                // next loop starts counting from zero with a limit that a long count cannot pass.
                return CoreState.receiveLoop(dataChannel, writeFileStream, inbox, totalBytesRead, 0L, long.MaxValue);
            }
        }

        /// <summary>
        /// Sequences two unit asyncs: runs computation, then runs the async that binder returns.
        /// </summary>
        [Serializable]
        internal sealed class BindUnit : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            public FSharpAsync<Unit> computation;
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            internal BindUnit(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, computation, binder);
            }
        }

        [Serializable]
        internal sealed partial class WriteCompleted : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// These fields mirror SendFlushAck's receive-loop state plus a byte array, so both
            /// classes need updating together if that state changes.
            /// </summary>
            public RTCDataChannelBase dataChannel;
            public Streams.IStream writeFileStream;
            public FSharpMailboxProcessor<byte[]> inbox;
            public FSharpRef<long> totalBytesRead;
            public long bytesWritten;
            public long flushAt;
            public byte[] bytes;
        }
    }
}
