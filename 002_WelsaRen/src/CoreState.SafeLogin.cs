/*
 * Builds a sign-in flow out of F# closure objects, each of which produces or runs an FSharpAsync
 * that yields a CoreMsg. LoginBody takes one of four paths based on the CoreModel and LoginModel:
 * report an existing token, wait 500 ms and requeue while another sign-in is pending, fail on
 * blank credentials, or run AttemptLogin inside a TryWith. The TryWith wrappers pair a computation
 * with a handler that always returns Some, so a thrown exception is turned into a message instead
 * of escaping. SafeLogin and RunWithTimeout wrap an existing login computation, the first with
 * recovery to a default message and the second with a time limit. onSuccess, onFail and loginModel
 * are passed unchanged from closure to closure, so every branch reports through the same
 * callbacks.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using static WelsaRen.CoreTypes;
using Extensions = Microsoft.FSharp.Core.ExtraTopLevelOperators;
namespace WelsaRen;
public static partial class CoreState {

	/// <summary>
	/// Runs as the continuation after the pending-login sleep. It ignores its unit argument and
	/// completes at once with an AsyncUpdate carrying a RetryLogin built from the same callbacks
	/// and credentials, so the retry is handed back as a message rather than run in place.
	/// </summary>
	[Serializable]
	internal sealed class RequeueLogin: FSharpFunc<Unit, FSharpAsync<CoreMsg>>
	{
	  /// <summary>
	  /// These are captured state forwarded untouched to RetryLogin. onSuccess receives the token
	  /// string, while onFail receives only unit.
	  /// </summary>
	  public FSharpFunc<string, Unit> onSuccess;
	  public FSharpFunc<Unit, Unit> onFail;
	  public LoginModel loginModel;
	  [DebuggerNonUserCode]
	  internal RequeueLogin(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, LoginModel loginModel)
	  {
	    this.onSuccess = onSuccess;
	    this.onFail = onFail;
	    this.loginModel = loginModel;
	  }

	  public override FSharpAsync<CoreMsg> Invoke(Unit _arg9)
	  {
	    CoreMsg value = CoreMsg.NewAsyncUpdate(new CoreState.RetryLogin(this.onSuccess, this.onFail, this.loginModel));
	    return AsyncPrimitives.MakeAsync<CoreMsg>(new CoreState.ReturnMsg(value));
	  }
	}

	/// <summary>
	/// Runs computation (a Sleep in LoginBody) and then passes its unit result to binder, whose
	/// async supplies the final CoreMsg. This has the effect of a do! followed by the binder's
	/// body.
	/// </summary>
	[Serializable]
	internal sealed class BindAfterDelay: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
	{
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public FSharpAsync<Unit> computation;
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public FSharpFunc<Unit, FSharpAsync<CoreMsg>> binder;
	  [DebuggerNonUserCode]
	  internal BindAfterDelay(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<CoreMsg>> binder)
	  {
	    this.computation = computation;
	    this.binder = binder;
	  }

	  public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
	  {
	    return AsyncPrimitives.Bind<CoreMsg, Unit>(ctxt, this.computation, this.binder);
	  }
	}

	/// <summary>
	/// Handles exceptions on the retry path by passing the captured callbacks and credentials, plus
	/// the exception, to retryLoginAfterDelay.
	/// </summary>
	[Serializable]
	internal sealed class RetryLoginErrorHandler: FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>>
	{
	  public FSharpFunc<string, Unit> onSuccess;
	  public FSharpFunc<Unit, Unit> onFail;
	  public LoginModel loginModel;
	  [DebuggerNonUserCode]
	  internal RetryLoginErrorHandler(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, LoginModel loginModel)
	  {
	    this.onSuccess = onSuccess;
	    this.onFail = onFail;
	    this.loginModel = loginModel;
	  }

	  public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception e)
	  {
	    // Always returns Some, so every exception from the retry is handled by retryLoginAfterDelay and none is
	    // passed on to the caller.
	    return FSharpOption<FSharpAsync<CoreMsg>>.Some(CoreState.retryLoginAfterDelay(this.onSuccess, this.onFail, this.loginModel, e));
	  }
	}

	/// <summary>
	/// Runs computation under TryWith. A normal result goes straight on to ctxt, and an exception
	/// is sent to RetryLoginErrorHandler.
	/// </summary>
	[Serializable]
	internal sealed class TryRetryLogin: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
	{
	  public FSharpFunc<string, Unit> onSuccess;
	  public FSharpFunc<Unit, Unit> onFail;
	  public LoginModel loginModel;
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public FSharpAsync<CoreMsg> computation;
	  [DebuggerNonUserCode]
	  internal TryRetryLogin(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, LoginModel loginModel, FSharpAsync<CoreMsg> computation)
	  {
	    this.onSuccess = onSuccess;
	    this.onFail = onFail;
	    this.loginModel = loginModel;
	    this.computation = computation;
	  }

	  public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
	  {
	    return AsyncPrimitives.TryWith<CoreMsg>(ctxt, this.computation, new CoreState.RetryLoginErrorHandler(this.onSuccess, this.onFail, this.loginModel));
	  }
	}

	/// <summary>
	/// Handles exceptions from the first attempt made by LoginBody. Unlike RetryLoginErrorHandler
	/// it calls retryLoginOnError, so a first failure and a failure during retry go to different
	/// functions.
	/// </summary>
	[Serializable]
	internal sealed class LoginErrorHandler: FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>>
	{
	  public FSharpFunc<string, Unit> onSuccess;
	  public FSharpFunc<Unit, Unit> onFail;
	  public LoginModel loginModel;
	  [DebuggerNonUserCode]
	  internal LoginErrorHandler(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, LoginModel loginModel)
	  {
	    this.onSuccess = onSuccess;
	    this.onFail = onFail;
	    this.loginModel = loginModel;
	  }

	  public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception e)
	  {
	    // Always returns Some, so every exception from the sign-in body is turned into a message
	    // by retryLoginOnError and none propagates.
	    return FSharpOption<FSharpAsync<CoreMsg>>.Some(CoreState.retryLoginOnError(this.onSuccess, this.onFail, this.loginModel, e));
	  }
	}
	/// <summary>
	/// Puts LoginErrorHandler around the delayed AttemptLogin computation that LoginBody builds in
	/// its last branch.
	/// </summary>
	[Serializable]
	internal sealed class TryLoginBody: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
	{
	  public FSharpFunc<string, Unit> onSuccess;
	  public FSharpFunc<Unit, Unit> onFail;
	  public LoginModel loginModel;
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public FSharpAsync<CoreMsg> computation;
	  [DebuggerNonUserCode]
	  internal TryLoginBody(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, LoginModel loginModel, FSharpAsync<CoreMsg> computation)
	  {
	    this.onSuccess = onSuccess;
	    this.onFail = onFail;
	    this.loginModel = loginModel;
	    this.computation = computation;
	  }

	  public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
	  {
	    return AsyncPrimitives.TryWith<CoreMsg>(ctxt, this.computation, new CoreState.LoginErrorHandler(this.onSuccess, this.onFail, this.loginModel));
	  }
	}

	/// <summary>
	/// Starts a sign-in request. The checks run in a fixed order: an existing token beats the
	/// pending flag, and both come before credential validation. So a caller who already holds a
	/// token succeeds even with blank credentials.
	/// </summary>
	[Serializable]
	internal sealed class LoginBody: FSharpFunc<Unit, FSharpAsync<CoreMsg>>
	{
	  public CoreTypes.CoreModel model;
	  public FSharpFunc<string, Unit> onSuccess;
	  public FSharpFunc<Unit, Unit> onFail;
	  public LoginModel loginModel;
	  [DebuggerNonUserCode]
	  internal LoginBody(CoreTypes.CoreModel model, FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, LoginModel loginModel)
	  {
	    this.model = model;
	    this.onSuccess = onSuccess;
	    this.onFail = onFail;
	    this.loginModel = loginModel;
	  }

	  public override FSharpAsync<CoreMsg> Invoke(Unit unitVar)
	  {
	    // Token is an F# option, and null means None, so this branch runs only when a token is
	    // held. AttemptLogin is not reached.
	    if (this.model.Token != null)
	    {
	      PrintfFormat<Unit, TextWriter, Unit, Unit, Unit> arg0 = new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Already logged in");
	      PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, arg0);
	      this.onSuccess.Invoke(this.model.Token.Value.Token);
	      CoreMsg value = CoreMsg.NewAsyncUpdate(CoreState.ClearLoginPending.Instance);
	      return AsyncPrimitives.MakeAsync<CoreMsg>(new CoreState.ReturnMsg(value));
	    }
	    else if (this.model.LoginPending)
	    {
	      // Another sign-in is in progress, so no second one is started. For example, a request
	      // that arrives mid-login waits half a second and then returns a RetryLogin message with
	      // the same callbacks, so the checks can be made again.
	      PrintfFormat<Unit, TextWriter, Unit, Unit, Unit> arg0 = new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Login process already happening, checking again after sleep");
	      PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, arg0);
	      // Sleep takes milliseconds, so 500 means half a second.
	      FSharpAsync<Unit> fsharpAsync = FSharpAsync.Sleep(500);
	      FSharpFunc<Unit, FSharpAsync<CoreMsg>> binder = new CoreState.RequeueLogin(this.onSuccess, this.onFail, this.loginModel);
	      return AsyncPrimitives.MakeAsync<CoreMsg>(new CoreState.BindAfterDelay(fsharpAsync, binder));
	    }
	    else if (string.IsNullOrWhiteSpace(this.loginModel.Username) || string.IsNullOrWhiteSpace(this.loginModel.Password))
	    {
	      // A username or password that is empty or only whitespace fails at once with no attempt
	      // made. Passing null here is how F# passes unit, and ClearLoginPending is returned just
	      // as on the token branch.
	      this.onFail.Invoke(null);
	      CoreMsg value = CoreMsg.NewAsyncUpdate(CoreState.ClearLoginPending.Instance);
	      return AsyncPrimitives.MakeAsync<CoreMsg>(new CoreState.ReturnMsg(value));
	    }
	    else
	    {
	      // The sign-in body is wrapped in Delay so that none of it runs until TryLoginBody starts it
	      // under TryWith. Errors it throws are then routed to LoginErrorHandler instead of
	      // escaping from this Invoke.
	      FSharpAsync<CoreMsg> asyncBody = Extensions.DefaultAsyncBuilder.Delay<CoreMsg>(new CoreState.AttemptLogin(this.model, this.onSuccess, this.onFail, this.loginModel));
	      return AsyncPrimitives.MakeAsync<CoreMsg>(new CoreState.TryLoginBody(this.onSuccess, this.onFail, this.loginModel, asyncBody));
	    }
	  }
	}
	/// <summary>
	/// Delay calls this thunk, which returns the stored loginAsync as it is. This lets SafeLogin
	/// hand the computation to TryWith as a Delay body.
	/// </summary>
	[Serializable]
	internal sealed class DelayLogin: FSharpFunc<Unit, FSharpAsync<CoreMsg>>
	{
	  public FSharpAsync<CoreMsg> loginAsync;
	  [DebuggerNonUserCode]
	  internal DelayLogin(FSharpAsync<CoreMsg> loginAsync)
	  {
	    this.loginAsync = loginAsync;
	  }

	  public override FSharpAsync<CoreMsg> Invoke(Unit unitVar)
	  {
	    return this.loginAsync;
	  }
	}
	/// <summary>
	/// Holds the fallback message that SafeLogin was given and pairs it with the caught exception
	/// for safeLoginOnError.
	/// </summary>
	[Serializable]
	internal sealed class DefaultCmdErrorHandler: FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>>
	{
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public CoreMsg defaultCmd;
	  [DebuggerNonUserCode]
	  internal DefaultCmdErrorHandler(CoreMsg defaultCmd)
	  {
	    this.defaultCmd = defaultCmd;
	  }

	  public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception e)
	  {
	    // Always returns Some, so any exception from the wrapped sign-in is handled by safeLoginOnError with
	    // the default message.
	    return FSharpOption<FSharpAsync<CoreMsg>>.Some(CoreState.safeLoginOnError(this.defaultCmd, e));
	  }
	}
	/// <summary>
	/// Does the TryWith step for SafeLogin. A successful result of computation is passed on
	/// unchanged, and an exception goes to DefaultCmdErrorHandler.
	/// </summary>
	[Serializable]
	internal sealed class TryWithDefaultCmd: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
	{
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public CoreMsg defaultCmd;
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public FSharpAsync<CoreMsg> computation;
	  [DebuggerNonUserCode]
	  internal TryWithDefaultCmd(CoreMsg defaultCmd, FSharpAsync<CoreMsg> computation)
	  {
	    this.defaultCmd = defaultCmd;
	    this.computation = computation;
	  }

	  public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
	  {
	    return AsyncPrimitives.TryWith<CoreMsg>(ctxt, this.computation, new CoreState.DefaultCmdErrorHandler(this.defaultCmd));
	  }
	}
	/// <summary>
	/// Wraps any login computation so that a failure in it is turned, via safeLoginOnError, into a
	/// CoreMsg built from defaultCmd and the exception. On success, the computation's own message
	/// comes through instead.
	/// </summary>
	[Serializable]
	internal sealed class SafeLogin: FSharpFunc<Unit, FSharpAsync<CoreMsg>>
	{
	  public FSharpAsync<CoreMsg> loginAsync;
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public CoreMsg defaultCmd;
	  [DebuggerNonUserCode]
	  internal SafeLogin(FSharpAsync<CoreMsg> loginAsync, CoreMsg defaultCmd)
	  {
	    this.loginAsync = loginAsync;
	    this.defaultCmd = defaultCmd;
	  }

	  public override FSharpAsync<CoreMsg> Invoke(Unit unitVar)
	  {
	    // Delay with DelayLogin means loginAsync is obtained only when TryWithDefaultCmd runs the
	    // body, so all of it sits inside the try.
	    FSharpAsync<CoreMsg> asyncBody = Extensions.DefaultAsyncBuilder.Delay<CoreMsg>(new CoreState.DelayLogin(this.loginAsync));
	    return AsyncPrimitives.MakeAsync<CoreMsg>(new CoreState.TryWithDefaultCmd(this.defaultCmd, asyncBody));
	  }
	}



	/// <summary>
	/// Runs runner as a child computation with a limit of 500000 ms, which is 500 seconds, and then
	/// waits for it through AwaitChild.
	/// </summary>
	[Serializable]
	internal sealed class RunWithTimeout: FSharpFunc<Unit, FSharpAsync<CoreMsg>>
	{
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public FSharpAsync<CoreMsg> runner;
	  [DebuggerNonUserCode]
	  internal RunWithTimeout(FSharpAsync<CoreMsg> runner)
	  {
	    this.runner = runner;
	  }

	  public override FSharpAsync<CoreMsg> Invoke(Unit unitVar)
	  {
	    // StartChild gives an async that yields a second async. Awaiting the second one gives
	    // runner's message, or raises TimeoutException if runner has not finished within the
	    // limit.
	    FSharpAsync<FSharpAsync<CoreMsg>> computation = FSharpAsync.StartChild<CoreMsg>(this.runner, FSharpOption<int>.Some(500000));
	    FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder = CoreState.AwaitChild.Instance;
	    return AsyncPrimitives.MakeAsync<CoreMsg>(new CoreState.BindChild(computation, binder));
	  }
	}
	/// <summary>
	/// Completes at once by calling ctxt.OnSuccess with defaultCmd, so the fallback arrives as a
	/// normal result rather than as an error.
	/// </summary>
	[Serializable]
	internal sealed class ReturnDefaultCmdOnTimeout: FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
	{
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public CoreMsg defaultCmd;
	  [DebuggerNonUserCode]
	  internal ReturnDefaultCmdOnTimeout(CoreMsg defaultCmd)
	  {
	    this.defaultCmd = defaultCmd;
	  }

	  public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
	  {
	    return ctxt.OnSuccess(this.defaultCmd);
	  }
	}

	[Serializable]
	internal sealed partial class TimeoutErrorHandler: FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>>
	{
	  /// <summary>
	  /// Holds the message returned in place of the child's result.
	  /// </summary>
	  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	  public CoreMsg defaultCmd;
	  [DebuggerNonUserCode]
	  internal TimeoutErrorHandler(CoreMsg defaultCmd)
	  {
	    this.defaultCmd = defaultCmd;
	  }

	  /// <summary>
	  /// The exception is never inspected, so every failure, not only a timeout, is replaced by
	  /// defaultCmd. For example, a TimeoutException after 500 seconds and any other exception
	  /// produce the same message.
	  /// </summary>
	  public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception e)
	  {
	    return FSharpOption<FSharpAsync<CoreMsg>>.Some(AsyncPrimitives.MakeAsync<CoreMsg>(new CoreState.ReturnDefaultCmdOnTimeout(this.defaultCmd)));
	  }
	}
}
