// Stand-in for SIPSorcery's RTCPeerConnection (not served here; nor is any WebRTC stack for .NET):
// a plain peer connection between processes on this machine. Each side listens on loopback TCP
// and carries its endpoint in its offer or answer; the offerer dials the answerer once it has the
// answer. Data channels are framed over that one socket and raise the events callers listen to.
// It also holds the project's own WebRTCImplementation.NDRTCPeerConnection, the "native" connection
// that init selects, which here is the same loopback connection.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using WelsaRen;

namespace SIPSorcery.Net
{
  public class RTCPeerConnection : WebRTC.IRTCPeerConnection
  {
    internal const byte OpenFrame = 0, TextFrame = 1, BinaryFrame = 2, CloseFrame = 3;

    internal readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    internal readonly ConcurrentDictionary<string, LoopbackDataChannel> channels = new ConcurrentDictionary<string, LoopbackDataChannel>();

    internal readonly TaskCompletionSource<Stream> connected = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);

    internal readonly object writeLock = new object();

    public RTCPeerConnection(object configuration)
    {
      listener.Start();
      _ = AcceptAsync();
    }

    internal string Endpoint => $"loopback {((IPEndPoint)listener.LocalEndpoint).Port}";

    public FSharpFunc<WebRTC.RTCDataChannelBase, Unit> OnDataChannel { get; set; } = FuncConvert.FromAction<WebRTC.RTCDataChannelBase>(_ => { });

    public FSharpFunc<WebRTC.RTCPeerConnectionIceEvent, Unit> OnIceCandidate { get; set; } = FuncConvert.FromAction<WebRTC.RTCPeerConnectionIceEvent>(_ => { });

    public FSharpFunc<Unit, Unit> OnConnectionStateChange { get; set; } = FuncConvert.FromAction(() => { });

    public WebRTC.RTCSignalingState SignalingState { get; internal set; } = WebRTC.RTCSignalingState.Stable;

    /// <summary>
    /// The endpoint travels in the descriptions, so there is nothing more to gather.
    /// </summary>
    public FSharpAsync<Unit> IceGathered => ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();

    public FSharpAsync<Shared.RTC.RTCSessionDescription> CreateOffer() =>
      ExtraTopLevelOperators.DefaultAsyncBuilder.Return(new Shared.RTC.RTCSessionDescription(Shared.RTC.RTCSdpType.Offer, Endpoint));

    public FSharpAsync<Shared.RTC.RTCSessionDescription> CreateAnswer() =>
      ExtraTopLevelOperators.DefaultAsyncBuilder.Return(new Shared.RTC.RTCSessionDescription(Shared.RTC.RTCSdpType.Answer, Endpoint));

    public FSharpAsync<Unit> SetLocalDescription(Shared.RTC.RTCSessionDescription localDescription) => ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();

    /// <summary>
    /// An answer tells the offerer where to dial.
    /// </summary>
    public FSharpAsync<Unit> SetRemoteDescription(Shared.RTC.RTCSessionDescription remoteDescription) =>
      remoteDescription.Type.Tag != Shared.RTC.RTCSdpType.Tags.Answer
        ? ExtraTopLevelOperators.DefaultAsyncBuilder.Zero()
        : FSharpAsync.AwaitTask(DialAsync(int.Parse(remoteDescription.Sdp.Split(' ')[1])));

    public FSharpAsync<Unit> AddIceCandidate(string candidate, string sdpMid, int sdpMLineIndex, FSharpOption<string> usernameFragment) =>
      ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();

    /// <summary>
    /// A new channel; one of the same label that is still open gives way to it.
    /// </summary>
    public FSharpAsync<WebRTC.RTCDataChannelBase> CreateDataChannel(string label, bool ordered)
    {
      var channel = channels[label] = new LoopbackDataChannel(this, label);
      _ = connected.Task.ContinueWith(_ => { Write(OpenFrame, label, Array.Empty<byte>()); channel.Opened(); }, TaskContinuationOptions.OnlyOnRanToCompletion);
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<WebRTC.RTCDataChannelBase>(channel);
    }

    internal async Task AcceptAsync()
    {
      try
      {
        var client = await listener.AcceptTcpClientAsync();
        listener.Stop();
        Connected(client);
      }
      catch (ObjectDisposedException) { }
      catch (SocketException) { }
    }

    internal async Task DialAsync(int port)
    {
      listener.Stop();
      var client = new TcpClient();
      await client.ConnectAsync(IPAddress.Loopback, port);
      Connected(client);
    }

    internal void Connected(TcpClient client)
    {
      client.NoDelay = true;
      var stream = client.GetStream();
      connected.TrySetResult(stream);
      OnConnectionStateChange.Invoke(null);
      _ = Task.Run(() => ReadLoop(stream));
    }

    /// <summary>
    /// A frame: length (int), kind (byte), label (string), payload.
    /// </summary>
    internal void Write(byte kind, string label, byte[] payload)
    {
      var buffer = new MemoryStream();
      var writer = new BinaryWriter(buffer);
      writer.Write(kind);
      writer.Write(label);
      writer.Write(payload);
      var frame = buffer.ToArray();
      lock (writeLock)
      {
        var stream = connected.Task.Result;
        stream.Write(BitConverter.GetBytes(frame.Length));
        stream.Write(frame);
      }
    }

    internal void ReadLoop(Stream stream)
    {
      var reader = new BinaryReader(stream);
      try
      {
        while (true)
        {
          var length = reader.ReadInt32();
          var frame = new BinaryReader(new MemoryStream(reader.ReadBytes(length)));
          var kind = frame.ReadByte();
          var label = frame.ReadString();
          var payload = frame.ReadBytes(length);
          if (kind == OpenFrame)
          {
            var channel = channels[label] = new LoopbackDataChannel(this, label);
            channel.Opened();
            OnDataChannel.Invoke(channel);
          }
          else if (channels.TryGetValue(label, out var channel))
          {
            if (kind == TextFrame)
              channel.OnMessage.Invoke(Encoding.UTF8.GetString(payload));
            else if (kind == BinaryFrame)
              channel.OnMessage.Invoke(payload);
            else
              channel.Closed();
          }
        }
      }
      catch (Exception)
      {
        foreach (var channel in channels.Values)
          channel.Closed();
        OnConnectionStateChange.Invoke(null);
      }
    }

    internal void Close()
    {
      listener.Stop();
      if (connected.Task.IsCompletedSuccessfully)
        connected.Task.Result.Dispose();
    }
  }

  /// <summary>
  /// One labelled channel of a loopback peer connection.
  /// </summary>
  public sealed class LoopbackDataChannel : WebRTC.RTCDataChannelBase
  {
    internal readonly RTCPeerConnection connection;

    internal readonly string label;

    internal WebRTC.RTCDataChannelState state = WebRTC.RTCDataChannelState.Connecting;

    internal LoopbackDataChannel(RTCPeerConnection connection, string label)
    {
      this.connection = connection;
      this.label = label;
    }

    public override string Label => label;

    public override WebRTC.RTCDataChannelState ReadyState => state;

    internal void Opened()
    {
      state = WebRTC.RTCDataChannelState.Open;
      OnOpen.Invoke(null);
    }

    /// <summary>
    /// A closed channel leaves the connection, so its label may be opened again.
    /// </summary>
    internal void Closed()
    {
      if (state.Equals(WebRTC.RTCDataChannelState.Closed))
        return;
      state = WebRTC.RTCDataChannelState.Closed;
      connection.channels.TryRemove(new System.Collections.Generic.KeyValuePair<string, LoopbackDataChannel>(label, this));
      OnClose.Invoke(null);
    }

    /// <summary>
    /// Strings and byte arrays; the buffer is empty again once the frame is written.
    /// </summary>
    public override void Send(object message)
    {
      try
      {
        if (message is byte[] bytes)
          connection.Write(RTCPeerConnection.BinaryFrame, label, bytes);
        else
          connection.Write(RTCPeerConnection.TextFrame, label, Encoding.UTF8.GetBytes((string)message));
        OnBufferedAmountLow.Invoke(null);
      }
      catch (Exception e)
      {
        OnError.Invoke(e);
      }
    }

    public override void Close()
    {
      if (state.Equals(WebRTC.RTCDataChannelState.Open))
        connection.Write(RTCPeerConnection.CloseFrame, label, Array.Empty<byte>());
      Closed();
    }

    /// <summary>
    /// The connection goes with its last channel; the others (a transfer's) go alone.
    /// </summary>
    public override void Destroy()
    {
      if (connection.channels.IsEmpty)
        connection.Close();
    }
  }
}

namespace WebRTCImplementation
{
  /// <summary>
  /// The "native" peer connection that init selects when the UseNative setting is on: here the same
  /// loopback connection.
  /// </summary>
  public class NDRTCPeerConnection : SIPSorcery.Net.RTCPeerConnection
  {
    public NDRTCPeerConnection() : base(null)
    {
    }
  }
}
