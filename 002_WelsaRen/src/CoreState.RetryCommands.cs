/*
 * Builds the Elmish commands that run an asynchronous CoreMsg producer with retries, time limits
 * and fallbacks. The work is split into small function objects, most of which keep their captured
 * arguments in public fields. RetryAttemptUpdate handles one attempt: it leaves the model
 * unchanged, decides which message a failure should become, and returns a command that runs the
 * attempt through RunTimedWithNextCommand. That timed path starts the work as a child with a time
 * limit, awaits it, and sends any exception, a timeout included, to logErrorAndContinue.
 * RunUntimedWithDefault and RunTimedWithFallback follow the same chain of delay, try-with and
 * catch, but end in logErrorAndDefault or logErrorAndFallBack with a default message. The
 * remaining types start an async detached, dispose a bridge hub, or forward a string to a held
 * function.
 */
using System;
using System.Diagnostics;
using Elmish;
using FSharp.Control;
using Microsoft.FSharp.Core;
using static WelsaRen.CoreTypes;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;

namespace WelsaRen {
    public static partial class CoreState {
        internal sealed partial class StartMsgChildWithTimeout: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            /// <summary>
            /// Starts runner as a child limited to timeout milliseconds, then hands the started
            /// child to BindMsgChild with MsgChildIdentity.Instance. The time limit only takes
            /// effect when the started child is awaited, and that is why RunTimedWithNextCommand
            /// puts this inside its try-with.
            /// </summary>
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                var a = FSharpAsync.StartChild(runner, FSharpOption<int>.Some(timeout));
                return AsyncPrimitives.MakeAsync(new BindMsgChild(a, MsgChildIdentity.Instance));
            }
        }
        /// <summary>
        /// Async body that completes at once with the stored nextCommand through the activation's
        /// success continuation, without running any other work.
        /// </summary>
        [Serializable]
        internal class ReturnTimedNextCommand: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            public CoreMsg nextCommand;

            [DebuggerNonUserCode]
            internal ReturnTimedNextCommand(CoreMsg nextCommand) { 
                this.nextCommand = nextCommand;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return ctxt.OnSuccess(nextCommand);
            }
        }
        /// <summary>
        /// Exception handler for the timed retry path. Its nextCommand is the errCmd that
        /// RetryAttemptUpdate chose, passed on through RunTimedWithNextCommand and
        /// TryWithTimedNextCommand.
        /// </summary>
        [Serializable]
        internal class CatchTimedNextCommand: FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>> {
            public CoreMsg nextCommand;
            [DebuggerNonUserCode]
            internal CatchTimedNextCommand(CoreMsg nextCommand) { 
                this.nextCommand = nextCommand;
            }

            public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception e) {
                // The failure is handed to logErrorAndContinue along with the message that follows, and
                // whatever that produces becomes the result of this attempt.
                return FSharpOption<FSharpAsync<CoreMsg>>.Some(logErrorAndContinue(nextCommand, e));
            }
        }
        /// <summary>
        /// Async body that runs computation and, if it fails, continues with the async that
        /// CatchTimedNextCommand builds. A successful message passes through unchanged.
        /// </summary>
        [Serializable]
        internal class TryWithTimedNextCommand: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            public CoreMsg nextCommand;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> computation;
            [DebuggerNonUserCode]
            internal TryWithTimedNextCommand(CoreMsg nextCommand, FSharpAsync<CoreMsg> computation) { 
                this.nextCommand = nextCommand;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                // Every exception, including a timeout, is passed to CatchTimedNextCommand. The handler always
                // returns Some, so no exception is rethrown past this point as is.
                return AsyncPrimitives.TryWith(ctxt, computation, new CatchTimedNextCommand(nextCommand));
            }
        }

        [Serializable]
        internal class RunTimedWithNextCommand: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            /// <summary>
            /// Time limit in milliseconds, handed to StartChild. It bounds the whole runner,
            /// including anything the runner does before its own work.
            /// </summary>
            public int timeout;
            public CoreMsg nextCommand;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> runner;
            [DebuggerNonUserCode]
            internal RunTimedWithNextCommand(int timeout, CoreMsg nextCommand, FSharpAsync<CoreMsg> runner) { 
                this.timeout = timeout;
                this.nextCommand = nextCommand;
                this.runner = runner;
            }

            /// <summary>
            /// Runs the runner under a time limit and catches any failure. The order matters: the
            /// catch in TryWithTimedNextCommand must wrap the timed child, or a timeout raised when the child is awaited
            /// would not be handled.
            /// </summary>
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                // Delay defers the StartChild call until the returned async is run, so each run
                // starts a fresh child with a fresh time limit. The StartChild call also sits
                // inside the try-with, so it is covered as well.
                var a = DefaultAsyncBuilder.Delay(new StartMsgChildWithTimeout(timeout, runner));
                return AsyncPrimitives.MakeAsync( new TryWithTimedNextCommand(nextCommand, a));
            }
        }

        /// <summary>
        /// Update function for one attempt of a retried command. attemptNum counts the attempts
        /// already made and timesToRetry caps them. wait is handed to SleepThenCmd together with
        /// attemptNum. defaultCmd is the message once retries run out, timeout bounds each attempt,
        /// and cmd is the async work that yields a message.
        /// </summary>
        [Serializable]
        internal class RetryAttemptUpdate: FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>> {
            public int timesToRetry;
            public FSharpFunc<int, int> wait;
            public CoreMsg defaultCmd;
            public int timeout;
            public FSharpAsync<CoreMsg> cmd;
            public int attemptNum;
            [DebuggerNonUserCode]
            internal RetryAttemptUpdate(int timesToRetry, FSharpFunc<int,int> wait, CoreMsg defaultCmd, int timeout, FSharpAsync<CoreMsg> cmd, int attemptNum) { 
                this.timesToRetry = timesToRetry;
                this.wait = wait;
                this.defaultCmd = defaultCmd;
                this.timeout = timeout;
                this.cmd = cmd;
                this.attemptNum = attemptNum;
            }

            public override Tuple<CoreModel,FSharpList<FSharpFunc<FSharpFunc<CoreMsg,Unit>,Unit>>> Invoke(CoreModel m) {
                // A negative timesToRetry makes the first test always true, so every failure leads
                // to another retry message. Example with timesToRetry 3: attemptNum 0, 1 and 2 map
                // a failure to retryUpdate with attemptNum 1, 2 and 3. At attemptNum 3 the test 3
                // < 3 is false, so a failure yields defaultCmd.
                var errCmd = (timesToRetry < 0 || attemptNum < timesToRetry) ? retryUpdate(timesToRetry, wait, defaultCmd, timeout, cmd, attemptNum + 1) : defaultCmd;

                // SleepThenCmd receives wait, cmd and attemptNum, and RunWithNextCommand wraps it
                // with errCmd. Both sit inside Delay, so nothing runs while the update function
                // itself executes, only when the command is dispatched.
                var sleepThenCmd = DefaultAsyncBuilder.Delay(new SleepThenCmd(wait, cmd, attemptNum));
                var innerExecutor = DefaultAsyncBuilder.Delay(new RunWithNextCommand(errCmd, sleepThenCmd));
                // The attempt is wrapped in the timeout and catch from RunTimedWithNextCommand, so a timeout or an
                // exception turns into errCmd rather than escaping the dispatch loop.
                var exec = Cmd.OfAsyncWith.result<CoreMsg>(StartUnitAsync.Instance, DefaultAsyncBuilder.Delay(new RunTimedWithNextCommand(timeout, errCmd, innerExecutor)));
                // The model is returned as is. The attempt's whole effect is the command list
                // exec, which StartUnitAsync launches and whose resulting message is dispatched
                // back into the update loop.
                return Tuple.Create<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(m, exec);
                
            }
        }

        /// <summary>
        /// Yields the stored cmd unchanged, so wrapping it in Delay gives an async that behaves
        /// like cmd each time it is started.
        /// </summary>
        [Serializable]
        internal class ReturnUntimedCmd: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public FSharpAsync<CoreMsg> cmd;
            [DebuggerNonUserCode]

            internal ReturnUntimedCmd(FSharpAsync<CoreMsg> cmd) { 
                this.cmd = cmd;
            }

            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                return cmd;
            }
        }
        /// <summary>
        /// Completes at once with defaultCmd through the success continuation.
        /// </summary>
        [Serializable]
        internal class ReturnUntimedDefault: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerNonUserCode]
            internal ReturnUntimedDefault(CoreMsg defaultCmd) { 
                this.defaultCmd = defaultCmd;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return ctxt.OnSuccess(defaultCmd);
            }
        }
        /// <summary>
        /// Handler for the untimed path. It always returns Some, so every exception from cmd is
        /// replaced by the async that logErrorAndDefault builds from defaultCmd.
        /// </summary>
        [Serializable]
        internal class CatchUntimedDefault: FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerNonUserCode]
            internal CatchUntimedDefault(CoreMsg defaultCmd) { 
                this.defaultCmd = defaultCmd;
            }

            public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception e) {
                return FSharpOption<FSharpAsync<CoreMsg>>.Some(logErrorAndDefault(defaultCmd, e));
            }
        }
        /// <summary>
        /// Runs computation under CatchUntimedDefault. A message produced by computation passes
        /// through unchanged.
        /// </summary>
        [Serializable]
        internal class TryWithUntimedDefault: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> computation;
            [DebuggerNonUserCode]
            internal TryWithUntimedDefault(CoreMsg defaultCmd, FSharpAsync<CoreMsg> computation) { 
                this.defaultCmd = defaultCmd;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return AsyncPrimitives.TryWith(ctxt, computation, new CatchUntimedDefault(defaultCmd));
            }
        }

        [Serializable]
        internal class RunUntimedWithDefault: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public FSharpAsync<CoreMsg> cmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerNonUserCode]
            internal RunUntimedWithDefault(FSharpAsync<CoreMsg> cmd, CoreMsg defaultCmd) { 
                this.cmd = cmd;
                this.defaultCmd = defaultCmd;
            }

            /// <summary>
            /// Runs cmd with no time limit. Any exception becomes the result of logErrorAndDefault
            /// with defaultCmd.
            /// </summary>
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                var a = DefaultAsyncBuilder.Delay(new ReturnUntimedCmd(cmd));
                // No child is started and no limit is set here, so cmd may run for as long as it
                // takes. Only its own exceptions reach the handler.
                return AsyncPrimitives.MakeAsync(new TryWithUntimedDefault(defaultCmd, a));
            }
        }
        /// <summary>
        /// Start function that launches the given unit async without waiting for it. The null
        /// argument is the absent cancellation-token option, so the default token applies.
        /// </summary>
        [Serializable]
        internal class StartDetachedAsync: FSharpFunc<FSharpAsync<Unit>, Unit> {
            [DebuggerNonUserCode]
            internal StartDetachedAsync() { }

            public override Unit Invoke(FSharpAsync<Unit> x) {
                FSharpAsync.Start(x, null);
                return null;
            }

            /// <summary>
            /// The type holds no state, so this one shared instance serves every caller.
            /// </summary>
            internal static readonly StartDetachedAsync Instance = new StartDetachedAsync();
        }
        /// <summary>
        /// Binder that returns the started child as is. Binding to it makes the outer async await
        /// the child and take on its result or its exception.
        /// </summary>
        [Serializable]
        internal class TimedFallbackChildIdentity: FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> {
            [DebuggerNonUserCode]
            internal TimedFallbackChildIdentity() { }

            public override FSharpAsync<CoreMsg> Invoke(FSharpAsync<CoreMsg> child) {
                return child;
            }

            internal static readonly TimedFallbackChildIdentity Instance = new TimedFallbackChildIdentity();
        }
        /// <summary>
        /// Async body that runs computation, which is the StartChild async, and continues with
        /// binder applied to the started child.
        /// </summary>
        [Serializable]
        internal class BindTimedFallbackChild: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<FSharpAsync<CoreMsg>> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder;
            [DebuggerNonUserCode]
            internal BindTimedFallbackChild(FSharpAsync<FSharpAsync<CoreMsg>> computation, FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder) { 
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                // Binds the started child through the identity binder TimedFallbackChildIdentity. The result is the
                // child's own outcome: its message, or the exception it raises, such as a timeout.
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }
        /// <summary>
        /// Delay body for the fallback path. It starts runner as a child and awaits it, in the same
        /// way as StartMsgChildWithTimeout, limited to timeout milliseconds.
        /// </summary>
        [Serializable]
        internal class StartTimedFallbackChild: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public int timeout;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> runner;
            [DebuggerNonUserCode]
            internal StartTimedFallbackChild(int timeout, FSharpAsync<CoreMsg> runner) { 
                this.timeout = timeout;
                this.runner = runner;
            }

            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                // If the runner does not finish within timeout milliseconds, awaiting the child
                // raises a timeout exception that TryWithTimedFallback catches.
                var a = FSharpAsync.StartChild(runner, FSharpOption<int>.Some(timeout));
                return AsyncPrimitives.MakeAsync(new BindTimedFallbackChild(a, TimedFallbackChildIdentity.Instance));
            }
        }
        /// <summary>
        /// Completes at once with defaultCmd through the success continuation.
        /// </summary>
        [Serializable]
        internal class ReturnTimedFallback: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerNonUserCode]
            internal ReturnTimedFallback(CoreMsg defaultCmd) {  
                this.defaultCmd = defaultCmd;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return ctxt.OnSuccess(defaultCmd);
            }
        }
        /// <summary>
        /// Handler for the timed fallback path. It holds the message that is passed to
        /// logErrorAndFallBack.
        /// </summary>
        [Serializable]
        internal class CatchTimedFallback: FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerNonUserCode]
            internal CatchTimedFallback(CoreMsg defaultCmd) {  
                this.defaultCmd = defaultCmd;
            }

            public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception e) {
                // Every exception, not only a timeout, reaches logErrorAndFallBack here, because the
                // handler always returns Some.
                return FSharpOption<FSharpAsync<CoreMsg>>.Some(logErrorAndFallBack(defaultCmd, e));
            }
        }
        /// <summary>
        /// Runs computation, the delayed StartTimedFallbackChild, under CatchTimedFallback. A
        /// timeout raised when the child is awaited is therefore caught here rather than escaping.
        /// </summary>
        [Serializable]
        internal class TryWithTimedFallback: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> computation;
            [DebuggerNonUserCode]
            internal TryWithTimedFallback(CoreMsg defaultCmd, FSharpAsync<CoreMsg> computation) {  
                this.defaultCmd = defaultCmd;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return AsyncPrimitives.TryWith(ctxt, computation, new CatchTimedFallback(defaultCmd));
            }
        }

        [Serializable]
        internal class RunTimedWithFallback: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public int timeout;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> runner;
            [DebuggerNonUserCode]
            internal RunTimedWithFallback(int timeout, CoreMsg defaultCmd, FSharpAsync<CoreMsg> runner) {  
                this.timeout = timeout;
                this.defaultCmd = defaultCmd;
                this.runner = runner;
            }

            /// <summary>
            /// Same structure as RunTimedWithNextCommand, but a failure or timeout goes straight to logErrorAndFallBack
            /// with defaultCmd and no retry.
            /// </summary>
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                // The Delay places the StartChild call inside the TryWith, and each run of the
                // returned async starts a new child and a new timer.
                var a = DefaultAsyncBuilder.Delay(new StartTimedFallbackChild(timeout, runner));
                return AsyncPrimitives.MakeAsync(new TryWithTimedFallback(defaultCmd, a));
            }
        }

        /// <summary>
        /// Disposes the given SignalR bridge hub and returns unit. It holds no state, so the shared
        /// Instance can serve every caller.
        /// </summary>
        [Serializable]
        internal class DisposeBridgeHub: FSharpFunc<Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg>, Unit> {
            [DebuggerNonUserCode]
            internal DisposeBridgeHub() { }

            public override Unit Invoke(Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg> h) {
                h.Dispose();
                return null;
            }

            internal static readonly DisposeBridgeHub Instance = new DisposeBridgeHub();
        }

        /// <summary>
        /// Second stage of a curried string function: it forwards its string argument to clo2 and
        /// returns clo2's result.
        /// </summary>
        [Serializable]
        internal class CurriedUnitFormatTail: FSharpFunc<string, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, Unit> clo2;
            [DebuggerNonUserCode]
            internal CurriedUnitFormatTail(FSharpFunc<string, Unit> clo2) { 
                this.clo2 = clo2;
            }

            public override Unit Invoke(string arg20) {
                return clo2.Invoke(arg20);
            }
        }
        [Serializable]
        internal sealed partial class CurriedUnitFormat: FSharpFunc<string, FSharpFunc<string, Unit>> {
            /// <summary>
            /// Curried function over two strings held by this object. Its result for the first
            /// string is itself a function from string to unit.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, Unit>> clo1;
        }
    }
}
