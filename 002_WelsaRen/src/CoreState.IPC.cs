// The state the core shares between the IPC messages of its file-system proxies
// (CoreClient.listenForProxies): lists and streams by id, the clients' servers, and the
// converter that reads the folder a list is asked for.
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared;

namespace WelsaRen
{
  public static partial class CoreState
  {
    /// <summary>
    /// The list a client registered with NEWASYNCLIST, by client id: the number of the last
    /// entry sent and the enumerator that stands after it, so each ASYNCLISTNEXT reads on.
    /// </summary>
    public static Dictionary<Guid, Tuple<int, global::FSharp.Control.IAsyncEnumerator<Tuple<string, EntryMetadata>>>> currentClientSequences { get; } =
      new Dictionary<Guid, Tuple<int, global::FSharp.Control.IAsyncEnumerator<Tuple<string, EntryMetadata>>>>();

    /// <summary>
    /// The IPC handlers of open streams, by stream (or async-list) id.
    /// </summary>
    public static Dictionary<Guid, WelsaRen.CoreClient.IPCHandler> currentStreamIds { get; } = new Dictionary<Guid, WelsaRen.CoreClient.IPCHandler>();

    /// <summary>
    /// The number of the next message to a client, by client id.
    /// </summary>
    public static Dictionary<Guid, int> currentClientMessageNumbers { get; } = new Dictionary<Guid, int>();

    /// <summary>
    /// The server side of each proxy client, by client id (as a string).
    /// </summary>
    public static Dictionary<string, ClientServer> currentClients { get; } = new Dictionary<string, ClientServer>();

    /// <summary>
    /// Reads the data of a NEWASYNCLIST message, the path of a folder as a JSON string (e.g.
    /// "/This Device"), as the sequence of that folder's (path, metadata) entries in vfs.
    /// </summary>
    public static JsonConverter asyncEnumerablePickler(Dependencies.VFS vfs) => new AsyncEnumerablePickler(vfs);

    /// <summary>
    /// A proxy client's server: what the core has for the client is raised on ev, with the
    /// server as sender, for whoever writes to that client.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public sealed class ClientServer
    {
      public readonly FSharpEvent<FSharpHandler<CoreTypes.IPCTypes.CoreServerEvents>, CoreTypes.IPCTypes.CoreServerEvents> ev =
        new FSharpEvent<FSharpHandler<CoreTypes.IPCTypes.CoreServerEvents>, CoreTypes.IPCTypes.CoreServerEvents>();
    }

    /// <summary>
    /// Only a path travels: the entries are the ones vfs lists under it when they are read.
    /// </summary>
    internal sealed class AsyncEnumerablePickler : JsonConverter
    {
      internal readonly Dependencies.VFS vfs;

      internal AsyncEnumerablePickler(Dependencies.VFS vfs)
      {
        this.vfs = vfs;
      }

      public override bool CanConvert(Type objectType) =>
        objectType == typeof(global::FSharp.Control.IAsyncEnumerable<Tuple<string, EntryMetadata>>);

      public override bool CanWrite => false;

      public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
        vfs.ListEntries((string)JToken.Load(reader));

      public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
        throw new NotSupportedException("An async sequence is only read");
    }
  }
}
