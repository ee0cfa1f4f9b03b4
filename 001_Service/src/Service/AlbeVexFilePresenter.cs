namespace AlbeVexIOS.Shared;

using System;

using Foundation;
using Microsoft.FSharp.Core;

/// <summary>
/// Presents the proxies' inbox (server.bin): each time the file changes, every message appended
/// to it since the last change is handed to write, in the order written. A message not yet all
/// written is handed on at the next change.
/// </summary>
public class AlbeVexFilePresenter : INSFilePresenter
{
    internal readonly NSUrl url;
    internal readonly FSharpFunc<byte[], Unit> write;
    internal long offset;

    public AlbeVexFilePresenter(NSUrl url, FSharpFunc<byte[], Unit> write) {
        this.url = url;
        this.write = write;
    }

    public NSUrl PresentedItemUrl => url;

    public void PresentedItemChanged() {
        byte[] message;
        while ((message = Bootstrap.Mac.ReadFrame(url.Path, ref offset)) != null)
            write.Invoke(message);
    }
}
