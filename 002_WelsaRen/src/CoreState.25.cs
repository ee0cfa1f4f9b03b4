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
        var d = Thoth.Json.Net.Decode.fromString(Thoth.Json.Net.Decode.Auto.generateDecoder<CoreTypes.ReadRequest>(null, FSharpOption<ExtraCoders>.Some(Config.extra)), msg);
        if (d.IsOk) {
          var newRR = d.ResultValue;
          long requestedStart = newRR.Start;
          long requestedLength = newRR.Length;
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
            var aMaxPacketSize = (int)Math.Min(8 + newEndPosition - readFileStream.Position, transferRequest.ChunkSize);
            var tBuf = new byte[aMaxPacketSize];

            // The first 8 bytes carry the file position of the payload in little-endian order, so
            // the peer can place each packet wherever it arrives.
            tBuf[0] = (byte)((ulong)readFileStream.Position >> 0);
            tBuf[1] = (byte)((ulong)readFileStream.Position >> 8);
            tBuf[2] = (byte)((ulong)readFileStream.Position >> 16);
            tBuf[3] = (byte)((ulong)readFileStream.Position >> 24);
            tBuf[4] = (byte)((ulong)readFileStream.Position >> 32);
            tBuf[5] = (byte)((ulong)readFileStream.Position >> 40);
            tBuf[6] = (byte)((ulong)readFileStream.Position >> 48);
            tBuf[7] = (byte)((ulong)readFileStream.Position >> 56);

            // The stream has no length, so the end of the file shows as a short read: the packet
            // is cut to the bytes read, and a read of none ends the range with a packet of the
            // position alone, which tells the peer the file ends there.
            var bytesRead = await FSharpAsync.StartAsTask(readFileStream.ReadAsync(tBuf, 8, tBuf.Length - 8), null, null);
            if (bytesRead <= 0) {
              Array.Resize(ref tBuf, 8);
              await FSharpAsync.StartAsTask(send.Invoke(tBuf), null, null);
              break;
            }
            Array.Resize(ref tBuf, 8 + bytesRead);

            await FSharpAsync.StartAsTask(send.Invoke(tBuf), null, null);
            // The total counts file bytes, not the 8-byte headers (as CountSentBytes does).
            totalBytesRead.contents = totalBytesRead.contents + (tBuf.Length - 8);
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
      if (msg is byte[] pBlob)
        writeProcessor.Post(pBlob);
      else if (msg is string tString) {
        // Strings that decode as URI base64 are binary data for the writer; any other string is a
        // read request, with its first character dropped.
        var local = Security.FromURIBase64(tString);
        if (local is not null) {
          writeProcessor.Post(local.Value);
          return null;
        }
        else
          readProcessor.Post(tString.Substring(1));
      }
      return null;
    });
  }

  public static FSharpAsync<Unit> newStreamStarted(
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
