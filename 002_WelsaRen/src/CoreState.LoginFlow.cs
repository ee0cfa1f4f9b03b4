/*
 * Builds the asynchronous login sequence for the core Elmish state as hand-written F# closure
 * objects. LoginFlow wraps StoreCredentials in a try-with made of TryLogin and HandleLoginFailure.
 * StoreCredentials writes the credentials to settings, passes the token to onSuccess and loads the
 * user's devices. MountThisDevice then records and mounts this device's path and yields an
 * AsyncUpdate carrying ApplyLogin. ApplyLogin runs later against the live model, storing the
 * token, paths and devices, and issues SendId plus a file-browser refresh. The remaining classes
 * are small helpers: fixed-value async returns, binds, a peer API setter, a 30-second delayed hub
 * status check and error fallbacks.
 */
using System;
using System.IO;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;

namespace WelsaRen
{
    public static partial class CoreState
    {
        /// <summary>
        /// Model update carried by the AsyncUpdate message from MountThisDevice. It copies each
        /// field from the model it is given, not from the one captured when login started, so
        /// changes made in the meantime survive. Only four things are replaced: the token (set to
        /// Some), MappedPaths, Devices, and the boolean that ResetLoginPending also clears.
        /// </summary>
        [Serializable]
        internal sealed class ApplyLogin : FSharpFunc<CoreTypes.CoreModel, Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>>
        {
            public TokenResult token;
            public FSharpMap<Guid, Device> newDevices;
            /// <summary>
            /// This is the full map that MountThisDevice has already written to storage, including
            /// this device's entry. MappedPathIds is not touched.
            /// </summary>
            public FSharpMap<Guid, string> mappedPaths;

            internal ApplyLogin(TokenResult token, FSharpMap<Guid, Device> newDevices, FSharpMap<Guid, string> mappedPaths)
            {
                this.token = token;
                this.newDevices = newDevices;
                this.mappedPaths = mappedPaths;
            }

            public override Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> Invoke(CoreTypes.CoreModel model)
            {
                // Written to standard output through F# printfn formatting each time a login
                // update is applied.
                PrintfFormat<Unit, TextWriter, Unit, Unit> format = new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Calling SendId from Login");
                PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, format);
                // Each refresh entry pairs a path with true. The first path is built from the
                // token's device id, so an id of 1111… gives "/1111…", the same path
                // MountThisDevice mounted.
                return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                    new CoreTypes.CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, FSharpOption<TokenResult>.Some(token), mappedPaths, model.MappedPathIds, newDevices, model.Fs, false, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId),
                    // With the token, this device's folder, My Devices and Shared With Me can be browsed again.
                    Elmish.Cmd.batch<FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>, CoreTypes.CoreMsg>(ListModule.OfArray(new[] {
                        Elmish.Cmd.OfFunc.result<CoreTypes.CoreMsg>(CoreTypes.CoreMsg.NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg.SendId)),
                        Elmish.Cmd.OfFunc.result<CoreTypes.CoreMsg>(CoreTypes.CoreMsg.NewRefreshFileBrowser(ListModule.OfArray(new[] { Tuple.Create($"/{token.DeviceId}", true), Tuple.Create("/8ddcca43-3362-48cb-b076-bdd604e05722", true), Tuple.Create("/e6a7bfe6-74ce-4d55-9811-1286e53230f3", true) }))) })));
            }
        }

        /// <summary>
        /// Async body that completes immediately with its stored message, the equivalent of
        /// async.Return. It hands the AsyncUpdate from MountThisDevice back as the result of the
        /// bind.
        /// </summary>
        [Serializable]
        internal sealed class ReturnLoginUpdate : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public CoreTypes.CoreMsg value;

            internal ReturnLoginUpdate(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// Continuation that runs after the device list loads. It persists and mounts this device's
        /// path, then wraps the loaded devices in an ApplyLogin update. Storage and Fs are changed
        /// here directly, before that model update is applied.
        /// </summary>
        [Serializable]
        internal sealed class MountThisDevice : FSharpFunc<FSharpMap<Guid, Device>, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public TokenResult token;
            public CoreTypes.CoreModel model;

            internal MountThisDevice(TokenResult token, CoreTypes.CoreModel model)
            {
                this.token = token;
                this.model = model;
            }

            /// <summary>
            /// Returns F# sprintf "/%s" as a function, so "This Device" becomes "/This Device". A
            /// new formatter is built on each call.
            /// </summary>
            private static FSharpFunc<string, string> SlashPrefixed()
            {
                return PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("/%s"));
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(FSharpMap<Guid, Device> newDevices)
            {
                FSharpMap<Guid, string> currentPaths = model.Dependencies.Storage.GetMappedPaths();
                // Map.Add replaces any existing entry for the same device id, so logging in again
                // with one device id still leaves a single mapping for it.
                FSharpMap<Guid, string> mappedPaths = currentPaths.Add(token.DeviceId, SlashPrefixed().Invoke(token.DeviceId.ToString()));
                // Storage is written before ApplyLogin runs, so storage and the model's
                // MappedPaths match only once that update has been processed.
                model.Dependencies.Storage.SetMappedPaths(mappedPaths);
                string devicePath = SlashPrefixed().Invoke(token.DeviceId.ToString());
                // The mount at "/<device id>" is shown under the normalized path "/This Device".
                model.Fs.AddMountNormalizedPath(devicePath, SlashPrefixed().Invoke("This Device"));
                // Only the first icon slot is set, to the device icon for the configured
                // DeviceType. The second slot is left null.
                model.Fs.AddMountIconOverides(devicePath, new Dependencies.IconOverrides(FSharpOption<Icon>.Some(Icon.NewDevice(model.Dependencies.DeviceType)), null));
                CoreTypes.CoreMsg update = CoreTypes.CoreMsg.NewAsyncUpdate(new ApplyLogin(token, newDevices, mappedPaths));
                // Wrapping the message in MakeAsync means it is produced only when the async runs,
                // as the final value of the BindDevices chain.
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnLoginUpdate(update));
            }
        }

        /// <summary>
        /// Async bind that runs computation, passes the loaded device map to binder, and continues
        /// with the async that binder returns. A failure in either step therefore propagates to the
        /// enclosing TryWith.
        /// </summary>
        [Serializable]
        internal sealed class BindDevices : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public FSharpAsync<FSharpMap<Guid, Device>> computation;
            public FSharpFunc<FSharpMap<Guid, Device>, FSharpAsync<CoreTypes.CoreMsg>> binder;

            internal BindDevices(FSharpAsync<FSharpMap<Guid, Device>> computation, FSharpFunc<FSharpMap<Guid, Device>, FSharpAsync<CoreTypes.CoreMsg>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return AsyncPrimitives.Bind<CoreTypes.CoreMsg, FSharpMap<Guid, Device>>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Delayed body of the login, where order matters. Settings are written and onSuccess runs
        /// before any device loading starts. If loading or mounting fails later, those writes and
        /// the callback have already happened, and only the failure handler follows.
        /// </summary>
        [Serializable]
        internal sealed class StoreCredentials : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public TokenResult token;
            public CoreTypes.CoreModel model;
            public FSharpFunc<string, Unit> onSuccess;

            internal StoreCredentials(TokenResult token, CoreTypes.CoreModel model, FSharpFunc<string, Unit> onSuccess)
            {
                this.token = token;
                this.model = model;
                this.onSuccess = onSuccess;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // WriteSetting is a curried two-argument function, and InvokeFast applies the key
                // and value in one call. The device id is stored in its string form.
                FSharpFunc<string, string>.InvokeFast<Unit>(model.Dependencies.Storage.WriteSetting, "DeviceId", token.DeviceId.ToString());
                FSharpFunc<string, string>.InvokeFast<Unit>(model.Dependencies.Storage.WriteSetting, "Password", token.Token);
                onSuccess.Invoke(token.Token);
                // Delay keeps GetDevicesForUser from running until the bind starts it.
                FSharpAsync<FSharpMap<Guid, Device>> loadDevices = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<FSharpMap<Guid, Device>>(new GetDevicesForUser(token, model));
                FSharpFunc<FSharpMap<Guid, Device>, FSharpAsync<CoreTypes.CoreMsg>> register = new MountThisDevice(token, model);
                // Device loading and MountThisDevice are chained, so an exception from either
                // ends up in the same handler.
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new BindDevices(loadDevices, register));
            }
        }

        /// <summary>
        /// Update that clears the same boolean ApplyLogin clears, leaves the token, paths and
        /// devices as they are, and issues no commands.
        /// </summary>
        [Serializable]
        internal sealed class ResetLoginPending : FSharpFunc<CoreTypes.CoreModel, Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>>
        {
            internal ResetLoginPending()
            {
            }

            public override Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>> Invoke(CoreTypes.CoreModel model)
            {
                return new Tuple<CoreTypes.CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>>(
                    new CoreTypes.CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, false, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId),
                    FSharpList<FSharpFunc<FSharpFunc<CoreTypes.CoreMsg, Unit>, Unit>>.Empty);
            }

            /// <summary>
            /// The class holds no state, so one shared instance serves every use.
            /// </summary>
            internal static readonly ResetLoginPending Instance = new ResetLoginPending();
        }

        /// <summary>
        /// Async body that completes at once with its stored message, like async.Return.
        /// </summary>
        [Serializable]
        internal sealed class ReturnMessage : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public CoreTypes.CoreMsg value;

            internal ReturnMessage(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// Always returns Some, so every exception raised during login is handled by loginTokenOnError together
        /// with onFail, and none is rethrown.
        /// </summary>
        [Serializable]
        internal sealed class HandleLoginFailure : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>>
        {
            public FSharpFunc<Unit, Unit> onFail;

            internal HandleLoginFailure(FSharpFunc<Unit, Unit> onFail)
            {
                this.onFail = onFail;
            }

            public override FSharpOption<FSharpAsync<CoreTypes.CoreMsg>> Invoke(Exception e)
            {
                return FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>.Some(loginTokenOnError(onFail, e));
            }
        }

        /// <summary>
        /// Async try-with around the login computation. Any exception from it goes to
        /// HandleLoginFailure, including exceptions thrown synchronously inside StoreCredentials,
        /// because LoginFlow delays that body.
        /// </summary>
        [Serializable]
        internal sealed class TryLogin : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public FSharpFunc<Unit, Unit> onFail;
            public FSharpAsync<CoreTypes.CoreMsg> computation;

            internal TryLogin(FSharpFunc<Unit, Unit> onFail, FSharpAsync<CoreTypes.CoreMsg> computation)
            {
                this.onFail = onFail;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return AsyncPrimitives.TryWith<CoreTypes.CoreMsg>(ctxt, computation, new HandleLoginFailure(onFail));
            }
        }

        /// <summary>
        /// Entry point of the login chain. Invoking it with unit builds the async but starts
        /// nothing: StoreCredentials and the try-with run only when the returned async is started.
        /// </summary>
        [Serializable]
        internal sealed class LoginFlow : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public TokenResult token;
            public CoreTypes.CoreModel model;
            public FSharpFunc<string, Unit> onSuccess;
            public FSharpFunc<Unit, Unit> onFail;

            internal LoginFlow(TokenResult token, CoreTypes.CoreModel model, FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail)
            {
                this.token = token;
                this.model = model;
                this.onSuccess = onSuccess;
                this.onFail = onFail;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                FSharpAsync<CoreTypes.CoreMsg> storeAndLoad = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.CoreMsg>(new StoreCredentials(token, model, onSuccess));
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new TryLogin(onFail, storeAndLoad));
            }
        }

        /// <summary>
        /// Returns a copy of the peer with only its API replaced. Every other field, including
        /// Status and LastSeen, is carried over.
        /// </summary>
        [Serializable]
        internal sealed class SetPeerApi : FSharpFunc<CoreTypes.Peer, CoreTypes.Peer>
        {
            public CoreTypes.IPeerAPI api;

            internal SetPeerApi(CoreTypes.IPeerAPI api)
            {
                this.api = api;
            }

            public override CoreTypes.Peer Invoke(CoreTypes.Peer peer)
            {
                return new CoreTypes.Peer(peer.PeerId, peer.Status, peer.Config, peer.Connection, peer.DataChannel, api, peer.Permissions, peer.LastSeen);
            }
        }

        /// <summary>
        /// Applies a peer mapping such as SetPeerApi to an optional peer. None stays None, and Some
        /// p becomes Some (mapping p).
        /// </summary>
        [Serializable]
        internal sealed class MapPeerOption : FSharpFunc<FSharpOption<CoreTypes.Peer>, FSharpOption<CoreTypes.Peer>>
        {
            public FSharpFunc<CoreTypes.Peer, CoreTypes.Peer> mapping;

            internal MapPeerOption(FSharpFunc<CoreTypes.Peer, CoreTypes.Peer> mapping)
            {
                this.mapping = mapping;
            }

            public override FSharpOption<CoreTypes.Peer> Invoke(FSharpOption<CoreTypes.Peer> option)
            {
                return OptionModule.Map<CoreTypes.Peer, CoreTypes.Peer>(mapping, option);
            }
        }

        /// <summary>
        /// Completes immediately with the stored message.
        /// </summary>
        [Serializable]
        internal sealed class ReturnHubStatusCheck : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public CoreTypes.CoreMsg value;

            internal ReturnHubStatusCheck(CoreTypes.CoreMsg value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<CoreTypes.CoreMsg> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// Continuation that runs after the sleep in WaitThenCheckHub. It ignores its unit argument
        /// and yields CheckHubStatus.
        /// </summary>
        [Serializable]
        internal sealed class CheckHubStatusStep : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            internal CheckHubStatusStep()
            {
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit _arg1)
            {
                CoreTypes.CoreMsg checkHub = CoreTypes.CoreMsg.CheckHubStatus;
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new ReturnHubStatusCheck(checkHub));
            }

            /// <summary>
            /// The class holds no state, so one shared instance is reused.
            /// </summary>
            internal static readonly CheckHubStatusStep Instance = new CheckHubStatusStep();
        }

        [Serializable]
        internal sealed class BindAfterSleep : FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>
        {
            public FSharpAsync<Unit> computation;
            public FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder;

            internal BindAfterSleep(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> binder)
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
        /// Async that waits and then yields CheckHubStatus. Dispatching its result therefore
        /// triggers the next hub check 30 seconds later rather than immediately.
        /// </summary>
        [Serializable]
        internal sealed class WaitThenCheckHub : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            internal WaitThenCheckHub()
            {
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                // FSharpAsync.Sleep takes milliseconds, so 30000 is a 30-second pause that does
                // not block a thread.
                FSharpAsync<Unit> sleep = FSharpAsync.Sleep(30000);
                FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>> next = CheckHubStatusStep.Instance;
                return AsyncPrimitives.MakeAsync<CoreTypes.CoreMsg>(new BindAfterSleep(sleep, next));
            }

            /// <summary>
            /// The class holds no state, so one shared instance is reused.
            /// </summary>
            internal static readonly WaitThenCheckHub Instance = new WaitThenCheckHub();
        }

        /// <summary>
        /// Ignores its unit argument and returns the stored async unchanged, so it can serve as the
        /// body of a delayed computation.
        /// </summary>
        [Serializable]
        internal sealed class ReturnCommand : FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>
        {
            public FSharpAsync<CoreTypes.CoreMsg> aCmd;

            internal ReturnCommand(FSharpAsync<CoreTypes.CoreMsg> aCmd)
            {
                this.aCmd = aCmd;
            }

            public override FSharpAsync<CoreTypes.CoreMsg> Invoke(Unit unitVar)
            {
                return aCmd;
            }
        }


        /// <summary>
        /// Always returns Some, so any exception is turned, via guardedCmdOnError, into a result built from
        /// defaultCmd rather than being rethrown.
        /// </summary>
        [Serializable]
        internal sealed class FallbackOnError : FSharpFunc<Exception, FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>>
        {
            /// <summary>
            /// Message passed to guardedCmdOnError whenever an exception is caught.
            /// </summary>
            public CoreTypes.CoreMsg defaultCmd;

            internal FallbackOnError(CoreTypes.CoreMsg defaultCmd)
            {
                this.defaultCmd = defaultCmd;
            }

            public override FSharpOption<FSharpAsync<CoreTypes.CoreMsg>> Invoke(Exception e)
            {
                return FSharpOption<FSharpAsync<CoreTypes.CoreMsg>>.Some(guardedCmdOnError(defaultCmd, e));
            }
        }
    }
}
