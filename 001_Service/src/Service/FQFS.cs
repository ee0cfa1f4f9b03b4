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
public partial class FQFS : IDisposable
{
    internal object fileProviderManager = null;

    internal WelsaRen.CoreTypes.ICoreClient<WelsaRen.CoreTypes.CoreModel, WelsaRen.CoreTypes.CoreMsg> coreClient;

    public FQFS(WelsaRen.CoreTypes.ICoreClient<WelsaRen.CoreTypes.CoreModel, WelsaRen.CoreTypes.CoreMsg> coreClient) {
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
        // Group container folder for the current User. User starts empty, so it must be set before
        // calling Mount.
        var fqRootSlash = NSUrl.FromFilename($"/Users/{User}/Library/Group Containers/TEAMID0000.group.io.albevex.albevexMacOS");
        var fqRoot = fqRootSlash.Append("server.bin", false);

        // crappy cleanup code as intVfsApp documents are not cleaned up on exit
        if (File.Exists(fqRoot.Path))
            File.Delete(fqRoot.Path);

        // Deletes every file directly in the group folder, so only the server.bin written below
        // remains afterwards.
        foreach (var file in Directory.EnumerateFiles(fqRootSlash.Path).Select(x => new FileInfo(x)))
            file.Delete();

        // Recreates server.bin empty after the cleanup. Doing this before the loop above would
        // delete it again.
        File.WriteAllText(fqRoot.Path, "");
        Console.WriteLine(fqRootSlash.Path);

        Bootstrap.j.Mac.go(fqRoot.Path);
        Console.WriteLine($"Server URL: {fqRoot.Path}");

        // Unbounded, so the presenter's writes never block or drop. Queued requests grow without
        // limit if nothing reads them.
        var unbundledRequestStream = Channel.CreateUnbounded<byte[]>();

        var presenter = new AlbeVexFilePresenter(fqRoot, new Bootstrap.j.Mac.ChannelWriterFunction(unbundledRequestStream));
        // Registers the presenter so file coordination events on server.bin reach the channel
        // writer.
        NSFileCoordinator.AddFilePresenter(presenter);

        var proxies = new Dictionary<Guid, WelsaRen.CoreClient.IPCHandler>();

        var respondMessagesIpc = new Bootstrap.j.Mac.ChannelReaderFunction(unbundledRequestStream);

        WelsaRen.CoreClient.listenForProxies(coreClient, respondMessagesIpc, proxies, Bootstrap.j.Mac.gp<Guid>(fqRootSlash), Bootstrap.j.Mac.gq<Guid>(fqRootSlash));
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
    /// <summary>
    /// Delay defers running t until the boxed workflow itself is started.
    /// </summary>
    public static FSharpAsync<object> Box<T>(FSharpAsync<T> t) {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new Bootstrap.ServiceWorkflows.DelayedAsync<T>(t));
    }
}
