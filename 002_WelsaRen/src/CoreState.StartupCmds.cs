/*
 * Builds the F# async computations, as function objects, that yield CoreMsg values during startup:
 * deriving the ed25519 public key before the connection step goes on, checking the server's API
 * version against the client's, producing HandlePings after a delay, and wrapping commands or
 * child runs so that failures become messages. Each Invoke that returns FSharpAsync wraps a small
 * activation object in AsyncPrimitives.MakeAsync. When the async is run, that object passes its
 * continuation context to AsyncPrimitives.Bind or TryWith. In the Bind pairs, the first
 * computation runs and its result goes to the binder, whose async gives the final CoreMsg.
 * SetDispatch writes the shared static CoreState.dispatch, and the two wait functions return a
 * fixed 1000 for any input.
 */
using System;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace WelsaRen {
	public static partial class CoreState {
		/// <summary>
		/// Activation for the key step: Bind runs computation and feeds the resulting byte array to
		/// binder, and the binder's CoreMsg completes the context passed to Invoke.
		/// </summary>
		[Serializable]
		internal sealed class PublicKeyBind : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
			public FSharpAsync<byte[]> computation;
			public FSharpFunc<byte[], FSharpAsync<CoreTypes.CoreMsg>> binder;
			internal PublicKeyBind(FSharpAsync<byte[]> computation, FSharpFunc<byte[], FSharpAsync<CoreTypes.CoreMsg>> binder) {
				this.computation = computation;
				this.binder = binder;
			}
			public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
				return AsyncPrimitives.Bind<CoreTypes.CoreMsg, byte[]>(ctxt, computation, binder);
			}
		}

		// Derives the public key from the private key, then continues the connection.
		[Serializable]
		internal sealed class ConnectToServerBody : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> {
			/// <summary>
			/// Both values are captured when the body is created; dependencies is handed on to
			/// PublicKeyReceived, and privateKey is only given to GetPublicKey.
			/// </summary>
			public CoreTypes.Dependencies dependencies;
			public byte[] privateKey;
			internal ConnectToServerBody(CoreTypes.Dependencies dependencies, byte[] privateKey) {
				this.dependencies = dependencies;
				this.privateKey = privateKey;
			}
			public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar) {
				// The public key is derived asynchronously, and PublicKeyReceived receives it only after that
				// finishes, so the connection step never sees a missing key.
				FSharpAsync<byte[]> publicKey = DependenciesImplementation.ed25519.GetPublicKey(privateKey);
				FSharpFunc<byte[], FSharpAsync<CoreTypes.CoreMsg>> next = new CoreState.PublicKeyReceived(dependencies);
				return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new PublicKeyBind(publicKey, next));
			}
		}

		/// <summary>
		/// Replaces the static CoreState.dispatch with the given function, so a later call
		/// overwrites the earlier one for all code that reads that field.
		/// </summary>
		[Serializable]
		internal sealed class SetDispatch : FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit> {
			internal SetDispatch() {
			}
			public override Unit Invoke(FSharpFunc<CoreTypes.CoreMsg, Unit> d) {
				CoreState.dispatch = d;
				// Returning null gives the Unit result, since F# represents unit as null.
				return null;
			}
			internal static readonly SetDispatch Instance = new SetDispatch();
		}

		[Serializable]
		internal sealed class ApiVersionRetryWait : FSharpFunc<int, int> {
			internal ApiVersionRetryWait() {
			}
			public override int Invoke(int _arg2) {
				// The argument is ignored, so Invoke(0) and Invoke(7) both give 1000; the wait
				// does not grow from one call to the next.
				return 1000;
			}
			internal static readonly ApiVersionRetryWait Instance = new ApiVersionRetryWait();
		}

		/// <summary>
		/// Completes the async at once with the stored message by calling the context's success
		/// continuation, with no further asynchronous step.
		/// </summary>
		[Serializable]
		internal sealed class ReturnApiVersionResult : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
			public CoreTypes.CoreMsg value;
			internal ReturnApiVersionResult(CoreTypes.CoreMsg value) {
				this.value = value;
			}
			public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
				return ctxt.OnSuccess(value);
			}
		}

		// Compares the client's API version with the one reported by the server.
		[Serializable]
		internal sealed class CheckApiVersion : FSharpFunc<string, FSharpAsync<CoreTypes.CoreMsg>> {
			internal CheckApiVersion() {
			}
			public override FSharpAsync<CoreTypes.CoreMsg> Invoke(string serverApiVersion) {
				// The client version is the fixed literal "0.8.4124", passed first, with the
				// server's string second; the Boolean result is wrapped as ApiVersionIsCompatible,
				// so both outcomes reach the caller as a message.
				CoreTypes.CoreMsg result = CoreTypes.CoreMsg.NewApiVersionIsCompatible(Shared.ApiVersionModule.isVersionCompatible("0.8.4124", serverApiVersion));
				return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnApiVersionResult(result));
			}
			internal static readonly CheckApiVersion Instance = new CheckApiVersion();
		}

		/// <summary>
		/// Activation for the version check: Bind runs the server query and passes the string it
		/// returns to CheckApiVersion.
		/// </summary>
		[Serializable]
		internal sealed class ApiVersionBind : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
			public FSharpAsync<string> computation;
			public FSharpFunc<string, FSharpAsync<CoreTypes.CoreMsg>> binder;
			internal ApiVersionBind(FSharpAsync<string> computation, FSharpFunc<string, FSharpAsync<CoreTypes.CoreMsg>> binder) {
				this.computation = computation;
				this.binder = binder;
			}
			public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
				return AsyncPrimitives.Bind<CoreTypes.CoreMsg, string>(ctxt, computation, binder);
			}
		}

		[Serializable]
		internal sealed class QueryApiVersion : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> {
			internal QueryApiVersion() {
			}
			public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar) {
				// The API function is invoked with null as its unit argument to obtain the query
				// async, which the bind below then runs.
				FSharpAsync<string> serverApiVersion = CoreTypes.API.ApiVersion.Invoke(null);
				FSharpFunc<string, FSharpAsync<CoreTypes.CoreMsg>> check = CheckApiVersion.Instance;
				return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ApiVersionBind(serverApiVersion, check));
			}
			internal static readonly QueryApiVersion Instance = new QueryApiVersion();
		}

		[Serializable]
		internal sealed class ConnectRetryWait : FSharpFunc<int, int> {
			internal ConnectRetryWait() {
			}
			/// <summary>
			/// The argument is ignored; the server connection always waits 1000 milliseconds.
			/// </summary>
			public override int Invoke(int _arg3) {
				return 1000;
			}
			internal static readonly ConnectRetryWait Instance = new ConnectRetryWait();
		}

		/// <summary>
		/// Ends the ping chain by handing HandlePings to the success continuation.
		/// </summary>
		[Serializable]
		internal sealed class ReturnHandlePings : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
			public CoreTypes.CoreMsg value;
			internal ReturnHandlePings(CoreTypes.CoreMsg value) {
				this.value = value;
			}
			public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
				return ctxt.OnSuccess(value);
			}
		}

		/// <summary>
		/// Binder run after the sleep: it ignores the unit result and yields HandlePings.
		/// </summary>
		[Serializable]
		internal sealed class AfterPingDelay : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> {
			internal AfterPingDelay() {
			}
			public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit _arg7) {
				CoreTypes.CoreMsg msg = CoreTypes.CoreMsg.HandlePings;
				return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnHandlePings(msg));
			}
			internal static readonly AfterPingDelay Instance = new AfterPingDelay();
		}

		/// <summary>
		/// Activation that runs the sleep and only then calls AfterPingDelay, so the message
		/// appears after the delay has elapsed.
		/// </summary>
		[Serializable]
		internal sealed class PingDelayBind : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
			public FSharpAsync<Unit> computation;
			public FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder;
			internal PingDelayBind(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder) {
				this.computation = computation;
				this.binder = binder;
			}
			public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
				return AsyncPrimitives.Bind<CoreTypes.CoreMsg, Unit>(ctxt, computation, binder);
			}
		}

		// Waits five seconds, then asks for the pings to be handled.
		[Serializable]
		internal sealed class DelayedPing : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> {
			internal DelayedPing() {
			}
			public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar) {
				// Sleep only describes the wait; the 5000 ms pause starts each time the returned
				// async runs, not when this Invoke is called.
				FSharpAsync<Unit> delay = FSharpAsync.Sleep(5000);
				FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> next = AfterPingDelay.Instance;
				return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new PingDelayBind(delay, next));
			}
			internal static readonly DelayedPing Instance = new DelayedPing();
		}


		/// <summary>
		/// Completes an async with the stored default message through the success continuation.
		/// </summary>
		[Serializable]
		internal sealed class ReturnDefaultCmd : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
			public CoreTypes.CoreMsg defaultCmd;
			internal ReturnDefaultCmd(CoreTypes.CoreMsg defaultCmd) {
				this.defaultCmd = defaultCmd;
			}
			public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
				return ctxt.OnSuccess(defaultCmd);
			}
		}

		[Serializable]
		internal sealed class CmdFailureHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>> {
			public CoreTypes.CoreMsg defaultCmd;
			internal CmdFailureHandler(CoreTypes.CoreMsg defaultCmd) {
				this.defaultCmd = defaultCmd;
			}
			public override FSharpOption<FSharpAsync<CoreTypes.CoreMsg>> Invoke(Exception e) {
				// Any exception from the command is caught and handed to cmdWithDefaultOnError together with the
				// default message, so a failing command still produces a message instead of ending
				// the async flow with an error.
				return FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>.Some(CoreState.cmdWithDefaultOnError(defaultCmd, e));
			}
		}

		/// <summary>
		/// Activation for the command wrapper: TryWith runs computation with the context, and any
		/// exception from it goes to a new CmdFailureHandler built from defaultCmd, whose async
		/// then supplies the result.
		/// </summary>
		[Serializable]
		internal sealed class CmdTryWith : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
			public CoreTypes.CoreMsg defaultCmd;
			public FSharpAsync<CoreTypes.CoreMsg> computation;
			internal CmdTryWith(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> computation) {
				this.defaultCmd = defaultCmd;
				this.computation = computation;
			}
			public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
				return AsyncPrimitives.TryWith<CoreTypes.CoreMsg>(ctxt, computation, new CmdFailureHandler(defaultCmd));
			}
		}

		// Runs a command and falls back to the default command when it fails.
		[Serializable]
		internal sealed class CmdWithDefault : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> {
			/// <summary>
			/// defaultCmd is the fallback message given to the failure path; aCmd is the command
			/// whose result is normally returned.
			/// </summary>
			public CoreTypes.CoreMsg defaultCmd;
			public FSharpAsync<CoreTypes.CoreMsg> aCmd;
			internal CmdWithDefault(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> aCmd) {
				this.defaultCmd = defaultCmd;
				this.aCmd = aCmd;
			}
			public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar) {
				// Delay makes DelayedCmd run only when this async starts, inside CmdTryWith, so
				// exceptions raised while starting the command are caught just like failures
				// during it; on success the command's own CoreMsg passes through unchanged.
				FSharpAsync<CoreTypes.CoreMsg> delayed = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new DelayedCmd(aCmd));
				return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CmdTryWith(defaultCmd, delayed));
			}
		}


		/// <summary>
		/// Binder for the started child: the value it receives is already the async that awaits the
		/// child's result, so returning it unchanged makes the outer async finish with the child's
		/// CoreMsg.
		/// </summary>
		[Serializable]
		internal sealed class AwaitChild : FSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>> {
			internal AwaitChild() {
			}
			public override FSharpAsync<CoreTypes.CoreMsg> Invoke(FSharpAsync<CoreTypes.CoreMsg> child) {
				return child;
			}
			internal static readonly AwaitChild Instance = new AwaitChild();
		}

		/// <summary>
		/// Activation that runs StartChild, which begins the runner, and then passes the awaiting
		/// async to AwaitChild.
		/// </summary>
		[Serializable]
		internal sealed class StartChildBind : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
			public FSharpAsync<FSharpAsync<CoreTypes.CoreMsg>> computation;
			public FSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>> binder;
			internal StartChildBind(FSharpAsync<FSharpAsync<CoreTypes.CoreMsg>> computation, FSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>> binder) {
				this.computation = computation;
				this.binder = binder;
			}
			public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
				return AsyncPrimitives.Bind<CoreTypes.CoreMsg, FSharpAsync<CoreTypes.CoreMsg>>(ctxt, computation, binder);
			}
		}

		// Starts the runner as a child computation without a timeout.
		[Serializable]
		internal sealed class RunAsChild : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> {
			public FSharpAsync<CoreTypes.CoreMsg> runner;
			internal RunAsChild(FSharpAsync<CoreTypes.CoreMsg> runner) {
				this.runner = runner;
			}
			public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar) {
				// A timeout of -1 makes the awaiting async wait for as long as the runner takes;
				// the child starts when this async runs and shares the parent's cancellation.
				FSharpAsync<FSharpAsync<CoreTypes.CoreMsg>> startChild = FSharpAsync.StartChild<CoreTypes.CoreMsg>(runner, FSharpOption<int>.Some(-1));
				FSharpFunc<FSharpAsync<CoreTypes.CoreMsg>, FSharpAsync<CoreTypes.CoreMsg>> awaitChild = AwaitChild.Instance;
				return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new StartChildBind(startChild, awaitChild));
			}
		}

		/// <summary>
		/// Same success-only completion as ReturnDefaultCmd, holding the default message in its own
		/// field.
		/// </summary>
		[Serializable]
		internal sealed class ReturnChildDefaultCmd : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
			public CoreTypes.CoreMsg defaultCmd;
			internal ReturnChildDefaultCmd(CoreTypes.CoreMsg defaultCmd) {
				this.defaultCmd = defaultCmd;
			}
			public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
				return ctxt.OnSuccess(defaultCmd);
			}
		}

		[Serializable]
		internal sealed class ChildFailureHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>> {
			public CoreTypes.CoreMsg defaultCmd;
			internal ChildFailureHandler(CoreTypes.CoreMsg defaultCmd) {
				this.defaultCmd = defaultCmd;
			}
			public override FSharpOption<FSharpAsync<CoreTypes.CoreMsg>> Invoke(Exception e) {
				// Same fallback as the command wrapper but through childCmdOnError: an exception in the child
				// becomes a message built from the default message and the exception.
				return FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>.Some(CoreState.childCmdOnError(defaultCmd, e));
			}
		}

		/// <summary>
		/// Activation for the child wrapper: TryWith runs the child computation and routes any
		/// exception to a ChildFailureHandler carrying defaultCmd, whose async then supplies the
		/// result.
		/// </summary>
		[Serializable]
		internal sealed class ChildTryWith : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn> {
			public CoreTypes.CoreMsg defaultCmd;
			public FSharpAsync<CoreTypes.CoreMsg> computation;
			internal ChildTryWith(CoreTypes.CoreMsg defaultCmd, FSharpAsync<CoreTypes.CoreMsg> computation) {
				this.defaultCmd = defaultCmd;
				this.computation = computation;
			}
			public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt) {
				return AsyncPrimitives.TryWith<CoreTypes.CoreMsg>(ctxt, computation, new ChildFailureHandler(defaultCmd));
			}
		}
	}
}
