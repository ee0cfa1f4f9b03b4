using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static WelsaRen.CoreTypes;
using static WelsaRen.CoreTypes.IPCTypes;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;
using Shared;
using Thoth.Json.Net;

namespace WelsaRen
{
    public static partial class CoreClient
    {
        internal static FSharpAsync<Unit> handleCreateBufferException(Exception e)
        {
            CoreState.logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.WriteLine($"Error returning func {e.Message}");
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        /// <summary>
        /// Reports a failed callback back over the IPC handler as a FuncError so the caller is not
        /// left waiting; the send result is ignored.
        /// </summary>
        internal static FSharpAsync<Unit> handleReceiveBufferException(IPCHandler cHandler, Guid callBackId, Exception e)
        {
            var iPCServerMessage = IPCServerMessage.NewFuncError(callBackId, e.Message);
            // Indented with 4 spaces, unlike the upload chunks encoded with 0.
            var status = cHandler.Send(Encoding.Default.GetBytes(Encode.Auto.toString(4, iPCServerMessage, null, FSharpOption<ExtraCoders>.Some(Config.extra), null)));

            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(status, FSharpFunc<bool, FSharpAsync<Unit>>.FromConverter(_status =>
            {
                Console.WriteLine($"Error returning func {e}");
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }));
        }

        /// <summary>
        /// A failure in one message tears down the failing client's state only: it is removed from
        /// clients, the streams of its handler are disposed and dropped, and so is its sequence;
        /// other clients' streams and sequences stay.
        /// </summary>
        internal static FSharpAsync<Unit> handleProxyException(Dictionary<Guid, IPCHandler> clients,
                                                               Guid newClientId,
                                                               Dictionary<Guid, Tuple<int, global::FSharp.Control.IAsyncEnumerator<Tuple<string, EntryMetadata>>>> sequenceIds,
                                                               Dictionary<Guid, IPCHandler> streamIds,
                                                               Exception e)
        {
            CoreState.logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            clients.Remove(newClientId, out var clientHandler);
            // Handlers are disposed before they are dropped so none is left open once the table
            // drops its reference.
            foreach (var stream in new List<KeyValuePair<Guid, IPCHandler>>(streamIds))
            {
                if (stream.Value != clientHandler)
                    continue;
                stream.Value.Dispose();
                streamIds.Remove(stream.Key);
            }
            sequenceIds.Remove(newClientId);

            Console.WriteLine($"Error: {e.Message}");
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        /// <summary>
        /// Starts the handler's send loop on its own task and completes at once: every message
        /// queued in the handler's receiveQueue is encoded as JSON and sent to the proxy, in queue
        /// order, until the handler is disposed. A message that fails is logged and the loop goes
        /// on with the next one.
        /// </summary>
        internal static FSharpAsync<Unit> Init(ICoreClient<CoreModel, CoreMsg> coreClient, IPCHandler handler)
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_unit =>
            {
                Task.Run(async () =>
                {
                    await foreach (IPCClientMessage message in handler.receiveQueue.GetConsumingEnumerable())
                    {
                        try
                        {
                            var encoded = Encode.Auto.toString(0, message, null, FSharpOption<ExtraCoders>.Some(IPCTypes.extra), null);
                            await FSharpAsync.StartAsTask(handler.Send(Encoding.Default.GetBytes(encoded)), null, null);
                        }
                        catch (Exception e)
                        {
                            CoreState.logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
                        }
                    }
                });
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }));
        }

        /// <summary>
        /// Makes the client's server (CoreState.currentClients): each chunk raised on it is sent to
        /// the client through handler as it is, and the number after the chunk's becomes the
        /// client's next message number (CoreState.currentClientMessageNumbers), 1 at first.
        /// </summary>
        internal static void serveClient(Guid clientId, IPCHandler handler)
        {
            var clientServer = new CoreState.ClientServer();
            clientServer.ev.Publish.AddHandler(new FSharpHandler<CoreServerEvents>((sender, chunk) =>
            {
                FSharpAsync.RunSynchronously(handler.Send(Encoding.Default.GetBytes(chunk.Item1)), null, null);
                CoreState.currentClientMessageNumbers[clientId] = chunk.Item2 + 1;
            }));
            CoreState.currentClientMessageNumbers[clientId] = 1;
            CoreState.currentClients[clientId.ToString()] = clientServer;
        }

        public static void listenForProxies(ICoreClient<CoreModel, CoreMsg> coreClient, FSharpFunc<Unit, ReadOnlyMemory<byte>> receiver, Dictionary<Guid, IPCHandler> clients, FSharpFunc<Guid, IPCHandler> createClientHandler, FSharpFunc<Guid, IPCHandler> streamHandlerCreator)
        {
            // Listening runs on a thread-pool task; the caller returns at once and is not told of
            // exceptions raised here.
            Task.Run(() =>
            {
                Task processReceivedBytes(ReadOnlyMemory<byte> byteMemory)
                {
                    var msg = Encoding.Default.GetString(byteMemory.ToArray());

                    var result = Decode.Auto.fromString<IPCClientMessage>(msg, null, FSharpOption<ExtraCoders>.Some(IPCTypes.extra));
                    // A decode failure throws out of processReceivedBytes before any task starts,
                    // so it is not routed to handleProxyException: the receiver logs it and reads
                    // on.
                    if (result.IsError)
                    {
                        throw new Exception($"{result.ErrorValue}");
                    }

                    var body = result.ResultValue;
                    // Each message is handled on its own task, which the receive loop awaits before
                    // it reads the next message, so messages touch the shared dictionaries in turn.
                    return Task.Run(async () =>
                    {
                        switch (body)
                        {
                            case IPCClientMessage.CreateProxy createProxy:
                            {
                                var newClientId = createProxy.Item;
                                try
                                {
                                    CoreState.logEvent.Invoke(EventType.NewError($"Message NEWDATACHANNEL: Id:{newClientId}", ""));
                                    var handler = createClientHandler.Invoke(newClientId);
                                    // Init finishes before the handler is stored, so a failed Init
                                    // leaves no entry in clients; TryAdd keeps the first handler
                                    // on a duplicate id and drops this one without disposing it.
                                    await FSharpAsync.StartAsTask(CoreClient.Init(coreClient, handler), null, null);
                                    clients.TryAdd(newClientId, handler);
                                    CoreClient.serveClient(newClientId, handler);
                                    CoreState.logEvent.Invoke(EventType.NewError($"Created transport for channelId: {newClientId} ", ""));
                                    // The acknowledgement is queued only after the handler is
                                    // registered, so a reply to it can find the client in clients.
                                    handler.receiveQueue.Add(IPCClientMessage.NewCreateProxyReceived(newClientId));
                                }
                                catch (Exception e)
                                {
                                    await FSharpAsync.StartAsTask(CoreClient.handleProxyException(clients, newClientId, CoreState.currentClientSequences, CoreState.currentStreamIds, e), null, null);
                                }
                                break;
                            }

                            case IPCClientMessage.NewAsyncList newAsyncList:
                            {
                                var newClientId = newAsyncList.Item1;
                                var id = newAsyncList.Item2;
                                var data = newAsyncList.Item3;
                                try
                                {
                                    CoreState.logEvent.Invoke(EventType.NewError($"Message NEWASYNCLIST: Id:{newClientId}, asyncListId:{id}", ""));
                                    var iAsyncEnumerable = JsonConvert.DeserializeObject<global::FSharp.Control.IAsyncEnumerable<Tuple<string, EntryMetadata>>>(data, CoreState.asyncEnumerablePickler(coreClient.Model.Fs));

                                    // The list is read through one enumerator, taken here; a
                                    // NEWASYNCLIST replaces a list of this client not read to its
                                    // end.
                                    CoreState.currentClientSequences[newClientId] = Tuple.Create(0, iAsyncEnumerable.GetEnumerator());
                                    CoreState.logEvent.Invoke(EventType.NewError($"Got func with {newClientId}: Requesting objects", ""));
                                    // The client lookup throws when no client has this id, and
                                    // the catch then drops this client's state.
                                    CoreState.currentStreamIds.TryAdd(id, clients[newClientId]);
                                }
                                catch (Exception e)
                                {
                                    await FSharpAsync.StartAsTask(CoreClient.handleProxyException(clients, newClientId, CoreState.currentClientSequences, CoreState.currentStreamIds, e), null, null);
                                }
                                break;
                            }

                            case IPCClientMessage.AsyncListNext asyncListNext:
                            {
                                var newClientId = asyncListNext.Item1;
                                var callbackId = asyncListNext.Item2;
                                try
                                {
                                    CoreState.logEvent.Invoke(EventType.NewError($"Message ASYNCLISTNEXT: Id: {newClientId}, callBackId: {callbackId}", ""));
                                    var success = CoreState.currentClientSequences.TryGetValue(newClientId, out var clientStreamData);

                                    if (success)
                                    {
                                        var msgNum = clientStreamData.Item1;
                                        var stream = clientStreamData.Item2;
                                        var streamHandler = streamHandlerCreator.Invoke(newClientId);
                                        await FSharpAsync.StartAsTask(CoreClient.Init(coreClient, streamHandler), null, null);

                                        var streamId = Guid.NewGuid();
                                        // Each request gets a new stream id and handler, stored in
                                        // currentStreamIds under that id.
                                        CoreState.currentStreamIds.TryAdd(streamId, streamHandler);
                                        var streamToolConfig = new StreamToolConfig(streamId, streamHandler);

                                        FSharpOption<Tuple<string, EntryMetadata>> data = await FSharpAsync.StartAsTask(stream.MoveNext(), null, null);
                                        if (data != null)
                                        {
                                            var entryPath = data.Value.Item1;
                                            // The entry's number is stored with the list, so the
                                            // entries go out as chunks 1, 2, 3...
                                            var newMsgNum = Interlocked.Increment(ref msgNum);
                                            CoreState.currentClientSequences[newClientId] = Tuple.Create(newMsgNum, stream);
                                            CoreState.logEvent.Invoke(EventType.NewError($"Message ASYNCLISTNEXT: Id: {newClientId}, callBackId: {callbackId} found {entryPath}, sendingStreamTo {newClientId} as stream: {streamId}", ""));

                                            var iPCClientMessage = IPCClientMessage.NewReceivedReady(callbackId, entryPath, data, streamToolConfig);
                                            var encoded = Encode.Auto.toString(0, iPCClientMessage, null, FSharpOption<ExtraCoders>.Some(IPCTypes.extra), null);

                                            var clientServer = CoreState.currentClients[newClientId.ToString()];
                                            clientServer.ev.Trigger(clientServer, CoreServerEvents.uploadChunk(encoded, newMsgNum, newClientId));
                                            CoreState.logEvent.Invoke(EventType.NewError($"current stream for {newClientId} at {newMsgNum}", ""));
                                        }
                                        else
                                        {
                                            var clientServer = CoreState.currentClients[newClientId.ToString()];
                                            CoreState.logEvent.Invoke(EventType.NewError($"End of stream for {newClientId}", ""));

                                            // "NONE" with no entry marks end of stream for the
                                            // receiver.
                                            var iPCClientMessage = IPCClientMessage.NewReceivedReady(callbackId, "NONE", FSharpOption<Tuple<string, EntryMetadata>>.None, streamToolConfig);
                                            var encoded = Encode.Auto.toString(0, iPCClientMessage, null, FSharpOption<ExtraCoders>.Some(IPCTypes.extra), null);

                                            // At end of stream the number comes from
                                            // currentClientMessageNumbers (the one after the last
                                            // chunk sent to the client), not the sequence counter.
                                            clientServer.ev.Trigger(clientServer, CoreServerEvents.uploadChunk(encoded, CoreState.currentClientMessageNumbers[newClientId], newClientId));
                                            // The list is done: a later request for this client
                                            // finds nothing and sends no reply until NEWASYNCLIST
                                            // registers a list again.
                                            CoreState.currentClientSequences.Remove(newClientId);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    await FSharpAsync.StartAsTask(CoreClient.handleProxyException(clients, newClientId, CoreState.currentClientSequences, CoreState.currentStreamIds, e), null, null);
                                }
                                break;
                            }
                        }
                    });
                }

                var receiveLoop = IPCReceiver.startReceiveLoop(FSharpFunc<ReadOnlyMemory<byte>, Task>.FromConverter(processReceivedBytes), receiver, null);
                // The receiver's cancellation source is disposed right after creation, so the
                // receive loop cannot later be cancelled through it.
                receiveLoop.cancellation.Dispose();
            });
        }
    }
}
