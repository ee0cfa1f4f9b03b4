/*
 * Serves one transfer request over a WebRTC data channel as a chain of F# async closure objects,
 * each built on the result of the one before. FileExistsStep runs a bool check and hands the
 * result to FileExistsHandler. On true, the handler creates the shared byte counters and a start
 * time, then each stage opens one resource and passes it, with every captured value, to the next:
 * the receive-side stream (gated on the permissions value 2), the ReceiverAgent mailbox processor,
 * the read-side stream (gated on the value 1), and the reader processor. Each resource sits in a
 * nested Using scope, so all stay open while the innermost body wires handleMessages to OnMessage,
 * waits for waitForClose and logs totals, and they are then disposed innermost first. The *Step
 * classes only join one async to the next through AsyncPrimitives.Bind, while the Using* and *Body
 * classes carry the growing set of fields down the chain.
 */
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Streams;
using System;

namespace WelsaRen
{
    public static partial class CoreState
    {
        internal sealed partial class WaitForCloseStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            /// <summary>
            /// The async that must finish before binder is called; in ReadProcessorBody it is the
            /// wait for the channel to close.
            /// </summary>
            public FSharpAsync<Unit> waitForClose;
            /// <summary>
            /// Continuation that receives the unit result of waitForClose; ReadProcessorBody passes
            /// the wrapper around logStreamTotals here.
            /// </summary>
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal WaitForCloseStep(FSharpAsync<Unit> waitForClose, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
            {
                this.waitForClose = waitForClose;
                this.binder = binder;
            }
            /// <summary>
            /// Runs waitForClose in the caller's activation context and then calls binder with its
            /// result, so the step completes only after both. If waitForClose raises or is
            /// cancelled, binder is never called and the context's error or cancel path runs
            /// instead.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<Unit, Unit>(ctxt, waitForClose, binder);
            }
        }

        /// <summary>
        /// Final stage of one transfer. It wires incoming channel messages to the processors, then
        /// waits for the channel to close before running logStreamTotals.
        /// </summary>
        [Serializable]
        internal sealed class ReadProcessorBody : FSharpFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>>
        {
            /// <summary>
            /// The channel whose OnMessage handler is replaced in Invoke; ReceiverAgent was started
            /// with this same channel two stages earlier.
            /// </summary>
            public global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel;
            public global::WelsaRen.CoreTypes.TransferRequest transferRequest;
            public FSharpAsync<Unit> waitForClose;
            public Guid requestId;
            public global::WelsaRen.CoreTypes.Peer peer;
            /// <summary>
            /// Counter cells created in FileExistsHandler and already handed to the processors;
            /// here they are only passed on to logStreamTotals, which reads them after the close.
            /// </summary>
            public FSharpRef<long> totalBytesRead;
            public FSharpRef<long> totalBytesWritten;
            /// <summary>
            /// Local time taken in FileExistsHandler before either stream was opened, used only by
            /// logStreamTotals.
            /// </summary>
            public DateTime startTime;
            /// <summary>
            /// The ReceiverAgent processor started in WriteStreamBody; its Using scope is still
            /// open while this body runs, so it is live when handleMessages gets it.
            /// </summary>
            public FSharpMailboxProcessor<byte[]> writeProcessor;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal ReadProcessorBody(global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel, global::WelsaRen.CoreTypes.TransferRequest transferRequest, FSharpAsync<Unit> waitForClose, Guid requestId, global::WelsaRen.CoreTypes.Peer peer, FSharpRef<long> totalBytesRead, FSharpRef<long> totalBytesWritten, DateTime startTime, FSharpMailboxProcessor<byte[]> writeProcessor)
            {
                this.dataChannel = dataChannel;
                this.transferRequest = transferRequest;
                this.waitForClose = waitForClose;
                this.requestId = requestId;
                this.peer = peer;
                this.totalBytesRead = totalBytesRead;
                this.totalBytesWritten = totalBytesWritten;
                this.startTime = startTime;
                this.writeProcessor = writeProcessor;
            }

            /// <summary>
            /// readProcessor is the processor created by reader in ReadStreamBody. OnMessage is
            /// assigned as soon as the Using scope calls this body; the waiting happens only later,
            /// when the returned async runs.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<string> readProcessor)
            {
                // OnMessage is set only after both mailbox processors have started, so no incoming
                // message can reach a processor that is not yet running. handleMessages is given both
                // processors.
                dataChannel.OnMessage = handleMessages(writeProcessor, readProcessor);
                // The lambda ignores its unit argument and calls logStreamTotals only when it runs
                // after the close, so the counters are read at that point and include every byte
                // counted during the transfer.
                FSharpFunc<Unit, FSharpAsync<Unit>> next = FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ => logStreamTotals(transferRequest, requestId, peer, totalBytesRead, totalBytesWritten, startTime));
                // logStreamTotals runs only after waitForClose completes, and still inside every Using scope,
                // so both streams and both mailbox processors stay open until it finishes.
                return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Unit>(new WaitForCloseStep(waitForClose, next));
            }
        }

        /// <summary>
        /// Starts the read-side mailbox processor (reader) over the opened stream, keeping it alive
        /// for the rest of the transfer.
        /// </summary>
        [Serializable]
        internal sealed class ReadStreamBody : FSharpFunc<IStream, FSharpAsync<Unit>>
        {
            public global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel;
            public global::WelsaRen.CoreTypes.TransferRequest transferRequest;
            /// <summary>
            /// Passed only to reader, together with the read counter and the read-side stream.
            /// </summary>
            public FSharpFunc<byte[], FSharpAsync<Unit>> send;
            public FSharpAsync<Unit> waitForClose;
            public Guid requestId;
            public global::WelsaRen.CoreTypes.Peer peer;
            public FSharpRef<long> totalBytesRead;
            public FSharpRef<long> totalBytesWritten;
            public DateTime startTime;
            public FSharpMailboxProcessor<byte[]> writeProcessor;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal ReadStreamBody(global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel, global::WelsaRen.CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, FSharpAsync<Unit> waitForClose, Guid requestId, global::WelsaRen.CoreTypes.Peer peer, FSharpRef<long> totalBytesRead, FSharpRef<long> totalBytesWritten, DateTime startTime, FSharpMailboxProcessor<byte[]> writeProcessor)
            {
                this.dataChannel = dataChannel;
                this.transferRequest = transferRequest;
                this.send = send;
                this.waitForClose = waitForClose;
                this.requestId = requestId;
                this.peer = peer;
                this.totalBytesRead = totalBytesRead;
                this.totalBytesWritten = totalBytesWritten;
                this.startTime = startTime;
                this.writeProcessor = writeProcessor;
            }

            /// <summary>
            /// readFileStream is the stream chosen under the value-1 check in WriteProcessorBody,
            /// already held by the Using in UsingReadStream.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(IStream readFileStream)
            {
                // reader starts the processor with no cancellation token. The processor is disposed
                // when the Using scope exits, which is after ReadProcessorBody's async completes.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Using<FSharpMailboxProcessor<string>, Unit>(reader(transferRequest, send, totalBytesRead, readFileStream), new ReadProcessorBody(dataChannel, transferRequest, waitForClose, requestId, peer, totalBytesRead, totalBytesWritten, startTime, writeProcessor));
            }
        }

        /// <summary>
        /// Puts the read-side stream in a Using scope, so it is disposed when ReadStreamBody's
        /// async ends, whether that async completes, fails or is cancelled. Apart from that, it
        /// only forwards every captured value.
        /// </summary>
        [Serializable]
        internal sealed class UsingReadStream : FSharpFunc<IStream, FSharpAsync<Unit>>
        {
            public global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel;
            public global::WelsaRen.CoreTypes.TransferRequest transferRequest;
            public FSharpFunc<byte[], FSharpAsync<Unit>> send;
            public FSharpAsync<Unit> waitForClose;
            public Guid requestId;
            public global::WelsaRen.CoreTypes.Peer peer;
            public FSharpRef<long> totalBytesRead;
            public FSharpRef<long> totalBytesWritten;
            public DateTime startTime;
            public FSharpMailboxProcessor<byte[]> writeProcessor;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal UsingReadStream(global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel, global::WelsaRen.CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, FSharpAsync<Unit> waitForClose, Guid requestId, global::WelsaRen.CoreTypes.Peer peer, FSharpRef<long> totalBytesRead, FSharpRef<long> totalBytesWritten, DateTime startTime, FSharpMailboxProcessor<byte[]> writeProcessor)
            {
                this.dataChannel = dataChannel;
                this.transferRequest = transferRequest;
                this.send = send;
                this.waitForClose = waitForClose;
                this.requestId = requestId;
                this.peer = peer;
                this.totalBytesRead = totalBytesRead;
                this.totalBytesWritten = totalBytesWritten;
                this.startTime = startTime;
                this.writeProcessor = writeProcessor;
            }

            public override FSharpAsync<Unit> Invoke(IStream readFileStream)
            {
                // The stream is disposed after the reader processor, because the processor's Using
                // is nested inside this one.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Using<IStream, Unit>(readFileStream, new ReadStreamBody(dataChannel, transferRequest, send, waitForClose, requestId, peer, totalBytesRead, totalBytesWritten, startTime, writeProcessor));
            }
        }

        /// <summary>
        /// Bind step that runs the async opening the read-side stream and passes the resulting
        /// IStream to binder, a UsingReadStream in this chain. If the open fails, binder is never
        /// called and the failure goes to the enclosing Using scopes, which dispose what they hold.
        /// </summary>
        [Serializable]
        internal sealed class OpenReadStreamStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpAsync<IStream> computation;
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<IStream, FSharpAsync<Unit>> binder;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal OpenReadStreamStep(FSharpAsync<IStream> computation, FSharpFunc<IStream, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<Unit, IStream>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Body of the Using around ReceiverAgent. It gets the started processor, picks how the
        /// read-side stream is obtained, and continues toward the reader.
        /// </summary>
        [Serializable]
        internal sealed class WriteProcessorBody : FSharpFunc<FSharpMailboxProcessor<byte[]>, FSharpAsync<Unit>>
        {
            public global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel;
            public global::WelsaRen.CoreTypes.CoreModel model;
            public global::WelsaRen.CoreTypes.TransferRequest transferRequest;
            public FSharpFunc<byte[], FSharpAsync<Unit>> send;
            public FSharpAsync<Unit> waitForClose;
            public Guid requestId;
            public global::WelsaRen.CoreTypes.Peer peer;
            /// <summary>
            /// Flags tested against the values 1 and 2. The value 1 gates the read-side open here,
            /// and the value 2 gates the receive-side open in FileExistsHandler; no other value is
            /// tested in these classes.
            /// </summary>
            public long permissions;
            /// <summary>
            /// Each enabled side calls model.Fs.OpenFile(path) on its own, so with both values set
            /// the path is opened twice.
            /// </summary>
            public string path;
            public FSharpRef<long> totalBytesRead;
            public FSharpRef<long> totalBytesWritten;
            public DateTime startTime;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal WriteProcessorBody(global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel, global::WelsaRen.CoreTypes.CoreModel model, global::WelsaRen.CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, FSharpAsync<Unit> waitForClose, Guid requestId, global::WelsaRen.CoreTypes.Peer peer, long permissions, string path, FSharpRef<long> totalBytesRead, FSharpRef<long> totalBytesWritten, DateTime startTime)
            {
                this.dataChannel = dataChannel;
                this.model = model;
                this.transferRequest = transferRequest;
                this.send = send;
                this.waitForClose = waitForClose;
                this.requestId = requestId;
                this.peer = peer;
                this.permissions = permissions;
                this.path = path;
                this.totalBytesRead = totalBytesRead;
                this.totalBytesWritten = totalBytesWritten;
                this.startTime = startTime;
            }

            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<byte[]> writeProcessor)
            {
                // Bit 1 of permissions decides whether path is opened again for this stream.
                // Without it, the stream comes from EmptyStream, and the chain continues with that
                // result.
                FSharpAsync<IStream> openStream = (permissions & 1L) == 1L ? model.Fs.OpenFile(path) : ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<IStream>(EmptyStream.Instance);
                // writeProcessor is captured here only so that it reaches ReadProcessorBody, where
                // handleMessages needs it.
                FSharpFunc<IStream, FSharpAsync<Unit>> next = new UsingReadStream(dataChannel, transferRequest, send, waitForClose, requestId, peer, totalBytesRead, totalBytesWritten, startTime, writeProcessor);
                // Only the choice of openStream happens when Invoke is called; the chosen async
                // runs when the returned async is run inside the Using scope.
                return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Unit>(new OpenReadStreamStep(openStream, next));
            }
        }


        /// <summary>
        /// Starts the write-side mailbox processor (ReceiverAgent) over the opened stream. It must exist
        /// before the read side is built, because ReadProcessorBody hands it to handleMessages.
        /// </summary>
        [Serializable]
        internal sealed class WriteStreamBody : FSharpFunc<IStream, FSharpAsync<Unit>>
        {
            public global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel;
            public global::WelsaRen.CoreTypes.CoreModel model;
            public global::WelsaRen.CoreTypes.TransferRequest transferRequest;
            public FSharpFunc<byte[], FSharpAsync<Unit>> send;
            public FSharpAsync<Unit> waitForClose;
            public Guid requestId;
            public global::WelsaRen.CoreTypes.Peer peer;
            public long permissions;
            public string path;
            public FSharpRef<long> totalBytesRead;
            public FSharpRef<long> totalBytesWritten;
            public DateTime startTime;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal WriteStreamBody(global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel, global::WelsaRen.CoreTypes.CoreModel model, global::WelsaRen.CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, FSharpAsync<Unit> waitForClose, Guid requestId, global::WelsaRen.CoreTypes.Peer peer, long permissions, string path, FSharpRef<long> totalBytesRead, FSharpRef<long> totalBytesWritten, DateTime startTime)
            {
                this.dataChannel = dataChannel;
                this.model = model;
                this.transferRequest = transferRequest;
                this.send = send;
                this.waitForClose = waitForClose;
                this.requestId = requestId;
                this.peer = peer;
                this.permissions = permissions;
                this.path = path;
                this.totalBytesRead = totalBytesRead;
                this.totalBytesWritten = totalBytesWritten;
                this.startTime = startTime;
            }

            /// <summary>
            /// writeFileStream is the stream chosen under the value-2 check in FileExistsHandler,
            /// already held by the Using in UsingWriteStream.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(IStream writeFileStream)
            {
                // ReceiverAgent is started here with the channel, the written-bytes counter and
                // this stream, and with null for the cancellation token option, so no token is
                // supplied. Start runs before the Using scope takes the processor, and the Using
                // keeps it alive for everything nested in WriteProcessorBody, including the read
                // side.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Using<FSharpMailboxProcessor<byte[]>, Unit>(FSharpMailboxProcessor<byte[]>.Start(new ReceiverAgent(dataChannel, totalBytesWritten, writeFileStream), null), new WriteProcessorBody(dataChannel, model, transferRequest, send, waitForClose, requestId, peer, permissions, path, totalBytesRead, totalBytesWritten, startTime));
            }
        }

        /// <summary>
        /// Puts the receive-side stream in the outermost Using scope of the chain, so it is
        /// disposed last, after ReceiverAgent and everything nested inside it.
        /// </summary>
        [Serializable]
        internal sealed class UsingWriteStream : FSharpFunc<IStream, FSharpAsync<Unit>>
        {
            public global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel;
            public global::WelsaRen.CoreTypes.CoreModel model;
            public global::WelsaRen.CoreTypes.TransferRequest transferRequest;
            public FSharpFunc<byte[], FSharpAsync<Unit>> send;
            public FSharpAsync<Unit> waitForClose;
            public Guid requestId;
            public global::WelsaRen.CoreTypes.Peer peer;
            public long permissions;
            public string path;
            public FSharpRef<long> totalBytesRead;
            public FSharpRef<long> totalBytesWritten;
            public DateTime startTime;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal UsingWriteStream(global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel, global::WelsaRen.CoreTypes.CoreModel model, global::WelsaRen.CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, FSharpAsync<Unit> waitForClose, Guid requestId, global::WelsaRen.CoreTypes.Peer peer, long permissions, string path, FSharpRef<long> totalBytesRead, FSharpRef<long> totalBytesWritten, DateTime startTime)
            {
                this.dataChannel = dataChannel;
                this.model = model;
                this.transferRequest = transferRequest;
                this.send = send;
                this.waitForClose = waitForClose;
                this.requestId = requestId;
                this.peer = peer;
                this.permissions = permissions;
                this.path = path;
                this.totalBytesRead = totalBytesRead;
                this.totalBytesWritten = totalBytesWritten;
                this.startTime = startTime;
            }

            public override FSharpAsync<Unit> Invoke(IStream writeFileStream)
            {
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Using<IStream, Unit>(writeFileStream, new WriteStreamBody(dataChannel, model, transferRequest, send, waitForClose, requestId, peer, permissions, path, totalBytesRead, totalBytesWritten, startTime));
            }
        }

        /// <summary>
        /// Bind step that runs the async opening the receive-side stream and passes the IStream to
        /// binder, a UsingWriteStream here. A failure here stops the chain before any processor is
        /// started.
        /// </summary>
        [Serializable]
        internal sealed class OpenWriteStreamStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpAsync<IStream> computation;
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<IStream, FSharpAsync<Unit>> binder;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal OpenWriteStreamStep(FSharpAsync<IStream> computation, FSharpFunc<IStream, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<Unit, IStream>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Continuation of the bool check. It either returns at once or builds the whole transfer
        /// chain for this request.
        /// </summary>
        [Serializable]
        internal sealed class FileExistsHandler : FSharpFunc<bool, FSharpAsync<Unit>>
        {
            public global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel;
            public global::WelsaRen.CoreTypes.CoreModel model;
            public global::WelsaRen.CoreTypes.TransferRequest transferRequest;
            public FSharpFunc<byte[], FSharpAsync<Unit>> send;
            public FSharpAsync<Unit> waitForClose;
            public Guid requestId;
            public global::WelsaRen.CoreTypes.Peer peer;
            public long permissions;
            public string path;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal FileExistsHandler(global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel, global::WelsaRen.CoreTypes.CoreModel model, global::WelsaRen.CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send, FSharpAsync<Unit> waitForClose, Guid requestId, global::WelsaRen.CoreTypes.Peer peer, long permissions, string path)
            {
                this.dataChannel = dataChannel;
                this.model = model;
                this.transferRequest = transferRequest;
                this.send = send;
                this.waitForClose = waitForClose;
                this.requestId = requestId;
                this.peer = peer;
                this.permissions = permissions;
                this.path = path;
            }

            public override FSharpAsync<Unit> Invoke(bool fExists)
            {
                // Only a true result sets anything up. On false no counter is created, no stream
                // is opened, OnMessage is left as it was and logStreamTotals is never called.
                if (fExists)
                {
                    // The counters start at zero for each request. They are FSharpRef cells, so
                    // the processors and the final logStreamTotals step all share the same running totals.
                    FSharpRef<long> totalBytesWritten = new FSharpRef<long>(0);
                    FSharpRef<long> totalBytesRead = new FSharpRef<long>(0);
                    // DateTime.Now is local time, taken before either open async runs, so the
                    // duration logged later covers opening both streams and the whole wait until
                    // the channel closes.
                    DateTime startTime = DateTime.Now;
                    // Bit 2 of permissions decides whether path is opened for this stream. Without
                    // it, the stream comes from EmptyStream. This check is separate from the bit 1
                    // check in WriteProcessorBody, so each stream is gated on its own bit.
                    FSharpAsync<IStream> openStream = (permissions & 2L) == 2L ? model.Fs.OpenFile(path) : ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<IStream>(EmptyStream.Instance);
                    // Every value later stages need is copied into UsingWriteStream's fields. The
                    // two FSharpRef cells are reference objects, so every stage holds the same
                    // pair of counters rather than its own copy.
                    FSharpFunc<IStream, FSharpAsync<Unit>> next = new UsingWriteStream(dataChannel, model, transferRequest, send, waitForClose, requestId, peer, permissions, path, totalBytesRead, totalBytesWritten, startTime);
                    // With both values set, the receive-side stream is opened first, then the
                    // read-side stream, because the second open sits inside the body bound here.
                    return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Unit>(new OpenWriteStreamStep(openStream, next));
                }
                // Zero is an async that completes at once with unit, so the false case ends the
                // request with no further work.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        /// <summary>
        /// First bind of this chain. It runs the bool-returning computation and passes the result
        /// to binder, which takes a bool as FileExistsHandler does. An exception in the computation
        /// skips binder.
        /// </summary>
        [Serializable]
        internal sealed class FileExistsStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpAsync<bool> computation;
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<bool, FSharpAsync<Unit>> binder;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal FileExistsStep(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<Unit, bool>(ctxt, computation, binder);
            }
        }

        [Serializable]
        internal sealed partial class SendRequestedFile : FSharpFunc<FSharpAsync<Unit>, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Captured values for this closure, whose argument is an FSharpAsync&lt;Unit&gt; of
            /// the same type as the waitForClose field carried through the stages above. peerId
            /// appears in no other class in this chain.
            /// </summary>
            public global::Shared.Client.PeerId peerId;
            public global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel;
            public global::WelsaRen.CoreTypes.CoreModel model;
            public global::WelsaRen.CoreTypes.TransferRequest transferRequest;
            /// <summary>
            /// Same function type as the send passed down to reader: it takes a byte array and
            /// returns an async of unit.
            /// </summary>
            public FSharpFunc<byte[], FSharpAsync<Unit>> send;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal SendRequestedFile(global::Shared.Client.PeerId peerId, global::WelsaRen.WebRTC.RTCDataChannelBase dataChannel, global::WelsaRen.CoreTypes.CoreModel model, global::WelsaRen.CoreTypes.TransferRequest transferRequest, FSharpFunc<byte[], FSharpAsync<Unit>> send)
            {
                this.peerId = peerId;
                this.dataChannel = dataChannel;
                this.model = model;
                this.transferRequest = transferRequest;
                this.send = send;
            }

        }
    }
}
