namespace WelsaRen;

using System;
using System.Buffers;
using System.IO;
using System.Threading.Tasks;
using FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Linq.RuntimeHelpers;
using Shared;
using Streams;
using Thoth.Json.Net;

public static partial class CoreState {
  public static FSharpMailboxProcessor<string> reader(
    CoreTypes.TransferRequest transferRequest,
    FSharpFunc<byte[], FSharpAsync<Unit>> send,
    FSharpRef<long> totalBytesRead,
    IStream readFileStream
  ) {

    async Task readLoop(FSharpMailboxProcessor<string> inbox) {
      while (true) {
        var msg = await FSharpAsync.StartAsTask(inbox.Receive(null), null, null);
        var decoded = Thoth.Json.Net.Decode.fromString(Thoth.Json.Net.Decode.Auto.generateDecoder<CoreTypes.ReadRequest>(null, FSharpOption<ExtraCoders>.Some(Config.extra)), msg);
        if (decoded.IsOk) {
          var readRequest = decoded.ResultValue;
          long requestedStart = readRequest.Start;
          long requestedLength = readRequest.Length;
          // Negative values are skipped without a reply; a start at or past the end of the file
          // sends only the end packet, as its first read returns no bytes.
          if (requestedStart < 0 || requestedLength < 0)
            continue;
          readFileStream.Position = requestedStart;
          var newEndPosition = requestedStart + requestedLength;

          while (readFileStream.Position < newEndPosition) {
            // Packets are capped at transferRequest.ChunkSize bytes; the 8 added here is the position
            // header, so the last packet holds just the remaining bytes plus its header, e.g. 5
            // bytes left gives a 13-byte packet.
            var packetSize = (int)Math.Min(8 + newEndPosition - readFileStream.Position, transferRequest.ChunkSize);
            var packet = new byte[packetSize];

            // The first 8 bytes carry the file position of the payload in little-endian order, so
            // the peer can place each packet wherever it arrives.
            packet[0] = (byte)((ulong)readFileStream.Position >> 0);
            packet[1] = (byte)((ulong)readFileStream.Position >> 8);
            packet[2] = (byte)((ulong)readFileStream.Position >> 16);
            packet[3] = (byte)((ulong)readFileStream.Position >> 24);
            packet[4] = (byte)((ulong)readFileStream.Position >> 32);
            packet[5] = (byte)((ulong)readFileStream.Position >> 40);
            packet[6] = (byte)((ulong)readFileStream.Position >> 48);
            packet[7] = (byte)((ulong)readFileStream.Position >> 56);

            // The stream has no length, so the end of the file shows as a short read: the packet
            // is cut to the bytes read, and a read of none ends the range with a packet of the
            // position alone, which tells the peer the file ends there.
            var bytesRead = await FSharpAsync.StartAsTask(readFileStream.ReadAsync(packet, 8, packet.Length - 8), null, null);
            if (bytesRead <= 0) {
              Array.Resize(ref packet, 8);
              await FSharpAsync.StartAsTask(send.Invoke(packet), null, null);
              break;
            }
            Array.Resize(ref packet, 8 + bytesRead);

            await FSharpAsync.StartAsTask(send.Invoke(packet), null, null);
            // The total counts file bytes, not the 8-byte headers (as CountSentBytes does).
            totalBytesRead.contents = totalBytesRead.contents + (packet.Length - 8);
          }
        }
      }
    }

    return FSharpMailboxProcessor<string>.Start(FuncConvert.FromFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>>((inbox) =>
      ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
        FSharpAsync.SwitchToNewThread(),
        FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>((_) => FSharpAsync.AwaitTask(readLoop(inbox)))
      )), null);
  }

  public static FSharpFunc<object, Unit> handleMessages(
    FSharpMailboxProcessor<byte[]> writeProcessor,
    FSharpMailboxProcessor<string> readProcessor
  ) {
    return FuncConvert.FromFunc<object, Unit>((msg) => {
      if (msg is byte[] bytes)
        writeProcessor.Post(bytes);
      else if (msg is string text) {
        // Strings that decode as URI base64 are binary data for the writer; any other string is a
        // read request, with its first character dropped.
        var binary = Security.FromURIBase64(text);
        if (binary is not null) {
          writeProcessor.Post(binary.Value);
          return null;
        }
        else
          readProcessor.Post(text.Substring(1));
      }
      return null;
    });
  }

  public static FSharpAsync<Unit> logStreamTotals(
    CoreTypes.TransferRequest transferRequest,
    Guid requestId,
    CoreTypes.Peer peer,

    FSharpRef<long> totalBytesRead,
    FSharpRef<long> totalBytesWritten,
    DateTime startTime) {
    // Run once the data channel has closed (after waitForClose in ReadProcessorBody), so the
    // totals cover the whole connection.
    return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>((_) => {
      logEvent.Invoke(EventType.NewStreamRequested(requestId, peer.PeerId.Id,
        OptionModule.DefaultValue("", Config.tryFileMimeType(transferRequest.Path)),
        StreamRequestType.NewTotalTransfered(totalBytesWritten.contents, totalBytesRead.contents, DateTime.Now - startTime)
      ));
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
    }));
  }
}
