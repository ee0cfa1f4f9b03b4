using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static WelsaRen.CoreTypes;

namespace Bootstrap
{
    internal static partial class ServiceWorkflows
    {
        internal static void MakeExecutable(string path)
        {
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }

        /// <summary>
        /// Runs t when the boxed workflow starts and hands its result on as an object.
        /// </summary>
        [Serializable]
        internal sealed class DelayedAsync<T> : FSharpFunc<Unit, FSharpAsync<object>>
        {
            public FSharpAsync<T> t;

            internal DelayedAsync(FSharpAsync<T> t)
            {
                this.t = t;
            }

            public override FSharpAsync<object> Invoke(Unit unitVar) =>
                FSharpAsync.AwaitTask(FSharpAsync.StartAsTask(t, null, null).ContinueWith(task => (object)task.Result));
        }
    }

    /// <summary>
    /// The service has no window: a notification is written to the log.
    /// </summary>
    [Serializable]
    internal sealed class NotificationHandler : FSharpFunc<Notification, Unit>
    {
        public override Unit Invoke(Notification notification)
        {
            Console.WriteLine($"Notification: {notification.Title}: {notification.Message}");
            return null;
        }

        internal static readonly NotificationHandler Instance = new NotificationHandler();
    }

    /// <summary>
    /// A local drive, by its root, as a file system.
    /// </summary>
    [Serializable]
    internal sealed class FileSystemLookup : FSharpFunc<string, FSharpOption<WelsaRen.Dependencies.IFileSystem>>
    {
        public override FSharpOption<WelsaRen.Dependencies.IFileSystem> Invoke(string root) =>
            Directory.Exists(root) ? FSharpOption<WelsaRen.Dependencies.IFileSystem>.Some(new LocalFileSystem(root)) : null;

        internal static readonly FileSystemLookup Instance = new FileSystemLookup();
    }

    [Serializable]
    internal sealed class LocalFileSystem : WelsaRen.Dependencies.IFileSystem
    {
        public string Root { get; }

        internal LocalFileSystem(string root)
        {
            Root = root;
        }

        /// <summary>
        /// The drive's short name ("C" for C:\), "" for a root without one ("/").
        /// </summary>
        public string Name() => Path.GetFileName(Root.TrimEnd('/', '\\', ':'));

        public FSharpAsync<bool> FileExists(string path) => ExtraTopLevelOperators.DefaultAsyncBuilder.Return(File.Exists(Path.Join(Root, path)));

        public FSharpAsync<Streams.IStream> OpenFile(string path) =>
            ExtraTopLevelOperators.DefaultAsyncBuilder.Return<Streams.IStream>(new Streams.STREAM(new FileStream(Path.Join(Root, path), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)));

        /// <summary>
        /// The files and folders right in the folder at path under Root, by name.
        /// </summary>
        public global::FSharp.Control.IAsyncEnumerable<Tuple<string, Shared.EntryMetadata>> ListEntries(string path) =>
            global::FSharp.Control.AsyncSeq.ofSeq(new DirectoryInfo(Path.Join(Root, path)).EnumerateFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal)
                .Select(e => Tuple.Create(path.TrimEnd('/') + "/" + e.Name, e is DirectoryInfo ? Shared.EntryMetadata.Folder : Shared.EntryMetadata.File)));
    }

    [Serializable]
    internal sealed class InitialModelFactory : FSharpFunc<Dependencies, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>>
    {
        public override Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> Invoke(Dependencies dependencies) => WelsaRen.CoreState.init(dependencies);

        internal static readonly InitialModelFactory Instance = new InitialModelFactory();
    }

    [Serializable]
    internal sealed class ModelUpdater : FSharpFunc<CoreMsg, FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>>>
    {
        public override FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>> Invoke(CoreMsg msg) =>
            FuncConvert.FromFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>>(model => WelsaRen.CoreState.update(msg, model));

        internal static readonly ModelUpdater Instance = new ModelUpdater();
    }

    /// <summary>
    /// The last model, when the core stops: what it holds open is let go.
    /// </summary>
    [Serializable]
    internal sealed class ModelRenderer : FSharpFunc<CoreModel, Unit>
    {
        public override Unit Invoke(CoreModel model)
        {
            WelsaRen.CoreState.dispose(model);
            return null;
        }

        internal static readonly ModelRenderer Instance = new ModelRenderer();
    }
}

namespace Service
{
    internal static class ServiceHelper
    {
        /// <summary>
        /// The test to run, when started with "-t name".
        /// </summary>
        internal static FSharpOption<string> runTests { get; set; }

        /// <summary>
        /// Lets go of what a run before left in the group folder: the IPC files of its proxies.
        /// </summary>
        internal static void unmountGroupFolder()
        {
            var groupFolder = $"/Users/{WelsaRenMount.User}/Library/Group Containers/TEAMID0000.group.io.albevex.albevexMacOS";
            if (Directory.Exists(groupFolder))
                foreach (var file in Directory.EnumerateFiles(groupFolder, "*.bin"))
                    File.Delete(file);
        }
    }
}
