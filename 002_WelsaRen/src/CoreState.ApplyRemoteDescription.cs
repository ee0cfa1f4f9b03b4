/*
 * Function objects that build two asynchronous workflows for the core state. The first runs a
 * command and falls back to a default message when it fails or times out. The second applies a
 * remote session description to a peer's connection. Each class holds its inputs as fields and is
 * chained through the F# async primitives Delay, Bind and TryWith, so nothing runs until the outer
 * async is started. In the command path, TryWithTimeoutBody starts the runner as a child bounded
 * by DEFAULT_TIMEOUT, awaits it, and routes exceptions to HandleCommandError. In the description
 * path, SetRemoteDescriptionCommand starts a workflow that waits for the connection's IceGathered
 * async and then calls SetRemoteDescription, with failures handed to remoteDescriptionOnError
 * together with dispatch.
 */
using FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using static Shared.RTC;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using static WelsaRen.WebRTC;

namespace WelsaRen
{
    public static partial class CoreState
    {
        /// <summary>
        /// Body of a delayed command. When invoked, it wraps aCmd in a further delay through
        /// ReturnCmd and passes that to withDefaultOnError, with defaultCmd as the message to fall
        /// back on. Each invocation builds a new wrapper around the same aCmd.
        /// </summary>
        [Serializable]
        internal sealed class TryCommandBody : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreTypes.CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreTypes.CoreMsg> aCmd;

            [DebuggerNonUserCode]
            internal TryCommandBody(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> aCmd)
            {
                this.defaultCmd = defaultCmd;
                this.aCmd = aCmd;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // Delay means none of aCmd's work happens while this wrapper is built. It starts
                // only when the async returned by withDefaultOnError is run.
                FSharpAsync<CoreTypes.CoreMsg> computation = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new CoreState.ReturnCmd(aCmd));
                return CoreState.withDefaultOnError(defaultCmd, computation);
            }
        }

        /// <summary>
        /// Fire-and-forget starter. Invoke queues the async and returns unit at once, so the caller
        /// never waits for the result.
        /// </summary>
        [Serializable]
        internal sealed class StartAsyncFunc : FSharpFunc<FSharpAsync<Unit>, Unit>
        {
            [DebuggerNonUserCode]
            internal StartAsyncFunc()
            {
            }

            public override Unit Invoke(FSharpAsync<Unit> x)
            {
                // A null option is None here, so the run uses the default cancellation token.
                FSharpAsync.Start(x, null);
                return null;
            }

            /// <summary>
            /// Holds no state, so one shared instance serves every caller.
            /// </summary>
            internal static readonly CoreState.StartAsyncFunc Instance = new CoreState.StartAsyncFunc();
        }

        /// <summary>
        /// Identity continuation for StartChild. The async produced by StartChild awaits the child,
        /// and returning it unchanged lets Bind run that awaiter next, so the outer result is the
        /// child's own CoreMsg.
        /// </summary>
        [Serializable]
        internal sealed class ChildIdentity : FSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>>
        {
            [DebuggerNonUserCode]
            internal ChildIdentity()
            {
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(FSharpAsync<CoreTypes.CoreMsg> child)
            {
                return child;
            }

            internal static readonly CoreState.ChildIdentity Instance = new CoreState.ChildIdentity();
        }

        /// <summary>
        /// Bind step used by StartChildWithTimeout. It runs computation, which starts the child and
        /// yields its awaiter, then passes that awaiter to binder, whose async supplies the final
        /// CoreMsg.
        /// </summary>
        [Serializable]
        internal sealed class BindChildCommand : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<FSharpAsync<CoreTypes.CoreMsg>> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>> binder;

            [DebuggerNonUserCode]
            internal BindChildCommand(FSharpAsync<FSharpAsync<CoreTypes.CoreMsg>> computation, FSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return AsyncPrimitives.Bind<CoreTypes.CoreMsg, FSharpAsync<CoreTypes.CoreMsg>>(ctxt, this.computation, this.binder);
            }
        }

        /// <summary>
        /// Runs runner as a child computation with a time limit, then awaits the child's result
        /// through ChildIdentity.
        /// </summary>
        [Serializable]
        internal sealed class StartChildWithTimeout : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreTypes.CoreMsg> runner;

            [DebuggerNonUserCode]
            internal StartChildWithTimeout(FSharpAsync<CoreTypes.CoreMsg> runner)
            {
                this.runner = runner;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // The child starts running when this bound step runs. Awaiting it raises
                // TimeoutException if it has not finished within DEFAULT_TIMEOUT milliseconds, and
                // that exception reaches the surrounding TryWith.
                FSharpAsync<FSharpAsync<CoreTypes.CoreMsg>> task = FSharpAsync.StartChild<CoreTypes.CoreMsg>(runner, FSharpOption<int>.Some(CoreState.DEFAULT_TIMEOUT));
                FSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>> continuator = CoreState.ChildIdentity.Instance;
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.BindChildCommand(task, continuator));
            }
        }

        /// <summary>
        /// Completes immediately with defaultCmd through the activation's success continuation,
        /// without running any other work.
        /// </summary>
        [Serializable]
        internal sealed class ReturnDefaultCommand : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreTypes.CoreMsg defaultCmd;

            [DebuggerNonUserCode]
            internal ReturnDefaultCommand(CoreTypes.CoreMsg defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(defaultCmd);
            }
        }

        /// <summary>
        /// Exception handler for the command path, capturing the default command so the retry logic
        /// knows what to fall back on.
        /// </summary>
        [Serializable]
        internal sealed class HandleCommandError : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreTypes.CoreMsg defaultCmd;

            [DebuggerNonUserCode]
            internal HandleCommandError(CoreTypes.CoreMsg defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }

            public override FSharpOption<FSharpAsync<CoreTypes.CoreMsg>> Invoke(Exception e)
            {
                // Returning Some means every exception is handled here; no error is re-raised past
                // this point, and the recovery async comes from HandleCmdErrorWithRetry with the default command and
                // the exception.
                return FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>.Some(CoreState.HandleCmdErrorWithRetry(defaultCmd, e));
            }
        }

        /// <summary>
        /// Guards computation with HandleCommandError. A thrown exception is replaced by the async
        /// from HandleCmdErrorWithRetry instead of failing the caller.
        /// </summary>
        [Serializable]
        internal sealed class TryWithDefaultCommand : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreTypes.CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreTypes.CoreMsg> computation;

            [DebuggerNonUserCode]
            internal TryWithDefaultCommand(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> computation)
            {
                this.defaultCmd = defaultCmd;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return AsyncPrimitives.TryWith<CoreTypes.CoreMsg>(ctxt, this.computation, new CoreState.HandleCommandError(defaultCmd));
            }
        }

        /// <summary>
        /// Joins the timeout and the recovery. runner executes as a timed child inside the TryWith,
        /// so its own exceptions and a timeout both end up in HandleCommandError with defaultCmd.
        /// </summary>
        [Serializable]
        internal sealed class TryWithTimeoutBody : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreTypes.CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreTypes.CoreMsg> runner;

            [DebuggerNonUserCode]
            internal TryWithTimeoutBody(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> runner)
            {
                this.defaultCmd = defaultCmd;
                this.runner = runner;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // Delay postpones building the child until the guarded async runs. Each run
                // therefore starts a fresh child, and that step sits inside the TryWith.
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.TryWithDefaultCommand(defaultCmd, ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new CoreState.StartChildWithTimeout(runner))));
            }
        }

        /// <summary>
        /// Succeeds immediately with unit. Unit's only value is represented by null, so
        /// OnSuccess(null) is a normal completion.
        /// </summary>
        [Serializable]
        internal sealed class ReturnUnit : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            [DebuggerNonUserCode]
            internal ReturnUnit()
            {
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return ctxt.OnSuccess(null);
            }

            internal static readonly CoreState.ReturnUnit Instance = new CoreState.ReturnUnit();
        }

        /// <summary>
        /// Final continuation after SetRemoteDescription. It ignores the result and ends the
        /// workflow with unit.
        /// </summary>
        [Serializable]
        internal sealed class ReturnUnitFunc : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            [DebuggerNonUserCode]
            internal ReturnUnitFunc()
            {
            }

            public override FSharpAsync<Unit> Invoke(Unit _arg7)
            {
                // Wraps the shared ReturnUnit body, so no new state is allocated per step beyond
                // the async itself.
                return AsyncPrimitives.MakeAsync<Unit>(CoreState.ReturnUnit.Instance);
            }

            internal static readonly CoreState.ReturnUnitFunc Instance = new CoreState.ReturnUnitFunc();
        }

        /// <summary>
        /// Awaits the SetRemoteDescription async, then continues with binder. If that async throws,
        /// binder is skipped and the exception goes to the enclosing TryWith.
        /// </summary>
        [Serializable]
        internal sealed class BindSetRemoteDescription : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<Unit> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            [DebuggerNonUserCode]
            internal BindSetRemoteDescription(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, this.computation, this.binder);
            }
        }

        /// <summary>
        /// Second step of applying the description. It is reached only after the connection's
        /// IceGathered async has completed.
        /// </summary>
        [Serializable]
        internal sealed class AfterIceGathered : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public RTCSessionDescription description;
            public CoreTypes.Peer peer;

            [DebuggerNonUserCode]
            internal AfterIceGathered(RTCSessionDescription description, CoreTypes.Peer peer)
            {
                this.description = description;
                this.peer = peer;
            }

            public override FSharpAsync<Unit> Invoke(Unit _arg6)
            {
                PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Ice gathered verified"));
                // The description is applied only here, after the wait. Calling it before
                // IceGathered completes would change the order in which the connection sees these
                // events.
                FSharpAsync<Unit> task = this.peer.Connection.SetRemoteDescription(this.description);
                FSharpFunc<Unit, FSharpAsync<Unit>> continuator = CoreState.ReturnUnitFunc.Instance;
                // The returned async runs the SetRemoteDescription task first and then
                // ReturnUnitFunc, completing with unit.
                return AsyncPrimitives.MakeAsync<Unit>(new CoreState.BindSetRemoteDescription(task, continuator));
            }
        }

        /// <summary>
        /// Bind step that awaits IceGathered and then runs AfterIceGathered with its unit result.
        /// </summary>
        [Serializable]
        internal sealed class BindIceGathered : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<Unit> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            [DebuggerNonUserCode]
            internal BindIceGathered(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, this.computation, this.binder);
            }
        }

        /// <summary>
        /// First step of applying the description. It logs, waits on the connection's IceGathered
        /// async, then hands description and peer to AfterIceGathered.
        /// </summary>
        [Serializable]
        internal sealed class VerifyIceGathered : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public RTCSessionDescription description;
            public CoreTypes.Peer peer;

            [DebuggerNonUserCode]
            internal VerifyIceGathered(RTCSessionDescription description, CoreTypes.Peer peer)
            {
                this.description = description;
                this.peer = peer;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Verifying ice gathered"));
                // IceGathered is read each time this step runs. The workflow stays suspended until
                // that async completes, and this step adds no timeout of its own.
                FSharpAsync<Unit> task = this.peer.Connection.IceGathered;
                FSharpFunc<Unit, FSharpAsync<Unit>> continuator = new CoreState.AfterIceGathered(this.description, this.peer);
                // The continuation captures the same description and peer, so both steps act on
                // one connection.
                return AsyncPrimitives.MakeAsync<Unit>(new CoreState.BindIceGathered(task, continuator));
            }
        }

        /// <summary>
        /// Error handler for the remote-description workflow. It always returns Some, so any
        /// exception caught by the TryWith is handled rather than escaping the started async.
        /// </summary>
        [Serializable]
        internal sealed class HandleRemoteDescriptionError : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>>
        {
            public CoreTypes.Peer peer;
            public FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch;

            [DebuggerNonUserCode]
            internal HandleRemoteDescriptionError(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch)
            {
                this.peer = peer;
                this.dispatch = dispatch;
            }

            public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception e)
            {
                // remoteDescriptionOnError receives the peer and dispatch so a failure can be reported to the
                // application as a message.
                return FSharpOption<FSharpAsync<Unit>>.Some(CoreState.remoteDescriptionOnError(this.peer, this.dispatch, e));
            }
        }

        /// <summary>
        /// Wraps the whole remote-description workflow in a try-with whose handler holds peer and
        /// dispatch.
        /// </summary>
        [Serializable]
        internal sealed class TryWithRemoteDescription : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            public CoreTypes.Peer peer;
            public FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<Unit> computation;

            [DebuggerNonUserCode]
            internal TryWithRemoteDescription(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch, FSharpAsync<Unit> computation)
            {
                this.peer = peer;
                this.dispatch = dispatch;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                // A fresh handler is built per run, bound to this run's peer and dispatch.
                return AsyncPrimitives.TryWith<Unit>(ctxt, this.computation, new CoreState.HandleRemoteDescriptionError(this.peer, this.dispatch));
            }
        }

        /// <summary>
        /// Builds the guarded workflow for one run. VerifyIceGathered is delayed and then wrapped
        /// by TryWithRemoteDescription, so the logging, the wait and the SetRemoteDescription call
        /// all happen inside the handler.
        /// </summary>
        [Serializable]
        internal sealed class SetRemoteDescriptionBody : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public RTCSessionDescription description;
            public CoreTypes.Peer peer;
            public FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch;

            [DebuggerNonUserCode]
            internal SetRemoteDescriptionBody(RTCSessionDescription description, CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch)
            {
                this.description = description;
                this.peer = peer;
                this.dispatch = dispatch;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // Delay keeps VerifyIceGathered from reading IceGathered until the guarded async
                // actually runs.
                FSharpAsync<Unit> computation = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new CoreState.VerifyIceGathered(this.description, this.peer));
                return AsyncPrimitives.MakeAsync<Unit>(new CoreState.TryWithRemoteDescription(this.peer, this.dispatch, computation));
            }
        }

        /// <summary>
        /// Command that receives the dispatch function. Each Invoke starts a new, independent run
        /// for the captured description and peer and returns without waiting. On the shown success
        /// path nothing is dispatched; dispatch is passed only to the error handler.
        /// </summary>
        [Serializable]
        internal sealed class SetRemoteDescriptionCommand : FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>
        {
            public RTCSessionDescription description;
            public CoreTypes.Peer peer;

            [DebuggerNonUserCode]
            internal SetRemoteDescriptionCommand(RTCSessionDescription description, CoreTypes.Peer peer)
            {
                this.description = description;
                this.peer = peer;
            }

            public override Unit Invoke(FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch)
            {
                // The body is delayed so the workflow is built when it starts, not while this
                // command runs.
                FSharpAsync<Unit> task = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new CoreState.SetRemoteDescriptionBody(this.description, this.peer, dispatch));
                // Started with the default cancellation token, so nothing here can cancel the run
                // once it is queued.
                FSharpAsync.Start(task, null);
                return null;
            }
        }

        /// <summary>
        /// Projection from a data channel to its ReadyState, usable as a function value. It reads
        /// the state at call time, so repeated calls can return different values.
        /// </summary>
        [Serializable]
        internal sealed class DataChannelReadyState : FSharpFunc<RTCDataChannelBase, RTCDataChannelState>
        {
            [DebuggerNonUserCode]
            internal DataChannelReadyState()
            {
            }

            public override RTCDataChannelState Invoke(RTCDataChannelBase d)
            {
                return d.ReadyState;
            }

            /// <summary>
            /// Holds no state, so one shared instance is reused.
            /// </summary>
            internal static readonly CoreState.DataChannelReadyState Instance = new CoreState.DataChannelReadyState();
        }

        [Serializable]
        internal sealed partial class ReturnPeer : FSharpFunc<AsyncActivation<CoreTypes.Peer>, AsyncReturn>
        {
            /// <summary>
            /// Peer handed to the success continuation when this body runs.
            /// </summary>
            public CoreTypes.Peer peer;

            [DebuggerNonUserCode]
            internal ReturnPeer(CoreTypes.Peer peer)
            {
                this.peer = peer;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.Peer> ctxt)
            {
                // Completes immediately with the captured peer and does no other asynchronous
                // work.
                return ctxt.OnSuccess(this.peer);
            }
        }
    }
}
