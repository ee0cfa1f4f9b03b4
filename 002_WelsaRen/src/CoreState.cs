/*
 * Holds process-wide state and command helpers for an Elmish-style core: the current model, the
 * dispatch function, event streams for messages and errors, a client proxy, and a search mailbox
 * that starts when the class is first used. cmdAsync and waitAndRetry wrap an async computation as
 * an Elmish command. The command runs the computation under a blocking timeout and turns any
 * failure into a fallback or retry message, logging each failure through logEvent.
 * refreshMountsForLogin and mountDevicesForPath look at the requested path and the existing
 * mounts, then either mount local drives under this device's path or ask the API for devices and
 * mount those.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fable.Remoting.DotnetClient;
using Fable.SignalR;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using static WelsaRen.CoreTypes;

namespace WelsaRen
{
    public static partial class CoreState
    {
        /// <summary>
        /// Twenty seconds when read as milliseconds, which is the unit the timeout parameters below
        /// pass to FSharpAsync.RunSynchronously.
        /// </summary>
        public const int DEFAULT_TIMEOUT = 20000;

        public static bool typeHasThumbnail(Streams.FileType t)
        {
            // Only union tags 0 and 1 count as having a thumbnail; every other case, including any
            // case added later, returns false.
            if (t.Tag == 0 || t.Tag == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Shared mutable model, readable and writable from anywhere in the process; nothing in
        /// this class synchronizes access to it.
        /// </summary>
        public static CoreModel currentModel { get; set; }

        internal static FSharpFunc<CoreMsg, Unit> dispatch { get; set; }
        /// <summary>
        /// Each event carries two models and the message as one tuple; the field only creates the
        /// event and does not decide when it is raised.
        /// </summary>
        internal static FSharpEvent<Tuple<CoreModel, CoreModel, CoreMsg>> msgEvents { get; } =
            new FSharpEvent<Tuple<CoreModel, CoreModel, CoreMsg>>();

        internal static FSharpEvent<Tuple<CoreModel, Exception>> errorEvents { get; } =
            new FSharpEvent<Tuple<CoreModel, Exception>>();

        internal static ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClientProxy { get; } = new CoreState.CoreClient();


        /// <summary>
        /// Every error path in this class reports through this delegate, so replacing it redirects
        /// all of their logging at once.
        /// </summary>
        public static FSharpFunc<EventType, Unit> logEvent { get; set; } = SendEvent.Instance;
        internal static AppDomain currentDomain { get; } = AppDomain.CurrentDomain;

        /// <summary>
        /// Started during static initialization, so the mailbox loop is already running before any
        /// caller posts a string-and-callback pair to it.
        /// </summary>
        public static FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>> searchProcessor { get; } = FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>>.Start(SearchProcessorBody.Instance, null);


        /// <summary>
        /// The ref cell is the loop's mutable state, shared by each message it handles; Delay means
        /// nothing runs until the mailbox starts the computation.
        /// </summary>
        internal static FSharpAsync<a> searchLoop<a>(FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>> inbox, FSharpRef<string> currentSearchString, Unit unitVar0)
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<a>(new SearchLoop<a>(inbox, currentSearchString));
        }

        /// <summary>
        /// Startup commands: build the hub connection to the bridge and start it (RegisterHub hands
        /// it to the model), then refresh the file browser at the root path.
        /// </summary>
        public static FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>> registerHubCmd { get; } =
            FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Cons(
                Fable.SignalR.Elmish.Cmd.SignalR.connect(NewRegisterHubMsg.Instance, ConfigureBridgeHub.Instance).Head,
                FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Cons(
                    FuncConvert.FromAction<FSharpFunc<CoreMsg, Unit>>(dispatch => dispatch.Invoke(CoreMsg.NewRefreshFileBrowser(FSharpList<Tuple<string, bool>>.Cons(new Tuple<string, bool>("", true), FSharpList<Tuple<string, bool>>.Empty)))),
                    FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty));

        public static FSharpList<FSharpFunc<FSharpFunc<a, Unit>, Unit>> cmdAsync<a>(a defaultCmd, int timeout, FSharpAsync<a> aCmd)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;

            // A failure inside aCmd is logged and replaced by defaultCmd, so this inner
            // computation never ends in an exception.
            FSharpAsync<a> cmd = builder.Delay<a>(FuncConvert.FromFunc<Unit, FSharpAsync<a>>(_arg1 =>
            {
                return builder.TryWith<a>(aCmd, FuncConvert.FromFunc<Exception, FSharpAsync<a>>(e =>
                {
                    logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
                    return builder.Return<a>(defaultCmd);
                }));
            }));

            FSharpAsync<a> cancelCmd = builder.Delay<a>(FuncConvert.FromFunc<Unit, FSharpAsync<a>>(_arg2 =>
            {
                return builder.TryWith<a>(builder.Delay<a>(FuncConvert.FromFunc<Unit, FSharpAsync<a>>(_arg3 =>
                {
                    // RunSynchronously blocks until cmd finishes or timeout milliseconds pass;
                    // when the time runs out it throws, and the handler below catches that.
                    return builder.Return<a>(FSharpAsync.RunSynchronously<a>(cmd, FSharpOption<int>.Some(timeout), null));
                })), FuncConvert.FromFunc<Exception, FSharpAsync<a>>(e =>
                {
                    logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
                    return builder.Return<a>(defaultCmd);
                }));
            }));

            // The dispatched message is aCmd's result on success and defaultCmd after an exception
            // or a timeout, so the update loop always receives exactly one message.
            return Elmish.Cmd.OfAsyncWith.result<a>(FuncConvert.FromAction<FSharpAsync<Unit>>(computation => FSharpAsync.StartImmediate(computation, null)), cancelCmd);
        }

        internal static FSharpAsync<CoreMsg> logErrorAndContinue(CoreMsg nextCommand, Exception e)
        {
            // Logs through logEvent and also prints "Error: <message>" to standard output, then
            // yields nextCommand so the caller can continue with that message.
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            var errorFormat = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit>("Error: %s");
            PrintfModule.PrintFormatToTextWriter(Console.Out, errorFormat).Invoke(e.Message);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<CoreMsg>(nextCommand);
        }

        internal static FSharpAsync<CoreMsg> logErrorAndResume(CoreMsg nextCommand, Exception e)
        {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            var errorFormat = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit>("Error: %s");
            PrintfModule.PrintFormatToTextWriter(Console.Out, errorFormat).Invoke(e.Message);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<CoreMsg>(nextCommand);
        }

        /// <summary>
        /// Builds an AsyncUpdate that sleeps wait(attemptNum) ms and reruns cmd under timeout; a
        /// negative timesToRetry retries without limit, otherwise defaultCmd follows the last try.
        /// </summary>
        internal static CoreMsg retryUpdate(int timesToRetry, FSharpFunc<int, int> wait, CoreMsg defaultCmd, int timeout, FSharpAsync<CoreMsg> cmd, int attemptNum)
        {
            // waitAndRetry starts attemptNum at 0; the message wraps every argument, so each later
            // attempt can rebuild its own state from it.
            return CoreMsg.NewAsyncUpdate(new RetryAttemptUpdate(timesToRetry, wait, defaultCmd, timeout, cmd, attemptNum));
        }


        internal static FSharpAsync<CoreMsg> logErrorAndDefault(CoreMsg defaultCmd, Exception e)
        {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            var errorFormat = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit>("Error: %s");
            PrintfModule.PrintFormatToTextWriter(Console.Out, errorFormat).Invoke(e.Message);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<CoreMsg>(defaultCmd);
        }

        internal static FSharpAsync<CoreMsg> logErrorAndFallBack(CoreMsg defaultCmd, Exception e)
        {
            logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            var errorFormat = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit>("Error: %s");
            PrintfModule.PrintFormatToTextWriter(Console.Out, errorFormat).Invoke(e.Message);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<CoreMsg>(defaultCmd);
        }

        public static FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>> waitAndRetry(int timesToRetry, FSharpFunc<int, int> wait, CoreMsg defaultCmd, int timeout, FSharpAsync<CoreMsg> cmd)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Built once, before cmd runs, so every failure path below dispatches this same
            // first-attempt retry message.
            var retrying = retryUpdate(timesToRetry, wait, defaultCmd, timeout, cmd, 0);
            var command = builder.Delay<CoreMsg>(FuncConvert.FromFunc<Unit, FSharpAsync<CoreMsg>>(_arg1 =>
            {
                // An exception thrown by cmd is logged and printed, and the command then yields
                // the retry message instead of failing.
                return builder.TryWith<CoreMsg>(cmd, FuncConvert.FromFunc<Exception, FSharpAsync<CoreMsg>>(e =>
                {
                    return logErrorAndContinue(retrying, e);
                }));
            }));
            var timedCommand = builder.Delay<CoreMsg>(FuncConvert.FromFunc<Unit, FSharpAsync<CoreMsg>>(_arg2 =>
            {
                return builder.TryWith<CoreMsg>(builder.Delay<CoreMsg>(FuncConvert.FromFunc<Unit, FSharpAsync<CoreMsg>>(_arg3 =>
                {
                    // A timeout here throws out of RunSynchronously and goes to the handler below,
                    // which also yields the retry message. Only success dispatches cmd's own
                    // result.
                    return builder.Return<CoreMsg>(FSharpAsync.RunSynchronously<CoreMsg>(command, FSharpOption<int>.Some(timeout), null));
                })), FuncConvert.FromFunc<Exception, FSharpAsync<CoreMsg>>(e =>
                {
                    return logErrorAndResume(retrying, e);
                }));
            }));
            // StartImmediate begins on the current thread, so the blocking wait inside timedCommand runs
            // there until its first asynchronous switch.
            return Elmish.Cmd.OfAsyncWith.result<CoreMsg>(FuncConvert.FromAction<FSharpAsync<Unit>>(computation => FSharpAsync.StartImmediate(computation, null)), timedCommand);
        }
        public static void dispose(CoreModel model)
        {
            // Disposes the hub when the model holds one; when Hub is None, nothing happens.
            OptionModule.Iterate(FuncConvert.FromAction<Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg>>(a => a.Dispose()), model.Hub);
        }

        internal static FSharpAsync<Unit> mountDevicesForPath(bool refresh, CoreModel model, FSharpMap<string, Dependencies.MountedFileSystemInfo> mountedFS, string path, TokenResult loginToken, string thisDevicePath, Unit unitVar)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;

            bool mountThisDevice;
            // Example: with thisDevicePath "/<id>", a refreshed request for exactly "/<id>" always
            // mounts the drives. An unrefreshed "/<id>" falls into the next branch, because the
            // path starts with itself.
            if (string.Equals(path, thisDevicePath) && refresh)
            {
                mountThisDevice = true;
            }
            else if (path.StartsWith(thisDevicePath))
            {
                // Below this device's path, local drives are mounted only when nothing is mounted
                // under this device's root yet.
                mountThisDevice = SeqModule.TryFind<KeyValuePair<string, Dependencies.MountedFileSystemInfo>>(new IsUnderDevicePath(thisDevicePath), mountedFS) == null;
            }
            else
            {
                mountThisDevice = false;
            }

            if (mountThisDevice)
            {
                // Only drives that FileSystemForDrive maps to a file system are kept; the array is
                // built once so MountDrive receives the full set.
                var driveFileSystems = SeqModule.ToArray(SeqModule.Choose<string, Dependencies.IFileSystem>(model.Dependencies.FileSystemForDrive, model.Dependencies.Storage.GetDrives()));
                // Each drive is mounted under this device's path (MountDrive).
                SeqModule.Iterate(new MountDrive(model, loginToken, thisDevicePath, driveFileSystems), driveFileSystems);
                // When drives are mounted, the method returns here and never reaches the device
                // search below.
                return builder.Zero();
            }

            bool mountSearch;
            // The root itself is searched when a refresh is asked for, or when nothing is mounted
            // under the devices root yet.
            if (string.Equals(path, "/8ddcca43-3362-48cb-b076-bdd604e05722")
                && (refresh || SeqModule.TryFind<KeyValuePair<string, Dependencies.MountedFileSystemInfo>>(IsUnderDevicesRoot.Instance, mountedFS) == null))
            {
                mountSearch = true;
            }
            else if (path.StartsWith("/8ddcca43-3362-48cb-b076-bdd604e05722"))
            {
                // The root string is 37 characters. Character 37 is a slash, and characters 38 to
                // 73 hold a 36-character GUID, so the first 74 characters name one device folder.
                // For example, "<root>/<guid>/docs" is searched only if "<root>/<guid>" is not
                // already a key in mountedFS. Shorter paths are never searched.
                mountSearch = path.Length >= 74 && !mountedFS.ContainsKey(path.Substring(0, 74));
            }
            else
            {
                mountSearch = false;
            }

            if (mountSearch)
            {
                FSharpAsync<FSharpMap<Guid, Device>> query;
                if (string.Equals(path, "/8ddcca43-3362-48cb-b076-bdd604e05722"))
                {
                    // No device ids are given here, which queries every device of the user that
                    // belongs to the token.
                    query = API.GetDevicesForUser.Invoke(new Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>(loginToken.Token, null, FSharpList<Guid>.Empty));
                }
                else
                {
                    // Guid.Parse runs while the computation is being built, so a malformed segment
                    // throws from this method itself rather than from inside the returned async.
                    query = API.GetDevicesForUser.Invoke(new Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>(loginToken.Token, null, FSharpList<Guid>.Cons(Guid.Parse(path.Substring(38, 36)), FSharpList<Guid>.Empty)));
                }
                var continuation = FuncConvert.FromFunc<FSharpMap<Guid, Device>, FSharpAsync<Unit>>(m =>
                {
                    // An empty result is reported through logEvent as an error and mounts nothing.
                    if (SeqModule.IsEmpty(m))
                    {
                        logEvent.Invoke(EventType.NewError("Search Error", "No Devices Found."));
                        return builder.Zero();
                    }
                    // Only mounting is guarded: exceptions from MountFoundDevices are logged and
                    // swallowed. A failure of the query itself is not caught here and propagates
                    // to whoever runs the async.
                    return builder.TryWith<Unit>(builder.Delay<Unit>(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_arg1 =>
                    {
                        return new MountFoundDevices(model, loginToken).Invoke(m);
                    })), FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(e =>
                    {
                        logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
                        return builder.Zero();
                    }));
                });

                return builder.Bind<FSharpMap<Guid, Device>, Unit>(query, continuation);
            }
            else
            {
                return builder.Zero();
            }
        }

        internal static FSharpAsync<Unit> refreshMountsForLogin(bool refresh, CoreModel model, FSharpMap<string, Dependencies.MountedFileSystemInfo> mountedFS, string path, FSharpOption<TokenResult> matchValue, Unit unitVar)
        {
            // The caller must pass Some; reading Value on None throws instead of returning an
            // empty mount.
            var loginToken = matchValue.Value;
            // Device path is a slash followed by the device id in its default Guid format, for
            // example "/" plus 36 characters.
            var thisDevicePath = PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string>("/%s")).Invoke(loginToken.DeviceId.ToString());
            if ((string.Equals(path, "") || string.Equals(path, "/")) && refresh)
            {
                var driveFileSystems = SeqModule.ToArray(SeqModule.Choose<string, Dependencies.IFileSystem>(model.Dependencies.FileSystemForDrive, model.Dependencies.Storage.GetDrives()));
                SeqModule.Iterate(FuncConvert.FromAction<Dependencies.IFileSystem>(d =>
                {
                    // This device's own mount is kept; every other local drive root is removed,
                    // ready for later remounting.
                    if (!string.Equals(d.Root, thisDevicePath))
                    {
                        model.Fs.UnMount(d.Root);
                    }
                }), driveFileSystems);
                // Each fixed root is unmounted first and then mounted again with nullFS, which
                // resets it to an empty placeholder. The boolean results are not checked.
                var b1 = model.Fs.UnMount("/8ddcca43-3362-48cb-b076-bdd604e05722");
                b1 = model.Fs.Mount("/8ddcca43-3362-48cb-b076-bdd604e05722", Dependencies.nullFS, null, FSharpOption<int>.Some(-99), null);
                b1 = model.Fs.UnMount("/e6a7bfe6-74ce-4d55-9811-1286e53230f3");
                b1 = model.Fs.Mount("/e6a7bfe6-74ce-4d55-9811-1286e53230f3", Dependencies.nullFS, null, FSharpOption<int>.Some(-98), null);
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
            else
            {
                // Any other path, and a root request without refresh, goes to the per-path
                // mounting logic.
                return mountDevicesForPath(refresh, model, mountedFS, path, loginToken, thisDevicePath, null);
            }
        }
    }
}
