/*
 * Receives file chunks from an F# mailbox, writes each one into a stream at the offset carried in
 * its first 8 bytes, and also holds the closures that send a packet and count its bytes. A
 * ReceiverAgent body moves to a new thread and starts receiveLoop with nothing written and no
 * flush point. Each ReceiveStep then either flushes, once bytesWritten reaches flushAt, or waits
 * for one message, which ChunkReceived and WriteCompleted turn into the next receiveLoop call.
 * Loop state is passed on by value; only the totalBytesRead ref cell is mutated, by WriteCompleted
 * and CountSentBytes. Each Bind step class runs one async and hands its result to the next
 * closure.
 */
using System;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;

#nullable disable

namespace WelsaRen {
    public static partial class CoreState {
        internal sealed partial class WriteCompleted : FSharpFunc<Unit, FSharpAsync<Unit>> {
            internal WriteCompleted(WebRTC.RTCDataChannelBase dataChannel, Streams.IStream writeFileStream, FSharpMailboxProcessor<byte[]> inbox, FSharpRef<long> totalBytesRead, long bytesWritten, long flushAt, byte[] bytes) {
                this.dataChannel = dataChannel;
                this.writeFileStream = writeFileStream;
                this.inbox = inbox;
                this.totalBytesRead = totalBytesRead;
                this.bytesWritten = bytesWritten;
                this.flushAt = flushAt;
                this.bytes = bytes;
            }

            /// <summary>
            /// Runs after the payload write has finished, so the next receiveLoop only starts once
            /// the stream is done with this chunk. The payload size is the message length minus its
            /// 8-byte header: with bytesWritten 4000 and a 1032-byte message, 1024 bytes were
            /// written, so the loop continues with 5024. The same 1024 is added to the shared
            /// totalBytesRead cell, which keeps a running total across loop iterations, while
            /// bytesWritten is only carried forward in the new call.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit _arg8) {
                long totalBytes = bytesWritten + (bytes.Length - 8);
                totalBytesRead.contents = totalBytesRead.contents + (bytes.Length - 8);
                return CoreState.receiveLoop(dataChannel, writeFileStream, inbox, totalBytesRead, totalBytes, flushAt);
            }
        }

        internal sealed class BindUnitStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn> {
            public FSharpAsync<Unit> computation;
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            internal BindUnitStep(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            /// <summary>
            /// Starts computation in the current async context and, when it completes, invokes
            /// binder with its unit result to get the async that continues.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) {
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, computation, binder);
            }
        }

        internal sealed class ChunkReceived : FSharpFunc<byte[], FSharpAsync<Unit>> {
            public WebRTC.RTCDataChannelBase dataChannel;
            public Streams.IStream writeFileStream;
            public FSharpMailboxProcessor<byte[]> inbox;
            public FSharpRef<long> totalBytesRead;
            public long bytesWritten;
            public long flushAt;

            internal ChunkReceived(WebRTC.RTCDataChannelBase dataChannel, Streams.IStream writeFileStream, FSharpMailboxProcessor<byte[]> inbox, FSharpRef<long> totalBytesRead, long bytesWritten, long flushAt) {
                this.dataChannel = dataChannel;
                this.writeFileStream = writeFileStream;
                this.inbox = inbox;
                this.totalBytesRead = totalBytesRead;
                this.bytesWritten = bytesWritten;
                this.flushAt = flushAt;
            }

            /// <summary>
            /// Reads the first 8 bytes as a little-endian 64-bit offset, so every message must hold
            /// at least those 8 bytes. For example, a header of 10 27 00 00 00 00 00 00 (hex) gives
            /// offset 0x2710, which is 10000.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(byte[] bytes) {
                long fileOffset = (long)bytes[0] |
                        ((long)bytes[1] << 8) |
                        ((long)bytes[2] << 16) |
                        ((long)bytes[3] << 24) |
                        ((long)bytes[4] << 32) |
                        ((long)bytes[5] << 40) |
                        ((long)bytes[6] << 48) |
                        ((long)bytes[7] << 56);
                // A message that is only the header carries no data; its value becomes the new
                // flushAt for the loop, while bytesWritten stays as it was. With flushAt 10000,
                // ReceiveStep flushes once 10000 or more bytes have been counted.
                if (bytes.Length == 8) {
                    return CoreState.receiveLoop(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, fileOffset);
                }
                // Position is set right before the write, and the next message is not taken until
                // WriteCompleted runs, so each write lands at its own offset even though all
                // chunks share one stream.
                writeFileStream.Position = fileOffset;
                // Writes only the payload, skipping the 8 header bytes.
                FSharpAsync<Unit> writeAsync = writeFileStream.WriteAsync(bytes, 8, bytes.Length - 8);
                FSharpFunc<Unit, FSharpAsync<Unit>> afterWrite = new WriteCompleted(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, flushAt, bytes);
                return AsyncPrimitives.MakeAsync<Unit>(new BindUnitStep(writeAsync, afterWrite));
            }
        }

        internal sealed class BindChunkStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn> {
            public FSharpAsync<byte[]> computation;
            public FSharpFunc<byte[], FSharpAsync<Unit>> binder;

            internal BindChunkStep(FSharpAsync<byte[]> computation, FSharpFunc<byte[], FSharpAsync<Unit>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            /// <summary>
            /// Waits for the mailbox receive to yield a message, then passes the byte array to
            /// binder, which is a ChunkReceived in ReceiveStep.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) {
                return AsyncPrimitives.Bind<Unit, byte[]>(ctxt, computation, binder);
            }
        }

        internal sealed class ReceiveStep : FSharpFunc<Unit, FSharpAsync<Unit>> {
            public WebRTC.RTCDataChannelBase dataChannel;
            public Streams.IStream writeFileStream;
            public FSharpMailboxProcessor<byte[]> inbox;
            public FSharpRef<long> totalBytesRead;
            public long bytesWritten;
            public long flushAt;

            internal ReceiveStep(WebRTC.RTCDataChannelBase dataChannel, Streams.IStream writeFileStream, FSharpMailboxProcessor<byte[]> inbox, FSharpRef<long> totalBytesRead, long bytesWritten, long flushAt) {
                this.dataChannel = dataChannel;
                this.writeFileStream = writeFileStream;
                this.inbox = inbox;
                this.totalBytesRead = totalBytesRead;
                this.bytesWritten = bytesWritten;
                this.flushAt = flushAt;
            }

            /// <summary>
            /// The flush check comes before the receive, so a chunk or header that brings
            /// bytesWritten up to flushAt triggers the flush on the next pass rather than
            /// immediately. Because the loop starts with flushAt at long.MaxValue, no flush happens
            /// until a header-only message sets a lower threshold.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) {
                if (bytesWritten >= flushAt) {
                    // After the flush, SendFlushAck continues with the same loop state.
                    FSharpAsync<Unit> flushAsync = writeFileStream.FlushAsync();
                    FSharpFunc<Unit, FSharpAsync<Unit>> afterFlush = new CoreState.SendFlushAck(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, flushAt);
                    return AsyncPrimitives.MakeAsync<Unit>(new CoreState.BindUnit(flushAsync, afterFlush));
                }
                // A null timeout makes the receive wait until a message arrives.
                FSharpAsync<byte[]> receive = inbox.Receive(null);
                FSharpFunc<byte[], FSharpAsync<Unit>> onChunk = new ChunkReceived(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, flushAt);
                return AsyncPrimitives.MakeAsync<Unit>(new BindChunkStep(receive, onChunk));
            }
        }

        internal sealed class PrintContinuation : FSharpFunc<string, Unit> {
            public FSharpFunc<string, Unit> print;

            internal PrintContinuation(FSharpFunc<string, Unit> print) {
                this.print = print;
            }

            public override Unit Invoke(string text) {
                return print.Invoke(text);
            }
        }

        internal sealed class PrintCurried : FSharpFunc<string, FSharpFunc<string, Unit>> {
            public FSharpFunc<string, FSharpFunc<string, Unit>> print;

            internal PrintCurried(FSharpFunc<string, FSharpFunc<string, Unit>> print) {
                this.print = print;
            }

            /// <summary>
            /// Applies the curried printer to its first string and wraps the resulting one-argument
            /// function, so the caller's second string is forwarded unchanged to it.
            /// </summary>
            public override FSharpFunc<string, Unit> Invoke(string text) {
                FSharpFunc<string, Unit> next = print.Invoke(text);
                return new PrintContinuation(next);
            }
        }

        internal sealed class ReceiveErrorHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>> {
            internal ReceiveErrorHandler() {
            }

            /// <summary>
            /// Every exception is handled: returning Some makes the guarded computation finish with
            /// the logging async instead of rethrowing, so the error is logged with its stack trace
            /// and is not passed up to the caller.
            /// </summary>
            public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception error) {
                return FSharpOption<FSharpAsync<Unit>>.Some(CoreState.logErrorWithStackTrace(error));
            }

            internal static readonly ReceiveErrorHandler Instance = new ReceiveErrorHandler();
        }

        internal sealed class TryWithStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn> {
            public FSharpAsync<Unit> computation;

            internal TryWithStep(FSharpAsync<Unit> computation) {
                this.computation = computation;
            }

            /// <summary>
            /// Runs computation under the shared ReceiveErrorHandler, so any exception it raises
            /// ends in that handler's logging.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) {
                return AsyncPrimitives.TryWith<Unit>(ctxt, computation, ReceiveErrorHandler.Instance);
            }
        }

        internal sealed class GuardedReceiveStep : FSharpFunc<Unit, FSharpAsync<Unit>> {
            public WebRTC.RTCDataChannelBase dataChannel;
            public Streams.IStream writeFileStream;
            public FSharpMailboxProcessor<byte[]> inbox;
            public FSharpRef<long> totalBytesRead;
            public long bytesWritten;
            public long flushAt;

            internal GuardedReceiveStep(WebRTC.RTCDataChannelBase dataChannel, Streams.IStream writeFileStream, FSharpMailboxProcessor<byte[]> inbox, FSharpRef<long> totalBytesRead, long bytesWritten, long flushAt) {
                this.dataChannel = dataChannel;
                this.writeFileStream = writeFileStream;
                this.inbox = inbox;
                this.totalBytesRead = totalBytesRead;
                this.bytesWritten = bytesWritten;
                this.flushAt = flushAt;
            }

            /// <summary>
            /// Delay keeps ReceiveStep from running until the async starts, so exceptions thrown
            /// while building the flush or receive step happen inside the TryWith and are caught
            /// too.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) {
                FSharpAsync<Unit> receive = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new ReceiveStep(dataChannel, writeFileStream, inbox, totalBytesRead, bytesWritten, flushAt));
                return AsyncPrimitives.MakeAsync<Unit>(new TryWithStep(receive));
            }
        }

        internal sealed class StartReceiving : FSharpFunc<Unit, FSharpAsync<Unit>> {
            public WebRTC.RTCDataChannelBase dataChannel;
            public FSharpRef<long> totalBytesRead;
            public Streams.IStream writeFileStream;
            public FSharpMailboxProcessor<byte[]> inbox;

            internal StartReceiving(WebRTC.RTCDataChannelBase dataChannel, FSharpRef<long> totalBytesRead, Streams.IStream writeFileStream, FSharpMailboxProcessor<byte[]> inbox) {
                this.dataChannel = dataChannel;
                this.totalBytesRead = totalBytesRead;
                this.writeFileStream = writeFileStream;
                this.inbox = inbox;
            }

            /// <summary>
            /// The loop starts at the stream's beginning of counting: nothing written yet and
            /// flushAt at long.MaxValue, so no flush happens before a header-only message sets a
            /// threshold.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit _arg10) {
                return CoreState.receiveLoop(dataChannel, writeFileStream, inbox, totalBytesRead, 0L, long.MaxValue);
            }
        }

        internal sealed class BindThreadStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn> {
            public FSharpAsync<Unit> computation;
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            internal BindThreadStep(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            /// <summary>
            /// Completes the thread switch first, then invokes binder, so StartReceiving runs on
            /// the new thread.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) {
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, computation, binder);
            }
        }

        internal sealed class ReceiverBody : FSharpFunc<Unit, FSharpAsync<Unit>> {
            public WebRTC.RTCDataChannelBase dataChannel;
            public FSharpRef<long> totalBytesRead;
            public Streams.IStream writeFileStream;
            public FSharpMailboxProcessor<byte[]> inbox;

            internal ReceiverBody(WebRTC.RTCDataChannelBase dataChannel, FSharpRef<long> totalBytesRead, Streams.IStream writeFileStream, FSharpMailboxProcessor<byte[]> inbox) {
                this.dataChannel = dataChannel;
                this.totalBytesRead = totalBytesRead;
                this.writeFileStream = writeFileStream;
                this.inbox = inbox;
            }

            /// <summary>
            /// SwitchToNewThread moves the rest of the receive loop off the thread that started the
            /// agent onto a newly created thread before any message is taken.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) {
                FSharpAsync<Unit> switchThread = FSharpAsync.SwitchToNewThread();
                FSharpFunc<Unit, FSharpAsync<Unit>> start = new StartReceiving(dataChannel, totalBytesRead, writeFileStream, inbox);
                return AsyncPrimitives.MakeAsync<Unit>(new BindThreadStep(switchThread, start));
            }
        }

        internal sealed class ReceiverAgent : FSharpFunc<FSharpMailboxProcessor<byte[]>, FSharpAsync<Unit>> {
            public WebRTC.RTCDataChannelBase dataChannel;
            public FSharpRef<long> totalBytesRead;
            public Streams.IStream writeFileStream;

            internal ReceiverAgent(WebRTC.RTCDataChannelBase dataChannel, FSharpRef<long> totalBytesRead, Streams.IStream writeFileStream) {
                this.dataChannel = dataChannel;
                this.totalBytesRead = totalBytesRead;
                this.writeFileStream = writeFileStream;
            }

            /// <summary>
            /// The mailbox passed in becomes the inbox that every later step reads from; Delay
            /// defers the thread switch until the agent actually starts its body.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<byte[]> inbox) {
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new ReceiverBody(dataChannel, totalBytesRead, writeFileStream, inbox));
            }
        }


        internal sealed class EmptyStream : FSharpFunc<Unit, FSharpAsync<Streams.IStream>> {
            internal EmptyStream() {
            }

            /// <summary>
            /// Each call gives a new NullStream wrapped as an already-finished async, and the
            /// singleton Instance can be reused since this class keeps no state.
            /// </summary>
            public override FSharpAsync<Streams.IStream> Invoke(Unit unitVar) {
                Streams.IStream stream = new Streams.NullStream();
                return AsyncPrimitives.MakeAsync<Streams.IStream>(new ReturnStream(stream));
            }

            internal static readonly EmptyStream Instance = new EmptyStream();
        }

        internal sealed class HasMoreToRead : FSharpFunc<Unit, bool> {
            public Streams.IStream readFileStream;
            public long endPosition;

            internal HasMoreToRead(Streams.IStream readFileStream, long endPosition) {
                this.readFileStream = readFileStream;
                this.endPosition = endPosition;
            }

            /// <summary>
            /// Compares positions strictly: at position 4096 with endPosition 4096 it returns
            /// false, so reading stops exactly at the end position.
            /// </summary>
            public override bool Invoke(Unit unitVar) {
                return readFileStream.Position < endPosition;
            }
        }

        internal sealed class CountSentBytes : FSharpFunc<Unit, FSharpAsync<Unit>> {
            public FSharpRef<long> totalBytesRead;
            public byte[] packet;

            internal CountSentBytes(FSharpRef<long> totalBytesRead, byte[] packet) {
                this.totalBytesRead = totalBytesRead;
                this.packet = packet;
            }

            /// <summary>
            /// Counts the packet after it has been sent, leaving out its first 8 bytes, the same
            /// length the receive side treats as the offset header; a 1032-byte packet adds 1024 to
            /// the shared total.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit _arg16) {
                totalBytesRead.contents = totalBytesRead.contents + (packet.Length - 8);
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        internal sealed class BindSendStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn> {
            public FSharpAsync<Unit> computation;
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            internal BindSendStep(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            /// <summary>
            /// Lets the send async finish before binder runs, so the byte count only grows for
            /// packets whose send completed.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) {
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, computation, binder);
            }
        }

        internal sealed partial class SendChunk : FSharpFunc<Unit, FSharpAsync<Unit>> {
            public FSharpFunc<byte[], FSharpAsync<Unit>> send;
            public FSharpRef<long> totalBytesRead;
            public byte[] packet;

            internal SendChunk(FSharpFunc<byte[], FSharpAsync<Unit>> send, FSharpRef<long> totalBytesRead, byte[] packet) {
                this.send = send;
                this.totalBytesRead = totalBytesRead;
                this.packet = packet;
            }

            /// <summary>
            /// The send function is applied when this step runs, and CountSentBytes follows it, so
            /// one packet is sent and counted per invocation.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) {
                return AsyncPrimitives.MakeAsync<Unit>(new BindSendStep(send.Invoke(packet), new CountSentBytes(totalBytesRead, packet)));
            }
        }
    }
}
