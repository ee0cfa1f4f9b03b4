// The other half of WebRTC.fs.cs's partial classes: the constructor of RTCDataChannelBase and
// the constructors of the closures it builds.
using System;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace WelsaRen
{
  public static partial class WebRTC
  {
    public abstract partial class RTCDataChannelBase
    {
      /// <summary>
      /// Messages are queued until a handler is attached; a close destroys the channel; every
      /// PeerMsg goes out signed through the send loop.
      /// </summary>
      protected RTCDataChannelBase()
      {
        // One ref cell, filled with this on the next line, is handed to the message, close and
        // send-loop closures built below, so they all reach the same channel through a single
        // shared handle.
        FSharpRef<RTCDataChannelBase> @this = new FSharpRef<RTCDataChannelBase>(null);
        @this.contents = this;
        // Messages that arrive before a handler is attached collect in this list;
        // messageListCleared starts false, meaning the list is still in use.
        messageList = new System.Collections.Generic.List<object>();
        messageListCleared = false;
        // Until it is replaced, the message handler stores or delivers each incoming message
        // through DeliverOrQueueMessage, so nothing is lost before a caller listens.
        onMessage = new QueueMessage(@this, this);
        onClose = new DestroyChannel(@this);
        // The mailbox starts here, with no cancellation token, and its loop may already run while
        // the fields below are still at their defaults; its items pair a byte array with a
        // PeerMsg.
        processor = FSharpMailboxProcessor<Tuple<byte[], PeerMsg>>.Start(new SendLoopBody(@this), null);
        // The error, low-buffer and open handlers start as shared instances that do nothing, so
        // raising them before a caller attaches its own is harmless.
        onError = IgnoreError.Instance;
        onBufferedAmountLow = IgnoreBufferedAmountLow.Instance;
        onOpen = IgnoreOpen.Instance;
        // initState becomes 1 only after every field above has been assigned.
        initState = 1;
      }
    }

    [Serializable]
    internal sealed class QueueMessage : FSharpFunc<object, Unit>
    {
      public FSharpRef<RTCDataChannelBase> @this;

      public RTCDataChannelBase channel;

      internal QueueMessage(FSharpRef<RTCDataChannelBase> @this, RTCDataChannelBase channel)
      {
        this.@this = @this;
        this.channel = channel;
      }

      /// <summary>
      /// Each message goes to DeliverOrQueueMessage with both the cell and the channel, and a null
      /// last argument.
      /// </summary>
      public override Unit Invoke(object message)
      {
        DeliverOrQueueMessage(@this, channel, message, null);
        // Unit is returned as null, as F# represents its unit value.
        return null;
      }
    }

    internal sealed partial class CloseAndDispose
    {
      /// <summary>
      /// Unlike the closures around it, this one holds the channel itself rather than the ref cell,
      /// together with the close handler it wraps.
      /// </summary>
      internal CloseAndDispose(RTCDataChannelBase @this, FSharpFunc<Unit, Unit> closeHandler)
      {
        this.@this = @this;
        this.closeHandler = closeHandler;
      }
    }

    internal sealed partial class DestroyChannel
    {
      internal DestroyChannel(FSharpRef<RTCDataChannelBase> @this)
      {
        this.@this = @this;
      }
    }

    internal sealed partial class ContinueSendLoop<T>
    {
      internal ContinueSendLoop(FSharpRef<RTCDataChannelBase> @this, FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> inbox)
      {
        this.@this = @this;
        this.inbox = inbox;
      }
    }

    internal sealed partial class SendSigned<T>
    {
      internal SendSigned(FSharpRef<RTCDataChannelBase> @this, FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> inbox, FSharpRef<RTCDataChannelBase> channelRef)
      {
        this.@this = @this;
        this.inbox = inbox;
        this.channelRef = channelRef;
      }
    }

    internal sealed partial class ProcessQueued<T>
    {
      internal ProcessQueued(FSharpRef<RTCDataChannelBase> @this, FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> inbox, FSharpRef<RTCDataChannelBase> channelRef)
      {
        this.@this = @this;
        this.inbox = inbox;
        this.channelRef = channelRef;
      }
    }

    internal sealed partial class ReceiveNext<T>
    {
      internal ReceiveNext(FSharpRef<RTCDataChannelBase> @this, FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> inbox, FSharpRef<RTCDataChannelBase> channelRef)
      {
        this.@this = @this;
        this.inbox = inbox;
        this.channelRef = channelRef;
      }
    }

    internal sealed partial class SendLoopBody
    {
      internal SendLoopBody(FSharpRef<RTCDataChannelBase> @this)
      {
        this.@this = @this;
      }
    }

    internal sealed partial class ReplayQueuedMessage
    {
      internal ReplayQueuedMessage(RTCDataChannelBase @this)
      {
        this.@this = @this;
      }
    }

    internal sealed partial class SendWithContinuations
    {
      internal SendWithContinuations(RTCDataChannelBase @this, object msg)
      {
        this.@this = @this;
        this.msg = msg;
      }
    }
  }
}
