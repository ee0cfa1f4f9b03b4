/*
 * Turns a request to join a local group into model updates, and wraps core commands with error and
 * timeout handling, all as F# closure classes. JoinLocalGroupCmd is the command: given the
 * dispatch function, it starts JoinLocalGroupBody in the background. That body shows a toast when
 * the group is not yet in the captured model, then dispatches an AsyncUpdate message carrying
 * AddEncryptedGroup. When the update loop applies that message, the model is copied with the group
 * added and no further commands are issued. NoOpUpdate and DefaultCmdBody yield a message that
 * leaves the model as it is; StartTimedChild runs a computation as a child with a 10000
 * millisecond timeout; TryCoreCmd and TryTimedCmd send any exception to coreCmdOnError or
 * timedCmdOnError along with a default message.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;
using static WelsaRen.CoreTypes;

namespace WelsaRen
{
    public static partial class CoreState
    {
        #region Generated closures

        internal sealed partial class AddEncryptedGroup : FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>>
        {
            /// <summary>
            /// Rebuilds the model field by field, passing every value through unchanged except
            /// EncryptedGroups, which gets encryptedGroup added. The empty list means the update
            /// triggers no further commands. The CoreModel constructor takes all fields in order,
            /// so a field added to CoreModel must be passed here too.
            /// </summary>
            public override Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> Invoke(CoreModel model)
            {
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(
                  new CoreModel(
                    model.KeyPair,
                    model.Peers,
                    model.Callbacks,
                    model.ConnectionState,
                    model.Hub,
                    model.Dependencies,
                    model.Name,
                    model.EncryptedGroups.Add(encryptedGroup),
                    model.Token,
                    model.MappedPaths,
                    model.MappedPathIds,
                    model.Devices,
                    model.Fs,
                    model.LoginPending,
                    model.ApiVersionIsCompatible,
                    model.PendingPeerMessages,
                    model.SentId
                  ),
                  FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty
                );
            }
        }

        /// <summary>
        /// Delayed body that hands the group to the update loop instead of changing the model
        /// directly, so the model only changes when the dispatched message is processed.
        /// </summary>
        [System.Serializable]
        internal sealed class DispatchAddGroup : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public string encryptedGroup;
            public FSharpFunc<CoreMsg, Unit> dispatch;

            internal DispatchAddGroup(string encryptedGroup, FSharpFunc<CoreMsg, Unit> dispatch)
            {
                this.encryptedGroup = encryptedGroup;
                this.dispatch = dispatch;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // The message carries a function from model to new model, so AddEncryptedGroup is
                // applied to whatever model the loop holds at that moment, not to the snapshot
                // JoinLocalGroupBody checked.
                this.dispatch.Invoke(
                  CoreMsg.NewAsyncUpdate(new CoreState.AddEncryptedGroup(this.encryptedGroup))
                );
                // Zero completes at once with unit, so this async finishes as soon as the message
                // has been dispatched.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        /// <summary>
        /// Ignores its unit argument and returns the stored computation, serving as the
        /// continuation half of a bind.
        /// </summary>
        [System.Serializable]
        internal sealed class ReturnComputation : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<Unit> computation2;

            internal ReturnComputation(FSharpAsync<Unit> computation2)
            {
                this.computation2 = computation2;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar0)
            {
                return this.computation2;
            }
        }

        /// <summary>
        /// Runs computation1 and, when it succeeds, calls part2 to get the next computation and run
        /// it. JoinLocalGroupBody uses this to put the toast step before the dispatch.
        /// </summary>
        [System.Serializable]
        internal sealed class BindShowToast : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<Unit> computation1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Unit, FSharpAsync<Unit>> part2;

            internal BindShowToast(FSharpAsync<Unit> computation1, FSharpFunc<Unit, FSharpAsync<Unit>> part2)
            {
                this.computation1 = computation1;
                this.part2 = part2;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, this.computation1, this.part2);
            }
        }

        /// <summary>
        /// Holds the model captured when the command was created, together with the group string
        /// and the dispatch function.
        /// </summary>
        [System.Serializable]
        internal sealed class JoinLocalGroupBody : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public CoreModel model;
            public string encryptedGroup;
            public FSharpFunc<CoreMsg, Unit> dispatch;

            internal JoinLocalGroupBody(CoreModel model, string encryptedGroup, FSharpFunc<CoreMsg, Unit> dispatch)
            {
                this.model = model;
                this.encryptedGroup = encryptedGroup;
                this.dispatch = dispatch;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                FSharpAsync<Unit> showToast;
                // The check uses the captured model, so a group added after this command was
                // created still counts as new here.
                if (model.EncryptedGroups.Contains(encryptedGroup))
                {
                    showToast = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                else
                {
                    // For a group string "abc" the title becomes "Join local group: abc". Each
                    // notification gets a fresh Guid, the Complete status, no dismiss type, no
                    // second option value and 100 as its last argument.
                    var notification = new CoreTypes.Notification(
                      Guid.NewGuid(),
                      CoreTypes.NotificationType.NewLocalGroupReceived(encryptedGroup),
                      CoreTypes.NotificationStatus.Complete,
                      PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Join local group: %s")).Invoke(encryptedGroup),
                      "A device on your local network wants you to join their group",
                      Array.Empty<string>(),
                      FSharpOption<CoreTypes.DismissType>.None,
                      FSharpOption<double>.None,
                      100d
                    );
                    // The toast is shown synchronously inside Invoke, so both branches leave
                    // showToast as an empty async that only keeps the bind shape.
                    model.Dependencies.Notifications.showToast.Invoke(notification);

                    showToast = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }

                // The dispatch is built outside the if, so the AddEncryptedGroup message is sent
                // whether or not the group was already known and the toast skipped.
                FSharpAsync<Unit> computation1B = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new CoreState.DispatchAddGroup(encryptedGroup, dispatch));

                FSharpFunc<Unit, FSharpAsync<Unit>> part2 = new CoreState.ReturnComputation(computation1B);

                // The result runs showToast first, then part2, which yields the delayed
                // dispatch.
                return AsyncPrimitives.MakeAsync<Unit>(new CoreState.BindShowToast(showToast, part2));
            }
        }

        /// <summary>
        /// Command in the shape the update loop expects: a function that receives dispatch and
        /// returns unit.
        /// </summary>
        [System.Serializable]
        internal sealed class JoinLocalGroupCmd : FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>
        {
            public CoreModel model;
            public string encryptedGroup;

            internal JoinLocalGroupCmd(CoreModel model, string encryptedGroup)
            {
                this.model = model;
                this.encryptedGroup = encryptedGroup;
            }

            public override Unit Invoke(FSharpFunc<CoreMsg, Unit> dispatch)
            {
                // Delay defers building the body until the async runs, so the Contains check and
                // the toast happen inside the started computation, not during this call.
                FSharpAsync<Unit> runner = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new CoreState.JoinLocalGroupBody(this.model, this.encryptedGroup, dispatch));

                // Start runs the async in the background, with null as the cancellation token
                // option so the default token applies, and returns without waiting for the toast
                // or the dispatch.
                FSharpAsync.Start(runner, null);

                // Null stands for the unit value, since the F# signature returns Unit.
                return null;
            }
        }

        /// <summary>
        /// Update that returns the model unchanged with no commands. It holds no state, so the one
        /// shared Instance serves every use.
        /// </summary>
        [System.Serializable]
        internal sealed class NoOpUpdate : FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>>
        {
            internal NoOpUpdate()
            {
            }

            public override Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> Invoke(CoreModel model)
            {
                return
                  new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(
                    model,
                    FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty
                  );
            }
            internal static readonly CoreState.NoOpUpdate Instance = new CoreState.NoOpUpdate();
        }

        /// <summary>
        /// Completes the async at once with the stored message, without any asynchronous wait.
        /// </summary>
        [System.Serializable]
        internal sealed class ReturnMsg : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg value;

            internal ReturnMsg(CoreMsg value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(this.value);
            }
        }

        /// <summary>
        /// Builds a message that, when processed, applies NoOpUpdate and so leaves the model
        /// unchanged. It is shared through its Instance field.
        /// </summary>
        [System.Serializable]
        internal sealed class DefaultCmdBody : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            internal DefaultCmdBody()
            {
            }

            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar)
            {
                CoreTypes.CoreMsg value = CoreMsg.NewAsyncUpdate(CoreState.NoOpUpdate.Instance);

                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new CoreState.ReturnMsg(value));
            }
            internal static readonly CoreState.DefaultCmdBody Instance = new CoreState.DefaultCmdBody();
        }



        /// <summary>
        /// This wraps the caught exception for coreCmdOnError together with the default message.
        /// </summary>
        [System.Serializable]
        internal sealed class CoreCmdErrorHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>>
        {
            /// <summary>
            /// Message passed to coreCmdOnError for every exception this handler receives.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;

            internal CoreCmdErrorHandler(CoreMsg defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }

            /// <summary>
            /// Wrapping the result in Some tells TryWith the exception is handled, and the async
            /// from coreCmdOnError takes the place of the failed command's result.
            /// </summary>
            public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(Exception e)
            {
                return FSharpOption<FSharpAsync<CoreMsg>>.Some(CoreState.coreCmdOnError(this.defaultCmd, e));
            }
        }

        /// <summary>
        /// Runs computation inside a try-with whose handler always supplies a fallback from
        /// coreCmdOnError.
        /// </summary>
        [System.Serializable]
        internal sealed class TryCoreCmd : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> computation;

            internal TryCoreCmd(CoreMsg defaultCmd, FSharpAsync<CoreMsg> computation)
            {
                this.defaultCmd = defaultCmd;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
            {
                // The handler always returns Some, so every exception from the command is handled
                // by coreCmdOnError with the default message and never propagates.
                return AsyncPrimitives.TryWith<CoreMsg>(ctxt, this.computation, new CoreState.CoreCmdErrorHandler(this.defaultCmd));
            }
        }

        /// <summary>
        /// Wraps cmd so that running it goes through TryCoreCmd, with defaultCmd as the message
        /// handed to the error path.
        /// </summary>
        [System.Serializable]
        internal sealed class CoreCmdBody : FSharpFunc<Unit, FSharpAsync<CoreMsg>>
        {
            public FSharpAsync<CoreMsg> cmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;

            internal CoreCmdBody(FSharpAsync<CoreMsg> cmd, CoreMsg defaultCmd)
            {
                this.cmd = cmd;
                this.defaultCmd = defaultCmd;
            }

            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar)
            {
                // The delayed computation is built through ReturnCmd from cmd and is only started
                // once the outer async runs.
                FSharpAsync<CoreMsg> runner = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreMsg>(new CoreState.ReturnCmd(this.cmd));

                // TryCoreCmd catches exceptions from that delayed computation, so the caller gets
                // either cmd's message or the fallback from coreCmdOnError.
                return AsyncPrimitives.MakeAsync<CoreMsg>(new CoreState.TryCoreCmd(this.defaultCmd, runner));
            }
        }


        /// <summary>
        /// Binder that returns the awaiting computation unchanged, so binding after StartChild goes
        /// straight on to waiting for the child's result.
        /// </summary>
        [System.Serializable]
        internal sealed class IdentityChild : FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>>
        {
            internal IdentityChild()
            {
            }

            public override FSharpAsync<CoreMsg> Invoke(FSharpAsync<CoreMsg> child)
            {
                return child;
            }
            internal static readonly CoreState.IdentityChild Instance = new CoreState.IdentityChild();
        }


        /// <summary>
        /// Runs runner as a child computation under a timeout and yields the child's message.
        /// </summary>
        [System.Serializable]
        internal sealed class StartTimedChild : FSharpFunc<Unit, FSharpAsync<CoreMsg>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> runner;

            internal StartTimedChild(FSharpAsync<CoreMsg> runner)
            {
                this.runner = runner;
            }

            public override FSharpAsync<CoreMsg> Invoke(Unit unitVar)
            {
                // StartChild returns an awaiting computation rather than the result. With a
                // timeout of 10000 milliseconds, awaiting raises a TimeoutException if the child
                // has not finished by then.
                FSharpAsync<FSharpAsync<CoreMsg>> computation = FSharpAsync.StartChild<CoreMsg>(this.runner, FSharpOption<int>.Some(10000));

                FSharpFunc<FSharpAsync<CoreMsg>, FSharpAsync<CoreMsg>> binder = CoreState.IdentityChild.Instance;

                // BindChild is given the StartChild computation and IdentityChild as binder, so
                // the overall result is that of awaiting the child.
                return AsyncPrimitives.MakeAsync<CoreMsg>(new CoreState.BindChild(computation, binder));
            }
        }

        /// <summary>
        /// Completes at once with the stored default message and does no other work.
        /// </summary>
        [System.Serializable]
        internal sealed class ReturnTimedDefaultCmd : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;

            internal ReturnTimedDefaultCmd(CoreMsg defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(this.defaultCmd);
            }
        }

        /// <summary>
        /// This wraps any exception, a timeout included, for timedCmdOnError along with the default
        /// message.
        /// </summary>
        [System.Serializable]
        internal sealed class TimedCmdErrorHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreMsg>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;

            internal TimedCmdErrorHandler(CoreMsg defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }

            /// <summary>
            /// Some marks every exception as handled, so timedCmdOnError always produces the
            /// replacement result.
            /// </summary>
            public override FSharpOption<FSharpAsync<CoreMsg>> Invoke(System.Exception e)
            {
                return FSharpOption<FSharpAsync<CoreMsg>>.Some(CoreState.timedCmdOnError(this.defaultCmd, e));
            }
        }

        /// <summary>
        /// Same try-with pattern as TryCoreCmd, but timedCmdOnError is the source of the fallback.
        /// </summary>
        [System.Serializable]
        internal sealed class TryTimedCmd : FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CoreMsg defaultCmd;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<CoreMsg> computation;

            internal TryTimedCmd(CoreMsg defaultCmd, FSharpAsync<CoreMsg> computation)
            {
                this.defaultCmd = defaultCmd;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreMsg> ctxt)
            {
                // The handler always returns Some, so it never declines an exception. Every
                // failure, including a timeout, is routed to timedCmdOnError with the default
                // message.
                return AsyncPrimitives.TryWith<CoreMsg>(ctxt, this.computation, new CoreState.TimedCmdErrorHandler(this.defaultCmd));
            }
        }

        #endregion
    }
}
