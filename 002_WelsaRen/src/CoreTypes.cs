/*
 * Collects shared helpers: async wrappers that turn failures into results or log and rethrow them,
 * hand-written comparison, equality and hashing for the UploadProgress, EddsaRequest and
 * ZipRequest unions, a file-backed key/value string store, and JSON encoding and decoding of file
 * metadata. Downloaded data arrives in chunks that onChunkReceived places into a caller's buffer,
 * counting bytes in a shared ref cell until the requested count is reached. catchResult is the
 * base of logErrors: an operation is first caught as a Result, then logged and rethrown on
 * failure. MIME types are mapped to file categories, and a remoting proxy reaches the server named
 * by Config.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Fable.Remoting.DotnetClient;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
using SIPSorcery.Net;
using Thoth.Json.Net;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;

namespace WelsaRen
{
    public static partial class CoreTypes
    {
        /// <summary>
        /// Builds an async that completes at once with the exception as an Error; catchResult uses
        /// it for the failure branch.
        /// </summary>
        internal static FSharpAsync<FSharpResult<a, Exception>> errorResult<a>(Exception e) =>
            DefaultAsyncBuilder.Return(FSharpResult<a, Exception>.NewError(e));

        /// <summary>
        /// Delay keeps asyncOp from starting until the returned async runs; FSharpAsync.Catch turns
        /// a thrown exception into Choice2Of2, so the returned async yields Error instead of
        /// failing, and Choice1Of2 becomes Ok.
        /// </summary>
        public static FSharpAsync<FSharpResult<a, Exception>> catchResult<a>(FSharpAsync<a> asyncOp) =>
            DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<FSharpResult<a, Exception>>>.FromConverter(_ =>
                DefaultAsyncBuilder.Bind(FSharpAsync.Catch(asyncOp), FSharpFunc<FSharpChoice<a, Exception>, FSharpAsync<FSharpResult<a, Exception>>>.FromConverter(choice =>
                    choice is FSharpChoice<a, Exception>.Choice1Of2 ok
                        ? DefaultAsyncBuilder.Return(FSharpResult<a, Exception>.NewOk(ok.Item))
                        : errorResult<a>(((FSharpChoice<a, Exception>.Choice2Of2)choice).Item)))));

        /// <summary>
        /// The generic return type lets this stand as an expression in logErrors, though it never
        /// returns: it prints the message and stack trace, then throws the same exception object.
        /// </summary>
        internal static FSharpAsync<a> logAndRethrow<a>(Exception exceptionTemp)
        {
            Console.WriteLine($"Async Error: {exceptionTemp.Message}\n\t{exceptionTemp.StackTrace}");
            throw exceptionTemp;
        }

        /// <summary>
        /// On success the value passes through unchanged; on failure the exception is printed and
        /// then thrown again, so callers still see the failure after it has been logged.
        /// </summary>
        public static FSharpAsync<a> logErrors<a>(FSharpAsync<a> asyncOp) =>
            DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<a>>.FromConverter(_ =>
                DefaultAsyncBuilder.Bind(catchResult(asyncOp), FSharpFunc<FSharpResult<a, Exception>, FSharpAsync<a>>.FromConverter(result =>
                    result.IsError ? logAndRethrow<a>(result.ErrorValue) : DefaultAsyncBuilder.Return(result.ResultValue)))));

        /// <summary>
        /// A settable property, so assigning another function changes what every later call
        /// creates; the default builds a SIPSorcery RTCPeerConnection with a null configuration.
        /// </summary>
        public static FSharpFunc<Unit, WebRTC.IRTCPeerConnection> createPeerConnection { get; set; } =
            FSharpFunc<Unit, WebRTC.IRTCPeerConnection>.FromConverter(_ => new RTCPeerConnection(null));

        /// <summary>
        /// Each chunk is an 8-byte position read with BitConverter, followed by data. The position
        /// minus lockedPosition gives the chunk's place relative to offset in buffer, and
        /// totalDownloaded is shared across calls until count bytes have arrived.
        /// </summary>
        internal static void onChunkReceived<a>(
            int offset, byte[] buffer, long lockedPosition, int count,
            FSharpFunc<Unit, Unit> success, FSharpFunc<Exception, Unit> error, FSharpRef<int> totalDownloaded,
            FSharpFunc<Unit, Unit> removeHandler, a _arg5, byte[] bytes)
        {
            // A chunk that is only a position says the file ends there, so no more bytes come.
            if (bytes.Length == 8) { removeHandler.Invoke(null); success.Invoke(null); return; }
            // The ulong subtraction wraps when the position is before lockedPosition, and the int
            // cast then yields a negative number: position 900 with lockedPosition 1000 gives
            // -100.
            var received = (int)(BitConverter.ToUInt64(bytes, 0) - (ulong)lockedPosition);
            // A chunk from before the locked start removes the handler and reports an error, so
            // later chunks for this read are not processed.
            if (received < 0) { Console.WriteLine("Less than 0"); removeHandler.Invoke(null); error.Invoke(new Exception("Out of range")); return; }
            // Example: lockedPosition 1000, header 1512 and offset 0 give index 512; the index is
            // held at the buffer's last slot at most.
            var index = Math.Min(offset + received, buffer.Length - 1);
            // Copies no more than fits: 300 data bytes (a 308-byte chunk) into a 700-byte buffer
            // at index 512 copy only 188.
            var copied = Math.Min(bytes.Length - 8, buffer.Length - index);
            Array.Copy(bytes, 8, buffer, index, copied);
            // The count grows by what was actually copied, not by the chunk's data length.
            totalDownloaded.contents += copied;
            // The handler is removed before success is signalled, and the test is >=, so a last
            // chunk that overshoots count still completes.
            if (totalDownloaded.contents >= count) { removeHandler.Invoke(null); success.Invoke(null); return; }
        }

        /// <summary>
        /// When the returned async starts, LoadChunk runs with the given range arguments and its
        /// bytes are handed to send; the result is whatever send's async produces.
        /// </summary>
        internal static FSharpAsync<Unit> loadAndSend(
            NetworkStream @this, int offset, byte[] buffer, long lockedPosition, long endPosition,
            FSharpFunc<byte[], FSharpAsync<Unit>> send, long startPosition) =>
                DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<Unit>>.FromConverter(_ =>
                    DefaultAsyncBuilder.Bind(LoadChunk(@this, offset, buffer, lockedPosition, endPosition, startPosition),
                        FSharpFunc<byte[], FSharpAsync<Unit>>.FromConverter(bytes => send.Invoke(bytes)))));

        /// <summary>
        /// Within Zipping, percent decides first and the current file name breaks ties by ordinal
        /// comparison; within Uploading, percent first and then bps. Example: Zipping at 50 with
        /// "a" against Zipping at 50 with "b" is negative.
        /// </summary>
        internal static int compareUploadProgress(UploadProgress @this, UploadProgress obj, Unit unitVar)
        {
            // Values of different cases are ordered by case, Zipping first.
            if (@this.Tag != obj.Tag)
                return @this.Tag - obj.Tag;
            // The tags matched, so obj is the same case and the cast below succeeds.
            if (@this is UploadProgress.Zipping zipping)
            {
                var zipping2 = (UploadProgress.Zipping)obj;
                var i = zipping._percent.CompareTo(zipping2._percent);
                return i != 0 ? i : string.CompareOrdinal(zipping._currentFile, zipping2._currentFile);
            }
            var uploading = (UploadProgress.Uploading)@this;
            var uploading2 = (UploadProgress.Uploading)obj;
            var j = uploading._percent.CompareTo(uploading2._percent);
            return j != 0 ? j : uploading._bps.CompareTo(uploading2._bps);
        }

        /// <summary>
        /// Same ordering as compareUploadProgress, but percent goes through comp; the file name is
        /// still compared ordinally and bps through CompareTo.
        /// </summary>
        internal static int compareUploadProgressWith(IComparer comp, UploadProgress @this, UploadProgress objTemp, Unit unitVar)
        {
            if (@this.Tag != objTemp.Tag)
                return @this.Tag - objTemp.Tag;
            // Tags are equal here, so objTemp is the same case as @this.
            if (@this is UploadProgress.Zipping zipping)
            {
                var zipping1 = (UploadProgress.Zipping)objTemp;
                var i = comp.Compare(zipping._percent, zipping1._percent);
                return i != 0 ? i : string.CompareOrdinal(zipping._currentFile, zipping1._currentFile);
            }
            var uploading = (UploadProgress.Uploading)@this;
            var uploading1 = (UploadProgress.Uploading)objTemp;
            var j = comp.Compare(uploading._percent, uploading1._percent);
            return j != 0 ? j : uploading._bps.CompareTo(uploading1._bps);
        }

        /// <summary>
        /// A null obj is unequal. Both values must be the same case; file names compare with
        /// string.Equals, which is ordinal and treats two nulls as equal.
        /// </summary>
        internal static bool equalsUploadProgress(UploadProgress @this, UploadProgress obj, Unit unitVar) => obj != null &&
            (@this is UploadProgress.Zipping zipping ?
                obj is UploadProgress.Zipping zipping2 && zipping._percent.Equals(zipping2._percent)
                    && string.Equals(zipping._currentFile, zipping2._currentFile) :
                    @this is UploadProgress.Uploading uploading && obj is UploadProgress.Uploading uploading2
                    && uploading._percent.Equals(uploading2._percent)
                    && uploading._bps == uploading2._bps);

        /// <summary>
        /// Each key is its own file named "{file}.{key}": file "settings" and key "name" use
        /// "settings.name". The three functions passed are read, write (key first, then value) and
        /// delete, and they share one lock, so calls through the same storage run one at a time.
        /// </summary>
        public static StringStorage createFileStringStorage(string file)
        {
            // Separate storages each get their own lock, even when they use the same file prefix.
            object locker = new object();
            return new StringStorage(FSharpFunc<string, string>.FromConverter(key =>
            {
                // A key that was never written reads as null.
                lock (locker)
                    return File.Exists($"{file}.{key}") ? File.ReadAllText($"{file}.{key}") : null;
            }), FSharpFunc<string, FSharpFunc<string, Unit>>.FromConverter(key => FSharpFunc<string, Unit>.FromConverter(value =>
            {
                // WriteAllText replaces the whole file, so the last write for a key wins.
                lock (locker)
                    File.WriteAllText($"{file}.{key}", value);
                // Unit is represented as null when the function is called from C#.
                return null;
            })), FSharpFunc<string, Unit>.FromConverter(key =>
            {
                // Deleting a key that was never written does not fail, since File.Delete ignores a
                // file that does not exist.
                lock (locker)
                    File.Delete($"{file}.{key}");
                return null;
            }));
        }

        /// <summary>
        /// Starts from the case number (0 for Sign, 1 for Verify) and folds in each field's hash
        /// from comp, adding a fixed constant and the previous value shifted left 6 and right 2;
        /// int arithmetic wraps without error.
        /// </summary>
        internal static int hashEddsaRequest(IEqualityComparer comp, EddsaRequest @this, Unit unitVar)
        {
            int hash;
            if (@this is EddsaRequest.Sign sign)
            {
                var num = 0;
                // With the seed 0 both shifts give 0, so the first step is just the constant plus
                // the channel's hash.
                var num2 = -1640531527 + comp.GetHashCode(sign._signatureChannel) + ((num << 6) + (num >> 2));
                var num3 = -1640531527 + comp.GetHashCode(sign._privateKey) + ((num2 << 6) + (num2 >> 2));
                hash = -1640531527 + comp.GetHashCode(sign._hash) + ((num3 << 6) + (num3 >> 2));
            }
            else
            {
                var verify = (EddsaRequest.Verify)@this;
                var num = 1;
                var num5 = -1640531527 + comp.GetHashCode(verify._verifiedChannel) + ((num << 6) + (num >> 2));
                var num6 = -1640531527 + comp.GetHashCode(verify._publicKey) + ((num5 << 6) + (num5 >> 2));
                var num7 = -1640531527 + comp.GetHashCode(verify._hash) + ((num6 << 6) + (num6 >> 2));

                // Verify folds in four fields and Sign three; the signature comes last.
                hash = -1640531527 + comp.GetHashCode(verify._signature) + ((num7 << 6) + (num7 >> 2));
            }

            return hash;
        }

        /// <summary>
        /// Different cases are unequal. Otherwise fields are compared through comp in a fixed order
        /// (Sign: hash, private key, channel; Verify: signature, hash, public key, channel), and
        /// the first mismatch settles the result as false.
        /// </summary>
        internal static bool equalsEddsaRequestWith(EddsaRequest @this, EddsaRequest that, IEqualityComparer comp, Unit unitVar)
        {
            // Any value that is not Sign counts as Verify, so the two tags are 0 or 1.
            int tag = @this is EddsaRequest.Sign sign ? 0 : 1;
            int tag2 = that is EddsaRequest.Sign sign2 ? 0 : 1;

            bool result;
            if (tag == tag2)
            {
                if (@this is EddsaRequest.Sign sign3)
                {
                    var sign4 = (EddsaRequest.Sign)that;
                    if (comp.Equals(sign3._hash, sign4._hash))
                    {
                        if (comp.Equals(sign3._privateKey, sign4._privateKey))
                            result = comp.Equals(sign3._signatureChannel, sign4._signatureChannel);
                        else
                            result = false;
                    }
                    else
                        result = false;
                }
                else
                {
                    // Both casts succeed because the tags matched and neither is Sign.
                    var verify = (EddsaRequest.Verify)@this;
                    var verify2 = (EddsaRequest.Verify)that;
                    if (comp.Equals(verify._signature, verify2._signature))
                    {
                        if (comp.Equals(verify._hash, verify2._hash))
                        {
                            if (comp.Equals(verify._publicKey, verify2._publicKey))
                            {
                                result = comp.Equals(verify._verifiedChannel, verify2._verifiedChannel);
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            result = false;
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// A null obj is unequal; fields are checked in the same order as equalsEddsaRequestWith,
        /// but with F# generic equality in its equivalence-relation form rather than a supplied
        /// comparer.
        /// </summary>
        internal static bool equalsEddsaRequest(EddsaRequest @this, EddsaRequest obj, Unit unitVar) => obj != null &&
            (@this is EddsaRequest.Sign sign1 ? obj is EddsaRequest.Sign sign2 && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(sign1._hash, sign2._hash)
                && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(sign1._privateKey, sign2._privateKey)
                && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(sign1._signatureChannel, sign2._signatureChannel) :
                obj is EddsaRequest.Verify verify2 && (EddsaRequest.Verify)@this is var verify1
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(verify1._signature, verify2._signature)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(verify1._hash, verify2._hash)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(verify1._publicKey, verify2._publicKey)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(verify1._verifiedChannel, verify2._verifiedChannel));

        /// <summary>
        /// A null obj makes this value greater. Any value that is not ZipBlob is treated as
        /// ZipProgress and ordered before ZipBlob; progress entries order by file name (ordinal),
        /// then percent, and blobs by F# generic comparison of item.
        /// </summary>
        internal static int compareZipRequest(ZipRequest @this, ZipRequest obj, Unit unitVar)
        {
            if (obj == null)
                return 1;
            // Tag 1 marks ZipBlob, so tag minus tag2 puts ZipProgress first.
            var tag = @this is ZipRequest.ZipBlob ? 1 : 0;
            var tag2 = obj is ZipRequest.ZipBlob ? 1 : 0;
            if (tag != tag2)
                return tag - tag2;
            if (@this is ZipRequest.ZipProgress z3)
            {
                var z4 = (ZipRequest.ZipProgress)obj;
                var i = string.CompareOrdinal(z3._file, z4._file);
                return i != 0 ? i : z3._percent.CompareTo(z4._percent);
            }
            var z1 = (ZipRequest.ZipBlob)@this;
            var z2 = (ZipRequest.ZipBlob)obj;
            return LanguagePrimitives.GenericComparison(z1.item, z2.item);
        }

        /// <summary>
        /// obj is checked only for null; the case and the fields being compared come from objTemp,
        /// and comp orders percent and item.
        /// </summary>
        internal static int compareZipRequestWith(IComparer comp, ZipRequest @this, object obj, ZipRequest objTemp, Unit unitVar)
        {
            if ((ZipRequest)obj == null)
                return 1;
            var tag = @this is ZipRequest.ZipBlob ? 1 : 0;
            var tag2 = objTemp is ZipRequest.ZipBlob ? 1 : 0;
            if (tag != tag2)
                return tag - tag2;
            if (@this is ZipRequest.ZipProgress z3)
            {
                var z4 = (ZipRequest.ZipProgress)objTemp;
                var i = string.CompareOrdinal(z3._file, z4._file);
                return i != 0 ? i : comp.Compare(z3._percent, z4._percent);
            }
            var z1 = (ZipRequest.ZipBlob)@this;
            var z2 = (ZipRequest.ZipBlob)objTemp;
            return comp.Compare(z1.item, z2.item);
        }

        /// <summary>
        /// Writes a JSON object with six named fields; the names must match those that
        /// fileMetaDataDecoder requires.
        /// </summary>
        public static FSharpFunc<Shared.FileMetaData, JToken> fileMetaDataEncoder { get; } = FSharpFunc<Shared.FileMetaData, JToken>.FromConverter(
            metaData => Encode.@object(ListModule.OfArray(new[]
            {
                Tuple.Create("Filename", Encode.@string(metaData.Filename)),
                Tuple.Create("FileSize", Encode.int64(metaData.FileSize)),
                Tuple.Create("Timestamp", Encode.int64(metaData.Timestamp)),
                Tuple.Create("Id", Encode.@string(metaData.Id)),
                Tuple.Create("Message", Encode.@string(metaData.Message)),
                Tuple.Create("Order", Encode.@int(metaData.Order))
            })));

        /// <summary>
        /// Adapts a two-argument decode function to the curried path-then-value form that Thoth
        /// field decoders take.
        /// </summary>
        private static FSharpFunc<string, FSharpFunc<JToken, FSharpResult<T, Tuple<string, ErrorReason>>>> decoder<T>(
            Func<string, JToken, FSharpResult<T, Tuple<string, ErrorReason>>> decode) =>
                FSharpFunc<string, FSharpFunc<JToken, FSharpResult<T, Tuple<string, ErrorReason>>>>.FromConverter(path =>
                    FSharpFunc<JToken, FSharpResult<T, Tuple<string, ErrorReason>>>.FromConverter(value => decode(path, value)));

        /// <summary>
        /// Every field is required, so a missing or mistyped field yields Error with the path and
        /// reason. Fields are looked up by name, so JSON order does not matter, but the constructor
        /// arguments follow FileMetaData's own order: Filename, FileSize, Timestamp, Order, Id,
        /// Message.
        /// </summary>
        public static FSharpFunc<string, FSharpFunc<JToken, FSharpResult<Shared.FileMetaData, Tuple<string, ErrorReason>>>>
            fileMetaDataDecoder { get; } =
                decoder<Shared.FileMetaData>((path, value) => Decode.@object(FSharpFunc<Decode.IGetters, Shared.FileMetaData>.FromConverter(get => new Shared.FileMetaData(
                    get.Required.Field("Filename", decoder<string>(Decode.@string)),
                    get.Required.Field("FileSize", Decode.int64),
                    get.Required.Field("Timestamp", Decode.int64),
                    get.Required.Field("Order", Decode.@int),
                    get.Required.Field("Id", decoder<string>(Decode.@string)),
                    get.Required.Field("Message", decoder<string>(Decode.@string))
                )), path, value));

        /// <summary>
        /// Forwards to modelCmdIntentMap with an intent handler whose two curried levels ignore
        /// their arguments and return unit, and null as the last argument.
        /// </summary>
        public static Tuple<B, FSharpList<FSharpFunc<FSharpFunc<D, Unit>, Unit>>> modelCmdMap<A, B, C, D>(
            FSharpFunc<A, B> modelMapper, FSharpFunc<C, D> cmdMapper, A model,
            FSharpList<FSharpFunc<FSharpFunc<C, Unit>, Unit>> cmd) => modelCmdIntentMap<A, B, C, D, object>(modelMapper, cmdMapper, FSharpFunc<B, FSharpFunc<D, Unit>>.FromConverter(_2 => FSharpFunc<D, Unit>.FromConverter(_ => null)), model, cmd, null);

        /// <summary>
        /// Matching is exact and case-sensitive: "image/png" gives Image, "application/pdf" gives
        /// Pdf, "application/json" and "Image/PNG" give Unknown.
        /// </summary>
        public static Streams.FileType mimeTypeToFileType(string mimeType)
        {
            // Splitting on '/' only, so "text/plain; charset=utf-8" still reads general as "text",
            // but "application/pdf; x" has specific "pdf; x" and falls to Unknown.
            var parts = mimeType.Split('/');
            // With no slash there is one part, so "image" serves as both general and specific and
            // gives Image.
            var (general, specific) = (parts[0], parts.Last());
            if (string.Equals(general, "application"))
                if (string.Equals(specific, "pdf"))
                    return Streams.FileType.NewApplication(Streams.ApplicationType.Pdf);
                else if (string.Equals(specific, "msword") || string.Equals(specific, "vnd.openxmlformats-officedocument.wordprocessingml.document"))
                    return Streams.FileType.NewApplication(Streams.ApplicationType.Word);
                else if (string.Equals(specific, "vnd.ms-powerpoint") || string.Equals(specific, "vnd.openxmlformats-officedocument.presentationml.presentation"))
                    return Streams.FileType.NewApplication(Streams.ApplicationType.PowerPoint);
                else if (string.Equals(specific, "x-7z-compressed") || string.Equals(specific, "vnd.rar") || string.Equals(specific, "gzip")
                    || string.Equals(specific, "x-bzip") || string.Equals(specific, "x-bzip2") || string.Equals(specific, "x-zip-compressed")
                    || string.Equals(specific, "zip"))
                    return Streams.FileType.NewApplication(Streams.ApplicationType.Archive);
                else
                    return Streams.FileType.Unknown;
            else if (string.Equals(general, "image"))
                return Streams.FileType.Image;
            else if (string.Equals(general, "audio"))
                return Streams.FileType.Audio;
            else if (string.Equals(general, "video"))
                return Streams.FileType.Video;
            else if (string.Equals(general, "text"))
                return Streams.FileType.Text;
            // Reached for any other general type, for example "font/woff".
            return Streams.FileType.Unknown;
        }

        /// <summary>
        /// Shows "Loading..." until the peer's Config value is present.
        /// </summary>
        public static string peerName(Peer peer) => peer.Config == null
            ? "Loading..."
            : peer.Config.Value.Name is var name && (name == null || string.Equals(name, "")) ?
                $"Anonymous {((peer.PeerId.Id is var id) && id.Length > 3 ? id.Substring(0, 4) : id)}" : name;

        /// <summary>
        /// Calls go to {Config.server}/api/{type}/{method}; the base given to createApi is empty, so
        /// the route carries the server as it is at each call.
        /// </summary>
        public static Shared.IDefaultApi API { get; } = Remoting.buildProxy<Shared.IDefaultApi>(
            Remoting.withRouteBuilder(
                FSharpFunc<string, FSharpFunc<string, string>>.FromConverter(r => FSharpFunc<string, string>.FromConverter(m => $"{Config.server}/api/{r}/{m}")),
                Remoting.createApi(string.Empty)));
    }
}
