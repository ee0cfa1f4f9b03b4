// The core's end of one IPC channel to a file-system proxy: what it sends goes out through the
// channel's transport, and the messages meant for the proxy wait in its receive queue.
using System;
using System.Threading.Channels;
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

      internal readonly FSharpFunc<Unit, ReadOnlyMemory<byte>> receive;

      internal readonly IDisposable transport;

      public readonly MessageQueue receiveQueue = new MessageQueue();

      /// <summary>
      /// A send-only channel: what comes back from the proxy arrives on the shared server channel.
      /// </summary>
      public IPCHandler(FSharpFunc<byte[], FSharpAsync<bool>> send, IDisposable transport) : this(send, null, transport)
      {
      }

      /// <summary>
      /// A channel that also reads the other end's replies (a stream channel read by IPCStream).
      /// </summary>
      public IPCHandler(FSharpFunc<byte[], FSharpAsync<bool>> send, FSharpFunc<Unit, ReadOnlyMemory<byte>> receive, IDisposable transport)
      {
        this.send = send;
        this.receive = receive;
        this.transport = transport;
      }

      /// <summary>
      /// True once the bytes are written to the channel.
      /// </summary>
      public FSharpAsync<bool> Send(byte[] bytes) => send.Invoke(bytes);

      /// <summary>
      /// The next message from the other end; waits until one arrives. Only for a handler built
      /// with a receive function.
      /// </summary>
      public ReadOnlyMemory<byte> Receive() => receive.Invoke(null);

      public void Dispose()
      {
        receiveQueue.CompleteAdding();
        transport.Dispose();
      }

      /// <summary>
      /// The messages waiting to be sent, in the order added. The send loop (CoreClient.Init)
      /// waits for the next one without holding a thread, so an idle handler costs none; once
      /// adding is complete the loop ends and Add throws.
      /// </summary>
      public sealed class MessageQueue
      {
        readonly Channel<CoreTypes.IPCTypes.IPCClientMessage> channel = Channel.CreateUnbounded<CoreTypes.IPCTypes.IPCClientMessage>();

        public void Add(CoreTypes.IPCTypes.IPCClientMessage message)
        {
          if (!channel.Writer.TryWrite(message))
            throw new InvalidOperationException("The handler is disposed");
        }

        public void CompleteAdding() => channel.Writer.TryComplete();

        public System.Collections.Generic.IAsyncEnumerable<CoreTypes.IPCTypes.IPCClientMessage> GetConsumingEnumerable() => channel.Reader.ReadAllAsync();
      }
    }
  }
}
