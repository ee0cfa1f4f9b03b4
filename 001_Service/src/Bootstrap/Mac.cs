namespace Bootstrap;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Channels;

using Foundation;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using WelsaRen;

/// <summary>
/// The core's side of the IPC with the file-system proxies, through files in the group folder.
/// Every file is a run of frames, each appended whole: a 4-byte little-endian length, then that
/// many bytes. Each reader keeps its offset, so a frame is read once, and a frame not yet all
/// written is read once the rest of it is there.
/// - server.bin: each proxy appends its messages (IPCClientMessage as Thoth JSON), one a frame.
/// - {id}.bin: the core appends its messages for proxy id, one a frame.
/// - {id}.stream.bin: the core appends the requests of the streams it opens for proxy id, one a
///   frame; the proxy answers each with one frame appended to {id}.reply.bin.
/// </summary>
public static class Mac
{
    static readonly object appendLock = new object();

    /// <summary>
    /// Makes sure the proxies' inbox exists before it is watched; what is in it stays.
    /// </summary>
    public static void EnsureInbox(string serverPath) {
        using (new FileStream(serverPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
    }

    /// <summary>
    /// Appends message to the file at path (made if missing) as one frame in one write. Writers
    /// in this process take turns here; writers in other processes must take turns too.
    /// </summary>
    public static void AppendFrame(string path, byte[] message) {
        var frame = new byte[4 + message.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, message.Length);
        message.CopyTo(frame, 4);
        lock (appendLock)
            using (var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                file.Write(frame, 0, frame.Length);
    }

    /// <summary>
    /// The frame at offset in the file at path, moving offset past it; null while the file or
    /// the whole frame is not there yet.
    /// </summary>
    public static byte[] ReadFrame(string path, ref long offset) {
        try {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                var available = file.Length - offset;
                var header = new byte[4];
                if (available < 4)
                    return null;
                file.Position = offset;
                file.ReadExactly(header);
                var frame = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                if (available < 4 + frame.Length)
                    return null;
                file.ReadExactly(frame);
                offset += 4 + frame.Length;
                return frame;
            }
        }
        catch (FileNotFoundException) {
            return null;
        }
    }

    /// <summary>
    /// The handler for proxy id: sends to {id}.bin.
    /// </summary>
    public static FSharpFunc<T, CoreClient.IPCHandler> ProxyHandlerCreator<T>(NSUrl folder) => new ProxyHandlerFunction<T>(folder);

    /// <summary>
    /// The handler of a stream for proxy id: sends to {id}.stream.bin, reads from {id}.reply.bin.
    /// </summary>
    public static FSharpFunc<T, CoreClient.IPCHandler> StreamHandlerCreator<T>(NSUrl folder) => new StreamHandlerFunction<T>(folder);

    [Serializable]
    public sealed class ChannelWriterFunction : FSharpFunc<byte[], Unit>
    {
        internal readonly Channel<byte[]> channel;

        public ChannelWriterFunction(Channel<byte[]> channel) {
            this.channel = channel;
        }

        /// <summary>
        /// The channel is unbounded, so the write neither waits nor fails while it is open.
        /// </summary>
        public override Unit Invoke(byte[] message) {
            channel.Writer.TryWrite(message);
            return null;
        }
    }

    [Serializable]
    public sealed class ChannelReaderFunction : FSharpFunc<Unit, ReadOnlyMemory<byte>>
    {
        internal readonly Channel<byte[]> channel;

        public ChannelReaderFunction(Channel<byte[]> channel) {
            this.channel = channel;
        }

        /// <summary>
        /// Waits for the next message written to the channel.
        /// </summary>
        public override ReadOnlyMemory<byte> Invoke(Unit unitVar) => channel.Reader.ReadAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Sends each message as a frame appended to the file at path; once disposed, sends fail.
    /// </summary>
    [Serializable]
    internal sealed class FileSender : FSharpFunc<byte[], FSharpAsync<bool>>, IDisposable
    {
        internal readonly string path;
        internal bool disposed;

        internal FileSender(string path) {
            this.path = path;
        }

        public override FSharpAsync<bool> Invoke(byte[] message) =>
            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<bool>>(_ => {
                var sent = !disposed;
                if (sent)
                    AppendFrame(path, message);
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(sent);
            }));

        public void Dispose() {
            disposed = true;
        }
    }

    /// <summary>
    /// Reads the reply frames of the file it presents in turn, waiting for the next one to be
    /// written. The streams of one proxy share it, so each reply is read once.
    /// </summary>
    internal sealed class ReplyReader : FSharpFunc<Unit, ReadOnlyMemory<byte>>, INSFilePresenter
    {
        internal readonly NSUrl url;
        internal readonly AutoResetEvent changed = new AutoResetEvent(false);
        internal long offset;

        internal ReplyReader(NSUrl url) {
            this.url = url;
            NSFileCoordinator.AddFilePresenter(this);
        }

        public NSUrl PresentedItemUrl => url;

        public void PresentedItemChanged() => changed.Set();

        public override ReadOnlyMemory<byte> Invoke(Unit unitVar) {
            lock (this) {
                byte[] reply;
                while ((reply = ReadFrame(url.Path, ref offset)) == null)
                    changed.WaitOne();
                return reply;
            }
        }
    }

    [Serializable]
    internal sealed class ProxyHandlerFunction<T> : FSharpFunc<T, CoreClient.IPCHandler>
    {
        internal readonly NSUrl folder;

        internal ProxyHandlerFunction(NSUrl folder) {
            this.folder = folder;
        }

        public override CoreClient.IPCHandler Invoke(T id) {
            var sender = new FileSender(folder.Append($"{id}.bin", false).Path);
            return new CoreClient.IPCHandler(sender, sender);
        }
    }

    [Serializable]
    internal sealed class StreamHandlerFunction<T> : FSharpFunc<T, CoreClient.IPCHandler>
    {
        internal readonly NSUrl folder;
        internal readonly Dictionary<T, ReplyReader> replies = new Dictionary<T, ReplyReader>();

        internal StreamHandlerFunction(NSUrl folder) {
            this.folder = folder;
        }

        public override CoreClient.IPCHandler Invoke(T id) {
            ReplyReader reply;
            lock (replies)
                if (!replies.TryGetValue(id, out reply))
                    replies.Add(id, reply = new ReplyReader(folder.Append($"{id}.reply.bin", false)));
            var sender = new FileSender(folder.Append($"{id}.stream.bin", false).Path);
            return new CoreClient.IPCHandler(sender, reply, sender);
        }
    }
}
