/*
 * Runs a login as a chain of F# async closures. AttemptLogin first checks the model's public key
 * string. If it is empty, it waits 500 ms and yields an AsyncUpdate whose RetryLogin clears
 * LoginPending and dispatches a new LoginAttempt with the same login model and callbacks.
 * Otherwise it awaits generateDevice, sends the login model and device to API.Login, and
 * HandleLoginResult either passes the token to handleLoginToken or calls onFail and yields an
 * update that clears LoginPending. CheckServer awaits API.Ticks, calls onFail and clears
 * LoginPending the same way, and each Bind class lets one async step feed the next closure.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace WelsaRen {
  public static partial class CoreState {
    internal sealed partial class DelayedLoginRetry : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> {
      /// <summary>
      /// Captures only the callbacks and login model, not a CoreModel. RetryLogin receives the
      /// model as its Invoke argument when the update is applied, instead of the one AttemptLogin
      /// inspected before the sleep.
      /// </summary>
      [DebuggerNonUserCode]
      internal DelayedLoginRetry(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, Shared.LoginModel loginModel) {
        this.onSuccess = onSuccess;
        this.onFail = onFail;
        this.loginModel = loginModel;
      }

      /// <summary>
      /// Runs after the 500 ms sleep and completes at once with an AsyncUpdate that carries a
      /// RetryLogin built from the same callbacks and login model.
      /// </summary>
      public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit _) {
        CoreTypes.CoreMsg msg = CoreTypes.CoreMsg.NewAsyncUpdate(new CoreState.RetryLogin(onSuccess, onFail, loginModel));
        return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.ReturnMsg(msg));
      }
    }

    /// <summary>
    /// Continuation for the empty-key branch of AttemptLogin: it runs the 500 ms sleep, then hands
    /// its Unit result to DelayedLoginRetry inside the same activation context.
    /// </summary>
    [Serializable]
    internal sealed class DelayedLoginRetryBind : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
      /// <summary>
      /// The async step that runs first; here it is always the Sleep(500) created by AttemptLogin.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<Unit> computation;

      /// <summary>
      /// Runs after computation succeeds and produces the async that supplies the final CoreMsg.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder;

      [DebuggerNonUserCode]
      internal DelayedLoginRetryBind(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder) {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
        return AsyncPrimitives.Bind<CoreTypes.CoreMsg, Unit>(ctxt, computation, binder);
      }
    }

    /// <summary>
    /// Update function for the failed-login case. It holds no state, so the one static Instance is
    /// reused for every error.
    /// </summary>
    [Serializable]
    internal sealed class ResetLoadingAfterLoginError : FSharpFunc<CoreTypes.CoreModel, Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>> {
      internal static readonly CoreState.ResetLoadingAfterLoginError Instance = new CoreState.ResetLoadingAfterLoginError();

      [DebuggerNonUserCode]
      internal ResetLoadingAfterLoginError() {
      }

      public override Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> Invoke(CoreTypes.CoreModel model) {
        // CoreModel is built positionally. Every field is copied except LoginPending,
        // which is set to false, and no commands are returned. Adding or
        // reordering a CoreModel field means updating this argument list.
        return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(new CoreTypes.CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, false, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
      }
    }

    /// <summary>
    /// An async body that does no work. It completes at once by passing the stored message to
    /// ctxt.OnSuccess, so no await or thread switch happens after the error is seen.
    /// </summary>
    [Serializable]
    internal sealed class LoginErrorResult : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public CoreTypes.CoreMsg value;

      [DebuggerNonUserCode]
      internal LoginErrorResult(CoreTypes.CoreMsg value) {
        this.value = value;
      }

      public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
        return ctxt.OnSuccess(value);
      }
    }

    /// <summary>
    /// Binder for the API.Login result. The model and callbacks travel with it so that the success
    /// path can hand them to handleLoginToken.
    /// </summary>
    [Serializable]
    internal sealed class HandleLoginResult : FSharpFunc<FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>, FSharpAsync<CoreTypes.CoreMsg>> {
      public CoreTypes.CoreModel model;

      public FSharpFunc<string, Unit> onSuccess;

      public FSharpFunc<Unit, Unit> onFail;

      [DebuggerNonUserCode]
      internal HandleLoginResult(CoreTypes.CoreModel model, FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail) {
        this.model = model;
        this.onSuccess = onSuccess;
        this.onFail = onFail;
      }

      /// <summary>
      /// On Ok, the whole continuation comes from handleLoginToken. On Error, the list of
      /// LoginError values is never read. For example, Error [e1; e2] and Error [] both give one
      /// onFail call followed by the LoginPending reset.
      /// </summary>
      public override FSharpAsync<CoreTypes.CoreMsg> Invoke(FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>> result) {
        if (!result.IsError) {
          return CoreState.handleLoginToken(result.ResultValue, model, onSuccess, onFail);
        }
        // Unit is passed as null. onFail runs synchronously here, before the returned async
        // delivers its message.
        onFail.Invoke(null);
        CoreTypes.CoreMsg msg = CoreTypes.CoreMsg.NewAsyncUpdate(CoreState.ResetLoadingAfterLoginError.Instance);
        return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.LoginErrorResult(msg));
      }
    }

    /// <summary>
    /// Links the API.Login call to HandleLoginResult, so the login request finishes before its
    /// result is examined.
    /// </summary>
    [Serializable]
    internal sealed class LoginResultBind : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>> computation;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>, FSharpAsync<CoreTypes.CoreMsg>> binder;

      [DebuggerNonUserCode]
      internal LoginResultBind(FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>> computation, FSharpFunc<FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>, FSharpAsync<CoreTypes.CoreMsg>> binder) {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
        return AsyncPrimitives.Bind<CoreTypes.CoreMsg, FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>>(ctxt, computation, binder);
      }
    }

    /// <summary>
    /// Second step of the normal path: it receives the device produced by generateDevice, starts
    /// the login request and attaches the result handler.
    /// </summary>
    [Serializable]
    internal sealed class LoginWithDevice : FSharpFunc<Shared.DeviceRegistration, FSharpAsync<CoreTypes.CoreMsg>> {
      public CoreTypes.CoreModel model;

      public FSharpFunc<string, Unit> onSuccess;

      public FSharpFunc<Unit, Unit> onFail;

      public Shared.LoginModel loginModel;

      [DebuggerNonUserCode]
      internal LoginWithDevice(CoreTypes.CoreModel model, FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, Shared.LoginModel loginModel) {
        this.model = model;
        this.onSuccess = onSuccess;
        this.onFail = onFail;
        this.loginModel = loginModel;
      }

      public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Shared.DeviceRegistration device) {
        // The login request pairs the unchanged login model with the freshly generated device. It
        // is built here but only starts when the returned async runs.
        FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>> login = CoreTypes.API.Login.Invoke(new Tuple<Shared.LoginModel, Shared.DeviceRegistration>(loginModel, device));
        FSharpFunc<FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>, FSharpAsync<CoreTypes.CoreMsg>> handler = new CoreState.HandleLoginResult(model, onSuccess, onFail);
        // The login async and its handler are wrapped, not run; the caller decides when the whole
        // chain starts.
        return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.LoginResultBind(login, handler));
      }
    }

    [Serializable]
    internal sealed class DeviceRegistrationBind : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<Shared.DeviceRegistration> computation;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Shared.DeviceRegistration, FSharpAsync<CoreTypes.CoreMsg>> binder;

      [DebuggerNonUserCode]
      internal DeviceRegistrationBind(FSharpAsync<Shared.DeviceRegistration> computation, FSharpFunc<Shared.DeviceRegistration, FSharpAsync<CoreTypes.CoreMsg>> binder) {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
        return AsyncPrimitives.Bind<CoreTypes.CoreMsg, Shared.DeviceRegistration>(ctxt, computation, binder);
      }
    }

    /// <summary>
    /// Entry point of the flow; every later closure is constructed from the four values it stores.
    /// </summary>
    [Serializable]
    internal sealed class AttemptLogin : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> {
      public CoreTypes.CoreModel model;

      public FSharpFunc<string, Unit> onSuccess;

      public FSharpFunc<Unit, Unit> onFail;

      public Shared.LoginModel loginModel;

      [DebuggerNonUserCode]
      internal AttemptLogin(CoreTypes.CoreModel model, FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, Shared.LoginModel loginModel) {
        this.model = model;
        this.onSuccess = onSuccess;
        this.onFail = onFail;
        this.loginModel = loginModel;
      }

      public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar) {
        // A null or empty PublicStr takes the retry path without calling the API. For example, if
        // the key pair is still unset, the result is a 500 ms wait and then a RetryLogin update
        // instead of a login request.
        if (string.IsNullOrEmpty(model.KeyPair.PublicStr)) {
          FSharpAsync<Unit> computation = FSharpAsync.Sleep(500);
          FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder = new CoreState.DelayedLoginRetry(onSuccess, onFail, loginModel);
          return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.DelayedLoginRetryBind(computation, binder));
        }
        // Device generation reads from the same model snapshot that passed the key check above.
        FSharpAsync<Shared.DeviceRegistration> device = CoreState.generateDevice(model);
        FSharpFunc<Shared.DeviceRegistration, FSharpAsync<CoreTypes.CoreMsg>> login = new CoreState.LoginWithDevice(model, onSuccess, onFail, loginModel);
        // Order on this path: generateDevice, then LoginWithDevice, then API.Login, then
        // HandleLoginResult. Each step starts only after the previous one succeeds.
        return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.DeviceRegistrationBind(device, login));
      }
    }

    /// <summary>
    /// Forwards a string to the wrapped callback unchanged and returns its Unit result.
    /// </summary>
    [Serializable]
    internal sealed class StringCallback : FSharpFunc<string, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, Unit> callback;

      [DebuggerNonUserCode]
      internal StringCallback(FSharpFunc<string, Unit> callback) {
        this.callback = callback;
      }

      public override Unit Invoke(string value) {
        return callback.Invoke(value);
      }
    }

    /// <summary>
    /// Wraps a curried two-string callback. Applying the first string yields the partly applied
    /// inner function, wrapped in StringCallback. For example, applying "a" and then "b" calls
    /// callback with "a" and then the resulting function with "b".
    /// </summary>
    [Serializable]
    internal sealed class CurriedStringCallback : FSharpFunc<string, FSharpFunc<string, Unit>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, Unit>> callback;

      [DebuggerNonUserCode]
      internal CurriedStringCallback(FSharpFunc<string, FSharpFunc<string, Unit>> callback) {
        this.callback = callback;
      }

      public override FSharpFunc<string, Unit> Invoke(string value) {
        FSharpFunc<string, Unit> applied = callback.Invoke(value);
        return new CoreState.StringCallback(applied);
      }
    }

    [Serializable]
    internal sealed class ResetLoadingAfterServerCheck : FSharpFunc<CoreTypes.CoreModel, Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>> {
      internal static readonly CoreState.ResetLoadingAfterServerCheck Instance = new CoreState.ResetLoadingAfterServerCheck();

      [DebuggerNonUserCode]
      internal ResetLoadingAfterServerCheck() {
      }

      public override Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> Invoke(CoreTypes.CoreModel model) {
        // Same positional copy as ResetLoadingAfterLoginError: only LoginPending
        // becomes false, with no commands. Keep both in step with CoreModel.
        return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(new CoreTypes.CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, false, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
      }
    }

    /// <summary>
    /// Completes at once with the stored message, in the same way as LoginErrorResult does for the
    /// login-error branch.
    /// </summary>
    [Serializable]
    internal sealed class ServerCheckResult : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public CoreTypes.CoreMsg value;

      [DebuggerNonUserCode]
      internal ServerCheckResult(CoreTypes.CoreMsg value) {
        this.value = value;
      }

      public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
        return ctxt.OnSuccess(value);
      }
    }

    /// <summary>
    /// Continuation of CheckServer. It takes no arguments, so the server's reply cannot affect what
    /// it does.
    /// </summary>
    [Serializable]
    internal sealed class ServerCheckCompleted : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> {
      public FSharpFunc<Unit, Unit> onFail;

      [DebuggerNonUserCode]
      internal ServerCheckCompleted(FSharpFunc<Unit, Unit> onFail) {
        this.onFail = onFail;
      }

      /// <summary>
      /// Reached only once the Ticks call has completed; onFail runs before the reset message is
      /// delivered.
      /// </summary>
      public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit _) {
        onFail.Invoke(null);
        CoreTypes.CoreMsg msg = CoreTypes.CoreMsg.NewAsyncUpdate(CoreState.ResetLoadingAfterServerCheck.Instance);
        return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.ServerCheckResult(msg));
      }
    }

    /// <summary>
    /// Runs the ignored Ticks call and then ServerCheckCompleted within one activation context.
    /// </summary>
    [Serializable]
    internal sealed class ServerCheckBind : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<Unit> computation;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder;

      [DebuggerNonUserCode]
      internal ServerCheckBind(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder) {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
        return AsyncPrimitives.Bind<CoreTypes.CoreMsg, Unit>(ctxt, computation, binder);
      }
    }

    [Serializable]
    internal sealed class CheckServer : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> {
      public FSharpFunc<Unit, Unit> onFail;

      [DebuggerNonUserCode]
      internal CheckServer(FSharpFunc<Unit, Unit> onFail) {
        this.onFail = onFail;
      }

      /// <summary>
      /// Writes a fixed line to standard output each time the check starts.
      /// </summary>
      public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar) {
        Console.Out.WriteLine("Check server");
        // The long returned by Ticks is dropped through Ignore; only the fact that the call
        // finished decides whether the continuation runs.
        FSharpAsync<Unit> computation = FSharpAsync.Ignore<long>(CoreTypes.API.Ticks.Invoke(null));
        FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder = new CoreState.ServerCheckCompleted(onFail);
        return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.ServerCheckBind(computation, binder));
      }
    }

    /// <summary>
    /// Update built by DelayedLoginRetry. It keeps the callbacks and login model so the next
    /// attempt uses the same inputs as the one that had to wait.
    /// </summary>
    [Serializable]
    internal sealed class RetryLogin : FSharpFunc<CoreTypes.CoreModel, Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>> {
      public FSharpFunc<string, Unit> onSuccess;

      public FSharpFunc<Unit, Unit> onFail;

      public Shared.LoginModel loginModel;

      [DebuggerNonUserCode]
      internal RetryLogin(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, Shared.LoginModel loginModel) {
        this.onSuccess = onSuccess;
        this.onFail = onFail;
        this.loginModel = loginModel;
      }

      public override Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> Invoke(CoreTypes.CoreModel model) {
        // The model is copied positionally with LoginPending set to false, so keep this list in
        // step with CoreModel. The returned command dispatches LoginAttempt immediately; its
        // arguments go in the order loginModel, onFail, onSuccess, not the constructor's
        // onSuccess-first order.
        return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(new CoreTypes.CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, false, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), Elmish.Cmd.OfFunc.result<CoreTypes.CoreMsg>(CoreTypes.CoreMsg.NewLoginAttempt(loginModel, onFail, onSuccess)));
      }
    }
  }
}
