/*
 * Builds the F# async pieces behind Elmish commands for the core state. There are wrappers that
 * run a message-producing async and turn any exception into a fallback message derived from a
 * default message, a variant that also runs the work as a child with a timeout, and small update
 * and result closures. Each closure type keeps its captured values in public fields set by its
 * constructor, and its Invoke composes them with FSharp.Core async primitives. The Command classes
 * are the entry points. Their Invoke delays the body, so nothing runs until the returned async is
 * started, and then hands the body to a Try class that installs the exception handler.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using CoreCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<WelsaRen.CoreTypes.CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

namespace WelsaRen
{
    public static partial class CoreState
    {
        /// <summary>
        /// Async body that runs computation and routes any exception it raises to a handler built
        /// from defaultCmd. A failure therefore ends as a handled result rather than escaping the
        /// command.
        /// </summary>
        [Serializable]
        internal sealed class GuardedCommandTry : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            /// <summary>
            /// Message the failure handler is built from; it is passed on unchanged to
            /// FallbackOnError.
            /// </summary>
            public CoreTypes.CoreMsg defaultCmd;
            public FSharpAsync<CoreTypes.CoreMsg> computation;

            internal GuardedCommandTry(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> computation)
            {
                this.defaultCmd = defaultCmd;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                // FallbackOnError receives only defaultCmd, so whatever it produces on failure
                // depends on the default message and not on the computation that failed.
                return AsyncPrimitives.TryWith<CoreTypes.CoreMsg>(ctxt, computation, new FallbackOnError(defaultCmd));
            }
        }

        /// <summary>
        /// Unit-taking factory behind a guarded command. Each call wraps aCmd in a fresh delayed
        /// async and a new GuardedCommandTry, so one instance can be invoked repeatedly and each
        /// resulting async runs under its own handler.
        /// </summary>
        [Serializable]
        internal sealed class GuardedCommand : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public CoreTypes.CoreMsg defaultCmd;
            public FSharpAsync<CoreTypes.CoreMsg> aCmd;

            internal GuardedCommand(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> aCmd)
            {
                this.defaultCmd = defaultCmd;
                this.aCmd = aCmd;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // Delay defers ReturnCommand until the async is started, so building the command
                // does no work at construction time.
                FSharpAsync<CoreTypes.CoreMsg> body = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new ReturnCommand(aCmd));
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new GuardedCommandTry(defaultCmd, body));
            }
        }




        /// <summary>
        /// Runs runner as a child computation with a time limit and then waits for its message. If
        /// the child has not finished when the limit expires, awaiting it raises a
        /// TimeoutException, which reaches whatever wraps this body.
        /// </summary>
        [Serializable]
        internal sealed class TimedRunner : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public FSharpAsync<CoreTypes.CoreMsg> runner;

            internal TimedRunner(FSharpAsync<CoreTypes.CoreMsg> runner)
            {
                this.runner = runner;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // The StartChild timeout is in milliseconds, so 100000 means 100 seconds. The
                // returned async only starts the child when it is itself run, not on this line.
                FSharpAsync<FSharpAsync<CoreTypes.CoreMsg>> child = FSharpAsync.StartChild<CoreTypes.CoreMsg>(runner, FSharpOption<int>.Some(100000));
                FSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>> awaitChild = AwaitChild.Instance;
                // BindChild combines the start step with awaitChild into one async, whose result
                // is the child's message or its exception.
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new BindChild(child, awaitChild));
            }
        }


        /// <summary>
        /// Exception handler for TimedCommandTry. Its Invoke returns Some for every exception,
        /// timeouts from TimedRunner included, so it never declines one and lets it propagate.
        /// </summary>
        [Serializable]
        internal sealed class FallbackToDefault : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>>
        {
            public CoreTypes.CoreMsg defaultCmd;

            internal FallbackToDefault(CoreTypes.CoreMsg defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }

            public override FSharpOption<FSharpAsync<CoreTypes.CoreMsg>> Invoke(Exception e)
            {
                // Returning Some marks the exception as handled; runnerOnError builds the
                // async that yields the fallback message for this exception.
                return FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>.Some(CoreState.runnerOnError(defaultCmd, e));
            }
        }

        /// <summary>
        /// Same shape as GuardedCommandTry but with FallbackToDefault as the handler, whose
        /// fallback comes from runnerOnError with both defaultCmd and the caught exception.
        /// </summary>
        [Serializable]
        internal sealed class TimedCommandTry : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public CoreTypes.CoreMsg defaultCmd;
            public FSharpAsync<CoreTypes.CoreMsg> computation;

            internal TimedCommandTry(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> computation)
            {
                this.defaultCmd = defaultCmd;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return AsyncPrimitives.TryWith<CoreTypes.CoreMsg>(ctxt, computation, new FallbackToDefault(defaultCmd));
            }
        }

        /// <summary>
        /// Entry point for the timed command. Each Invoke builds a new delayed TimedRunner body and
        /// wraps it in TimedCommandTry, so every started run gets its own child and its own
        /// 100-second limit.
        /// </summary>
        [Serializable]
        internal sealed class TimedCommand : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public CoreTypes.CoreMsg defaultCmd;
            public FSharpAsync<CoreTypes.CoreMsg> runner;

            internal TimedCommand(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> runner)
            {
                this.defaultCmd = defaultCmd;
                this.runner = runner;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // Delaying TimedRunner means StartChild is only set up when the outer async runs,
                // keeping the timer from starting early.
                FSharpAsync<CoreTypes.CoreMsg> body = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new TimedRunner(runner));
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new TimedCommandTry(defaultCmd, body));
            }
        }

        /// <summary>
        /// Maps one peer dictionary entry to a command that at once dispatches a DataChannelOpened
        /// RTC config message. It captures nothing, so the single Instance serves every call.
        /// </summary>
        [Serializable]
        internal sealed class PeerDataChannelOpened : FSharpFunc<KeyValuePair<string, CoreTypes.Peer>, CoreCmd>
        {
            internal PeerDataChannelOpened()
            {
            }

            /// <summary>
            /// Emits DataChannelOpened for the peer's own id (PeerId); only the value is used, the
            /// dictionary key is ignored.
            /// </summary>
            public override CoreCmd Invoke(KeyValuePair<string, CoreTypes.Peer> peer)
            {
                return Elmish.Cmd.OfFunc.result<CoreTypes.CoreMsg>(CoreTypes.CoreMsg.NewRTCConfigMsg(CoreTypes.RTCConfigMsg.NewDataChannelOpened(peer.Value.PeerId)));
            }

            internal static readonly PeerDataChannelOpened Instance = new PeerDataChannelOpened();
        }

        /// <summary>
        /// Update step that returns the model as given and issues no command; it holds no state and
        /// is shared through Instance.
        /// </summary>
        [Serializable]
        internal sealed class KeepModel : FSharpFunc<CoreTypes.CoreModel, Tuple<CoreTypes.CoreModel, CoreCmd>>
        {
            internal KeepModel()
            {
            }

            public override Tuple<CoreTypes.CoreModel, CoreCmd> Invoke(CoreTypes.CoreModel model)
            {
                return Tuple.Create(model, CoreCmd.Empty);
            }

            internal static readonly KeepModel Instance = new KeepModel();
        }


        /// <summary>
        /// Async body that completes at once by passing the stored message to the success
        /// continuation; nothing is awaited.
        /// </summary>
        [Serializable]
        internal sealed class ReturnLoginAttempt : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public CoreTypes.CoreMsg value;

            internal ReturnLoginAttempt(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// Each Invoke builds a LoginAttempt message from the captured login model and callbacks
        /// and returns an async that yields that message immediately.
        /// </summary>
        [Serializable]
        internal sealed class LoginAttemptAsync : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public FSharpFunc<string, Unit> onSuccess;
            public FSharpFunc<Unit, Unit> onFail;
            public Shared.LoginModel loginModel;

            internal LoginAttemptAsync(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, Shared.LoginModel loginModel)
            {
                this.onSuccess = onSuccess;
                this.onFail = onFail;
                this.loginModel = loginModel;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // The factory's argument order differs from the constructor's: loginModel first,
                // then onFail, then onSuccess.
                CoreTypes.CoreMsg attempt = CoreTypes.CoreMsg.NewLoginAttempt(loginModel, onFail, onSuccess);
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnLoginAttempt(attempt));
            }
        }

        /// <summary>
        /// Runs a unit-returning async, then passes its unit result to binder and continues with
        /// the message async that binder returns. If computation raises, binder is not called.
        /// </summary>
        [Serializable]
        internal sealed class BindUnitToMsg : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public FSharpAsync<Unit> computation;
            public FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder;

            internal BindUnitToMsg(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return AsyncPrimitives.Bind<CoreTypes.CoreMsg, Unit>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Update step that rebuilds the model rather than mutating it. Every field is carried over
        /// except the boolean placed between Fs and ApiVersionIsCompatible, which is set to false,
        /// and no command is issued.
        /// </summary>
        [Serializable]
        internal sealed class ClearLoginPending : FSharpFunc<CoreTypes.CoreModel, Tuple<CoreTypes.CoreModel, CoreCmd>>
        {
            internal ClearLoginPending()
            {
            }

            public override Tuple<CoreTypes.CoreModel, CoreCmd> Invoke(CoreTypes.CoreModel model)
            {
                // Arguments are positional, so adding or reordering a CoreModel field means this
                // call must follow that order exactly.
                var newModel = new CoreTypes.CoreModel(
                    model.KeyPair,
                    model.Peers,
                    model.Callbacks,
                    model.ConnectionState,
                    model.Hub,
                    model.Dependencies,
                    model.Name,
                    model.EncryptedGroups,
                    model.Token,
                    model.MappedPaths,
                    model.MappedPathIds,
                    model.Devices,
                    model.Fs,
                    false,
                    model.ApiVersionIsCompatible,
                    model.PendingPeerMessages,
                    model.SentId
                );
                return Tuple.Create(newModel, CoreCmd.Empty);
            }

            internal static readonly ClearLoginPending Instance = new ClearLoginPending();
        }

        /// <summary>
        /// Completes immediately with the captured message, in the same way as ReturnLoginAttempt.
        /// </summary>
        [Serializable]
        internal sealed class ReturnResult : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public CoreTypes.CoreMsg value;

            internal ReturnResult(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }


        /// <summary>
        /// Also completes immediately with the captured message through the success continuation,
        /// with no other work.
        /// </summary>
        [Serializable]
        internal sealed class ReturnLoginResult : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public CoreTypes.CoreMsg value;

            internal ReturnLoginResult(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        [Serializable]
        internal sealed partial class DelayedLoginRetry : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            /// <summary>
            /// Holds the same three values as LoginAttemptAsync: the success callback that takes a
            /// string, the unit failure callback and the login model.
            /// </summary>
            public FSharpFunc<string, Unit> onSuccess;
            public FSharpFunc<Unit, Unit> onFail;
            public Shared.LoginModel loginModel;
        }
    }
}
