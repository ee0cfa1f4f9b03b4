/*
 * Supplies the async fallbacks and deferred flows that the core state's update code uses. Most
 * handlers log the exception through logEvent and then complete successfully with a fallback
 * value, so a failure arrives as an ordinary value or message instead of a fault. Device
 * registration, the login flow and each login attempt are wrapped in Delay, so their work starts
 * only when the returned async is started. Login retries go through CoreHelpers.retry, which nests
 * TryWith and Sleep recursively. A final login failure becomes a loading-reset message after
 * onFail runs. A data-channel transfer request is started at once and leaves the model unchanged.
 */
using static WelsaRen.CoreTypes;
using Elmish;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using static Shared.Client;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Tuple = System.Tuple;


namespace WelsaRen {
    public static partial class CoreState {

        /// <summary>
        /// Serves the transfer request carried by the message and returns the model unchanged with
        /// an empty command list, so the transfer's outcome never comes back through this update.
        /// </summary>
        public static Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<T, Unit>, Unit>>>
            peerDataChannelMsgUpdate<T>(PeerId peerId, WebRTC.RTCDataChannelBase dataChannel, PeerDataChannelMsg msg, CoreModel model) {
            TransferRequest tr = msg.item;
            // Delay keeps ServeTransferRequest from running while reply is built; it runs only
            // when reply is started below, where the null cancellation token is F#'s None, so the
            // default token applies.
            FSharpAsync<Unit> reply = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new ServeTransferRequest(peerId, dataChannel, model, tr));

            // StartImmediate runs the reply on the calling thread up to its first asynchronous
            // point; ServeTransferRequest moves the transfer to a new thread there.
            FSharpAsync.StartImmediate(reply, null);

            // An empty list means Elmish dispatches nothing further for this message.
            return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<T,Unit>, Unit>>.Empty);
        }

        /// <summary>
        /// A new CreateDeviceRegistration is built and invoked each time the returned async runs,
        /// not when generateDevice is called.
        /// </summary>
        internal static FSharpAsync<DeviceRegistration> generateDevice(CoreModel model) {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<DeviceRegistration>>.FromConverter(_ => new CreateDeviceRegistration(model).Invoke(null)));
        }

        /// <summary>
        /// When fetching devices fails, this completes successfully with the map already in the
        /// model, so callers keep the last known devices instead of getting an empty map or an
        /// exception.
        /// </summary>
        internal static FSharpAsync<FSharpMap<Guid, Shared.Device>> devicesOnError(CoreModel model, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            var defaultCmd = model.Devices;
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<FSharpMap<Guid, Shared.Device>>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreMsg> loginTokenOnError(FSharpFunc<Unit, Unit> onFail, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            // onFail runs synchronously here, as soon as the handler is called and before the
            // returned async is started; retryLoginOnError instead defers it.
            onFail.Invoke(null);
            var defaultCmd = CoreMsg.NewAsyncUpdate(ResetLoadingAfterLoginError.Instance);
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        /// <summary>
        /// The LoginFlow is built inside Delay, so it uses the token and model given here but runs
        /// only when the async is started.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> handleLoginToken(Shared.TokenResult token, CoreTypes.CoreModel model, FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail) {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(_ => new LoginFlow(token, model, onSuccess, onFail).Invoke(null)));
        }
        /// <summary>
        /// guardedCmdOnError, runnerOnError, safeLoginOnError, sendCmdAfterOnError,
        /// afterDelayOnError and delayRequestOnError share this body: they log the exception, write
        /// its message to the console with no trailing newline, and succeed with the caller's
        /// defaultCmd.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> guardedCmdOnError(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> runnerOnError(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> retryLoginAfterDelay(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, Shared.LoginModel loginModel, Exception e) {
            // The wait is 5000 ms, and then the login is queued once more (RequeueLogin). This
            // method does not log the exception e.
            FSharpAsync<Unit> delay = FSharpAsync.Sleep(5000);
            FSharpFunc<Unit, FSharpAsync<CoreMsg>> relogin = new RequeueLogin(onSuccess, onFail, loginModel);
            // Bind starts relogin only after the sleep completes, so cancelling the surrounding
            // async during the wait stops the requeue.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(delay, relogin);
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> retryLoginOnError(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail , Shared.LoginModel loginModel, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            PrintfFormat<FSharpFunc<string, FSharpFunc<string,Unit>>,TextWriter,Unit,Unit,Tuple<string,string>> printError;
            FSharpFunc<string, FSharpFunc<string,Unit>> printErrorFunc;
            // The format has two %s holes, so the curried printer takes the message and then the
            // stack trace, and the line variant adds a newline after the stack trace.
            printError = new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<string,string>>("Try Error %s\n %s");
            printErrorFunc = PrintfModule.PrintFormatLineToTextWriter(Console.Out, printError);
            printErrorFunc.Invoke(e.Message).Invoke(e.StackTrace);

            // Delay keeps onFail from firing now; it runs only when the retried login finally
            // throws, and it runs again each time this async is started.
            var callback = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<CoreMsg>>.FromConverter(_ => {
                onFail.Invoke(null);
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(CoreMsg.NewAsyncUpdate(ResetLoadingAfterLoginError.Instance));
                }));

            // With 3 attempts and 3000 ms, failures of the first and second attempts print "2
            // left" and "1 left" and each wait 3000 ms. A third failure escapes retry and is
            // caught here without being logged. The handler runs callback, so onFail comes after
            // at most 6000 ms of waiting.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(
                CoreHelpers.retry("Login Ship to : "+Config.server, 3, 3000, ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new AttemptLogin(currentModel, onSuccess, onFail, loginModel))),
                FSharpFunc<Exception, FSharpAsync<CoreMsg>>.FromConverter(_ => callback));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> safeLoginOnError(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> sendCmdAfterOnError(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> afterDelayOnError(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        /// <summary>
        /// The caller chooses defaultCmd, so the message dispatched after a failure depends
        /// entirely on what the caller passes.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> delayRequestOnError(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
    }

    internal static class CoreHelpers {
        /// <summary>
        /// Runs work up to `attempts` times, waiting delayMs after each failure and printing it
        /// under label. The last attempt is not guarded, so its exception reaches the caller.
        /// </summary>
        internal static FSharpAsync<T> retry<T>(string label, int attempts, int delayMs, FSharpAsync<T> work) {
            // An attempts value of 1, 0 or below runs work once with no guard.
            if (attempts <= 1)
                return work;
            // Each caught failure calls retry with attempts - 1, so the guards nest attempts - 1
            // deep. The same work async is started again on each attempt, and starting it again
            // runs its body anew.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(work, FSharpFunc<Exception, FSharpAsync<T>>.FromConverter(e => {
                Console.Out.WriteLine($"{label}: attempt failed, {attempts - 1} left: {e.Message}");
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(FSharpAsync.Sleep(delayMs),
                    FSharpFunc<Unit, FSharpAsync<T>>.FromConverter(_ => retry(label, attempts - 1, delayMs, work)));
            }));
        }
    }
}
