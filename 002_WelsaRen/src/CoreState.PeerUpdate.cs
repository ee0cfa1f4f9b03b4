/*
 * Runs the peer side of the core update loop: rtcConfigUpdate takes data channel events and
 * peerMsgUpdate takes messages from a peer, and each returns a new CoreModel paired with a list of
 * commands, each of which receives a dispatch function. Peers are looked up in model.Peers by
 * PeerId.Id and replaced whole. model.Callbacks maps a call id to a target Type with success and
 * error handlers, which a Response or ResponseError fires once before the entry is removed.
 * Incoming Requests are matched to IPeerAPI record fields and turned into commands, and a Hello
 * marks the peer connected and queues building its API proxy. Lazy async loops are also built for
 * file transfer, where SendLoopStep answers each ReadRequest from an inbox by sending the
 * requested byte range in position-tagged packets.
 */
using static WelsaRen.CoreTypes;

using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;

using System;

using System.Collections.Concurrent;
using System.Collections.Generic;

using System.IO;
using System.Reflection;

using Shared;

namespace WelsaRen
{
    public static partial class CoreState
    {
        /// <summary>
        /// Reached from rtcConfigUpdate for DataChannelOpened only, since the cast below accepts no
        /// other case. The model comes back with every field equal to the input and the command
        /// list is empty, so the hello send started below is the only effect.
        /// </summary>
        internal static System.Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> handleDataChannelOpened(RTCConfigMsg msg, CoreModel model, Unit unitVar)
        {
            RTCConfigMsg.DataChannelOpened dataChannelOpened = (RTCConfigMsg.DataChannelOpened)msg;

            var remotePeerId = dataChannelOpened.item;

            // Peers is keyed by PeerId.Id; a null option means the peer is unknown, and then
            // nothing is sent.
            var f = model.Peers.TryFind(remotePeerId.Id);
            if (f != null)
            {
                var p = f;
                if (p.Value.DataChannel != null)
                {
                    var dataChannelOption = p.Value.DataChannel;
                    WebRTC.RTCDataChannelBase rtcDataChannelBase = dataChannelOption.Value;

                    // Only a channel already in the Open state gets the hello; in any other state
                    // this method sends nothing and does not retry.
                    if (rtcDataChannelBase.ReadyState.Equals(WebRTC.RTCDataChannelState.Open, LanguagePrimitives.GenericEqualityComparer))
                    {
                        // The delayed hello body is started with FSharpAsync.Start, which does not
                        // wait, so this update returns before the send completes.
                        FSharpAsync<Unit> fSharpAsync = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new SendHelloBody(model, rtcDataChannelBase));
                        FSharpAsync.Start(fSharpAsync, null);
                    }
                }
            }
            return new System.Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(new CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty);
        }

        /// <summary>
        /// Entry point for RTCConfigMsg: the cases are tested in turn, and a message that is
        /// neither ReceivedDataChannel nor DataChannelOpened is cast to ConnectionStateChanged.
        /// </summary>
        public static Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> rtcConfigUpdate(RTCConfigMsg msg, CoreModel model)
        {
            if (msg is RTCConfigMsg.ReceivedDataChannel)
            {
                RTCConfigMsg.ReceivedDataChannel receivedDataChannel = (RTCConfigMsg.ReceivedDataChannel)msg;
                var peerId = receivedDataChannel.item1;
                var channel = receivedDataChannel.item2;
                // Map.Change hands the current option stored for the id to MapPeer, so attaching
                // the channel is done by SetDataChannel through that mapper; no command is
                // returned.
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(new CoreModel(model.KeyPair, model.Peers.Change(peerId.Id, new MapPeer(new SetDataChannel(channel))), model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty);
            }

            if (msg is RTCConfigMsg.DataChannelOpened)
            {
                return handleDataChannelOpened(msg, model, null);
            }

            // Reaching this point, the message is taken to be ConnectionStateChanged; the cast
            // throws InvalidCastException for any other case.
            RTCConfigMsg.ConnectionStateChanged connectionStateChanged = (RTCConfigMsg.ConnectionStateChanged)msg;
            var remotePeerId = connectionStateChanged.item;
            // The commands come from an option pipeline: look up the peer, Bind through
            // PeerDataChannel, then Map with DisconnectIfChannelClosed. If the peer is unknown or
            // PeerDataChannel yields None, DefaultValue gives an empty list. Every model field is
            // passed through unchanged.
            return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(new CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), OptionModule.DefaultValue(FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty, OptionModule.Map(new DisconnectIfChannelClosed(remotePeerId), OptionModule.Bind(PeerDataChannel.Instance, MapModule.TryFind(remotePeerId.Id, model.Peers)))));
        }


        /// <summary>
        /// Handles a Hello carrying the sender's PeerConfig. The greeting is printed before the
        /// peer lookup, so an unknown sender is still printed, but then the model is returned as it
        /// was with no commands.
        /// </summary>
        internal static System.Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>> handleHello<a>(Shared.Client.PeerId peerId, WebRTC.PeerMsg msg, CoreModel model, Unit unitVar)
        {
            WebRTC.PeerMsg.Hello hello = (WebRTC.PeerMsg.Hello)msg;
            var config = hello.item;
            PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string> printfFormat = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Hello from %s");
            PrintfModule.PrintFormatLineToTextWriter(Console.Out, printfFormat).Invoke(config.Name);


            var f = model.Peers.TryFind(peerId.Id);
            if (f != null)
            {
            }
            else
            {
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
            }

            var peer = f;
            Peer knownPeer = peer.Value;

            // The replacement peer keeps its id, connection, data channel, API and permissions, is
            // marked Connected, stores the received config and has its last field set to the local
            // DateTime.Now.
            Peer updatedPeer = new Peer(knownPeer.PeerId, ConnectionStatus.Connected, FSharpOption<WebRTC.PeerConfig>.Some(config), knownPeer.Connection, knownPeer.DataChannel, knownPeer.Api, knownPeer.Permissions, DateTime.Now);

            // Now its API can be called: the proxy to it is installed (BuildApi).
            FSharpFunc<FSharpFunc<a, Unit>, Unit> buildApi = FuncConvert.FromFunc<FSharpFunc<a, Unit>, Unit>(dispatch =>
            {
                // The command does not use the dispatch it is handed; it sends BuildApi through
                // coreClientProxy, carrying a proxy built from updatedPeer, the copy that already
                // holds the new config.
                coreClientProxy.Dispatch(CoreMsg.NewBuildApi(updatedPeer.PeerId, PeerAPI.buildProxy(updatedPeer, coreClientProxy)));
                return null;
            });

            // Map.Add replaces the entry under the same id, so the peer still has exactly one
            // entry, and the BuildApi command is the single item in the list.
            return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(new CoreModel(model.KeyPair, model.Peers.Add(updatedPeer.PeerId.Id, updatedPeer), model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Cons(buildApi, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty));
        }



        /// <summary>
        /// Matches a Response to the callback stored under its id as a (Type, onSuccess, onError)
        /// triple. Each path that finds the callback removes it, so an id is answered at most once;
        /// an unknown or already answered id leaves the model as it was.
        /// </summary>
        internal static System.Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>> handleResponse<a>(WebRTC.PeerMsg msg, CoreModel model, Unit unitVar)
        {
            WebRTC.PeerMsg.Response response = (WebRTC.PeerMsg.Response)msg;
            string _result = response._result;
            Guid _callBackId = response._callBackId;

  
            var f = model.Callbacks.TryFind(_callBackId);
            if (f != null)
            {
            }
            else
            {
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
            }

            var option = f;

            // The stored Type drives the Thoth decode below, so the JSON text is decoded into the
            // type registered with the callback, using the Config.extra coders.
            Type item = option.Value.Item1;
            FSharpFunc<object, Unit> item2 = option.Value.Item2;
            FSharpFunc<Exception, Unit> item3 = option.Value.Item3;

            try
            {
                var fSharpResult = Thoth.Json.Net.Decode.AutoModule.LowLevel.fromString<object>(_result, item, null, Microsoft.FSharp.Core.FSharpOption<Thoth.Json.Net.ExtraCoders>.Some(Config.extra));

                // Tag 1 is the Error case of FSharpResult, so this branch is Ok: the decoded value
                // goes to onSuccess and the callback is dropped from the model.
                if (fSharpResult.Tag != 1)
                {
                    item2.Invoke(fSharpResult.ResultValue);
                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(new CoreModel(model.KeyPair, model.Peers, model.Callbacks.Remove(_callBackId), model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
                }

                // A decode error becomes an Exception carrying the decoder's message; control then
                // falls to the final return, which removes the callback as well.
                var err = fSharpResult.ErrorValue;
                item3.Invoke(new System.Exception(err));

            }
            catch (Exception ex)
            {
                // The try also covers the onSuccess call, so an exception thrown inside it is
                // logged and then passed to onError too; the callback is removed either way.
                logEvent.Invoke(EventType.NewError(ex.Message, ex.StackTrace));
                item3.Invoke(ex);
            }
         
            return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(new CoreModel(model.KeyPair, model.Peers, model.Callbacks.Remove(_callBackId), model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
        }

        /// <summary>
        /// Entry point for a message from peerId, switching on the union tag. Tags 1 to 3 leave the
        /// model unchanged with no commands; only Hello, Response, ResponseError and tag 7 can
        /// return a changed model.
        /// </summary>
        public static Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>> peerMsgUpdate<a>(Shared.Client.PeerId peerId, WebRTC.PeerMsg msg, CoreModel model)
        {

          
            switch (msg.Tag)
            {
                case 0: //WebRTC.PeerMsg.Hello item:
                    return handleHello<a>(peerId, msg, model, null);

                case 1:
                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);

                case 2:
                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);

                case 3:
                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
                
                case 4: // WebRTC.PeerMsg.Request:
                    {
                        WebRTC.PeerMsg.Request request = (WebRTC.PeerMsg.Request)msg;
                        string requestName = request._requestName;
                        Guid callBackId = request._callBackId;
                        string requestArgs = request._args;

                        // A request is served only when the sender is a known peer whose data
                        // channel exists and is Open; in every other case it is dropped and no
                        // reply is sent.
                        var f = model.Peers.TryFind(peerId.Id);

                        if (f != null)
                        {
                            var option = f;
                            if (option.Value.DataChannel != null)
                            {
                                var v = option.Value.DataChannel;
                                var dataChannel = v.Value;
                
                                if (dataChannel.ReadyState.Equals(WebRTC.RTCDataChannelState.Open, LanguagePrimitives.GenericEqualityComparer))
                                {
                                    var peer = option.Value;
                                    // A request name that is no record field of IPeerAPI is
                                    // answered with a ResponseError under the same callback id, as
                                    // a decode failure is, so the request gets a reply.
                                    FSharpOption<PropertyInfo> field = ArrayModule.TryFind(new FieldNameEquals(requestName), FSharpType.GetRecordFields(typeof(IPeerAPI), null));
                                    if (field == null)
                                    {
                                        dataChannel.SendPeerMsg(model.KeyPair.Private, WebRTC.PeerMsg.NewResponseError(callBackId, "No request named " + requestName));
                                        return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
                                    }
                                    PropertyInfo propertyInfo = field.Value;
                                    // A known request name becomes one HandleCallbackCmd command
                                    // holding the model, callback id, raw JSON args, peer, open
                                    // channel and matched IPeerAPI field; the request is handled
                                    // when the command runs, not during this update, and the model
                                    // is unchanged.
                                    return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Cons(new HandleCallbackCmd<a>(model, callBackId, requestArgs, peer, dataChannel, propertyInfo), FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty));
                                }
                            }
                        }
                        return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
                    }
                case 5: // WebRTC.PeerMsg.Response:
                    return handleResponse<a>(msg, model, null);

                case 6: // WebRTC.PeerMsg.ResponseError:
                    {
                        WebRTC.PeerMsg.ResponseError responseError = (WebRTC.PeerMsg.ResponseError)msg;
                        string _error = responseError._error;
                        Guid _callBackId = responseError._callBackId;

                        // Handled like a failed Response: onError gets an Exception with the
                        // peer's error text, and the callback is removed so a later reply under
                        // the same id finds nothing.
                        var f = model.Callbacks.TryFind(_callBackId);
                        if (f != null)
                        {
                            var option = f;

                            option.Value.Item3.Invoke(new System.Exception(_error));

                            return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(new CoreModel(model.KeyPair, model.Peers, model.Callbacks.Remove(_callBackId), model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
                        }

                        return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
                    }
                case 7:
                    {
                        var f = model.Peers.TryFind(peerId.Id);

                        if (f != null)
                        {
                        }
                        else
                        {
                            return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
                        }

                        var peer = f;

                        Peer knownPeer = peer.Value;

                        // Tag 7 only refreshes the peer's last field with DateTime.Now and keeps
                        // every other field; an unknown sender is ignored.
                        Peer updatedPeer = new Peer(knownPeer.PeerId, knownPeer.Status, knownPeer.Config, knownPeer.Connection, knownPeer.DataChannel, knownPeer.Api, knownPeer.Permissions, DateTime.Now);
                        return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>>(new CoreModel(model.KeyPair, model.Peers.Add(updatedPeer.PeerId.Id, updatedPeer), model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>>.Empty);
                    }

                default:
                     return handleHello<a>(peerId, msg, model, null);
            }
        }

        /// <summary>
        /// The logging and printing happen when this method is called, not when its result runs:
        /// the returned async is an empty Zero, so a caller can bind it as a no-op after the side
        /// effects are done.
        /// </summary>
        internal static FSharpAsync<Unit> logErrorWithStackTrace(System.Exception e)
        {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            // The format takes the message and the stack trace as two curried strings, and
            // InvokeFast applies both in one call.
            PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<string, string>> printfFormat = new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<string, string>>("Error: %s\n %s");
            FSharpFunc<string, FSharpFunc<string, Unit>> fSharpFunc = PrintfModule.PrintFormatLineToTextWriter(Console.Out, printfFormat);
            FSharpFunc<string, string>.InvokeFast(fSharpFunc, e.Message, e.StackTrace);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        /// <summary>
        /// Wraps one GuardedReceiveStep in Delay, so nothing is read from the channel or inbox
        /// until the returned async runs; the arguments are captured as given to this call.
        /// </summary>
        internal static FSharpAsync<Unit> receiveLoop(WebRTC.RTCDataChannelBase dataChannel, Streams.IStream writeFileStream, FSharpMailboxProcessor<byte[]> inbox, FSharpRef<long> totalBytesRead, long bytesWritten, long flushAt)
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new GuardedReceiveStep(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, flushAt));
        }

        /// <summary>
        /// Builds one turn of the send loop lazily through Delay; SendLoopStep ends every turn by
        /// calling back here with the same arguments.
        /// </summary>
        internal static FSharpAsync<a> sendLoop<a>(CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, Streams.IStream readFileStream, FSharpMailboxProcessor<string> inbox, FSharpRef<long> totalBytesRead, byte[] slidingBuffer)
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new CoreState.SendLoopStep<a>(transferRequest, send, readFileStream, inbox, totalBytesRead, slidingBuffer));
        }

        /// <summary>
        /// One turn of the send loop: waits for a ReadRequest (JSON start and length) from the
        /// inbox, sends that range of readFileStream as packets of at most transferRequest.ChunkSize
        /// bytes, each led by the 8-byte little-endian file position of its payload, then loops
        /// through sendLoop. A request that does not decode, or has a negative start or length, sends
        /// nothing. A read of 0 bytes (end of file) ends the range early.
        /// </summary>
        [Serializable]
        internal sealed class SendLoopStep<a> : FSharpFunc<Unit, FSharpAsync<a>>
        {
            /// <summary>
            /// These fields are handed unchanged to the next turn through sendLoop.
            /// </summary>
            public CoreTypes.TransferRequest transferRequest;
            public FSharpFunc<byte[], FSharpAsync<Unit>> send;
            public Streams.IStream readFileStream;
            public FSharpMailboxProcessor<string> inbox;
            /// <summary>
            /// Being a reference cell, totalBytesRead is shared by the caller and every turn rather
            /// than copied into each one.
            /// </summary>
            public FSharpRef<long> totalBytesRead;
            public byte[] slidingBuffer;

            internal SendLoopStep(CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, Streams.IStream readFileStream, FSharpMailboxProcessor<string> inbox, FSharpRef<long> totalBytesRead, byte[] slidingBuffer)
            {
                this.transferRequest = transferRequest;
                this.send = send;
                this.readFileStream = readFileStream;
                this.inbox = inbox;
                this.totalBytesRead = totalBytesRead;
                this.slidingBuffer = slidingBuffer;
            }

            public override FSharpAsync<a> Invoke(Unit unitVar)
            {
                FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                // Each turn starts by waiting on the inbox for the next message, so an idle loop
                // rests here until a ReadRequest arrives.
                return builder.Bind<string, a>(inbox.Receive(null), FuncConvert.FromFunc<string, FSharpAsync<a>>(msg =>
                {
                    // sendRange starts as a no-op, so a message that fails to decode or has a
                    // negative start or length still reaches the next turn without sending
                    // anything.
                    FSharpAsync<Unit> sendRange = builder.Zero();
                    FSharpResult<ReadRequest, string> decoded = Thoth.Json.Net.Decode.fromString(Thoth.Json.Net.Decode.Auto.generateDecoder<ReadRequest>(null, FSharpOption<Thoth.Json.Net.ExtraCoders>.Some(Config.extra)), msg);
                    if (decoded.IsOk && decoded.ResultValue.Start >= 0 && decoded.ResultValue.Length >= 0)
                    {
                        // endPosition is one past the last requested byte: Start 100 and Length 50
                        // give 150.
                        long endPosition = decoded.ResultValue.Start + decoded.ResultValue.Length;
                        // endOfFile is a reference cell because the read callback sets it and the
                        // loop condition reads it on its next check.
                        FSharpRef<bool> endOfFile = new FSharpRef<bool>(false);
                        // The seek happens when the message is handled, before the While starts,
                        // so the first packet's header carries Start.
                        readFileStream.Position = decoded.ResultValue.Start;
                        HasMoreToRead hasMoreToRead = new HasMoreToRead(readFileStream, endPosition);
                        sendRange = builder.While(FuncConvert.FromFunc<bool>(() => !endOfFile.contents && hasMoreToRead.Invoke(null)), builder.Delay<Unit>(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ =>
                        {
                            long position = readFileStream.Position;
                            // Each packet is at most ChunkSize bytes including the 8-byte header
                            // and never asks for more than remains before endPosition. With
                            // ChunkSize 16384, Start 0 and Length 40000, the payloads are 16376,
                            // 16376 and 7248 bytes, and the last packet is 7256 bytes long.
                            byte[] tBuf = new byte[(int)Math.Min(8 + endPosition - position, transferRequest.ChunkSize)];
                            // The header stores position one byte at a time, lowest byte first:
                            // position 16376 (0x3FF8) gives F8, 3F, then six zero bytes.
                            for (int i = 0; i < 8; i++)
                                tBuf[i] = (byte)((ulong)position >> (8 * i));
                            // The read fills the buffer after the header. Position is read again
                            // at the top of each iteration, so the next header and packet size
                            // depend on the stream having moved past these bytes.
                            return builder.Bind<int, Unit>(readFileStream.ReadAsync(tBuf, 8, tBuf.Length - 8), FuncConvert.FromFunc<int, FSharpAsync<Unit>>(read =>
                            {
                                // A read of zero or less sends no packet and stops the loop at its
                                // next condition check, ending the range early.
                                if (read <= 0)
                                {
                                    endOfFile.contents = true;
                                    return builder.Zero();
                                }
                                // A short read sends only the bytes read, so the peer never gets
                                // bytes that are not in the file.
                                byte[] packet = read < tBuf.Length - 8 ? ArrayModule.Truncate(8 + read, tBuf) : tBuf;
                                // The While body binds this async, so the next packet is not read
                                // until SendChunk's work for this one completes.
                                return new SendChunk(send, totalBytesRead, packet).Invoke(null);
                            }));
                        })));
                    }
                    // Whether or not a range was sent, the turn ends by building the next one, so
                    // the loop keeps serving ReadRequests and never returns a value; only an
                    // exception or cancellation ends it.
                    return builder.Bind<Unit, a>(sendRange, FuncConvert.FromFunc<Unit, FSharpAsync<a>>(_ => sendLoop<a>(transferRequest, send, readFileStream, inbox, totalBytesRead, slidingBuffer)));
                }));
            }
        }

    }
}
