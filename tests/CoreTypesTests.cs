/*
 * Checks two core pieces in isolation. RecordingChannel keeps the first message sent and raises
 * OnBufferedAmountLow after each send. Messages raised on the channel before AttachMessageHandler
 * must reach the handler once it is attached, in order. The storage test writes, reads and deletes
 * a setting through separate storages opened on one file.
 */
using Microsoft.FSharp.Core;
using Xunit;

namespace WelsaRen.Tests;

/// <summary>A channel that keeps what is sent and reports each send done.</summary>
internal sealed class RecordingChannel : WebRTC.RTCDataChannelBase
{
    /// <summary>
    /// TrySetResult keeps only the first send; later sends are ignored.
    /// </summary>
    public readonly TaskCompletionSource<string> Sent = new();
    public override void Send(object message)
    {
        Sent.TrySetResult((string)message);
        OnBufferedAmountLow.Invoke(null);
    }
    public override void Close() { }
    public override WebRTC.RTCDataChannelState ReadyState => WebRTC.RTCDataChannelState.Open;
    public override string Label => "main";
    public override void Destroy() { }
}

public class DataChannelTests
{
    [Fact]
    public void MessagesReceivedBeforeAHandlerIsAttachedAreDeliveredToIt()
    {
        var channel = new RecordingChannel();
        // No handler is attached yet, so this message must be held until one attaches.
        channel.OnMessage.Invoke("first");
        var received = new List<object>();
        WebRTC.AttachMessageHandler(channel, FuncConvert.FromAction<object>(received.Add), null);
        channel.OnMessage.Invoke("second");
        Assert.Equal(new object[] { "first", "second" }, received);
    }
}

public class StringStorageTests
{
    [Fact]
    public void AKeyOutlivesItsStorageUntilDeleted()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        CoreTypes.createFileStringStorage(file).WriteSetting.Invoke("Name").Invoke("Laptop");

        // This is a second storage on the same path, so the value it reads must come from the
        // file.
        var again = CoreTypes.createFileStringStorage(file);
        Assert.Equal("Laptop", again.ReadSetting.Invoke("Name"));
        again.DeleteSetting.Invoke("Name");
        Assert.Null(CoreTypes.createFileStringStorage(file).ReadSetting.Invoke("Name"));
    }
}
