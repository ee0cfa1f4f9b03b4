/*
 * Prepares a per-user group container folder as an exchange point for requests. Mount clears the
 * folder, creates an empty server.bin inbox and registers a file presenter on it that writes
 * incoming request bytes into an unbounded channel. The reader side of that channel is then passed
 * with the core client to the proxy listener, together with proxy and stream handler creators
 * rooted in the same folder and a Guid-keyed dictionary. User is static and must be set before
 * Mount builds the path. A small helper boxes an F# async result to object.
 */
namespace Service;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Channels;

using Foundation;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using AlbeVexIOS.Shared;
using static Library;

[Serializable]
public partial class WelsaRenMount : IDisposable
{
    internal object fileProviderManager = null;

    internal WelsaRen.CoreTypes.ICoreClient<WelsaRen.CoreTypes.CoreModel, WelsaRen.CoreTypes.CoreMsg> coreClient;

    public WelsaRenMount(WelsaRen.CoreTypes.ICoreClient<WelsaRen.CoreTypes.CoreModel, WelsaRen.CoreTypes.CoreMsg> coreClient) {
        this.coreClient = coreClient;
    }

    public static string User {get;set;} = "";

    public WelsaRen.CoreTypes.CoreModel Model
    {
        get {
            return coreClient.Model;
        }
    }

    public void Mount() {
        var groupFolder = NSUrl.FromFilename($"/Users/{User}/Library/Group Containers/TEAMID0000.group.io.albevex.albevexMacOS");
        var serverBin = groupFolder.Append("server.bin", false);

        // crappy cleanup code as intVfsApp documents are not cleaned up on exit
        if (File.Exists(serverBin.Path))
            File.Delete(serverBin.Path);

        // Removes every remaining top-level file in the folder before server.bin is recreated
        // below; subfolders are left in place.
        foreach (var file in Directory.EnumerateFiles(groupFolder.Path).Select(x => new FileInfo(x)))
            file.Delete();

        File.WriteAllText(serverBin.Path, "");
        Console.WriteLine(groupFolder.Path);

        Bootstrap.Mac.EnsureInbox(serverBin.Path);
        Console.WriteLine($"Server URL: {serverBin.Path}");

        // Unbounded, so writes from the presenter never have to wait for the reader to catch up.
        var requestChannel = Channel.CreateUnbounded<byte[]>();

        var presenter = new AlbeVexFilePresenter(serverBin, new Bootstrap.Mac.ChannelWriterFunction(requestChannel));
        NSFileCoordinator.AddFilePresenter(presenter);

        // Passed empty to listenForProxies, keyed by Guid.
        var proxies = new Dictionary<Guid, WelsaRen.CoreClient.IPCHandler>();

        var receiver = new Bootstrap.Mac.ChannelReaderFunction(requestChannel);

        WelsaRen.CoreClient.listenForProxies(coreClient, receiver, proxies, Bootstrap.Mac.ProxyHandlerCreator<Guid>(groupFolder), Bootstrap.Mac.StreamHandlerCreator<Guid>(groupFolder));
    }

    void IDisposable.Dispose() {
    }
}

/// <summary>
/// Helper to box Async so that VirtualChannel can return Task etc
/// </summary>
[Serializable]
public class AsyncBoxer
{
    public static FSharpAsync<object> Box<T>(FSharpAsync<T> t) {
        // Wrapped in Delay, so none of t's work begins until the returned async is itself run.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new Bootstrap.ServiceWorkflows.DelayedAsync<T>(t));
    }
}
