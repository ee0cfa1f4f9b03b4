// The state the core shares between the IPC messages of its file-system proxies
// (CoreClient.listenForProxies): sequences and streams by id, the clients' servers, and the
// converter that reads a sequence sent as JSON.
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared;
using Thoth.Json.Net;

namespace WelsaRen
{
  public static partial class CoreState
  {
    /// <summary>
    /// The sequence a client registered with NEWASYNCLIST, by client id, with its chunk counter.
    /// </summary>
    public static Dictionary<Guid, Tuple<int, global::FSharp.Control.IAsyncEnumerable<Tuple<string, EntryMetadata>>>> currentClientSequences { get; } =
      new Dictionary<Guid, Tuple<int, global::FSharp.Control.IAsyncEnumerable<Tuple<string, EntryMetadata>>>>();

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
    /// Reads the JSON of a NEWASYNCLIST message as a sequence of (path, metadata) entries.
    /// </summary>
    public static JsonConverter iaePickler { get; } = new AsyncEnumerablePickler();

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
    /// The entries travel as a JSON array of [path, metadata] pairs in Thoth's form (the form of
    /// every other IPC message); they are read whole and handed on as an async sequence.
    /// </summary>
    internal sealed class AsyncEnumerablePickler : JsonConverter
    {
      public override bool CanConvert(Type objectType) =>
        objectType == typeof(global::FSharp.Control.IAsyncEnumerable<Tuple<string, EntryMetadata>>);

      public override bool CanWrite => false;

      public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
      {
        var json = JToken.Load(reader).ToString(Formatting.None);
        var entries = Decode.Auto.fromString<FSharpList<Tuple<string, EntryMetadata>>>(json, null, FSharpOption<ExtraCoders>.Some(Config.extra));
        if (entries.IsError)
        {
          throw new JsonSerializationException(entries.ErrorValue);
        }
        return global::FSharp.Control.AsyncSeq.ofSeq<Tuple<string, EntryMetadata>>(entries.ResultValue);
      }

      public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
        throw new NotSupportedException("An async sequence is only read");
    }
  }
}
