// The receive side of the IPC transport between the core and its file-system proxies: a loop on
// its own task that takes each message from receiver and hands it to onMessage until cancelled.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;

namespace WelsaRen
{
    public static class RCvotingExtensions
    {
        public sealed class ReceiverTransporter
        {
            public CancellationTokenSource receiveQueueCancellation;
        }

        public static ReceiverTransporter createReceiverTransporter(FSharpFunc<ReadOnlyMemory<byte>, Task> onMessage, FSharpFunc<Unit, ReadOnlyMemory<byte>> receiver, object options)
        {
            var transporter = new ReceiverTransporter { receiveQueueCancellation = new CancellationTokenSource() };
            var token = transporter.receiveQueueCancellation.Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                    await onMessage.Invoke(receiver.Invoke(null));
            });
            return transporter;
        }
    }
}
