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
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                // StartChild with a timeout in milliseconds gives an async that raises
                // TimeoutException when it is awaited after the limit has passed. Awaiting it
                // inside the Delay puts that exception under the enclosing TryWith.
                var a = FSharpAsync.StartChild(runner, FSharpOption<int>.Some(timeout));
                var a2 = MsgChildIdentity.Instance;
                return AsyncPrimitives.MakeAsync(new BindMsgChild(a, a2));
            }
        }
        [Serializable]
        internal class po: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            public CoreMsg nextCommand;

            [DebuggerNonUserCode]
            internal po(CoreMsg nextCommand) { 
                this.nextCommand = nextCommand;
            }

            /// <summary>
            /// Completes at once with the stored message. Nothing is computed here.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return ctxt.OnSuccess(nextCommand);
            }
        }
        [Serializable]
        internal class pp: FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>> {
            public CoreMsg nextCommand;
            [DebuggerNonUserCode]
            internal pp(CoreMsg nextCommand) { 
                this.nextCommand = nextCommand;
            }

            public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception edi) {
                // The failure is handed to logErrorAndContinue along with the message that follows, and
                // whatever that produces becomes the result of this attempt.
                return FSharpOption<FSharpAsync<CoreMsg>>.Some(logErrorAndContinue(nextCommand, edi));
            }
        }
        [Serializable]
        internal class pq: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            public CoreMsg nextCommand;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> computation;
            [DebuggerNonUserCode]
            internal pq(CoreMsg nextCommand, FSharpAsync<CoreMsg> computation) { 
                this.nextCommand = nextCommand;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                // Every exception, including a timeout, is passed to pp. The handler always
                // returns Some, so no exception is rethrown past this point as is.
                return AsyncPrimitives.TryWith(ctxt, computation, new pp(nextCommand));
            }
        }

        [Serializable]
        internal class pr: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public int timeout;
            public CoreMsg nextCommand;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> runner;
            [DebuggerNonUserCode]
            internal pr(int timeout, CoreMsg nextCommand, FSharpAsync<CoreMsg> runner) { 
                this.timeout = timeout;
                this.nextCommand = nextCommand;
                this.runner = runner;
            }

            /// <summary>
            /// Runs the runner under a time limit and catches any failure. The order matters: the
            /// catch in pq must wrap the timed child, or a timeout raised when the child is awaited
            /// would not be handled.
            /// </summary>
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                var a = DefaultAsyncBuilder.Delay(new StartMsgChildWithTimeout(timeout, runner));
                return AsyncPrimitives.MakeAsync( new pq(nextCommand, a));
            }
        }

        [Serializable]
        internal class ps: FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>> {
            public int timesToRetry;
            public FSharpFunc<int, int> wait;
            public CoreMsg defaultCmd;
            public int timeout;
            public FSharpAsync<CoreMsg> cmd;
            public int attemptNum;
            [DebuggerNonUserCode]
            internal ps(int timesToRetry, FSharpFunc<int,int> wait, CoreMsg defaultCmd, int timeout, FSharpAsync<CoreMsg> cmd, int attemptNum) { 
                this.timesToRetry = timesToRetry;
                this.wait = wait;
                this.defaultCmd = defaultCmd;
                this.timeout = timeout;
                this.cmd = cmd;
                this.attemptNum = attemptNum;
            }

            /// <summary>
            /// Builds one attempt of a retried command. The model is returned unchanged; only the
            /// command list carries the work.
            /// </summary>
            public override Tuple<CoreModel,FSharpList<FSharpFunc<FSharpFunc<CoreMsg,Unit>,Unit>>> Invoke(CoreModel m) {
                // A negative timesToRetry means retry without limit. Otherwise the message for a
                // failure is a retry with the next attempt number until attemptNum reaches
                // timesToRetry, then defaultCmd. Example: timesToRetry 3 gives attempts 0, 1, 2
                // and 3; after attempt 3 fails, defaultCmd is sent. The retry message is built
                // here, before the attempt runs, so it only describes the next try and does not
                // start it.
                var errCmd = (timesToRetry < 0 || attemptNum < timesToRetry) ? retryUpdate(timesToRetry, wait, defaultCmd, timeout, cmd, attemptNum + 1) : defaultCmd;

                var innerCommand = errCmd;
                var nextModel = m;
                // wait and attemptNum go in with cmd so that each attempt can use a wait that
                // depends on its number.
                var innerInnerCmd = DefaultAsyncBuilder.Delay(new SleepThenCmd(wait, cmd, attemptNum));
                var innerExecutor = DefaultAsyncBuilder.Delay(new RunWithNextCommand(innerCommand, innerInnerCmd));
                // The attempt is wrapped in the timeout and catch from pr, so a timeout or an
                // exception turns into errCmd rather than escaping the dispatch loop.
                var exec = Cmd.OfAsyncWith.result<CoreMsg>(StartUnitAsync.Instance, DefaultAsyncBuilder.Delay(new pr(timeout, innerCommand, innerExecutor)));
                var nextCommand = Tuple.Create<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(nextModel, exec);
                return nextCommand;
                
            }
        }

        [Serializable]
        internal class pt: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public FSharpAsync<CoreMsg> cmd;
            [DebuggerNonUserCode]

            internal pt(FSharpAsync<CoreMsg> cmd) { 
                this.cmd = cmd;
            }

            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                return cmd;
            }
        }
        [Serializable]
        internal class pu: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerNonUserCode]
            internal pu(CoreMsg defaultCmd) { 
                this.defaultCmd = defaultCmd;
            }

            /// <summary>
            /// Completes at once with defaultCmd.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return ctxt.OnSuccess(defaultCmd);
            }
        }
        [Serializable]
        internal class pv: FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerNonUserCode]
            internal pv(CoreMsg defaultCmd) { 
                this.defaultCmd = defaultCmd;
            }

            public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception edi) {
                // The handler always returns Some, so every exception is turned into a message.
                return FSharpOption<FSharpAsync<CoreMsg>>.Some(logErrorAndDefault(defaultCmd, edi));
            }
        }
        [Serializable]
        internal class pw: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> computation;
            [DebuggerNonUserCode]
            internal pw(CoreMsg defaultCmd, FSharpAsync<CoreMsg> computation) { 
                this.defaultCmd = defaultCmd;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return AsyncPrimitives.TryWith(ctxt, computation, new pv(defaultCmd));
            }
        }

        [Serializable]
        internal class px: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public FSharpAsync<CoreMsg> cmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerNonUserCode]
            internal px(FSharpAsync<CoreMsg> cmd, CoreMsg defaultCmd) { 
                this.cmd = cmd;
                this.defaultCmd = defaultCmd;
            }

            /// <summary>
            /// Runs cmd with no time limit. Any exception becomes the result of logErrorAndDefault
            /// with defaultCmd.
            /// </summary>
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                // Delay postpones evaluating cmd until the async runs, so building the command
                // does not start any work.
                var a = DefaultAsyncBuilder.Delay(new pt(cmd));
                return AsyncPrimitives.MakeAsync(new pw(defaultCmd, a));
            }
        }
        [Serializable]
        internal class py: FSharpFunc<FSharpAsync<Unit>, Unit> {
            [DebuggerNonUserCode]
            internal py() { }

            /// <summary>
            /// Starts the async without waiting for it and with no cancellation token, so the
            /// caller returns at once. Exceptions inside x are not seen by this caller.
            /// </summary>
            public override Unit Invoke(FSharpAsync<Unit> x) {
                FSharpAsync.Start(x, null);
                return null;
            }

            /// <summary>
            /// The function holds no state, so one shared instance is reused.
            /// </summary>
            internal static readonly py Instance = new py();
        }
        [Serializable]
        internal class pz: FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> {
            [DebuggerNonUserCode]
            internal pz() { }

            /// <summary>
            /// Identity binder. It returns the child async so the bind awaits it directly.
            /// </summary>
            public override FSharpAsync<CoreMsg> Invoke(FSharpAsync<CoreMsg> child) {
                return child;
            }

            /// <summary>
            /// The function holds no state, so one shared instance is reused.
            /// </summary>
            internal static readonly pz Instance = new pz();
        }
        [Serializable]
        internal class qa: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<FSharpAsync<CoreMsg>> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder;
            [DebuggerNonUserCode]
            internal qa(FSharpAsync<FSharpAsync<CoreMsg>> computation, FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder) { 
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                // Binds the started child through the identity binder pz. The result is the
                // child's own outcome: its message, or the exception it raises, such as a timeout.
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }
        [Serializable]
        internal class qb: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public int timeout;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> runner;
            [DebuggerNonUserCode]
            internal qb(int timeout, FSharpAsync<CoreMsg> runner) { 
                this.timeout = timeout;
                this.runner = runner;
            }

            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                // If the runner does not finish within timeout milliseconds, awaiting the child
                // raises a timeout exception that qe catches.
                var a = FSharpAsync.StartChild(runner, FSharpOption<int>.Some(timeout));
                var a2 = pz.Instance;
                return AsyncPrimitives.MakeAsync(new qa(a, a2));
            }
        }
        [Serializable]
        internal class qc: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerNonUserCode]
            internal qc(CoreMsg defaultCmd) {  
                this.defaultCmd = defaultCmd;
            }

            /// <summary>
            /// Completes at once with defaultCmd.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return ctxt.OnSuccess(defaultCmd);
            }
        }
        [Serializable]
        internal class qd: FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerNonUserCode]
            internal qd(CoreMsg defaultCmd) {  
                this.defaultCmd = defaultCmd;
            }

            public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception edi) {
                // Every exception, not only a timeout, reaches logErrorAndFallBack here, because the
                // handler always returns Some.
                return FSharpOption<FSharpAsync<CoreMsg>>.Some(logErrorAndFallBack(defaultCmd, edi));
            }
        }
        [Serializable]
        internal class qe: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> computation;
            [DebuggerNonUserCode]
            internal qe(CoreMsg defaultCmd, FSharpAsync<CoreMsg> computation) {  
                this.defaultCmd = defaultCmd;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return AsyncPrimitives.TryWith(ctxt, computation, new qd(defaultCmd));
            }
        }

        [Serializable]
        internal class qf: FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public int timeout;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> runner;
            [DebuggerNonUserCode]
            internal qf(int timeout, CoreMsg defaultCmd, FSharpAsync<CoreMsg> runner) {  
                this.timeout = timeout;
                this.defaultCmd = defaultCmd;
                this.runner = runner;
            }

            /// <summary>
            /// Same structure as pr, but a failure or timeout goes straight to logErrorAndFallBack
            /// with defaultCmd and no retry.
            /// </summary>
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                var a = DefaultAsyncBuilder.Delay(new qb(timeout, runner));
                return AsyncPrimitives.MakeAsync(new qe(defaultCmd, a));
            }
        }

        [Serializable]
        internal class qg: FSharpFunc<Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg>, Unit> {
            [DebuggerNonUserCode]
            internal qg() { }

            /// <summary>
            /// Closes the connection to the message hub. The hub cannot be used after this.
            /// </summary>
            public override Unit Invoke(Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg> h) {
                h.Dispose();
                return null;
            }

            /// <summary>
            /// The function holds no state, so one shared instance is reused.
            /// </summary>
            internal static readonly qg Instance = new qg();
        }

        [Serializable]
        internal class qh: FSharpFunc<string, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, Unit> clo2;
            [DebuggerNonUserCode]
            internal qh(FSharpFunc<string, Unit> clo2) { 
                this.clo2 = clo2;
            }

            /// <summary>
            /// Passes the argument straight to clo2.
            /// </summary>
            public override Unit Invoke(string arg20) {
                return clo2.Invoke(arg20);
            }
        }
        [Serializable]
        internal sealed partial class qi: FSharpFunc<string, FSharpFunc<string, Unit>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, Unit>> clo1;
        }
    }
}
