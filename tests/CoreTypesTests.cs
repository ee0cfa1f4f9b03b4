using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;
using Xunit;

namespace WelsaRen.Tests;

/// <summary>A channel that keeps what is sent and reports each send done.</summary>
internal sealed class RecordingChannel : WebRTC.RTCDataChannelBase
{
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

public class SignedPeerMessageTests
{
    static byte[] Key(byte seed) => Enumerable.Range(0, 32).Select(i => (byte)(i * 7 + seed)).ToArray();

    static bool Verify(Shared.Security.SignedMessage<WebRTC.PeerMsg> signed, byte[] publicKey)
    {
        var json = Encode.Auto.toString(4, signed.Message, null, FSharpOption<ExtraCoders>.Some(Config.extra), null);
        var signature = Shared.Security.FromURIBase64(signed.PeerSignature).Value;
        return FSharpAsync.RunSynchronously(DependenciesImplementation.ed25519.Verify(signature, DependenciesImplementation.md5.Hash(json), publicKey), null, null);
    }

    [Fact]
    public async Task SendPeerMsgSendsAMessageSignedWithTheSendersKey()
    {
        var channel = new RecordingChannel();
        var hello = WebRTC.PeerMsg.NewHello(new WebRTC.PeerConfig("Laptop", Shared.DeviceType.Linux, "0.5.3242", 3L, 3L));
        channel.SendPeerMsg(Key(1), hello);
        var sent = await channel.Sent.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var decoded = Decode.fromString(Decode.Auto.generateDecoder<Shared.Security.SignedMessage<WebRTC.PeerMsg>>(null, FSharpOption<ExtraCoders>.Some(Config.extra)), sent);
        Assert.True(decoded.IsOk, decoded.IsOk ? "" : decoded.ErrorValue);
        Assert.Equal(hello, decoded.ResultValue.Message);
        var publicKey = FSharpAsync.RunSynchronously(DependenciesImplementation.ed25519.GetPublicKey(Key(1)), null, null);
        var otherKey = FSharpAsync.RunSynchronously(DependenciesImplementation.ed25519.GetPublicKey(Key(2)), null, null);
        Assert.True(Verify(decoded.ResultValue, publicKey));
        Assert.False(Verify(decoded.ResultValue, otherKey));
    }

    [Fact]
    public void MessagesReceivedBeforeAHandlerIsAttachedAreDeliveredToIt()
    {
        var channel = new RecordingChannel();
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
        CoreTypes.createFileStringStorage(file).cdo.Invoke("Name").Invoke("Laptop");

        var again = CoreTypes.createFileStringStorage(file);
        Assert.Equal("Laptop", again.cdn.Invoke("Name"));
        again.cdp.Invoke("Name");
        Assert.Null(CoreTypes.createFileStringStorage(file).cdn.Invoke("Name"));
    }
}
