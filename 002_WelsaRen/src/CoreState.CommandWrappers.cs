/*
 * Wraps async commands so that a failure, a timeout or a delay ends in a known result rather than
 * an escaped exception. Each wrapper's Invoke builds the async lazily: a Delay over the body, then
 * an activation object that runs a Bind or TryWith against the running context, then a catch
 * function that decides what to run when the body throws. The timeout wrappers start the runner as
 * a child with a millisecond limit and fall back to a default value on any exception, timeouts
 * included. The next-command wrapper hands failures to logErrorAndContinue, and the sleep wrapper
 * waits for a time computed from an attempt number before running a command. runTest looks up a
 * message by name, dispatches it and waits for the loop on msgEvents, reporting through logEvent
 * and the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static WelsaRen.CoreTypes;

namespace WelsaRen
{
    public static partial class CoreState
    {
        internal partial class TryWithCatch<a> : FSharpFunc<AsyncActivation<a>, AsyncReturn> {
            /// <summary>
            /// Runs computation against the current activation; if it throws, the exception goes
            /// through ForwardTryWithCatch to catchFunction, which supplies the async whose result
            /// replaces the failed one.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<a> ctxt) {
                return AsyncPrimitives.TryWith<a>(ctxt, computation, new ForwardTryWithCatch<a>(catchFunction));
            }
        }
        /// <summary>
        /// Runs aCmd and, on failure, hands the exception to the LogErrorCatchDefault handler built from defaultCmd.
        /// </summary>
        [Serializable]
        internal class CatchWithDefault<a> : FSharpFunc<Unit, FSharpAsync<a>> {
            /// <summary>
            /// Value that becomes the result when aCmd fails.
            /// </summary>
            public a defaultCmd;
            public FSharpAsync<a> aCmd;
            [DebuggerNonUserCode] internal CatchWithDefault(a defaultCmd, FSharpAsync<a> aCmd) {
                this.defaultCmd = defaultCmd;
                this.aCmd = aCmd;
            }
            public override FSharpAsync<a> Invoke(Unit unitVar) {
                // Delay defers CatchWithDefaultBody until the returned async is run, so its work
                // happens inside the TryWith built below instead of during this Invoke.
                FSharpAsync<a> async = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<a>(new CatchWithDefaultBody<a>(this.aCmd));
                FSharpFunc<Exception, FSharpAsync<a>> catchHandler = new LogErrorCatchDefault<a>(defaultCmd);
                // Wrapping the handler turns it into the option-returning catch function that
                // TryWith expects.
                FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> catchFunction = new WrapCatchDefaultHandler<a>(catchHandler);
                return AsyncPrimitives.MakeAsync<a>(new TryWithCatch<a>(async, catchFunction));
            }
        }
        /// <summary>
        /// Binder for StartChild: returns the child's awaiter unchanged, so Bind goes on to run it
        /// and the outer async ends with the child's own result. It holds no state, so one shared
        /// Instance serves every call for a given type argument.
        /// </summary>
        [Serializable]
        internal class ChildIdentity<a> : FSharpFunc<FSharpAsync<a>, FSharpAsync<a>> {
            static public readonly ChildIdentity<a> Instance = new ChildIdentity<a>();
            [DebuggerNonUserCode] internal ChildIdentity() {
            }
            public override FSharpAsync<a> Invoke(FSharpAsync<a> child) {
                return child;
            }
        }
        /// <summary>
        /// Activation that runs the StartChild computation and feeds the awaiter it yields to
        /// binder, which is ChildIdentity in this file.
        /// </summary>
        [Serializable]
        internal class BindChild<a> : FSharpFunc<AsyncActivation<a>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpAsync<FSharpAsync<a>> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpFunc<FSharpAsync<a>, FSharpAsync<a>> binder;
            [DebuggerNonUserCode] internal BindChild(FSharpAsync<FSharpAsync<a>> computation, FSharpFunc<FSharpAsync<a>, FSharpAsync<a>> binder) {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<a> ctxt) {
                return AsyncPrimitives.Bind<a, FSharpAsync<a>>(ctxt, this.computation, this.binder);
            }
        }
        /// <summary>
        /// Starts runner as a child async limited to timeout milliseconds and waits for its result.
        /// </summary>
        [Serializable]
        internal class StartChildWithTimeout<a> : FSharpFunc<Unit, FSharpAsync<a>> {
            public int timeout;
            public FSharpAsync<a> runner;
            [DebuggerNonUserCode] internal StartChildWithTimeout(int timeout, FSharpAsync<a> runner) {
                this.timeout = timeout;
                this.runner = runner;
            }
            public override FSharpAsync<a> Invoke(Unit unitVar) {
                // StartChild yields an awaiter rather than the value; if the child has not
                // finished within the limit, awaiting it raises TimeoutException. For example,
                // timeout 5000 with a runner needing 8 seconds fails after about 5 seconds.
                FSharpAsync<FSharpAsync<a>> async = FSharpAsync.StartChild<a>(this.runner, FSharpOption<int>.Some(this.timeout));
                FSharpFunc<FSharpAsync<a>, FSharpAsync<a>> binder = ChildIdentity<a>.Instance;
                return AsyncPrimitives.MakeAsync<a>(new BindChild<a>(async, binder));
            }
        }
        /// <summary>
        /// Completes at once with defaultCmd through OnSuccess, running no further work.
        /// </summary>
        [Serializable]
        internal class ReturnDefault<a> : FSharpFunc<AsyncActivation<a>, AsyncReturn> {
            public a defaultCmd;
            public override AsyncReturn Invoke(AsyncActivation<a> ctxt) {
                return ctxt.OnSuccess(defaultCmd);
            }
            [DebuggerNonUserCode] internal ReturnDefault(a defaultCmd) {
                this.defaultCmd = defaultCmd;
            }
        }
        [Serializable]
        internal class LogErrorReturnDefault<a> : FSharpFunc<Exception, FSharpAsync<a>> {
            public a defaultCmd;
            public override FSharpAsync<a> Invoke(Exception e) {
                // The Error event carries the message and stack trace of the caught exception,
                // timeouts included.
                logEvent.Invoke(Shared.EventType.NewError(e.Message, e.StackTrace));
                ExtraTopLevelOperators.PrintFormat<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Error: %s")).Invoke(e.Message);
                // Yields defaultCmd, so the surrounding TryWith ends successfully with the default
                // instead of rethrowing.
                return AsyncPrimitives.MakeAsync<a>(new ReturnDefault<a>(defaultCmd));
            }
            [DebuggerNonUserCode] internal LogErrorReturnDefault(a defaultCmd) {
                this.defaultCmd = defaultCmd;
            }
        }
        /// <summary>
        /// Adapts a plain handler to TryWith's option-returning form; since it always returns Some,
        /// every exception counts as handled.
        /// </summary>
        [Serializable]
        internal class WrapCatchHandler<a> : FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpFunc<Exception, FSharpAsync<a>> catchHandler;
            [DebuggerNonUserCode] internal WrapCatchHandler(FSharpFunc<Exception, FSharpAsync<a>> catchHandler) {
                this.catchHandler = catchHandler;
            }
            public override FSharpOption<FSharpAsync<a>> Invoke(Exception exn) {
                return FSharpOption<FSharpAsync<a>>.Some(this.catchHandler.Invoke(exn));
            }
        }
        /// <summary>
        /// Passes each exception straight to catchFunction and returns its decision unchanged.
        /// </summary>
        [Serializable]
        internal class ForwardCatch<a> : FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> catchFunction;
            [DebuggerNonUserCode] internal ForwardCatch(FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> catchFunction) {
                this.catchFunction = catchFunction;
            }
            public override FSharpOption<FSharpAsync<a>> Invoke(Exception e) {
                return catchFunction.Invoke(e);
            }
        }
        /// <summary>
        /// Activation that runs computation under TryWith with catchFunction reached through
        /// ForwardCatch.
        /// </summary>
        [Serializable]
        internal class TryWithForward<a> : FSharpFunc<AsyncActivation<a>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpAsync<a> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> catchFunction;
            [DebuggerNonUserCode] internal TryWithForward(FSharpAsync<a> computation, FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> catchFunction) {
                this.computation = computation;
                this.catchFunction = catchFunction;
            }
            public override AsyncReturn Invoke(AsyncActivation<a> ctxt) {
                return AsyncPrimitives.TryWith<a>(ctxt, this.computation, new ForwardCatch<a>(this.catchFunction));
            }
        }
        [Serializable]
        internal class RunWithTimeout<a> : FSharpFunc<Unit, FSharpAsync<a>> {
            public a defaultCmd;
            public int timeout;
            public FSharpAsync<a> runner;
            [DebuggerNonUserCode] internal RunWithTimeout(a defaultCmd, int timeout, FSharpAsync<a> runner) {
                this.defaultCmd = defaultCmd;
                this.timeout = timeout;
                this.runner = runner;
            }
            /// <summary>
            /// Path: Delay starts the child only when this async runs; any exception from the
            /// child, or TimeoutException once timeout milliseconds pass, reaches
            /// LogErrorReturnDefault, which logs it and yields defaultCmd. A runner that throws
            /// immediately therefore logs once and ends with defaultCmd.
            /// </summary>
            public override FSharpAsync<a> Invoke(Unit unitVar) {
                FSharpAsync<a> async = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<a>(new StartChildWithTimeout<a>(this.timeout, this.runner));
                FSharpFunc<Exception, FSharpAsync<a>> catchHandler = new LogErrorReturnDefault<a>(defaultCmd);
                FSharpFunc<Exception, FSharpOption<FSharpAsync<a>>> catchFunction = new WrapCatchHandler<a>(catchHandler);
                return AsyncPrimitives.MakeAsync<a>(new TryWithForward<a>(async, catchFunction));
            }
        }
        /// <summary>
        /// Fire-and-forget starter: passing null as the option gives no cancellation token, so the
        /// default one is used; Invoke returns as soon as x is queued, without waiting for it.
        /// </summary>
        [Serializable]
        internal class StartAsync : FSharpFunc<FSharpAsync<Unit>, Unit> {
            static public readonly StartAsync Instance = new StartAsync();
            [DebuggerNonUserCode] internal StartAsync() {
            }
            public override Unit Invoke(FSharpAsync<Unit> x) {
                FSharpAsync.Start(x, null);
                return null;
            }
        }
        /// <summary>
        /// Binder run after the sleep: ignores the unit result and continues with cmd.
        /// </summary>
        [Serializable]
        internal class ReturnCmd : FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public FSharpAsync<CoreMsg> cmd;
            [DebuggerNonUserCode] internal ReturnCmd(FSharpAsync<CoreMsg> cmd) {
                this.cmd = cmd;
            }
            public override FSharpAsync<CoreMsg> Invoke(Unit _arg1) {
                return cmd;
            }
        }
        /// <summary>
        /// Activation that runs the sleep and then binder, so cmd starts only after the wait ends.
        /// </summary>
        [Serializable]
        internal class BindSleep : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpAsync<Unit> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpFunc<Unit, FSharpAsync<CoreMsg>> binder;
            [DebuggerNonUserCode] internal BindSleep(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<CoreMsg>> binder) {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return AsyncPrimitives.Bind<CoreMsg, Unit>(ctxt, this.computation, this.binder);
            }
        }
        [Serializable]
        internal class SleepThenCmd : FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            /// <summary>
            /// Maps an attempt number to a wait in milliseconds.
            /// </summary>
            public FSharpFunc<int, int> wait;
            public FSharpAsync<CoreMsg> cmd;
            public int attemptNum;
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                // The wait is computed when this async runs, not when it is built. If wait returns
                // 2000 for attemptNum 3, the async sleeps 2000 ms and then runs cmd; the result is
                // cmd's message.
                FSharpAsync<Unit> async1 = FSharpAsync.Sleep(wait.Invoke(attemptNum));
                FSharpFunc<Unit, FSharpAsync<CoreMsg>> binder = new ReturnCmd(cmd);
                return AsyncPrimitives.MakeAsync<CoreMsg>(new BindSleep(async1, binder));
            }
            [DebuggerNonUserCode] internal SleepThenCmd(FSharpFunc<int, int> wait, FSharpAsync<CoreMsg> cmd, int attemptNum) {
                this.wait = wait;
                this.cmd = cmd;
                this.attemptNum = attemptNum;
            }
        }
        /// <summary>
        /// Completes at once with nextCommand through OnSuccess.
        /// </summary>
        [Serializable]
        internal class ReturnNextCommand : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            public CoreMsg nextCommand;
            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return ctxt.OnSuccess(nextCommand);
            }
            [DebuggerNonUserCode] internal ReturnNextCommand(CoreMsg nextCommand) {
                this.nextCommand = nextCommand;
            }
        }
        /// <summary>
        /// On any exception, hands nextCommand and the exception to logErrorAndContinue and uses its async as the
        /// result, so the flow passes on to the next step.
        /// </summary>
        [Serializable]
        internal class CatchNextCommand : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>> {
            public CoreMsg nextCommand;
            public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception e) {
                return FSharpOption<FSharpAsync<CoreMsg>>.Some(logErrorAndContinue(nextCommand, e));
            }
            [DebuggerNonUserCode] internal CatchNextCommand(CoreMsg nextCommand) {
                this.nextCommand = nextCommand;
            }
        }
        /// <summary>
        /// Activation that runs computation under TryWith with CatchNextCommand, so a failure
        /// yields logErrorAndContinue's async in place of computation's result.
        /// </summary>
        [Serializable]
        internal class TryWithNextCommand : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            public CoreMsg nextCommand;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpAsync<CoreMsg> computation;
            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return AsyncPrimitives.TryWith<CoreMsg>(ctxt, this.computation, new CatchNextCommand(nextCommand));
            }
            [DebuggerNonUserCode] internal TryWithNextCommand(CoreMsg nextCommand, FSharpAsync<CoreMsg> computation) {
                this.nextCommand = nextCommand;
                this.computation = computation;
            }
        }
        /// <summary>
        /// Body for Delay that returns aCmd as it stands.
        /// </summary>
        [Serializable]
        internal class DelayedCmd : FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpAsync<CoreMsg> aCmd;
            [DebuggerNonUserCode] internal DelayedCmd(FSharpAsync<CoreMsg> aCmd) {
                this.aCmd = aCmd;
            }
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                return aCmd;
            }
        }
        [Serializable]
        internal class RunWithNextCommand : FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            public CoreMsg nextCommand;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpAsync<CoreMsg> aCmd;
            [DebuggerNonUserCode] internal RunWithNextCommand(CoreMsg nextCommand, FSharpAsync<CoreMsg> aCmd) {
                this.nextCommand = nextCommand;
                this.aCmd = aCmd;
            }
            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar) {
                // Delaying aCmd puts its start inside the TryWith, so an exception raised as it
                // begins is also routed to logErrorAndContinue with nextCommand.
                FSharpAsync<CoreMsg> async1 = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreMsg>(new DelayedCmd(this.aCmd));
                return AsyncPrimitives.MakeAsync<CoreMsg>(new TryWithNextCommand(this.nextCommand, async1));
            }
        }
        /// <summary>
        /// Same start as StartAsync: a unit async run with the default cancellation token, with no
        /// waiting for its result.
        /// </summary>
        [Serializable]
        internal class StartUnitAsync : FSharpFunc<FSharpAsync<Unit>, Unit> {
            static public readonly StartUnitAsync Instance = new StartUnitAsync();
            [DebuggerNonUserCode] internal StartUnitAsync() {
            }
            public override Unit Invoke(FSharpAsync<Unit> x) {
                FSharpAsync.Start(x, null);
                return null;
            }
        }
        /// <summary>
        /// CoreMsg form of ChildIdentity: returns the child's awaiter so Bind runs it and yields
        /// the child's message.
        /// </summary>
        [Serializable]
        internal class MsgChildIdentity : FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> {
            static public readonly MsgChildIdentity Instance = new MsgChildIdentity();
            [DebuggerNonUserCode] internal MsgChildIdentity() {
            }
            public override FSharpAsync<CoreMsg> Invoke(FSharpAsync<CoreMsg> child) {
                return child;
            }
        }
        /// <summary>
        /// Activation that runs a StartChild computation for CoreMsg and feeds the awaiter it
        /// yields to binder.
        /// </summary>
        [Serializable]
        internal class BindMsgChild : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpAsync<FSharpAsync<CoreMsg>> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder;
            [DebuggerNonUserCode] internal BindMsgChild(FSharpAsync<FSharpAsync<CoreMsg>> computation, FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder) {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt) {
                return AsyncPrimitives.Bind<CoreMsg, FSharpAsync<CoreMsg>>(ctxt, this.computation, this.binder);
            }
        }
        [Serializable]
        internal partial class StartMsgChildWithTimeout : FSharpFunc<Unit, FSharpAsync<CoreMsg>> {
            /// <summary>
            /// Limit in milliseconds for the child started from runner.
            /// </summary>
            public int timeout;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] public FSharpAsync<CoreMsg> runner;
            [DebuggerNonUserCode] internal StartMsgChildWithTimeout(int timeout, FSharpAsync<CoreMsg> runner) {
                this.timeout = timeout;
                this.runner = runner;
            }
        }
        /// <summary>
        /// The command of RunTests (Service &lt;user&gt; -t &lt;name&gt;): starts the test named beside the
        /// loop, so the loop and the start go on while it runs.
        /// </summary>
        [Serializable]
        internal class RunTestsCmd : FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit> {
            public string name;
            [DebuggerNonUserCode] internal RunTestsCmd(string name) {
                this.name = name;
            }
            /// <summary>
            /// Starts the test with the default cancellation token and returns at once, so dispatch
            /// keeps working while the test waits for its message.
            /// </summary>
            public override Unit Invoke(FSharpFunc<CoreMsg, Unit> dispatch) {
                FSharpAsync.Start(runTest(name, dispatch), null);
                return null;
            }
        }
        /// <summary>
        /// A test by name: the name is a CoreMsg case without fields (e.g. HandlePings); the test
        /// dispatches that message and passes once the loop has handled it (Event.waitForMsgTimeout
        /// on msgEvents) within DEFAULT_TIMEOUT. A failure (a name that is no such case is one) is
        /// printed and logged as an Error event.
        /// </summary>
        internal static FSharpAsync<Unit> runTest(string name, FSharpFunc<CoreMsg, Unit> dispatch) {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // The outer Delay means nothing runs until the async is started, and TryWith covers
            // the whole body, so the lookup failure below reaches the same handler as a timeout.
            return builder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_arg1 => builder.TryWith(builder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_arg2 => {
                PrintfModule.PrintFormatLineToTextWriter(Console.Out, new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Running test %s")).Invoke(name);
                // Fieldless union cases appear as public static properties of CoreMsg, so a name
                // such as HandlePings finds the case value.
                var testCase = typeof(CoreMsg).GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // A missing property, or one of another type, raises ArgumentException, which the
                // handler below reports as a failed test.
                if (testCase == null || testCase.PropertyType != typeof(CoreMsg)) {
                    throw new ArgumentException($"No test named {name}");
                }
                // The property is static, so no instance is passed to GetValue.
                var msg = (CoreMsg)testCase.GetValue(null);
                // The test passes only when the wait completes; the pass line is printed after it,
                // and a timeout or other exception skips it and goes to the handler.
                return builder.Bind(Event.waitForMsgTimeout<CoreMsg, CoreModel, CoreModel, CoreMsg>(DEFAULT_TIMEOUT, dispatch, msg, msgEvents.Publish), FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_arg3 => {
                    PrintfModule.PrintFormatLineToTextWriter(Console.Out, new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Test %s passed")).Invoke(name);
                    return builder.Zero();
                }));
            })), FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(e => {
                // Every failure is logged as an Error event with the exception's message and stack
                // trace before the console line is printed.
                logEvent.Invoke(Shared.EventType.NewError(e.Message, e.StackTrace));
                // The format takes two strings, the test name and then the exception message,
                // passed together through InvokeFast.
                FSharpFunc<string, string>.InvokeFast<Unit>(PrintfModule.PrintFormatLineToTextWriter(Console.Out, new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit>("Test %s failed: %s")), name, e.Message);
                // Returning Zero ends the test async normally after a failure, so no exception
                // escapes from the started test.
                return builder.Zero();
            }))));
        }
    }
}
