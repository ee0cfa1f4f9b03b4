/*
 * Runs the update step of an Elmish-style loop: it takes a CoreMsg and the current CoreModel and
 * returns the next model together with a list of commands for the loop to run. A version gate
 * decides first whether the message is handled at all. A switch on the message tag then either
 * hands the message to another handler (bridge, RTC config, peer, data channel, new peer) or
 * rebuilds the model record with one or a few fields changed, sometimes also starting async work
 * or disposing the hub. After a successful step, the shared currentModel is replaced and msgEvents
 * fires with the previous model, the new model and the message. On failure, the error is logged,
 * errorEvents fires, and the exception is rethrown. CoreClient exposes currentModel, both events
 * and the shared dispatch through the ICoreClient interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Elmish;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using CoreModel = WelsaRen.CoreTypes.CoreModel;
using CoreMsg = WelsaRen.CoreTypes.CoreMsg;
using Peer = WelsaRen.CoreTypes.Peer;
using static WelsaRen.CoreTypes;
using EventType = Shared.EventType;
using TokenResult = Shared.TokenResult;
using BridgeConnectionState = Shared.BridgeConnectionState;
using ServerBridgeMsg = Shared.BridgeMessages.ServerBridgeMsg;
using ClientBridgeMsg = Shared.BridgeMessages.ClientBridgeMsg;
namespace WelsaRen
{
    public static partial class CoreState
    {
        /// <summary>
        /// Returns a tuple of the next model and a command list. Each command is a function that
        /// receives the loop's dispatch function. Some cases also act directly while building the
        /// result: they dispose a hub, start an async request, or write to storage.
        /// </summary>
        public static Tuple<CoreModel,
                            FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>,
                            Microsoft.FSharp.Core.Unit>>> update(CoreMsg msg, CoreModel model)
        {
            // The try covers both the handling and the currentModel/event step after it. If a
            // handler throws, currentModel keeps its old value and msgEvents does not fire.
            try
            {
                // Every branch of the if/switch below assigns result before it is read after the
                // switch.
                Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>> result;
                // When ApiVersionIsCompatible holds Some(false), every message is ignored and the model comes back
                // unchanged with no commands. When ApiVersionIsCompatible is None or Some(true), messages are handled
                // as usual.
                if (model.ApiVersionIsCompatible is not null && !model.ApiVersionIsCompatible.Value)
                {
                    // The same model instance is returned. The step after the switch still runs,
                    // so msgEvents fires even for an ignored message.
                    result = new Tuple<CoreModel,
                            Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg,
                            Microsoft.FSharp.Core.Unit>,
                            Microsoft.FSharp.Core.Unit>>>
                            (model, Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty);
                }
                else
                {
                    // Each case casts msg to the union subclass that matches its tag, to read that
                    // case's payload items.
                    switch (msg.Tag)
                    {
                        // BridgeMsg goes through the bridge handler. Every other tag has a case
                        // below, so the default is not reached.
                        case CoreMsg.Tags.BridgeMsg:
                        default:
                            // The bridge handler's tuple is used as the result without change, so
                            // its model and commands go through the same event step as every other
                            // case.
                            result = bridgeMessageUpdate((msg as CoreMsg.BridgeMsg).Item, model);
                            break;

                        case CoreMsg.Tags.RTCConfigMsg:
                            // The RTC configuration payload and the model go to rtcConfigUpdate,
                            // and its tuple becomes the result.
                            result = rtcConfigUpdate((msg as CoreMsg.RTCConfigMsg).Item, model);
                            break;

                        case CoreMsg.Tags.PeerMsg:
                            var t2 = msg as CoreMsg.PeerMsg;
                            // Both payload items of the peer message are passed on in order, along
                            // with the model.
                            result = peerMsgUpdate<CoreMsg>(t2.Item1, t2.Item2, model);
                            break;

                        case CoreMsg.Tags.PeerDataChannelMsg:
                            var t3 = msg as CoreMsg.PeerDataChannelMsg;
                            // All three payload items of the data-channel message are passed on in
                            // order, along with the model.
                            result = peerDataChannelMsgUpdate<CoreMsg>(t3.Item1, t3.Item2, t3.Item3, model);
                            break;

                        case CoreMsg.Tags.AddCallBack:
                            var t4 = msg as CoreMsg.AddCallBack;
                            var type = t4.Item2;
                            var cb = t4.Item3;
                            var cid = t4.Item1;
                            var errorCb = t4.Item4;
                            // Only Callbacks changes here. FSharpMap.Add replaces an existing entry with
                            // the same id, so registering a callback id twice keeps only the
                            // latest type and handlers.
                            var t = new CoreModel(model.KeyPair, model.Peers, model.Callbacks
                                                .Add(cid, new Tuple<Type, FSharpFunc<object,
                                                Microsoft.FSharp.Core.Unit>,
                                                FSharpFunc<Exception, Microsoft.FSharp.Core.Unit>>(type, cb, errorCb)),
                                                model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, 
                                                model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId);
                            // Registering a callback produces no commands. The callback is only
                            // stored for later lookup by id.
                            result = new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(t, 
                            FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty);
                            break;

                        case CoreMsg.Tags.BuildApi:
                            // BuildApi attaches an API value to the peer whose Id matches the
                            // message's peer id.
                            var peerId = (msg as CoreMsg.BuildApi).Item1;
                            var api = (msg as CoreMsg.BuildApi).Item2;
                            var keys = model.KeyPair;
                            FSharpMap<string, Peer> peers = model.Peers;
                            var key = peerId.Id;
                            FSharpFunc<Peer, Peer> f = new SetPeerApi(api);
                            var ff = new MapPeerOption(f);
                            // FSharpMap.Change hands the current entry for key, as an option, to
                            // MapPeerOption. The option it returns decides the new entry, and a
                            // None result removes the key. SetPeerApi is the per-peer transform it
                            // wraps.
                            peers = peers.Change(key, ff);
                            CoreModel _model = new CoreModel(keys, peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, 
                                                            model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId);
                            result = new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(_model, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty);
                            break;

                        case CoreMsg.Tags.AsyncUpdate:
                            var f2 = msg as CoreMsg.AsyncUpdate;
                            // AsyncUpdate carries a function from model to a complete result
                            // tuple. Its model and commands are used unchanged, and they still
                            // pass through the currentModel/event step below.
                            result = f2.Item.Invoke(model);
                            break;

                        case CoreMsg.Tags.RegisterHub:
                            var registerHub = msg as CoreMsg.RegisterHub;
                            var wsHub = registerHub.Item;
                            var cmd4 = string.Equals(model.KeyPair.PublicStr, "")
                                        ? FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty 
                                        : FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty;
                            // A newly registered hub resets the connection state to InitialState.
                            // ResetRegistrationAttempt only acts while ConnectionState is still in that state.
                            var newModel26 = new CoreModel(model.KeyPair, model.Peers, model.Callbacks, BridgeConnectionState.InitialState, FSharpOption<Fable.SignalR.Elmish.Elmish.Hub<ServerBridgeMsg, ClientBridgeMsg>>.Some(wsHub), model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, 
                                                            model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId);
                            // The command batch below schedules an async step that yields
                            // CheckHubStatus. Cmd.OfAsyncWith.result dispatches whatever message
                            // the async returns. When CheckHubStatus arrives, the case further
                            // down tears down and re-registers the hub only if ConnectionState is
                            // still InitialState.
                            var checkHubStatus = CoreMsg.CheckHubStatus;
                            var hubWork = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(WaitThenCheckHub.Instance);
                            var hubRetry = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new GuardedCommand(checkHubStatus, hubWork));
                            // Cmd.batch joins cmd4 with the timed hub check into one command list
                            // for the loop.
                            var batch = Cmd.batch<FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>, CoreMsg>(
                                            ListModule.OfArray(new[]
                                            {
                                                cmd4,
                                                Cmd.OfAsyncWith.result(StartAsync.Instance,
                                                    ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new TimedCommand(checkHubStatus, hubRetry)))
                                            }));
                            result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg,
                                Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(newModel26, batch);
                            break;

                        case CoreMsg.Tags.Name:
                            var name = (msg as CoreMsg.Name).Item;
                            var peers2 = model.Peers;
                            // One command is built per entry in Peers by mapping
                            // PeerDataChannelOpened over the map's key/value pairs. Cmd.batch
                            // joins them, so an empty Peers map gives an empty batch.
                            var cmd3 = Cmd.batch<IEnumerable<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>, CoreMsg>(
                                            SeqModule.Map(PeerDataChannelOpened.Instance, peers2));

                            // The device-name request is only sent when Token holds a token. It is
                            // started as fire-and-forget: its result is ignored, and any failure
                            // does not reach this handler's catch block. The new name is still
                            // stored in Name and sent to peers either way.
                            if (model.Token is not null)
                            {
                                // The request takes the token string, the device id and the new
                                // name. FSharpAsync.Ignore drops whatever the call returns.
                                var cmd = FSharpAsync.Ignore(API.SetDeviceName.Invoke(new Tuple<string, Guid, string>(model.Token.Value.Token, model.Token.Value.DeviceId, name)));
                                // The null cancellation token makes FSharpAsync.Start use the
                                // default token.
                                FSharpAsync.Start(cmd, null);
                            }
                            var newModel5 = new CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, 
                                                        model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId);
                            result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg,
                                Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(newModel5, cmd3);
                            break;

                        case CoreMsg.Tags.LoginAttempt:
                            var loginAttempt = msg as CoreMsg.LoginAttempt;
                            var onSuccess = loginAttempt._onSuccess;
                            var onFail = loginAttempt._onFail;
                            var loginRequest = loginAttempt.Item1;
                            // loginWork is only a delayed description built from the current
                            // model, the callbacks and the request. Nothing runs until the command
                            // below is started by the loop.
                            var loginWork = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new LoginBody(model, onSuccess, onFail, loginRequest));

                            // LoginPending is set to true while the login is running. This case does not
                            // clear it again; whatever result the login run produces has to do
                            // that.
                            CoreModel loginPendingModel = new CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, true, 
                                                                model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId);
                            // The retry carries the same request and callbacks, in
                            // NewLoginAttempt's order (request, onFail, onSuccess).
                            var retryLogin = CoreMsg.NewLoginAttempt(loginRequest, onFail, onSuccess);
                            // SafeLogin wraps loginWork with retryLogin. That in turn runs inside
                            // RunWithTimeout, and TryWithCatch sends any exception to
                            // TimeoutErrorHandler, which is also given retryLogin. The message the
                            // whole async yields is dispatched back into this update function.
                            var loginRetry = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new SafeLogin(loginWork, retryLogin));
                            result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>
                                (loginPendingModel, Cmd.OfAsyncWith.result(StartAsync.Instance,
                                    AsyncPrimitives.MakeAsync<CoreMsg>(new TryWithCatch<CoreMsg>(ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new RunWithTimeout(loginRetry)), new TimeoutErrorHandler(retryLogin)))));
                            break;

                        case CoreMsg.Tags.HardReset:
                        case CoreMsg.Tags.Restart:
                            // The disposable in Hub is disposed before the state is rebuilt,
                            // because init starts from Dependencies alone and would otherwise drop the only
                            // reference to it.
                            if (model.Hub is not null)
                                model.Hub.Value.Dispose();
                            // Everything except Dependencies is discarded: peers, callbacks, mapped paths
                            // and login state all return to their initial values.
                            result = init(model.Dependencies);
                            break;

                        case CoreMsg.Tags.RunTests:
                            // The test named runs beside the loop (RunTestsCmd); the model stays.
                            result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg,
                                Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Cons(
                                new RunTestsCmd((msg as CoreMsg.RunTests).Item), FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty));
                            break;

                        case CoreMsg.Tags.ShowPopup:
                        case CoreMsg.Tags.NoOpResponse:
                            // These two messages leave the model unchanged and produce no
                            // commands. They still fire msgEvents.
                            result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg,
                                Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(model, FSharpList
                                <FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty);
                            break;

                        case CoreMsg.Tags.AddNewPeerMsg:
                            // addConnectedPeer receives the model first and then the message
                            // payload. Its tuple is the result.
                            result = addConnectedPeer(model, (msg as CoreMsg.AddNewPeerMsg).Item);
                            break;

                        case CoreMsg.Tags.RefreshFileBrowser:
                            // Each path is browsed again through the VFS's browse handler, which
                            // mounts what belongs under it.
                            var browse = (msg as CoreMsg.RefreshFileBrowser).Item;
                            // Cmd.OfAsyncWith.attempt dispatches nothing when the async succeeds
                            // and maps an exception to NoOpResponse. FSharpAsync.Sequential runs
                            // the browses one after another in list order. For example, two
                            // entries produce two onBrowse calls, each given the VFS, the path
                            // string and the bool flag. Ignore discards the collected results.
                            result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg,
                                Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(model, Cmd.OfAsyncWith.attempt(StartAsync.Instance, FuncConvert.FromFunc<Microsoft.FSharp.Core.Unit, FSharpAsync<Microsoft.FSharp.Core.Unit>>(_ =>
                                    FSharpAsync.Ignore(FSharpAsync.Sequential(SeqModule.Map(FuncConvert.FromFunc<Tuple<string, bool>, FSharpAsync<Microsoft.FSharp.Core.Unit>>(p => FSharpFunc<Dependencies.VFS, string>.InvokeFast(model.Fs.onBrowse, model.Fs, p.Item1, p.Item2)), browse)))), null, FuncConvert.FromFunc<Exception, CoreMsg>(e => CoreMsg.NoOpResponse)));
                            break;

                        case CoreMsg.Tags.ApiVersionIsCompatible:
                            var apiVersionCompatible = msg as CoreMsg.ApiVersionIsCompatible;
                            var isVersionCompatible = apiVersionCompatible.Item;
                            // The flag is stored as Some(value). Once Some(false) is stored, the
                            // gate at the top ignores every later message, including another
                            // ApiVersionIsCompatible, Restart and HardReset. The flag therefore
                            // cannot be changed back through update.
                            var versionModel = new CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, 
                                                        FSharpOption<bool>.Some(isVersionCompatible), model.PendingPeerMessages, model.SentId);
                            result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg,
                                Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(versionModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty);
                            break;

                        case CoreMsg.Tags.AddMappedPath:
                            var addMappedPath = msg as CoreMsg.AddMappedPath;
                            var fileId = addMappedPath.Item1;
                            var absPath = addMappedPath.Item2;
                            var sharemembers = addMappedPath.Item3;
                            // Three fields change together. The token's access level is rebound
                            // when a token exists, fileId maps to absPath in MappedPaths, and absPath maps
                            // back to fileId in MappedPathIds. Both Add calls overwrite existing keys, so
                            // re-adding a path with a new id leaves the old id still pointing at
                            // that path in MappedPaths.
                            var _model12 = new CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, OptionModule.Map<TokenResult, TokenResult>(
                                FuncConvert.FromFunc<TokenResult, TokenResult>(tokenResult => withShareMembers(fileId, sharemembers, tokenResult)), model.Token), model.MappedPaths.Add(fileId, absPath), model.MappedPathIds.Add(absPath, fileId),
                                model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId);
                            // This side effect runs before the tuple is returned, so Storage sees the
                            // new MappedPaths even if later code throws.
                            _model12.Dependencies.Storage.SetMappedPaths(_model12.MappedPaths);
                            // No commands are returned. The storage write above is the only
                            // outward effect.
                            result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(_model12, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty);
                            break;

                        case CoreMsg.Tags.ResetRegistrationAttempt:
                        case CoreMsg.Tags.CheckHubStatus:
                            // Both messages share this check. The hub is torn down only while
                            // ConnectionState still equals InitialState and a hub is present. A
                            // hub that has left InitialState is kept, and so is a missing hub, and
                            // the model comes back unchanged.
                            if (model.ConnectionState.Equals(BridgeConnectionState.InitialState, LanguagePrimitives.GenericEqualityComparer) && model.Hub is not null)
                            {
                                // The old hub is disposed before it is dropped from the model. The
                                // new model stores null, which is None for an FSharpOption, in
                                // Hub, and registerHubCmd becomes the command list.
                                model.Hub.Value.Dispose();
                                result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg,
                                Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>
                                (new CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, null, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, 
                                                model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), 
                                CoreState.registerHubCmd);
                                break;
                            }

                            result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg,
                                Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty);
                            break;

                        case CoreMsg.Tags.HandlePings:
                            // Only peers for which isPeerAlive returns true for their key and
                            // value are kept. The filtered map is used both for the pings and for
                            // the new model.
                            var peersAfter = MapModule.Filter(FuncConvert.FromFunc<string, Peer, bool>(isPeerAlive), model.Peers);

                            // The line is printed once per message, however many peers were
                            // removed. For example, going from 5 peers to 3 prints it once, and 5
                            // to 5 prints nothing.
                            if(peersAfter.Count != model.Peers.Count)
                            {
                                PrintfModule.PrintFormatLineToTextWriter<Microsoft.FSharp.Core.Unit>(Console.Out, new PrintfFormat<Microsoft.FSharp.Core.Unit, TextWriter,
                                            Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>("Removing peers"));
                            }

                            // The pings are sent while the handler reads the old model. Only the
                            // Peers field differs from the newPongModel built just after this, so
                            // that difference does not affect the handler.
                            MapModule.Iterate(FuncConvert.FromAction<string, Peer>((key, peer) => pingPeer(model, key, peer)), peersAfter);

                            // The new model differs from the old one only in Peers, which now
                            // holds just the peers that passed the filter.
                            var newPongModel = new CoreModel(model.KeyPair, peersAfter, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, 
                                                            model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId);

                            // HandlePings is passed as msgP to both CmdWithDefault and
                            // ChildTryWith. DelayedPing is delayed until run, and RunAsChild wraps
                            // the combined body.
                            var msgP = CoreMsg.HandlePings;
                            var after = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(DelayedPing.Instance);
                            var pingWithDefault = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new CmdWithDefault(msgP, after));

                            // Cmd.OfAsyncWith.result dispatches the message that the wrapped async
                            // returns, so the next ping step comes back through this update
                            // function.
                            var runCmd = Cmd.OfAsyncWith.result(StartAsync.Instance,
                                            AsyncPrimitives.MakeAsync<CoreMsg>(new ChildTryWith(msgP, ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new RunAsChild(pingWithDefault)))));

                            result = new Tuple<CoreModel,
                                Microsoft.FSharp.Collections.FSharpList<FSharpFunc<FSharpFunc<CoreMsg,
                                Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>
                                (newPongModel, 
                                 runCmd
                                );
                            break;
                    }
                }

                // The result tuple is split so that its model can be stored before the tuple is
                // returned.
                var newModel = result.Item1;
                var cmds = result.Item2;

                // previousModel comes from the shared currentModel field, not from the model
                // argument. The event therefore reports whatever was stored before this step.
                var previousModel = currentModel;

                // currentModel is replaced only after a case finished without throwing.
                // CoreClient.Model reads this field.
                currentModel = newModel;

                // Subscribers get a tuple of previous model, new model and message. This fires for
                // every handled message, including ignored ones and ones that changed nothing.
                msgEvents.Trigger(new Tuple<CoreModel, CoreModel, CoreMsg>(previousModel, currentModel, msg));

                // The returned tuple holds the same model and commands as result.
                return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(newModel, cmds);
            }
            catch (Exception e)
            {
                // A RuntimeWrappedException is unwrapped so that the log entry and the error event
                // carry the inner exception's message and stack trace.
                var _e = e is RuntimeWrappedException wrapped ? (Exception)wrapped.WrappedException : e;
                logEvent.Invoke(EventType.NewError(_e.Message, _e.StackTrace));
                // The error event carries the model argument given to update. currentModel is left
                // as it was before this step.
                errorEvents.Trigger(new Tuple<CoreModel, Exception>(model, _e));
                // The bare throw rethrows the original exception with its stack trace, so the
                // caller still sees the failure after the log and event.
                throw;
            }
        }

        [Serializable]
        internal sealed partial class CoreClient : CoreTypes.ICoreClient<CoreModel, CoreMsg>
        {
            /// <summary>
            /// Model returns the shared currentModel, which update replaces after each successful
            /// step.
            /// </summary>
            CoreModel CoreTypes.ICoreClient<CoreModel, CoreMsg>.Model
            {
                get { return currentModel; }
            }

            IEvent<FSharpHandler<Tuple<CoreModel, CoreModel, CoreMsg>>, Tuple<CoreModel, CoreModel, CoreMsg>>
                CoreTypes.ICoreClient<CoreModel, CoreMsg>.Events
            {
                // Events exposes msgEvents, so handlers receive the previous model, new model and
                // message from each update.
                get { return msgEvents.Publish; }
            }

            IEvent<FSharpHandler<Tuple<CoreModel, Exception>>, Tuple<CoreModel, Exception>>
                CoreTypes.ICoreClient<CoreModel, CoreMsg>.Error
            {
                // Error exposes errorEvents, which fires with the input model and the unwrapped
                // exception whenever update throws.
                get { return errorEvents.Publish; }
            }

            void CoreTypes.ICoreClient<CoreModel, CoreMsg>.Dispatch(CoreMsg msg)
            {
                // Dispatch forwards the message to the shared dispatch function.
                dispatch.Invoke(msg);
            }
        }
    }
}
