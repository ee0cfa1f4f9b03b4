/*
 * Builds, as F# async closure classes, the workflows that serve a peer's file transfer request
 * over a WebRTC data channel, create this device's registration and fetch a user's device map. A
 * transfer runs in this order: ServeTransferRequest wraps it in a try-with and defers it,
 * RunOnNewThread moves it to a new thread, and PrepareSend picks a binary or base64 sender and
 * launches a child that waits for the channel to close. SendRequestedFile then maps the path,
 * checks permissions and passes the file existence result to FileExistsHandler.
 * CreateDeviceRegistration binds an empty token to BuildDeviceRegistration. GetDevicesForUser
 * defers the API call and swaps any failure for the map devicesOnError returns. Each class keeps
 * the values it needs as fields set in its constructor.
 */
using System;
using System.IO;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;

using PeerId = Shared.Client.PeerId;

namespace WelsaRen
{
    public static partial class CoreState
    {
        internal sealed partial class SendRequestedFile : FSharpFunc<FSharpAsync<Unit>, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Receives the child async that completes on channel close and passes it, with the
            /// sender chosen in PrepareSend, to FileExistsHandler. Everything up to the existence
            /// check runs at once when this binder is invoked, so failures here surface inside
            /// TryTransfer.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(FSharpAsync<Unit> waitForClose)
            {
                PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit> printfFormat = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Transfer Request: %s");
                PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Unit>>(Console.Out, printfFormat).Invoke(transferRequest.Path);
                // Each request gets a fresh id, so two requests for the same path still get
                // different ids when handed to FileExistsHandler.
                Guid requestId = Guid.NewGuid();
                // Indexing the F# map throws KeyNotFoundException when peerId.Id has no entry;
                // TryTransfer catches and logs it, and nothing is sent.
                CoreTypes.Peer peer = model.Peers[peerId.Id];
                // .Value on a None result throws here; the exception reaches the TryWith in
                // TryTransfer and goes to logErrorWithStackTrace, so an unmapped path ends the request
                // without sending.
                Tuple<Guid, long, string> route = PeerAPI.pathMapper(peer, model, transferRequest.Path).Value;
                long permissions = route.Item2;
                string realPath = route.Item3;
                // Goes on when either of the two low permission bits is set. With permissions 2,
                // (2&1) is 0 but (2&2) is 2, so it continues. With permissions 4 neither bit is
                // set, and the workflow ends through Zero.
                if ((permissions & 1L) == 1L || (permissions & 2L) == 2L)
                {
                    // The existence check runs before any data is sent. FileExistsHandler receives
                    // its result and decides what to send from it.
                    FSharpAsync<bool> fileExists = model.Fs.FileExists(realPath);
                    FSharpFunc<bool, FSharpAsync<Unit>> sendFile = new FileExistsHandler(dataChannel, model, transferRequest, send, waitForClose, requestId, peer, permissions, realPath);
                    return AsyncPrimitives.MakeAsync<Unit>(new FileExistsStep(fileExists, sendFile));
                }
                // Zero completes at once with unit. On this path nothing is written to the channel
                // and nothing is logged.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        /// <summary>
        /// Runs the StartChild computation and gives its result, an async that awaits the close, to
        /// the binder. The close wait is launched here, before SendRequestedFile runs, rather than
        /// when it is later awaited.
        /// </summary>
        [Serializable]
        internal sealed class BindWaitForClose : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            public FSharpAsync<FSharpAsync<Unit>> computation;
            public FSharpFunc<FSharpAsync<Unit>, FSharpAsync<Unit>> binder;

            internal BindWaitForClose(FSharpAsync<FSharpAsync<Unit>> computation, FSharpFunc<FSharpAsync<Unit>, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, FSharpAsync<Unit>>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Chooses how bytes go onto the channel, launches the close wait and then binds into
        /// SendRequestedFile. Only DownloadType.Binary uses SendBinaryHandler, and every other
        /// download type falls to SendBase64Message.
        /// </summary>
        [Serializable]
        internal sealed class PrepareSend : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public PeerId peerId;
            public WebRTC.RTCDataChannelBase dataChannel;
            public CoreTypes.CoreModel model;
            public CoreTypes.TransferRequest transferRequest;

            internal PrepareSend(PeerId peerId, WebRTC.RTCDataChannelBase dataChannel, CoreTypes.CoreModel model, CoreTypes.TransferRequest transferRequest)
            {
                this.peerId = peerId;
                this.dataChannel = dataChannel;
                this.model = model;
                this.transferRequest = transferRequest;
            }

            public override FSharpAsync<Unit> Invoke(Unit _arg1)
            {
                FSharpFunc<byte[], FSharpAsync<Unit>> send;
                if (transferRequest.DownloadType.Equals(CoreTypes.DownloadType.Binary))
                {
                    send = new SendBinaryHandler(dataChannel);
                }
                else
                {
                    send = new SendBase64Message(dataChannel);
                }
                // This completes when the data channel's close is signalled through the
                // continuations that SetCloseHandler registers.
                FSharpAsync<Unit> channelClosed = FSharpAsync.FromContinuations<Unit>(new SetCloseHandler(dataChannel));
                // A null timeout gives the child no time limit. The result is an async that, when
                // awaited, waits for the close signal already being listened for and does not
                // start a second listener.
                FSharpAsync<FSharpAsync<Unit>> waitForClose = FSharpAsync.StartChild<Unit>(channelClosed, null);
                FSharpFunc<FSharpAsync<Unit>, FSharpAsync<Unit>> sendFile = new SendRequestedFile(peerId, dataChannel, model, transferRequest, send);
                return AsyncPrimitives.MakeAsync<Unit>(new BindWaitForClose(waitForClose, sendFile));
            }
        }

        /// <summary>
        /// Binds the thread switch to PrepareSend, so PrepareSend and everything after it start on
        /// the thread that SwitchToNewThread creates.
        /// </summary>
        [Serializable]
        internal sealed class BindAfterThreadSwitch : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            public FSharpAsync<Unit> computation;
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            internal BindAfterThreadSwitch(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// ServeTransferRequest passes this to Delay as its body. It moves the rest of the transfer
        /// off the caller's thread onto a newly created thread instead of a pool thread.
        /// </summary>
        [Serializable]
        internal sealed class RunOnNewThread : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public PeerId peerId;
            public WebRTC.RTCDataChannelBase dataChannel;
            public CoreTypes.CoreModel model;
            public CoreTypes.TransferRequest transferRequest;

            internal RunOnNewThread(PeerId peerId, WebRTC.RTCDataChannelBase dataChannel, CoreTypes.CoreModel model, CoreTypes.TransferRequest transferRequest)
            {
                this.peerId = peerId;
                this.dataChannel = dataChannel;
                this.model = model;
                this.transferRequest = transferRequest;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                FSharpAsync<Unit> switchThread = FSharpAsync.SwitchToNewThread();
                FSharpFunc<Unit, FSharpAsync<Unit>> prepareSend = new PrepareSend(peerId, dataChannel, model, transferRequest);
                return AsyncPrimitives.MakeAsync<Unit>(new BindAfterThreadSwitch(switchThread, prepareSend));
            }
        }

        /// <summary>
        /// Holds no state, so the single shared Instance serves every transfer. The async it
        /// returns, not the exception, becomes the result of the failed workflow.
        /// </summary>
        [Serializable]
        internal sealed class HandleTransferError : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>>
        {
            internal HandleTransferError()
            {
            }

            public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception e)
            {
                return FSharpOption<FSharpAsync<Unit>>.Some(CoreState.logErrorWithStackTrace(e));
            }

            internal static readonly HandleTransferError Instance = new HandleTransferError();
        }

        [Serializable]
        internal sealed class TryTransfer : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            /// <summary>
            /// This is the deferred transfer chain, and the try-with is applied only when the async
            /// is run.
            /// </summary>
            public FSharpAsync<Unit> computation;

            internal TryTransfer(FSharpAsync<Unit> computation)
            {
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                // The handler always returns Some, so every exception from the whole chain is
                // taken over by logErrorWithStackTrace and none is rethrown to the caller. This covers
                // the thread switch, the peer lookup, the path mapping and the send.
                return AsyncPrimitives.TryWith<Unit>(ctxt, computation, HandleTransferError.Instance);
            }
        }

        /// <summary>
        /// Handles one transfer request. Invoking it only builds the workflow, and nothing happens
        /// until the returned async is run. Because Delay keeps the construction of RunOnNewThread
        /// inside the try-with, even an exception thrown while building the chain is logged and
        /// does not escape.
        /// </summary>
        [Serializable]
        internal sealed class ServeTransferRequest : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public PeerId peerId;
            public WebRTC.RTCDataChannelBase dataChannel;
            public CoreTypes.CoreModel model;
            public CoreTypes.TransferRequest transferRequest;

            internal ServeTransferRequest(PeerId peerId, WebRTC.RTCDataChannelBase dataChannel, CoreTypes.CoreModel model, CoreTypes.TransferRequest transferRequest)
            {
                this.peerId = peerId;
                this.dataChannel = dataChannel;
                this.model = model;
                this.transferRequest = transferRequest;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                FSharpAsync<Unit> transfer = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new RunOnNewThread(peerId, dataChannel, model, transferRequest));
                return AsyncPrimitives.MakeAsync<Unit>(new TryTransfer(transfer));
            }
        }

        /// <summary>
        /// Completes the async at once with the stored option and does not wait or switch threads.
        /// </summary>
        [Serializable]
        internal sealed class ReturnFcmToken : FSharpFunc<AsyncActivation<FSharpOption<string>>, AsyncReturn>
        {
            public FSharpOption<string> value;

            internal ReturnFcmToken(FSharpOption<string> value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<FSharpOption<string>> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        /// <summary>
        /// The singleton token source used by CreateDeviceRegistration, so the registration built
        /// there never carries a token.
        /// </summary>
        [Serializable]
        internal sealed class NoFcmToken : FSharpFunc<Unit, FSharpAsync<FSharpOption<string>>>
        {
            internal NoFcmToken()
            {
            }

            public override FSharpAsync<FSharpOption<string>> Invoke(Unit unitVar)
            {
                // F# represents the None case of an option as null, so this completes with None.
                FSharpOption<string> fcmToken = null;
                return AsyncPrimitives.MakeAsync<FSharpOption<string>>(new ReturnFcmToken(fcmToken));
            }

            internal static readonly NoFcmToken Instance = new NoFcmToken();
        }

        [Serializable]
        internal sealed class ReturnDeviceRegistration : FSharpFunc<AsyncActivation<DeviceRegistration>, AsyncReturn>
        {
            public DeviceRegistration device;

            internal ReturnDeviceRegistration(DeviceRegistration device)
            {
                this.device = device;
            }

            public override AsyncReturn Invoke(AsyncActivation<DeviceRegistration> ctxt)
            {
                return ctxt.OnSuccess(device);
            }
        }

        /// <summary>
        /// Turns the token option into a DeviceRegistration. The token is its only input, and the
        /// other values come from the model it holds.
        /// </summary>
        [Serializable]
        internal sealed class BuildDeviceRegistration : FSharpFunc<FSharpOption<string>, FSharpAsync<DeviceRegistration>>
        {
            public CoreTypes.CoreModel model;

            internal BuildDeviceRegistration(CoreTypes.CoreModel model)
            {
                this.model = model;
            }

            public override FSharpAsync<DeviceRegistration> Invoke(FSharpOption<string> fcmToken)
            {
                // The registration holds the public key string, the optional token, the device
                // name and platform, and the runtime description (Dependencies.DeviceInfo) as the app version,
                // all taken from the model at call time.
                DeviceRegistration device = new DeviceRegistration(model.KeyPair.PublicStr, fcmToken, model.Name, model.Dependencies.DeviceType, model.Dependencies.DeviceInfo);
                // Completes with the built record right away, so the registration async ends as
                // soon as the token step ends.
                return AsyncPrimitives.MakeAsync<DeviceRegistration>(new ReturnDeviceRegistration(device));
            }
        }

        /// <summary>
        /// Runs the token async and passes its option result into BuildDeviceRegistration.
        /// </summary>
        [Serializable]
        internal sealed class BindFcmToken : FSharpFunc<AsyncActivation<DeviceRegistration>, AsyncReturn>
        {
            public FSharpAsync<FSharpOption<string>> computation;
            public FSharpFunc<FSharpOption<string>, FSharpAsync<DeviceRegistration>> binder;

            internal BindFcmToken(FSharpAsync<FSharpOption<string>> computation, FSharpFunc<FSharpOption<string>, FSharpAsync<DeviceRegistration>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<DeviceRegistration> ctxt)
            {
                return AsyncPrimitives.Bind<DeviceRegistration, FSharpOption<string>>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// The model fields are read in the bound continuation after the token step has finished,
        /// not when this async is created.
        /// </summary>
        [Serializable]
        internal sealed class CreateDeviceRegistration : FSharpFunc<Unit, FSharpAsync<DeviceRegistration>>
        {
            public CoreTypes.CoreModel model;

            internal CreateDeviceRegistration(CoreTypes.CoreModel model)
            {
                this.model = model;
            }

            public override FSharpAsync<DeviceRegistration> Invoke(Unit unitVar)
            {
                // Delay means NoFcmToken is invoked only when the registration async is run.
                FSharpAsync<FSharpOption<string>> fcmToken = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<FSharpOption<string>>(NoFcmToken.Instance);
                FSharpFunc<FSharpOption<string>, FSharpAsync<DeviceRegistration>> build = new BuildDeviceRegistration(model);
                return AsyncPrimitives.MakeAsync<DeviceRegistration>(new BindFcmToken(fcmToken, build));
            }
        }

        /// <summary>
        /// Calls the API with the token string, None for the optional Guid and an empty Guid list.
        /// The result is a map from Guid to Device.
        /// </summary>
        [Serializable]
        internal sealed class FetchDevices : FSharpFunc<Unit, FSharpAsync<FSharpMap<Guid, Device>>>
        {
            public TokenResult token;

            internal FetchDevices(TokenResult token)
            {
                this.token = token;
            }

            public override FSharpAsync<FSharpMap<Guid, Device>> Invoke(Unit unitVar)
            {
                return CoreTypes.API.GetDevicesForUser.Invoke(new Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>(token.Token, null, FSharpList<Guid>.Empty));
            }
        }

        /// <summary>
        /// Completes an async right away with the stored device map.
        /// </summary>
        [Serializable]
        internal sealed class ReturnDevices : FSharpFunc<AsyncActivation<FSharpMap<Guid, Device>>, AsyncReturn>
        {
            public FSharpMap<Guid, Device> value;

            internal ReturnDevices(FSharpMap<Guid, Device> value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<FSharpMap<Guid, Device>> ctxt)
            {
                return ctxt.OnSuccess(value);
            }
        }

        [Serializable]
        internal sealed class HandleDevicesError : FSharpFunc<Exception, FSharpOption<FSharpAsync<FSharpMap<Guid, Device>>>>
        {
            public CoreTypes.CoreModel model;

            internal HandleDevicesError(CoreTypes.CoreModel model)
            {
                this.model = model;
            }

            public override FSharpOption<FSharpAsync<FSharpMap<Guid, Device>>> Invoke(Exception e)
            {
                // This handler also always returns Some. Any failure from the device fetch is
                // replaced by the map that devicesOnError produces, and the exception is never
                // rethrown.
                return FSharpOption<FSharpAsync<FSharpMap<Guid, Device>>>.Some(CoreState.devicesOnError(model, e));
            }
        }

        /// <summary>
        /// Each run creates a new HandleDevicesError that carries the model, so devicesOnError
        /// receives it with the exception.
        /// </summary>
        [Serializable]
        internal sealed class TryFetchDevices : FSharpFunc<AsyncActivation<FSharpMap<Guid, Device>>, AsyncReturn>
        {
            public CoreTypes.CoreModel model;
            public FSharpAsync<FSharpMap<Guid, Device>> computation;

            internal TryFetchDevices(CoreTypes.CoreModel model, FSharpAsync<FSharpMap<Guid, Device>> computation)
            {
                this.model = model;
                this.computation = computation;
            }

            public override AsyncReturn Invoke(AsyncActivation<FSharpMap<Guid, Device>> ctxt)
            {
                return AsyncPrimitives.TryWith<FSharpMap<Guid, Device>>(ctxt, computation, new HandleDevicesError(model));
            }
        }

        /// <summary>
        /// Wraps the fetch in Delay so the API call is made only when the async runs. This also
        /// keeps a failure while starting the call inside the try-with, where devicesOnError's map
        /// replaces it. The caller gets a map unless the async from devicesOnError itself fails.
        /// </summary>
        [Serializable]
        internal sealed class GetDevicesForUser : FSharpFunc<Unit, FSharpAsync<FSharpMap<Guid, Device>>>
        {
            public TokenResult token;
            public CoreTypes.CoreModel model;

            internal GetDevicesForUser(TokenResult token, CoreTypes.CoreModel model)
            {
                this.token = token;
                this.model = model;
            }

            public override FSharpAsync<FSharpMap<Guid, Device>> Invoke(Unit unitVar)
            {
                // FetchDevices is invoked lazily here, so the token is read when the fetch starts,
                // not when GetDevicesForUser is built.
                FSharpAsync<FSharpMap<Guid, Device>> devices = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<FSharpMap<Guid, Device>>(new FetchDevices(token));
                return AsyncPrimitives.MakeAsync<FSharpMap<Guid, Device>>(new TryFetchDevices(model, devices));
            }
        }
    }
}
