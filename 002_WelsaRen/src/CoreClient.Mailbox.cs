/*
 * Runs an update loop over a mailbox and also talks to another process through an IPC handler.
 * createCoreClient builds the first model with init and starts a mailbox. The mailbox body runs
 * the first commands, switches to a new thread, and then repeatedly receives a message, applies
 * update, stores the model in a shared ref and raises events. The returned client posts to that
 * mailbox and reads the same ref. IPCStream turns stream calls into byte frames of one tag byte
 * plus a payload, sent through the handler, and a read waits for the handler's reply. callRemote
 * registers a reply callback under a Guid in a shared dictionary before sending a JSON call, and
 * the file-exists helpers ask the remote side only when a local check gives false.
 */
using static WelsaRen.CoreTypes;
using static WelsaRen.Dependencies;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Streams;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Thoth.Json.Net;

namespace WelsaRen {
    public static partial class CoreClient {
        /// <summary>
        /// Holds the same values as MessageLoopBody and MailboxBody. Each turn reads and writes
        /// model, which the client's Model property also reads.
        /// </summary>
        [Serializable]
        internal sealed class MessageLoop<Model, Msg> : FSharpFunc<Unit, FSharpAsync<Unit>> {
            /// <summary>
            /// Curried update that takes the message first and then the model, and gives back the
            /// new model and the commands to run.
            /// </summary>
            public FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>> update;
            public FSharpEvent<Tuple<Model, Model, Msg>> msgEvents;
            public FSharpEvent<Tuple<Model, Exception>> errorEvents;
            /// <summary>
            /// Shared ref cell. In the code shown, this loop is its only writer, and
            /// MailboxCoreClient reads it for Model and Dispose.
            /// </summary>
            public FSharpRef<Model> model;
            public FSharpMailboxProcessor<Msg> inbox;
            [DebuggerNonUserCode]
            internal MessageLoop(FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>> update, FSharpEvent<Tuple<Model, Model, Msg>> msgEvents, FSharpEvent<Tuple<Model, Exception>> errorEvents, FSharpRef<Model> model, FSharpMailboxProcessor<Msg> inbox){
            this.update = update;
            this.msgEvents = msgEvents;
            this.errorEvents = errorEvents;
            this.model = model;
            this.inbox = inbox;
            }
            /// <summary>
            /// One turn of the loop: waits for the next message, applies update to the current
            /// model, stores the result, raises (previous, new, message) on msgEvents and runs the
            /// returned commands against inbox, then waits again. A failing update or command
            /// raises (model, exception) on errorEvents, leaves the model as it was and the loop
            /// goes on with the next message.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) {
                // Receive(null) waits with no timeout. The continuation handles one message and
                // returns the next turn, so the loop is an unbounded chain of binds rather than a
                // C# while loop.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<Msg, Unit>(this.inbox.Receive(null), FuncConvert.FromFunc<Msg, FSharpAsync<Unit>>(msg => {
                    Model previous = this.model.contents;
                    try {
                        // InvokeFast applies both curried arguments in one call, the same as
                        // applying update to msg and then to previous.
                        Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> next = FSharpFunc<Msg, Model>.InvokeFast(this.update, msg, previous);
                        // The model is stored before the event is raised, so msgEvents handlers
                        // and commands that read Model already see the new model.
                        this.model.contents = next.Item1;
                        this.msgEvents.Trigger(new Tuple<Model, Model, Msg>(previous, next.Item1, msg));
                        // Commands run in list order on the loop's thread. A message they dispatch
                        // is only posted, so it is handled after this turn finishes and never
                        // inside it.
                        foreach (var command in next.Item2) {
                            runCommand<Msg>(this.inbox, command);
                        }
                    }
                    catch (Exception e) {
                        // Reports the model stored at the moment of failure. When update throws,
                        // that is still previous. When a msgEvents handler or a command throws
                        // after the store above, it is already next.Item1, and the remaining
                        // commands are skipped.
                        this.errorEvents.Trigger(new Tuple<Model, Exception>(this.model.contents, e));
                    }
                    // Reached after both success and failure, so one bad message does not stop the
                    // loop. Invoke only builds the next async without running it, so this is not
                    // deep synchronous recursion.
                    return this.Invoke(null);
                }));
            }
        }

        /// <summary>
        /// Async step used by MessageLoopBody to run the thread switch and then start the loop,
        /// built directly on AsyncPrimitives instead of a builder.
        /// </summary>
        [Serializable]
        internal sealed class BindLoopAfterThreadSwitch : FSharpFunc<AsyncActivation<Unit>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<Unit> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;
            [DebuggerNonUserCode]
            internal BindLoopAfterThreadSwitch(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder){
                this.computation = computation;
                this.binder = binder;
            }
            /// <summary>
            /// Runs computation (the switch to a new thread), then the loop that binder returns.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                // Bind hands computation's unit result to binder, which is the MessageLoop, so the
                // first Receive already happens on the new thread.
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, this.computation, this.binder);
            }
        }

        /// <summary>
        /// Runs one command with a dispatch that posts to inbox, so what it dispatches is handled
        /// by the loop in turn.
        /// </summary>
        internal static void runCommand<Msg>(FSharpMailboxProcessor<Msg> inbox, FSharpFunc<FSharpFunc<Msg, Unit>, Unit> command) {
            // The command runs synchronously on the caller's thread. The dispatch it receives only
            // posts, so a command may dispatch any number of messages, none included, and may also
            // keep dispatch and call it later.
            command.Invoke(FuncConvert.FromAction<Msg>(msg => inbox.Post(msg)));
        }

        internal sealed partial class MessageLoopBody<Model, Msg> : FSharpFunc<Unit, FSharpAsync<Unit>> {
            public FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>> update;
            public FSharpEvent<Tuple<Model, Model, Msg>> msgEvents;
            public FSharpEvent<Tuple<Model, Exception>> errorEvents;
            public FSharpRef<Model> model;
            public FSharpMailboxProcessor<Msg> inbox;
            [DebuggerNonUserCode]
            internal MessageLoopBody(FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>> update, FSharpEvent<Tuple<Model, Model, Msg>> msgEvents, FSharpEvent<Tuple<Model, Exception>> errorEvents, FSharpRef<Model> model, FSharpMailboxProcessor<Msg> inbox){
            this.update = update;
            this.msgEvents = msgEvents;
            this.errorEvents = errorEvents;
            this.model = model;
            this.inbox = inbox;
            }
            /// <summary>
            /// Moves the rest of the loop onto a newly created thread, so update, msgEvents
            /// handlers and commands all run there rather than on the thread that started the
            /// mailbox body.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) {
                FSharpAsync<Unit> switchToNewThread = FSharpAsync.SwitchToNewThread();
                FSharpFunc<Unit, FSharpAsync<Unit>> body = new MessageLoop<Model, Msg>(update, msgEvents, errorEvents, model, inbox);
                // MakeAsync wraps the bind as a single async, and nothing in it runs until the
                // mailbox executes it.
                return AsyncPrimitives.MakeAsync<Unit>(new BindLoopAfterThreadSwitch(switchToNewThread, body));
            }
        }

        /// <summary>
        /// The function passed to MailboxProcessor.Start. It receives the mailbox itself, which is
        /// how the loop and runCommand get inbox.
        /// </summary>
        [Serializable]
        internal sealed class MailboxBody<Model, Msg> : FSharpFunc<FSharpMailboxProcessor<Msg>, FSharpAsync<Unit>> {
            public FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>> update;
            public FSharpEvent<Tuple<Model, Model, Msg>> msgEvents;
            public FSharpEvent<Tuple<Model, Exception>> errorEvents;
            /// <summary>
            /// Commands returned by init. They run once, before the first message is received.
            /// </summary>
            public FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> cmd;
            public FSharpRef<Model> model;
            [DebuggerNonUserCode]
            internal MailboxBody(FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>> update, FSharpEvent<Tuple<Model, Model, Msg>> msgEvents, FSharpEvent<Tuple<Model, Exception>> errorEvents, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> cmd, FSharpRef<Model> model){
            this.update = update;
            this.msgEvents = msgEvents;
            this.errorEvents = errorEvents;
            this.cmd = cmd;
            this.model = model;
            }
            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<Msg> inbox) {
                // Runs the initial commands before the loop exists. Anything they dispatch waits
                // in the mailbox queue and is the first work the loop receives. An exception
                // thrown here is outside the loop's try block.
                foreach (var command in this.cmd) {
                    runCommand<Msg>(inbox, command);
                }
                // Delay postpones building the thread switch in MessageLoopBody until the mailbox
                // runs the returned async.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(
                    new MessageLoopBody<Model, Msg>(update, msgEvents, errorEvents, model, inbox));
            }
        }

        /// <summary>
        /// Client handle over the shared state. Dispatch posts to inbox, Model reads the ref the
        /// loop writes, and Events and Error publish the events the loop raises.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class MailboxCoreClient<Model, Msg> : ICoreClient<Model, Msg> {
            /// <summary>
            /// Returns whatever the loop stored last. A message that is posted but not yet handled
            /// is not reflected.
            /// </summary>
            Model ICoreClient<Model, Msg>.Model { get => model.contents; }
            IEvent<FSharpHandler<Tuple<Model, Model, Msg>>, Tuple<Model, Model, Msg>> ICoreClient<Model, Msg>.Events { get => msgEvents.Publish; }
            IEvent<FSharpHandler<Tuple<Model, Exception>>, Tuple<Model, Exception>> ICoreClient<Model, Msg>.Error { get => errorEvents.Publish; }
            public FSharpFunc<Model, Unit> dispose;
            public FSharpEvent<Tuple<Model, Model, Msg>> msgEvents;
            public FSharpEvent<Tuple<Model, Exception>> errorEvents;
            public FSharpRef<Model> model;
            public FSharpMailboxProcessor<Msg> inbox;
            /// <summary>
            /// Post queues the message and returns at once. Its effect on Model appears only after
            /// the loop has handled it.
            /// </summary>
            void ICoreClient<Model, Msg>.Dispatch(Msg msg) {
                this.inbox.Post(msg);
            }

            void IDisposable.Dispose() {
                // dispose receives the model the loop stored last. The mailbox is disposed only
                // after dispose returns, so if dispose throws, the mailbox is not disposed.
                this.dispose.Invoke(this.model.contents);
                ((IDisposable)this.inbox).Dispose();
            }
            [DebuggerNonUserCode]
            internal MailboxCoreClient(FSharpFunc<Model, Unit> dispose, FSharpEvent<Tuple<Model, Model, Msg>> msgEvents, FSharpEvent<Tuple<Model, Exception>> errorEvents, FSharpRef<Model> model, FSharpMailboxProcessor<Msg> inbox){
            this.dispose = dispose;
            this.msgEvents = msgEvents;
            this.errorEvents = errorEvents;
            this.model = model;
            this.inbox = inbox;
            }
        }

        /// <summary>
        /// The core client: init builds the first model and commands from deps, a mailbox runs
        /// update on every dispatched message (MailboxBody, MessageLoopBody, MessageLoop), and the returned client reads the
        /// model, publishes the events and hands the last model to dispose when disposed.
        /// </summary>
        public static ICoreClient<Model, Msg> createCoreClient<Deps, Model, Msg>(Deps deps, FSharpFunc<Deps, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>> init, FSharpFunc<Msg, FSharpFunc<Model, Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>>> update, FSharpFunc<Model, Unit> dispose) {
            // init runs synchronously on the calling thread, before any mailbox exists, so if it
            // throws nothing has been started.
            Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> initial = init.Invoke(deps);
            // The one ref shared by the loop, which writes it, and the client, which reads it.
            FSharpRef<Model> model = new FSharpRef<Model>(initial.Item1);
            FSharpEvent<Tuple<Model, Model, Msg>> msgEvents = new FSharpEvent<Tuple<Model, Model, Msg>>();
            FSharpEvent<Tuple<Model, Exception>> errorEvents = new FSharpEvent<Tuple<Model, Exception>>();
            // Start begins the mailbox at once, and null means no cancellation token. As a result,
            // the initial commands and the messages they post may be handled before the caller has
            // subscribed to Events or Error.
            FSharpMailboxProcessor<Msg> inbox = FSharpMailboxProcessor<Msg>.Start(new MailboxBody<Model, Msg>(update, msgEvents, errorEvents, initial.Item2, model), null);
            return new MailboxCoreClient<Model, Msg>(dispose, msgEvents, errorEvents, model, inbox);
        }
        /// <summary>
        /// Stream over an IPC handler. Each async operation is built lazily with Delay, so no frame
        /// is sent until the returned async runs. Reads and writes use and advance Position.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public class IPCStream : IStream {
            /// <summary>
            /// Channel shared by all four operations. Send reports whether a frame was taken, and
            /// Receive returns the reply to a read.
            /// </summary>
            internal IPCHandler handler;

            public override FSharpAsync<Unit> FlushAsync() => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new StreamFlushBody(this));
            public override FSharpAsync<Unit> SetLengthAsync(long v) => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new StreamSetLengthBody(this, v));
            /// <summary>
            /// The body captures buffer, offset and count now, but reads Position only when the
            /// async runs.
            /// </summary>
            public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count) => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<int>(new StreamReadBody(this, buffer, offset, count));
            public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new StreamWriteBody(this, buffer, offset, count));
        }

        [Serializable]
        internal sealed class StreamFlushBody : FSharpFunc<Unit, FSharpAsync<Unit>> {
            public IPCStream @this;
            [DebuggerNonUserCode]
            internal StreamFlushBody(IPCStream @this){
            this.@this = @this;
            }
            /// <summary>
            /// Every write already goes to the handler as one whole frame, so nothing is held back
            /// here to flush.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) => ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        /// <summary>
        /// Lazy byte sequence for the set-length frame: tag 1 followed by the eight bytes of v in
        /// host byte order. For v = 5 on a little-endian host it yields 1, 5, 0, 0, 0, 0, 0, 0, 0,
        /// which is nine bytes.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class SetLengthFrame : GeneratedSequenceBase<byte> {
            /// <summary>
            /// The value placed after the tag. state tracks progress (0 start, 1 tag given, 2
            /// payload given, 3 done), and current is the byte LastGenerated reports.
            /// </summary>
            public long v;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int state;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public byte current;
            public SetLengthFrame(long v, int state, byte current){
            this.v = v;
            this.state = state;
            this.current = current;
            }
            /// <summary>
            /// Returns 1 when current holds the next byte, 2 when next holds a nested sequence to
            /// splice in, and 0 when the sequence is finished.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<byte> next){
                switch (this.state) {
                    case 1:
                    this.state = 2;
                    // Returning 2 hands the eight payload bytes to the base class as a nested
                    // sequence. When they are used up, GenerateNext is called again with state 2.
                    next = BitConverter.GetBytes(this.v);
                    return 2;
                    // Returning 0 means the sequence is finished. state then moves to 3, so later
                    // calls also return 0.
                    case 2:
                    this.state = 3;
                    this.current = 0;
                    return 0;
                    case 3:
                    this.current = 0;
                    return 0;
                    default:
                    // The first call lands here because GetFreshEnumerator starts state at 0. It
                    // emits tag byte 1 before the payload.
                    this.state = 1;
                    this.current = 1;
                    return 1;
                }
            }
            /// <summary>
            /// Marks the sequence as finished, so any later GenerateNext returns 0.
            /// </summary>
            public override void Close()
            {
            this.state = 3;
            }
            /// <summary>
            /// Never reports that cleanup is needed, in any state, because the frame holds no
            /// resource.
            /// </summary>
            public override bool CheckClose
            {
                get
                {
                    switch (this.state)
                    {
                        case 2: return false;
                        case 1: return false;
                        case 0:
                        case 3: return false;
                        default: return false;
                    }
                }
            }
            [DebuggerNonUserCode]
            public override byte LastGenerated
            {
                get
                {
                    return this.current;
                }
            }
            [DebuggerNonUserCode]
            public override IEnumerator<byte> GetFreshEnumerator()
            {
                // Each enumeration starts over at state 0 with the same v, so the sequence can be
                // enumerated more than once with the same bytes.
                return new SetLengthFrame(this.v, 0, 0);
            }
        }

        [Serializable]
        internal sealed class StreamSetLengthBody : FSharpFunc<Unit, FSharpAsync<Unit>> {
            public IPCStream @this;
            public long v;
            [DebuggerNonUserCode]
            internal StreamSetLengthBody(IPCStream @this, long v){
            this.@this = @this;
            this.v = v;
            }
            /// <summary>
            /// Sends the set-length frame (tag 1, then the new length). A frame the channel did not
            /// take fails the operation.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) {
                // ToArray builds all nine bytes before Send, so the frame goes out as one array.
                FSharpAsync<bool> sent = this.@this.handler.Send(SeqModule.ToArray<byte>(new SetLengthFrame(this.v, 0, 0)));
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<bool, Unit>(sent, FuncConvert.FromFunc<bool, FSharpAsync<Unit>>(isSent => {
                    if (!isSent) {
                        // The async fails with this exception, and the caller sees it when
                        // awaiting SetLengthAsync. A set-length call never changes Position.
                        throw new System.IO.IOException("The IPC channel did not take the set-length frame");
                    }
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }));
            }
        }
        /// <summary>
        /// Frame that tells the other end where a read starts. In the code shown it is only sent in
        /// front of a ReadFrame.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class PositionFrame : GeneratedSequenceBase<byte> {
            public long v;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int state;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public byte current;
            public PositionFrame(long v, int state, byte current){
            this.v = v;
            this.state = state;
            this.current = current;
            }
            /// <summary>
            /// Same layout as SetLengthFrame, but the leading tag byte is 7: one tag byte followed by the eight
            /// bytes of v.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<byte> next){
                switch (this.state) {
                    case 1:
                    this.state = 2;
                    // Host byte order from BitConverter, the same as in SetLengthFrame.
                    next = BitConverter.GetBytes(this.v);
                    return 2;
                    case 2:
                    this.state = 3;
                    this.current = 0;
                    return 0;
                    case 3:
                    this.current = 0;
                    return 0;
                    default:
                    this.state = 1;
                    // Tag 7 is what sets this frame apart from SetLengthFrame, whose bytes are otherwise the
                    // same.
                    this.current = 7;
                    return 1;
                }
            }
            public override void Close()
            {
            this.state = 3;
            }
            public override bool CheckClose
            {
                get
                {
                    switch (this.state)
                    {
                        case 2: return false;
                        case 1: return false;
                        case 0:
                        case 3: return false;
                        default: return false;
                    }
                }
            }
            [DebuggerNonUserCode]
            public override byte LastGenerated
            {
                get
                {
                    return this.current;
                }
            }
            [DebuggerNonUserCode]
            public override IEnumerator<byte> GetFreshEnumerator()
            {
                return new PositionFrame(this.v, 0, 0);
            }
        }
        /// <summary>
        /// Frame that asks for up to count bytes, read at the position given by the PositionFrame
        /// sent before it.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class ReadFrame : GeneratedSequenceBase<byte> {
            public int count;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int state;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public byte current;
            public ReadFrame(int count, int state, byte current){
            this.count = count;
            this.state = state;
            this.current = current;
            }
            /// <summary>
            /// Emits tag byte 2, then the four bytes of the int count. For count = 3 on a
            /// little-endian host that is 2, 3, 0, 0, 0, which is five bytes, not nine as in SetLengthFrame and
            /// PositionFrame.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<byte> next){
                switch (this.state) {
                    case 1:
                    this.state = 2;
                    next = BitConverter.GetBytes(this.count);
                    return 2;
                    case 2:
                    this.state = 3;
                    this.current = 0;
                    return 0;
                    case 3:
                    this.current = 0;
                    return 0;
                    default:
                    this.state = 1;
                    this.current = 2;
                    return 1;
                }
            }
            public override void Close()
            {
            this.state = 3;
            }
            public override bool CheckClose
            {
                get
                {
                    switch (this.state)
                    {
                        case 2: return false;
                        case 1: return false;
                        case 0:
                        case 3: return false;
                        default: return false;
                    }
                }
            }
            [DebuggerNonUserCode]
            public override byte LastGenerated
            {
                get
                {
                    return this.current;
                }
            }
            [DebuggerNonUserCode]
            public override IEnumerator<byte> GetFreshEnumerator()
            {
                return new ReadFrame(this.count, 0, 0);
            }
        }

        /// <summary>
        /// Completes an async with a value that is already known, so the read's result can be
        /// returned from inside the bind.
        /// </summary>
        [Serializable]
        internal sealed class ReturnBytesRead : FSharpFunc<AsyncActivation<int>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int value;
            [DebuggerNonUserCode]
            internal ReturnBytesRead(int value){
            this.value = value;
            }
            public override AsyncReturn Invoke(AsyncActivation<int> ctxt)
            {
                return ctxt.OnSuccess(this.value);
            }
        }

        /// <summary>
        /// Body of ReadAsync, built when ReadAsync is called and run when its async is run.
        /// </summary>
        [Serializable]
        internal sealed class StreamReadBody : FSharpFunc<Unit, FSharpAsync<int>> {
            public IPCStream @this;
            public byte[] buffer;
            public int offset;
            public int count;
            [DebuggerNonUserCode]
            internal StreamReadBody(IPCStream @this, byte[] buffer, int offset, int count){
            this.@this = @this;
            this.buffer = buffer;
            this.offset = offset;
            this.count = count;
            }
            /// <summary>
            /// Sends one message with the position frame (tag 7) and the read frame (tag 2, count),
            /// then waits for the other end's reply on the handler and copies at most count of its
            /// bytes into buffer at offset. An empty reply is the end of the stream (0).
            /// </summary>
            public override FSharpAsync<int> Invoke(Unit unitVar) {
                // Position is read here, when the async runs, not when ReadAsync was called. The
                // request is 9 + 5 = 14 bytes: 7, the eight bytes of Position, then 2 and the four
                // bytes of count.
                byte[] request = SeqModule.ToArray<byte>(SeqModule.Append<byte>(new PositionFrame(this.@this.Position, 0, 0), new ReadFrame(this.count, 0, 0)));
                FSharpAsync<bool> sent = this.@this.handler.Send(request);
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<bool, int>(sent, FuncConvert.FromFunc<bool, FSharpAsync<int>>(isSent => {
                    if (!isSent) {
                        throw new System.IO.IOException("The IPC channel did not take the read frame");
                    }
                    // Receive is called synchronously once the send has completed, and its reply
                    // is taken as the answer to this request. Nothing here matches replies to
                    // requests.
                    ReadOnlyMemory<byte> reply = this.@this.handler.Receive();
                    // Example: count = 4 with a 6-byte reply gives read = 4 and drops the last two
                    // bytes. A 3-byte reply gives read = 3, and an empty reply gives 0.
                    int read = Math.Min(reply.Length, this.count);
                    // Building Memory over buffer throws if offset + read passes the end of the
                    // array.
                    reply.Slice(0, read).CopyTo(new Memory<byte>(this.buffer, this.offset, read));
                    // Position advances by the bytes actually copied, not by count, so the next
                    // read asks from the right place.
                    this.@this.Position += read;
                    return AsyncPrimitives.MakeAsync<int>(new ReturnBytesRead(read));
                }));
            }
        }


        /// <summary>
        /// Frame of tag 3 followed by count bytes of buffer starting at offset. For offset = 2 and
        /// count = 3 the frame is 3, buffer[2], buffer[3], buffer[4].
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class WriteFrame : GeneratedSequenceBase<byte> {
            public int offset;
            public int count;
            public byte[] buffer;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int state;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public byte current;
            public WriteFrame(int offset, int count, byte[] buffer, int state, byte current){
            this.offset = offset;
            this.count = count;
            this.buffer = buffer;
            this.state = state;
            this.current = current;
            }
            /// <summary>
            /// Same states as the other frames: the tag first, then the slice as a nested sequence,
            /// then the end.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<byte> next){
                switch (this.state) {
                    case 1:
                    this.state = 2;
                    // GetSubArray copies the slice only when this state is reached, so the bytes
                    // sent are those in buffer at enumeration time. It throws when offset or count
                    // fall outside buffer, and count = 0 leaves only the tag.
                    next = ArrayModule.GetSubArray<byte>(this.buffer, this.offset, this.count);
                    return 2;
                    case 2:
                    this.state = 3;
                    this.current = 0;
                    return 0;
                    case 3:
                    this.current = 0;
                    return 0;
                    default:
                    this.state = 1;
                    this.current = 3;
                    return 1;
                }
            }
            public override void Close()
            {
            this.state = 3;
            }
            public override bool CheckClose
            {
                get
                {
                    switch (this.state)
                    {
                        case 2: return false;
                        case 1: return false;
                        case 0:
                        case 3: return false;
                        default: return false;
                    }
                }
            }
            [DebuggerNonUserCode]
            public override byte LastGenerated
            {
                get
                {
                    return this.current;
                }
            }
            [DebuggerNonUserCode]
            public override IEnumerator<byte> GetFreshEnumerator()
            {
                return new WriteFrame(this.offset, this.count, this.buffer, 0, 0);
            }
        }

        [Serializable]
        internal sealed class StreamWriteBody : FSharpFunc<Unit, FSharpAsync<Unit>> {
            public IPCStream @this;
            public byte[] buffer;
            public int offset;
            public int count;
            [DebuggerNonUserCode]
            internal StreamWriteBody(IPCStream @this, byte[] buffer, int offset, int count){
            this.@this = @this;
            this.buffer = buffer;
            this.offset = offset;
            this.count = count;
            }
            /// <summary>
            /// Sends the write frame (tag 3, then count bytes of buffer from offset) and moves
            /// Position past them once the channel has taken the frame.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar) {
                // The frame is built when the async runs, so changes made to buffer before then
                // are sent.
                FSharpAsync<bool> sent = this.@this.handler.Send(SeqModule.ToArray<byte>(new WriteFrame(this.offset, this.count, this.buffer, 0, 0)));
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<bool, Unit>(sent, FuncConvert.FromFunc<bool, FSharpAsync<Unit>>(isSent => {
                    if (!isSent) {
                        throw new System.IO.IOException("The IPC channel did not take the write frame");
                    }
                    // Position moves by the full count only after the channel has taken the frame.
                    // If the send fails, Position stays where it was.
                    this.@this.Position += this.count;
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }));
            }
        }

        /// <summary>
        /// Turns a raw reply object into R and passes it to s, or passes a decode failure to e.
        /// </summary>
        [Serializable]
        internal sealed class DecodeReply<R> : FSharpFunc<Object, Unit> {
            public FSharpFunc<R, Unit> s;
            public FSharpFunc<Exception, Unit> e;
            [DebuggerNonUserCode]
            internal DecodeReply(FSharpFunc<R, Unit> s, FSharpFunc<Exception, Unit> e){
            this.s = s;
            this.e = e;
            }
            public override Unit Invoke(Object a) {
                // Any string reply is treated as JSON, even when R is string, so a string result
                // has to arrive JSON-quoted.
                if (a is string json) {
                    FSharpResult<R, string> decoded =
                        Decode.fromString<R>(Decode.Auto.generateDecoder<R>(null, FSharpOption<ExtraCoders>.Some(Config.extra)), json);
                    if (decoded.IsError) {
                        // The decoder's own error text is dropped, and e receives only this fixed
                        // message.
                        return
                            e.Invoke(new Exception("Error parsing"));
                    }
                    return s.Invoke(decoded.ResultValue);
                }
                // A reply that is not a string is unboxed straight to R, with no conversion.
                return s.Invoke(LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<R>(a));
            }
        }
        /// <summary>
        /// Continuation-based start of a remote call: it registers how to finish the call, then
        /// sends the call without waiting for the send.
        /// </summary>
        [Serializable]
        internal sealed class RegisterAndSendCall<A, R> : FSharpFunc<Tuple<FSharpFunc<R, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit> {
            public IPCHandler handler;
            /// <summary>
            /// Keyed by call id. Each entry holds the reply decoder and the error continuation.
            /// </summary>
            public Dictionary<Guid, Tuple<FSharpFunc<Object, Unit>, FSharpFunc<Exception, Unit>>> callbackDictionary;
            public Guid callBackId;
            public string propertyName;
            public string funcName;
            public A arg;
            [DebuggerNonUserCode]
            internal RegisterAndSendCall(IPCHandler handler, Dictionary<Guid, Tuple<FSharpFunc<Object, Unit>, FSharpFunc<Exception, Unit>>> callbackDictionary, Guid callBackId, string propertyName, string funcName, A arg){
                this.handler = handler;
                this.callbackDictionary = callbackDictionary;
                this.callBackId = callBackId;
                this.propertyName = propertyName;
                this.funcName = funcName;
                this.arg = arg;
            }
            /// <summary>
            /// Registers the reply handler under callBackId, then sends the call to the other process.
            /// </summary>
            public override Unit Invoke(Tuple<FSharpFunc<R, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>> conts) {
                // Registered before sending, so a reply that comes back quickly finds its handler.
                // The indexer replaces any entry that already uses callBackId.
                callbackDictionary[callBackId] = new Tuple<FSharpFunc<Object, Unit>, FSharpFunc<Exception, Unit>>(new DecodeReply<R>(conts.Item1, conts.Item2), conts.Item2);
                // The wire form is the JSON encoding of the tuple of id, property name, function
                // name and argument, with space 0 so there is no indentation, sent as UTF-8 bytes.
                string call = Encode.Auto.toString(0, new Tuple<Guid, string, string, A>(callBackId, propertyName, funcName, arg), null, FSharpOption<ExtraCoders>.Some(Config.extra), null);
                // The send runs as a separate async whose bool result is ignored. The call's own
                // async completes only through the registered continuations.
                FSharpAsync.Start(FSharpAsync.Ignore(handler.Send(System.Text.Encoding.UTF8.GetBytes(call))), null);
                return null;
            }
        }
        /// <summary>
        /// Wraps RegisterAndSendCall in FromContinuations. Nothing is registered or sent until the
        /// returned async runs, and each run registers again under the same callBackId.
        /// </summary>
        internal static FSharpAsync<R> callRemote<A, R>(IPCHandler handler, Dictionary<Guid, Tuple<FSharpFunc<Object, Unit>, FSharpFunc<Exception, Unit>>> callbackDictionary, Guid callBackId, string propertyName, string funcName, A arg) {
            return FSharpAsync.FromContinuations(new RegisterAndSendCall<A, R>(handler, callbackDictionary, callBackId, propertyName, funcName, arg));
        }

        /// <summary>
        /// Shared singleton body that completes with unit and does nothing else.
        /// </summary>
        [Serializable]
        internal sealed class ReturnZero : FSharpFunc<Unit, FSharpAsync<Unit>> {
            [DebuggerNonUserCode]
            internal ReturnZero(){
            }
            public override FSharpAsync<Unit> Invoke(Unit unitVar) => ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            internal static readonly ReturnZero Instance = new ReturnZero();
        }

        /// <summary>
        /// Three-argument function over a VFS, a path and a flag. Its async completes at once
        /// without using any of the arguments.
        /// </summary>
        [Serializable]
        internal sealed class IgnoreBrowse : OptimizedClosures.FSharpFunc<VFS, string, bool, FSharpAsync<Unit>> {
            [DebuggerNonUserCode]
            internal IgnoreBrowse(){
            }
            public override FSharpAsync<Unit> Invoke(VFS vfs, string path, bool flag) => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(ReturnZero.Instance);
            internal static readonly IgnoreBrowse Instance = new IgnoreBrowse();
        }
        /// <summary>
        /// Completes with the fExists value it was given, with no further wait.
        /// </summary>
        [Serializable]
        internal sealed class ReturnFileExists : FSharpFunc<AsyncActivation<bool>, AsyncReturn> {
            public bool fExists;
            [DebuggerNonUserCode]
            internal ReturnFileExists(bool fExists){
                this.fExists = fExists;
            }
            public override AsyncReturn Invoke(AsyncActivation<bool> ctxt)
            {
                return ctxt.OnSuccess(this.fExists);
            }
        }
        /// <summary>
        /// Second step of the file check: a local true is final, and a local false is checked again
        /// by asking the other process.
        /// </summary>
        [Serializable]
        internal sealed class AskProxyIfFileMissing : FSharpFunc<bool, FSharpAsync<bool>> {
            public IPCHandler handler;
            public Dictionary<Guid, Tuple<FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>>> callbackDictionary;
            public string path;
            [DebuggerNonUserCode]
            internal AskProxyIfFileMissing(IPCHandler handler, Dictionary<Guid, Tuple<FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>>> callbackDictionary, string path){
                this.handler = handler;
                this.callbackDictionary = callbackDictionary;
                this.path = path;
            }
            public override FSharpAsync<bool> Invoke(bool fExists) {
                if (fExists) {
                    return
                            AsyncPrimitives.MakeAsync<bool>(new ReturnFileExists(fExists));
                }
                // Example: a local false for a path asks the remote VFS FileExists with that path
                // under a fresh Guid, and the decoded bool reply becomes the result. Only a false
                // triggers this round trip.
                return
                    callRemote<string, bool>(this.handler, this.callbackDictionary, Guid.NewGuid(), "VFS", "FileExists", this.path);
            }
        }
        [Serializable]
        internal sealed class BindLocalFileExists : FSharpFunc<AsyncActivation<bool>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<bool> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<bool, FSharpAsync<bool>> binder;
            [DebuggerNonUserCode]
            internal BindLocalFileExists(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<bool>> binder){
                this.computation = computation;
                this.binder = binder;
            }
            /// <summary>
            /// Runs computation, then passes its bool to binder. Used with AskProxyIfFileMissing, this gives the local
            /// check first and the remote check only on a miss.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<bool> ctxt)
            {
                return AsyncPrimitives.Bind<bool, bool>(ctxt, this.computation, this.binder);
            }
        }
    }
}
