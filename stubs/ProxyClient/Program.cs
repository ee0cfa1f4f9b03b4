// Stand-in for a file-system proxy of the service: on the desktop, the file-provider extension,
// another process that shows the service's folders in the file manager. It plays the proxy's side
// of the IPC of the mount (001_Service/src/Bootstrap/Mac.cs): it appends its messages
// (IPCClientMessage as Thoth JSON) as frames (a 4-byte little-endian length, then the bytes) to
// server.bin in the user's group folder, and reads the core's answers from {its id}.bin. It
// creates a proxy, then for each folder asks for its entries (NewAsyncList, the folder's path as
// a JSON string) and reads them one by one (AsyncListNext) to the end of the list ("NONE").
//   ProxyClient <user> [--malformed] <folder>...
// --malformed first sends a frame that is no IPC message.
using System.Text;
using Bootstrap;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;
using WelsaRen;
using static WelsaRen.CoreTypes.IPCTypes;

var folder = $"/Users/{args[0]}/Library/Group Containers/TEAMID0000.group.io.albevex.albevexMacOS";
var clientId = Guid.NewGuid();
var inbox = Path.Combine(folder, $"{clientId}.bin");
long read = 0;
var coders = FSharpOption<ExtraCoders>.Some(CoreTypes.IPCTypes.extra);

void SendFrame(string text) => Mac.AppendFrame(Path.Combine(folder, "server.bin"), Encoding.UTF8.GetBytes(text));

void Send(IPCClientMessage message) => SendFrame(Encode.Auto.toString(0, message, null, coders, null));

// The next frame the core appended to inbox, decoded; waits up to 10 s for it.
IPCClientMessage Receive()
{
    for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; Thread.Sleep(20))
    {
        var message = Mac.ReadFrame(inbox, ref read);
        if (message == null)
            continue;
        var text = Encoding.UTF8.GetString(message);
        var decoded = Decode.Auto.fromString<IPCClientMessage>(text, null, coders);
        return decoded.IsOk ? decoded.ResultValue : throw new InvalidDataException($"{decoded.ErrorValue}: {text}");
    }
    throw new TimeoutException($"No answer from the service in {inbox}");
}

if (args.Contains("--malformed"))
{
    SendFrame("[\"NoSuchMessage\"]");
    Console.WriteLine("Sent a malformed message");
}

Send(IPCClientMessage.NewCreateProxy(clientId));
var created = (IPCClientMessage.CreateProxyReceived)Receive();
Console.WriteLine($"Proxy {created.Item} created");

foreach (var path in args.Skip(1).Where(a => a != "--malformed"))
{
    Send(IPCClientMessage.NewNewAsyncList(clientId, Guid.NewGuid(), Encode.toString(0, Encode.@string(path))));
    Console.WriteLine($"{path}:");
    while (true)
    {
        var callbackId = Guid.NewGuid();
        Send(IPCClientMessage.NewAsyncListNext(clientId, callbackId));
        var ready = (IPCClientMessage.ReceivedReady)Receive();
        if (ready.Item1 != callbackId)
            throw new InvalidDataException($"Answer to {ready.Item1}, asked {callbackId}");
        if (ready.Item3 == null)
        {
            Console.WriteLine($"  end of list ({ready.Item2})");
            break;
        }
        Console.WriteLine($"  {(ready.Item3.Value.Item2.Tag == Shared.EntryMetadata.Folder.Tag ? "Folder" : "File  ")} {ready.Item3.Value.Item1}");
    }
}
