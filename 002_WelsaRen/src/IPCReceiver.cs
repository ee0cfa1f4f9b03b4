// The receive side of the IPC transport between the core and its file-system proxies: a loop on
// its own task that takes each message from receiver and hands it to onMessage until cancelled.
// A message onMessage fails on (one that is no IPC message) is logged and the loop reads on; a
// failing receiver ends the loop.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;

namespace WelsaRen
{
    public static class IPCReceiver
    {
        public sealed class ReceiveLoop
        {
            public CancellationTokenSource cancellation;
        }

        public static ReceiveLoop startReceiveLoop(FSharpFunc<ReadOnlyMemory<byte>, Task> onMessage, FSharpFunc<Unit, ReadOnlyMemory<byte>> receiver, object options)
        {
            var loop = new ReceiveLoop { cancellation = new CancellationTokenSource() };
            var token = loop.cancellation.Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    var message = receiver.Invoke(null);
                    try
                    {
                        await onMessage.Invoke(message);
                    }
                    catch (Exception e)
                    {
                        CoreState.logEvent.Invoke(Shared.EventType.NewError(e.Message, e.StackTrace));
                        Console.WriteLine($"Error: IPC message not handled: {e.Message}");
                    }
                }
            });
            return loop;
        }
    }
}
