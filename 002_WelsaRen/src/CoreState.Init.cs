/*
 * Builds the starting state of the core message loop and the error handlers its async commands
 * use. init reads or creates the stored key, name and settings through dependencies.Storage,
 * applies development overrides to the shared Config, and records the two API version settings. It
 * then picks the peer connection factory, builds the CoreModel with its virtual file system, and
 * stores the model in currentModel. It returns the model with one batched command that starts
 * dispatch setup, the API version query, the server connection, hub registration and ping
 * handling. The handlers log an exception and turn it into a CoreMsg, so a failed async step still
 * yields a message.
 */
using System;
using System.Linq;
using static WelsaRen.Dependencies;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using static Shared.BridgeMessages;
using static Shared.Client;
using static WelsaRen.CoreTypes;
using static Shared.Security;
namespace WelsaRen
{
    public static partial class CoreState
    {
        public static Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> init(CoreTypes.Dependencies dependencies)
        {
            var privateKey = dependencies.Storage.CreateOrGetPrivateKey();
            // The public half of the key pair is derived from the stored private key, so the same
            // key yields the same identity on every start.
            var publicKey = ToURIBase64(privateKey);
            var name = dependencies.Storage.ReadSetting.Invoke("Name");
            // Only a null or empty name triggers generation. A whitespace-only name is kept, and a
            // generated name is written back so later starts reuse it.
            if(name == null || name.Equals(""))
            {
                var newName = dependencies.GenerateName.Invoke(null);
                FSharpFunc<string, string>.InvokeFast(dependencies.Storage.WriteSetting, "Name", newName);
                name = newName;
            }            

            var devSettingsServer = dependencies.Storage.ReadSetting.Invoke("DevSettingsServer");
            // Config is shared static state. The server override applies only when the setting has
            // non-whitespace text, and the value printed at the end of init reflects it.
            if (string.IsNullOrWhiteSpace(devSettingsServer) is false)
                Config.server = devSettingsServer;

            var devSettingsChunkSize = dependencies.Storage.ReadSetting.Invoke("DevSettingsChunkSize");
            // A blank or unparseable value leaves Config.chunkSize unchanged. For example "65536"
            // sets 65536, while "64k" fails TryParse and is ignored.
            if (string.IsNullOrWhiteSpace(devSettingsChunkSize)) { }
            else if (long.TryParse(devSettingsChunkSize, out var chunkSize))
                Config.chunkSize = chunkSize;
            else { /* no op */ }

            var oldApiVersion = dependencies.Storage.ReadSetting.Invoke("ApiVersion");
            var oldPeerApiVersion = dependencies.Storage.ReadSetting.Invoke("PeerApiVersion");
            // A stored value that differs, including null on a first run, is logged and
            // overwritten with the current version string. No other step depends on it here.
            if (!String.Equals(oldApiVersion, "0.8.4124"))
            {
                Console.Out.WriteLine("Migrating api from {0} to {1}", oldApiVersion, "0.8.4124");
                //save api version
                FSharpFunc<string, string>.InvokeFast(dependencies.Storage.WriteSetting, "ApiVersion", "0.8.4124");
            }

            if (!String.Equals(oldPeerApiVersion, "0.5.3242"))
            {
                Console.Out.WriteLine("Migrating peer api from {0} to {1}", oldPeerApiVersion, "0.5.3242");
                //save api version
                FSharpFunc<string, string>.InvokeFast(dependencies.Storage.WriteSetting, "PeerApiVersion", "0.5.3242");
            }

            //Check settings file
            var useNativeSetting = dependencies.Storage.ReadSetting.Invoke("UseNative");
            // A missing setting means true. Otherwise the value must equal bool.ToString()
            // exactly, which is "True", because String.Equals is case-sensitive; "true" in
            // lowercase therefore gives false.
            var useNative = string.IsNullOrEmpty(useNativeSetting) 
                ? true
                : string.Equals(useNativeSetting, true.ToString());
            Console.Out.WriteLine("UseNative:{0}", useNative ? "true" : "false");
            // The static factory is replaced only in the native case. Otherwise it keeps whatever
            // it already held.
            if (useNative)
                createPeerConnection = CreatePeerConnection.Instance;
            //Save
            FSharpFunc<string, string>.InvokeFast(dependencies.Storage.WriteSetting, "UseNative", useNative.ToString());




            var mountedPaths = dependencies.Storage.GetMappedPaths();

            // The second path map inverts the stored Guid-to-path map. If two Guids share a path,
            // MapModule.OfArray keeps the later entry in the key-ordered array.
            var m = new CoreModel(
                new KeyPair(privateKey, 
                    publicKey, null, ""),
                MapModule.Empty<string, CoreTypes.Peer>(),
                MapModule.Empty<Guid, Tuple<Type, FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>>>(),
                BridgeConnectionState.InitialState,
                FSharpOption<Fable.SignalR.Elmish.Elmish.Hub<ServerBridgeMsg, ClientBridgeMsg>>.None,
                dependencies,
                name,
                SetModule.Empty<string>(),
                FSharpOption<TokenResult>.None,
                mountedPaths,
                MapModule.OfArray(MapModule.ToArray(mountedPaths).Select(tup => new Tuple<string, Guid>(tup.Item2, tup.Item1)).ToArray()),
                MapModule.Empty<Guid, Device>(),
                new VFS("AlbeVex", FuncConvert.FromFunc<VFS, string, bool, FSharpAsync<Unit>>(mountBrowsedPath)),
                false,
                FSharpOption<bool>.None,
                MapModule.Empty<string, FSharpList<ClientBridgeMsg>>(),
                false
            );
            // These two fixed mount points get display names and icon overrides on the VFS right
            // after it is created, before any command runs.
            m.Fs.AddMountNormalizedPath("/8ddcca43-3362-48cb-b076-bdd604e05722", "/My Devices");
            // Overrides the default folder icon behavior, replacing it with a Devices icon
            m.Fs.AddMountIconOverides("/8ddcca43-3362-48cb-b076-bdd604e05722", new IconOverrides(FSharpOption<Icon>.Some(Icon.Devices), null));

            m.Fs.AddMountNormalizedPath("/e6a7bfe6-74ce-4d55-9811-1286e53230f3", "/Shared With Me");
            // Overrides the default folder icon behavior, replacing it with a Group icon
            m.Fs.AddMountIconOverides("/e6a7bfe6-74ce-4d55-9811-1286e53230f3", new IconOverrides(FSharpOption<Icon>.Some(Icon.Group), null));
            // The model is published to the static field before the commands are returned, so
            // commands started from the batch can read it.
            currentModel = m;
            Console.Out.WriteLine("Server: {0}", Config.server);


            // Delay defers the connection body, so nothing connects until the command runner
            // starts it.
            var connectToServer = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new ConnectToServerBody(dependencies, privateKey));


            var startupCmd = FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Cons(SetDispatch.Instance, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty);
            // The API version query and the server connection are each wrapped by waitAndRetry
            // with their own wait object, CoreMsg.Restart and DEFAULT_TIMEOUT.
            var checkApiVersionCmd = waitAndRetry(-1, ApiVersionRetryWait.Instance, CoreMsg.Restart, DEFAULT_TIMEOUT, ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(QueryApiVersion.Instance));
            var connectToServerCmd = waitAndRetry(-1, ConnectRetryWait.Instance, CoreMsg.Restart, DEFAULT_TIMEOUT, connectToServer);

            var handlePingsMsg = CoreMsg.HandlePings;
            var pingsWork = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(DelayedPing.Instance);
            var handlePingsWork = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new CmdWithDefault(handlePingsMsg, pingsWork));
            // The delayed ping work is wrapped with HandlePings as its default message and run as
            // a child under a try-with, then turned into a command started through startAsync.
            var handlePings = global::Elmish.Cmd.OfAsyncWith.result(startAsync, AsyncPrimitives.MakeAsync<CoreMsg>(new ChildTryWith(handlePingsMsg, ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new RunAsChild(handlePingsWork)))));

            var cmds = ListModule.OfArray(new[] { startupCmd, checkApiVersionCmd, connectToServerCmd, registerHubCmd, handlePings });
            // All five command lists are flattened into one command, so every startup effect
            // begins from the single result of init.
            var cmd = global::Elmish.Cmd.batch<FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>, CoreMsg>(cmds);
            return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(m, cmd);
        }
        
        /// <summary>
        /// The peer's setup error is logged as an event and on the console, then converted into a
        /// PeerDisconnected bridge message for that peer's id.
        /// </summary>
        internal static FSharpAsync<CoreMsg> HandlePeerConnectionError(CoreTypes.Peer peer, Exception e)
        {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.WriteLine("Error setting up peer from offer: {0}", e.Message);
            var disconnectPeer = CoreMsg.NewBridgeMsg(ClientBridgeMsg.NewPeerDisconnected(peer.PeerId));
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(disconnectPeer);
        }
        

        /// <summary>
        /// The exception is logged, and the given message is returned unchanged, so the async
        /// command completes with defaultCmd instead of faulting.
        /// </summary>
        internal static FSharpAsync<CoreMsg> HandleCmdError(CoreMsg defaultCmd, Exception e)
        {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write("Error: {0}", e.Message);
            
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(defaultCmd);
        }

        /// <summary>
        /// The body is the same as HandleCmdError: it logs, then returns defaultCmd. Any retry
        /// behavior depends on which message the caller passes.
        /// </summary>
        internal static FSharpAsync<CoreMsg> HandleCmdErrorWithRetry(CoreMsg defaultCmd, Exception e)
        {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            Console.Out.Write("Error: {0}", e.Message);
            
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(defaultCmd);
        }
    }
}
