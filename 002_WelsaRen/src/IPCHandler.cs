// The core's end of one IPC channel to a file-system proxy: what it sends goes out through the
// channel's transport, and the messages meant for the proxy wait in its receive queue.
using System;
using System.Collections.Concurrent;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace WelsaRen
{
  public static partial class CoreClient
  {
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public sealed class IPCHandler : IDisposable
    {
      internal readonly FSharpFunc<byte[], FSharpAsync<bool>> send;

      internal readonly IDisposable transport;

      public readonly BlockingCollection<CoreTypes.IPCTypes.IPCClientMessage> receiveQueue = new BlockingCollection<CoreTypes.IPCTypes.IPCClientMessage>();

      public IPCHandler(FSharpFunc<byte[], FSharpAsync<bool>> send, IDisposable transport)
      {
        this.send = send;
        this.transport = transport;
      }

      /// <summary>
      /// True once the bytes are written to the channel.
      /// </summary>
      public FSharpAsync<bool> Send(byte[] bytes) => send.Invoke(bytes);

      public void Dispose()
      {
        receiveQueue.CompleteAdding();
        transport.Dispose();
      }
    }
  }
}
