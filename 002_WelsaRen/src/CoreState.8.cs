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
        /// This is the Elmish update for a data-channel message. It answers the peer as a side
        /// effect, and the result always holds the same model and an empty command list.
        /// </summary>
        public static Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<T, Unit>, Unit>>>
            peerDataChannelMsgUpdate<T>(PeerId peerId, WebRTC.RTCDataChannelBase dataChannel, PeerDataChannelMsg msg, CoreModel model) {
            PeerDataChannelMsg pdcm = msg;
            TransferRequest tr = pdcm.item;
            FSharpAsync<Unit> reply = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(
                FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(_ => {
                    replyToTransferRequest(peerId, dataChannel, model, tr);
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }));

            // StartImmediate runs the reply on the calling thread up to its first asynchronous
            // point. Because the delayed body is synchronous, the whole reply is sent before this
            // update returns.
            FSharpAsync.StartImmediate(reply, null);

            // The model is returned unchanged with no commands, so replies never alter state
            // through the Elmish loop.
            return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<T,Unit>, Unit>>.Empty);
        }

        private static void replyToTransferRequest(PeerId peerId, WebRTC.RTCDataChannelBase dataChannel, CoreModel model, TransferRequest tr) {
            // A peer missing from peerTransfers yields a null login rather than an exception. Ping
            // is the only request answered for such a peer.
            var peerLogin = model.peerTransfers.ContainsKey(peerId)
                ? model.peerTransfers[peerId].Login
                : default;
            switch (tr.RequestType.Tag) {
                case RequestType.Tags.PingType:
                    // A ping is answered by echoing the same TransferRequest back. A false return
                    // from send is logged, and the request is not retried.
                    if(!dataChannel.send(tr.toJSON()))
                        logEvent.Invoke(EventType.NewError("Peer Communcation General", "Error"));
                    break;
                case RequestType.Tags.FilesType:
                    if (!(peerLogin is null)&&(tr.Login == peerLogin))
                    {
                        // The map is keyed by FileInfo.Guid. Only Source entries are listed, and
                        // an empty channelEntries sends an empty map.
                        var fsmap = MapModule.OfSeq(model.channelEntries.Values.OfType<Source>().Select(m => Tuple.Create(m.FileInfo.Guid, m.FileInfo)));

                        if (!dataChannel.send(FileSourceMessage.NewFileSource(fsmap).toJSON()))
                            logEvent.Invoke(EventType.NewError("Peer Communcation General", "Error"));
                        else logEvent.Invoke(EventType.NewRequestReply(tr));
                    }
                    else {
                        logEvent.Invoke(EventType.NewError("Login issue in",  $"{tr.Login} != {peerLogin}; [keys:{model.peerTransfers.Count}]{model.peerTransfers.Keys.ToJSON()}"));
                    }
                    break;
                case RequestType.Tags.StartType:
                    if (!(peerLogin is null) && (tr.Login == peerLogin))
                    {
                        if(!dataChannel.send(tr.toJSON()))
                            logEvent.Invoke(EventType.NewError("Peer Communcation General", "Error"));
                    }
                    else { 
                        logEvent.Invoke(EventType.NewError("Invalid login from peer", $"tr.Login:{tr.Login} != peerLogin:{peerLogin}; [keys:{model.peerTransfers.Count}]{model.peerTransfers.Keys.ToJSON()}"));
                    }
                    break;
                case RequestType.Tags.FileRangeResponseType:
                    if (!(peerLogin is null) && (tr.Login == peerLogin))
                    {
                        //  Force all file info owned by peer to open
                        foreach (var source in model.channelEntries.Values.OfType<Source>().Where(m => m.FileInfo.DeviceId.Equals(tr.RequestDeviceId)))
                            source.FileInfo.KeepOpen = true;

                        var fsmap = MapModule.OfSeq(model.channelEntries.Values.OfType<Source>().Select(m => Tuple.Create(m.FileInfo.Guid, m.FileInfo)));

                        // Unlike the FilesType branch, a failed send here is not logged, and the
                        // request reply is logged regardless of the result.
                        dataChannel.send(FileSourceMessage.NewFileSource(fsmap).toJSON());

                        logEvent.Invoke(EventType.NewRequestReply(tr));
                    } else {
                        logEvent.Invoke(EventType.NewError("Invalid login from peer", $"tr.Login:{tr.Login} != peerLogin:{peerLogin}; [keys:{model.peerTransfers.Count}]{model.peerTransfers.Keys.ToJSON()}"));
                    }
                    break;
                case RequestType.Tags.ErrorType:
                    // Every branch except PingType and the default requires a known peer login
                    // that equals tr.Login. An unknown peerId leaves peerLogin null, so the
                    // request is rejected and logged, never answered.
                    if (!(peerLogin is null) && (tr.Login == peerLogin)) {
                        // This reads DataError.Value unchecked, so an ErrorType request without a
                        // DataError throws here.
                        var dataError = tr.DataError.Value;
                        // If the file's DeviceId equals this device's Guid, the error happened on
                        // the side that serves the file. Otherwise it happened on the receiving
                        // side.
                        if (dataError.FileInfo.DeviceId == model.deviceRegistration.Device.Guid) {
                            // Source
                            logEvent.Invoke(EventType.NewError("Error on Source", $"FileInfo Guid: {dataError.FileInfo.Guid}; Error:{dataError.Message}"));
                        }
                        else {
                            // Sink
                            logEvent.Invoke(EventType.NewError("Error on Sink", $"FileInfo Guid: {dataError.FileInfo.Guid}; Error:{dataError.Message}"));
                        }
                    } else {
                        // This also dereferences DataError.Value, so on a login mismatch a request
                        // without a DataError throws too.
                        logEvent.Invoke(EventType.NewError("Login Mismatch", $"FileInfo Guid: {tr.DataError.Value.FileInfo.Guid}; Error:{tr.DataError.Value.Message}"));
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Delay defers generateDeviceBuilder until the async runs, so each start builds a fresh
        /// registration.
        /// </summary>
        internal static FSharpAsync<DeviceRegistration> generateDevice(CoreModel model) {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<DeviceRegistration>>.FromConverter(_ => Helpers.generateDeviceBuilder(model)));
        }

        /// <summary>
        /// The error is logged and the current model.devices is returned as a successful result, so
        /// a failed device fetch keeps the existing list.
        /// </summary>
        internal static FSharpAsync<FSharpMap<Guid, Shared.Device>> devicesOnError(CoreModel model, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            var defaultCmd = model.devices;
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<FSharpMap<Guid, Shared.Device>>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        /// <summary>
        /// onFail runs synchronously before the async is built. The async then succeeds with a
        /// login-failed update rather than propagating the exception.
        /// </summary>
        internal static FSharpAsync<CoreMsg> loginTokenOnError(FSharpFunc<Unit, Unit> onFail, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            onFail.Invoke(null);
            var defaultCmd = CoreMsg.NewAsyncUpdate(loginFailedUpdate);
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> handleLoginToken(Shared.TokenResult token, CoreTypes.CoreModel model, FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail) {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<CoreTypes.CoreMsg>>.FromConverter(_ => Helpers.handleLoginTokenBuilder(token, model, onSuccess, onFail)));
        }
        /// <summary>
        /// This logs the error and writes it to the console, then succeeds with the given
        /// defaultCmd so the update loop continues.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> defaultCmdOnError1(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> defaultCmdOnError2(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> retryLoginAfterDelay(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail, Shared.LoginModel loginModel, Exception e) {
            // The wait is 5000 ms, and then handleLogin is called once more. This method does not
            // log the exception e.
            FSharpAsync<Unit> delay = FSharpAsync.Sleep(5000);
            FSharpFunc<Unit, FSharpAsync<CoreMsg>> relogin = FSharpFunc<Unit, FSharpAsync<CoreMsg>>.FromConverter(_ => CoreState.handleLogin(onSuccess, onFail, loginModel));
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(delay, relogin);
        }
        /// <summary>
        /// The error is logged and printed first. Login is then retried through CoreHelpers.retry
        /// with 3 attempts and a 3000 ms argument.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> retryLoginOnError(FSharpFunc<string, Unit> onSuccess, FSharpFunc<Unit, Unit> onFail , Shared.LoginModel loginModel, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            PrintfFormat<FSharpFunc<string, FSharpFunc<string,Unit>>,TextWriter,Unit,Unit,Tuple<string,string>> printError;
            FSharpFunc<string, FSharpFunc<string,Unit>> printErrorFunc;
            printError = new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<string,string>>("Try Error %s\n %s");
            printErrorFunc = PrintfModule.PrintFormatLineToTextWriter(Console.Out, printError);
            printErrorFunc.Invoke(e.Message).Invoke(e.StackTrace);

            // The Delay wrapper makes onFail run only when the handler is reached, not when the
            // async is built.
            var callback = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<CoreMsg>>.FromConverter(_ => {
                onFail.Invoke(null);
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(CoreMsg.NewAsyncUpdate(loginFailedUpdate));
                }));

            // If every retry fails, the exception is swallowed: onFail runs and a login-failed
            // update is returned.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(
                CoreHelpers.retry("Login Ship to : "+loginModel.ServerService.ToJSON(), 3, 3000, null, (FSharpOption<CancellationTokenSource>)null, CoreState.handleLogin(onSuccess, onFail, loginModel)),
                FSharpFunc<Exception, FSharpAsync<CoreMsg>>.FromConverter(_ => callback));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> defaultCmdOnError3(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> defaultCmdOnError4(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> defaultCmdOnError5(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
        internal static FSharpAsync<CoreTypes.CoreMsg> defaultCmdOnError6(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write($"Error: {e.Message}");
            return AsyncPrimitives.MakeAsync(FSharpFunc<AsyncActivation<CoreTypes.CoreMsg>, AsyncReturn>.FromConverter(a => a.OnSuccess(defaultCmd)));
        }
    }
}
