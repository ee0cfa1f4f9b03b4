/*
 * Shares folders of this device with peers and reads the shares that other devices offer to it. A
 * path a peer asks for ("/shareGuid/rest") is mapped by pathMapper onto a locally mapped folder,
 * together with a permission mask. The mask is folded from the share's members that the peer holds
 * in its Permissions. The served API (buildApi) answers ListEntries, MovePath, FileExists and Ping
 * against the disk and the VFS, reading coreClient.Model each time a call runs. The proxy
 * (buildProxy, RemoteCall) sends each call as a signed JSON Request over the peer's data channel,
 * after dispatching an AddCallBack that the Response completes. On the reading side, sharedFS
 * wraps a remote share as an IFileSystem. Every operation first re-runs the connect-or-wait
 * computation, then lists entries page by page or opens a file over its own transfer channel
 * through PeerFileStream.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System.Net.WebSockets;
using System.Timers;
using System.Runtime.InteropServices;
using Shared;
using static WelsaRen.Dependencies;
using Microsoft.FSharp.Control;
using System.Net.Http;
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Converters;
using System.Security.Cryptography;
using FSharp.Control;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace WelsaRen
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class PeerAPI
  {
    /// <summary>
    /// Reads StartupCode.PeerAPI.guidLength, which is 36, the length of any Guid in its default
    /// text form; pathMapper uses it both to cut the share id out of the first segment and as the
    /// minimum length of that segment.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    internal static int guidLength
    {
      get
      {
        return global::StartupCode.PeerAPI.guidLength;
      }
    }
    /// <summary>
    /// Reads and writes the static field StartupCode.PeerAPI.storedGuid, so every caller sees the
    /// same value.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    internal static Guid storedGuid
    {
      get
      {
        return global::StartupCode.PeerAPI.storedGuid;
      }
      set
      {
        global::StartupCode.PeerAPI.storedGuid = value;
      }
    }
    /// <summary>
    /// Maps a path whose first segment is guidStr and whose remaining segments are segments, and
    /// returns (share guid, effective permission mask, mapped path). Only the first guidLength
    /// characters of guidStr are parsed, so anything after the 36 characters is ignored. Returns
    /// None when the text is not a Guid, or when either the mapped path or the member map is
    /// missing for that share.
    /// </summary>
    internal static FSharpOption<Tuple<Guid, long, string>> mapSharePath(CoreTypes.Peer peer, CoreTypes.CoreModel model, FSharpMap<Guid, FSharpMap<Guid, ShareMember>> allSharingWith, FSharpList<string> segments, string guidStr, Unit unitVar)
    {
      Guid result;
      // Substring throws when guidStr is shorter than guidLength; pathMapper only calls this after
      // checking that the length is at least guidLength.
      if (Guid.TryParse(guidStr.Substring(0, PeerAPI.guidLength), out result))
      {
        PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string> resultFormat = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Parsed the share guid: %s");
        PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Unit>>(Console.Out, resultFormat).Invoke(result.ToString());
        // Both lookups are keyed by the share guid: MappedPaths gives the VFS folder the share
        // stands for, and allSharingWith gives the share's members keyed by their own guid.
        FSharpOption<string> key = model.MappedPaths.TryFind(result);
        FSharpOption<FSharpMap<Guid, ShareMember>> fsharpOption = allSharingWith.TryFind(result);
        Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>> value = new Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>(key, fsharpOption);
        FSharpMap<Guid, ShareMember> value2;
        if (key != null)
        {
          if (fsharpOption != null)
          {
            value2 = fsharpOption.Value;
            string value3 = key.Value;
            PrintfFormat<FSharpFunc<string, FSharpFunc<FSharpMap<Guid, ShareMember>, Unit>>, TextWriter, Unit, Unit, Tuple<string, FSharpMap<Guid, ShareMember>>> format = new PrintfFormat<FSharpFunc<string, FSharpFunc<FSharpMap<Guid, ShareMember>, Unit>>, TextWriter, Unit, Unit, Tuple<string, FSharpMap<Guid, ShareMember>>>("Found the mapped path and sharing with: %s and %A");
            FSharpFunc<string, FSharpFunc<FSharpMap<Guid, ShareMember>, Unit>> fsharpFunc = PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, FSharpFunc<FSharpMap<Guid, ShareMember>, Unit>>>(Console.Out, format);
            fsharpFunc.Invoke(value3).Invoke(value2);
            // The mask starts at 0 and ORs in the Permissions of every member whose guid is in
            // peer.Permissions; guids with no member leave it unchanged. For example, Permissions
            // {A, B} with A→1 and B→4 gives 5, and Permissions {C} with no C member gives 0.
            long num = SetModule.Fold<Guid, long>(new PeerAPI.AccumulatePermission(value2), 0L, peer.Permissions);
            PrintfFormat<FSharpFunc<long, Unit>, TextWriter, Unit, Unit, long> resultFormat2 = new PrintfFormat<FSharpFunc<long, Unit>, TextWriter, Unit, Unit, long>("Effective permissions: %i");
            PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<long, Unit>>(Console.Out, resultFormat2).Invoke(num);
            // The trailing '/' is trimmed before the rest is joined, so a mapped path "/D/S/" with
            // segments ["docs","a.txt"] gives "/D/S/docs/a.txt". With no further segments the
            // result is "/D/S", the share's folder itself.
            string arg = value3.TrimEnd('/');
            string str;
            if (segments.Length > 0)
            {
              str = "/" + string.Join('/', segments);
            }
            else
            {
              str = "";
            }
            string text = arg + str;
            resultFormat = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Output path: %s");
            PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Unit>>(Console.Out, resultFormat).Invoke(text);
            return FSharpOption<Tuple<Guid, long, string>>.Some(new Tuple<Guid, long, string>(result, num, text));
          }
        }
        // Reached when either lookup failed; both options are logged so the missing side can be
        // seen.
        PrintfFormat<FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>, Unit>, TextWriter, Unit, Unit, Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>> resultFormat3 = new PrintfFormat<FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>, Unit>, TextWriter, Unit, Unit, Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>>("Something wasnt found: %A");
        FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>, Unit> fsharpFunc2 = PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>, Unit>>(Console.Out, resultFormat3);
        fsharpFunc2.Invoke(new Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>(value.Item1, value.Item2));
        return null;
      }
      return null;
    }
    /// <summary>
    /// Splits the path on '/' and drops empty entries, so "/g/a/" and "g//a" give the same segments
    /// ["g","a"]. It returns None without a token in model.Token, for an empty path, when the first
    /// segment is shorter than a Guid, or when any later segment is a parent reference
    /// (IsParentSegment). Otherwise it maps through mapSharePath.
    /// </summary>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1
    })]
    public static FSharpOption<Tuple<Guid, long, string>> pathMapper(CoreTypes.Peer peer, CoreTypes.CoreModel model, string path)
    {
      PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string> resultFormat = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Attempting to map path: %s");
      PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Unit>>(Console.Out, resultFormat).Invoke(path);
      FSharpList<string> segments = ArrayModule.ToList<string>(path.Split(new char[]
      {
      '/'
      }, StringSplitOptions.RemoveEmptyEntries));
      PrintfFormat<FSharpFunc<FSharpSet<Guid>, Unit>, TextWriter, Unit, Unit, FSharpSet<Guid>> resultFormat2 = new PrintfFormat<FSharpFunc<FSharpSet<Guid>, Unit>, TextWriter, Unit, Unit, FSharpSet<Guid>>("Peer permissions: %A");
      PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<FSharpSet<Guid>, Unit>>(Console.Out, resultFormat2).Invoke(peer.Permissions);
      // The share members come from the token's SharingWith; with no token (None) no path of any
      // peer maps.
      FSharpOption<FSharpMap<Guid, FSharpMap<Guid, ShareMember>>> arg = OptionModule.Map<TokenResult, FSharpMap<Guid, FSharpMap<Guid, ShareMember>>>(PeerAPI.GetSharingWith.Instance, model.Token);
      if (arg != null)
      {
        FSharpMap<Guid, FSharpMap<Guid, ShareMember>> sharingWith = arg.Value;
        PrintfFormat<Unit, TextWriter, Unit, Unit, Unit> resultFormat3 = new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("I have token");
        PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, resultFormat3);
        // A non-null TailOrNull means the list has at least one element, so HeadOrDefault is the
        // share segment.
        if (segments.TailOrNull != null)
        {
          FSharpList<string> tailOrNull = segments.TailOrNull;
          string headOrDefault = segments.HeadOrDefault;
          bool isShareRoot;
          if (headOrDefault.Length >= PeerAPI.guidLength)
          {
            // Only the segments after the share id are tested for ".."; the share segment itself
            // has to parse as a Guid in mapSharePath.
            isShareRoot = ListModule.TryFind<string>(PeerAPI.IsParentSegment.Instance, tailOrNull) == null;
          }
          else
          {
            isShareRoot = false;
          }
          if (isShareRoot)
          {
            tailOrNull = segments.TailOrNull;
            headOrDefault = segments.HeadOrDefault;
            return PeerAPI.mapSharePath(peer, model, sharingWith, tailOrNull, headOrDefault, null);
          }
        }
        return null;
      }
      return null;
    }
    /// <summary>
    /// Moves a file or folder between two mapped paths on this device's disk. The async yields true
    /// once the disk move has finished, and false when either path does not map or the masks fall
    /// short. Exceptions from the move are not caught here; ServeMovePath turns them into false.
    /// </summary>
    internal static FSharpAsync<bool> movePath(CoreTypes.Peer peer, CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, CoreTypes.PeerPathOperations pathOp, Unit unitVar)
    {
      string pathTo = pathOp._pathTo;
      string pathFrom = pathOp._pathFrom;
      CoreTypes.PeerEntryType entryType = pathOp._entryType;
      // Both paths are mapped for the same peer, so each gets its own mask from its own share.
      FSharpOption<Tuple<Guid, long, string>> fsharpOption = PeerAPI.pathMapper(peer, coreClient.Model, pathFrom);
      FSharpOption<Tuple<Guid, long, string>> fsharpOption2 = PeerAPI.pathMapper(peer, coreClient.Model, pathTo);
      if (fsharpOption != null)
      {
        if (fsharpOption2 != null)
        {
          long item = fsharpOption2.Value.Item2;
          string item2 = fsharpOption2.Value.Item3;
          string item3 = fsharpOption.Value.Item3;
          long item4 = fsharpOption.Value.Item2;
          // The source mask needs both bits 1 and 8 (9) and the target mask both bits 2 and 4 (6).
          // A source mask of 5 fails because 5 & 9 is 1, and a target mask of 7 passes because 7 &
          // 6 is 6.
          if ((item4 & 9L) == 9L && (item & 6L) == 6L)
          {
            FSharpAsync<Unit> moveTask;
            if (entryType.Tag == CoreTypes.PeerEntryType.Tags.File)
            {
              // The mapped paths are VFS paths; localPath turns them into disk paths before
              // DiskService moves them.
              FSharpAsync<Unit> fsharpAsync = PeerAPI.peerDiskService.MoveFile(PeerAPI.localPath(coreClient.Model.Fs, item3), PeerAPI.localPath(coreClient.Model.Fs, item2));
              moveTask = AsyncPrimitives.MakeAsync<Unit>(new CoreState.BindUnit(fsharpAsync, CoreClient.ReturnZero.Instance));
            }
            else
            {
              FSharpAsync<Unit> fsharpAsync2 = PeerAPI.peerDiskService.MoveDirectory(PeerAPI.localPath(coreClient.Model.Fs, item3), PeerAPI.localPath(coreClient.Model.Fs, item2));
              moveTask = AsyncPrimitives.MakeAsync<Unit>(new CoreState.BindUnit(fsharpAsync2, CoreClient.ReturnZero.Instance));
            }
            // The move runs first and the true from MoveResult follows it, so true is only
            // returned after the disk move completed without throwing.
            FSharpAsync<bool> fsharpAsync3 = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<bool>(PeerAPI.MoveResult.Instance);
            FSharpFunc<Unit, FSharpAsync<bool>> rest = new PeerAPI.ContinueAfterMove(fsharpAsync3);
            return AsyncPrimitives.MakeAsync<bool>(new PeerAPI.BindMove(moveTask, rest));
          }
          return AsyncPrimitives.MakeAsync<bool>(PeerAPI.MoveNotPermitted.Instance);
        }
      }
      return AsyncPrimitives.MakeAsync<bool>(PeerAPI.MovePathNotMapped.Instance);
    }
    /// <summary>
    /// Any exception is discarded and the call answers false, so the peer learns only that the move
    /// did not happen.
    /// </summary>
    internal static FSharpAsync<bool> handleError(Exception _arg18)
    {
      return AsyncPrimitives.MakeAsync<bool>(PeerAPI.ErrorResult.Instance);
    }
    /// <summary>
    /// Builds the API this device serves to one peer. All four handlers hold the same peer and
    /// coreClient and read coreClient.Model when a call runs, so changes to shares or mapped paths
    /// after building are seen.
    /// </summary>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1
    })]
    public static CoreTypes.IPeerAPI buildApi<a>(CoreTypes.Peer peer, CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, a dispatch)
    {
      return new CoreTypes.IPeerAPI(new PeerAPI.ServeListEntries(peer, coreClient), new PeerAPI.ServeMovePath(peer, coreClient), new PeerAPI.ServeFileExists(peer, coreClient), new PeerAPI.ServePing(peer, coreClient));
    }
    /// <summary>
    /// The API of the peer as this device calls it: each field asks the peer over its channel
    /// (RemoteCall). CoreMsg.BuildApi installs it once the peer has said Hello.
    /// </summary>
    public static CoreTypes.IPeerAPI buildProxy(CoreTypes.Peer peer, CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient)
    {
      // Field order and type arguments match those of buildApi and emptyProxy, so each proxy field
      // has the type of the handler the other side serves under the same name.
      return new CoreTypes.IPeerAPI(new PeerAPI.RemoteCall<Tuple<string, int, string, string, bool, bool, int>, FSharpList<Tuple<string, EntryMetadata>>>(peer, coreClient, "ListEntries"), new PeerAPI.RemoteCall<CoreTypes.PeerPathOperations, bool>(peer, coreClient, "MovePath"), new PeerAPI.RemoteCall<string, bool>(peer, coreClient, "FileExists"), new PeerAPI.RemoteCall<Unit, string>(peer, coreClient, "Ping"));
    }
    /// <summary>
    /// Completes once the channel is open, at once if it is already.
    /// </summary>
    internal static FSharpAsync<Unit> channelOpen(WebRTC.RTCDataChannelBase channel)
    {
      // OnOpen is set before ReadyState is checked, so an open that happens between the two still
      // completes the wait. Interlocked.Exchange lets only the first of the two paths call the
      // continuation. No error or cancel continuation is used: a channel that never opens keeps
      // the wait pending. Any earlier OnOpen handler of the channel is replaced.
      return FSharpAsync.FromContinuations(FuncConvert.FromFunc<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>(continuations =>
      {
        int called = 0;
        FSharpFunc<Unit, Unit> opened = FuncConvert.FromFunc<Unit, Unit>(unitVar => System.Threading.Interlocked.Exchange(ref called, 1) == 0 ? continuations.Item1.Invoke(null) : null);
        channel.OnOpen = opened;
        if (channel.ReadyState.IsOpen)
        {
          opened.Invoke(null);
        }
        return null;
      }));
    }
    /// <summary>
    /// Runs when the first wait for a shared device failed. If the model still holds a peer for the
    /// device's key, PeerDisconnected is dispatched at once, when reconnectPeer is called and not
    /// when the returned async runs. The async then waits again through ReconnectBody.
    /// </summary>
    internal static FSharpAsync<CoreTypes.Peer> reconnectPeer(CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, Device device, DateTime beginOn, Exception e)
    {
      FSharpAsync<Unit> fsharpAsync;
      FSharpOption<CoreTypes.Peer> fsharpOption = coreClient.Model.Peers.TryFind(device.PublicKey);
      CoreTypes.Peer value;
      FSharpAsync<Unit> fsharpAsync2;
      if (fsharpOption != null)
      {
        value = fsharpOption.Value;
        coreClient.Dispatch(CoreTypes.CoreMsg.NewBridgeMsg(BridgeMessages.ClientBridgeMsg.NewPeerDisconnected(value.PeerId)));
        fsharpAsync2 = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
      else
      {
        fsharpAsync2 = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
      fsharpAsync = fsharpAsync2;
      FSharpAsync<CoreTypes.Peer> fsharpAsync3 = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.Peer>(new PeerAPI.ReconnectBody(coreClient, device, beginOn, e));
      FSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>> arg = new PeerAPI.ReconnectContinuation(fsharpAsync3);
      return AsyncPrimitives.MakeAsync<CoreTypes.Peer>(new PeerAPI.ReconnectBind(fsharpAsync, arg));
    }
    /// <summary>
    /// Lazy: no page is asked for until the sequence is enumerated, and each page is asked for only
    /// after the previous one was consumed.
    /// </summary>
    internal static global::FSharp.Control.IAsyncEnumerable<Tuple<string, EntryMetadata>> listEntries(FSharpAsync<CoreTypes.Peer> peerTask, string path, int pageSize, string filter, string sortby, bool isAsc, bool recursive, int currentPage)
    {
      return AsyncSeqExtensions.asyncSeq.Delay<Tuple<string, EntryMetadata>>(new PeerAPI.ListEntriesBody(peerTask, path, pageSize, filter, sortby, isAsc, recursive, currentPage));
    }
    [CompilationArgumentCounts(new int[]
    {
      1,
      1
    })]
    public static IFileSystem sharedFS(CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, SharedWithMe share)
    {
      Device device = share.Device;
      // A delayed async is not cached, so every Bind on peer runs ConnectSharedPeer again. Once
      // the device is connected and ready, waitForPeer returns on its first check.
      FSharpAsync<CoreTypes.Peer> peer = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.Peer>(new PeerAPI.ConnectSharedPeer(coreClient, share, device));
      return new PeerAPI.SharedFileSystem(share, peer);
    }
    /// <summary>
    /// Extracts the token's SharingWith map, share guid to members, for pathMapper.
    /// </summary>
    [Serializable]
    internal sealed class GetSharingWith : FSharpFunc<TokenResult, FSharpMap<Guid, FSharpMap<Guid, ShareMember>>>
    {
      [DebuggerNonUserCode]
      internal GetSharingWith()
      {
      }
      public override FSharpMap<Guid, FSharpMap<Guid, ShareMember>> Invoke(TokenResult m)
      {
        return m.SharingWith;
      }
      internal static readonly PeerAPI.GetSharingWith Instance = new PeerAPI.GetSharingWith();
    }
    [Serializable]
    internal sealed class IsParentSegment : FSharpFunc<string, bool>
    {
      [DebuggerNonUserCode]
      internal IsParentSegment()
      {
      }
      /// <summary>
      /// For example, "x\..\y" splits into ["x","..","y"] and counts as a parent reference, while
      /// "..." and "a..b" do not.
      /// </summary>
      public override bool Invoke(string y)
      {
        // A ".." between backslashes is a parent reference too where the disk reads them as
        // separators (Windows).
        return string.Equals("..", y) || Array.IndexOf(y.Split('\\'), "..") >= 0;
      }
      internal static readonly PeerAPI.IsParentSegment Instance = new PeerAPI.IsParentSegment();
    }
    [Serializable]
    internal sealed class GetPermissions : FSharpFunc<ShareMember, long>
    {
      [DebuggerNonUserCode]
      internal GetPermissions()
      {
      }
      public override long Invoke(ShareMember p)
      {
        return p.Permissions;
      }
      internal static readonly PeerAPI.GetPermissions Instance = new PeerAPI.GetPermissions();
    }
    /// <summary>
    /// Fold step for mapSharePath's permission mask over the guids in peer.Permissions, looking
    /// each one up in the share's members held in sharingWith.
    /// </summary>
    [Serializable]
    internal sealed class AccumulatePermission : OptimizedClosures.FSharpFunc<long, Guid, long>
    {
      public FSharpMap<Guid, ShareMember> sharingWith;
      [DebuggerNonUserCode]
      internal AccumulatePermission(FSharpMap<Guid, ShareMember> sharingWith)
      {
        this.sharingWith = sharingWith;
      }
      public override long Invoke(long effectivePermission, Guid permission)
      {
        PrintfFormat<FSharpFunc<long, Unit>, TextWriter, Unit, Unit, long> resultFormat = new PrintfFormat<FSharpFunc<long, Unit>, TextWriter, Unit, Unit, long>("Current Permission: %i");
        PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<long, Unit>>(Console.Out, resultFormat).Invoke(effectivePermission);
        // A found member ORs its Permissions into the mask. A missing one yields effective |
        // effective, the mask unchanged: for example, 1 with member 4 gives 5, and 1 with no
        // member stays 1.
        return effectivePermission | OptionModule.DefaultValue<long>(effectivePermission, OptionModule.Map<ShareMember, long>(PeerAPI.GetPermissions.Instance, this.sharingWith.TryFind(permission)));
      }
    }
    /// <summary>
    /// Sharing needs read (bit 1) or write (bit 2), the same test the transfer of a file makes.
    /// </summary>
    internal static bool canRead(long permissions)
    {
      // For example, masks 1, 2 and 3 pass, while 4 and 8 do not.
      return (permissions & 1L) == 1L || (permissions & 2L) == 2L;
    }
    /// <summary>
    /// One page of the entries under a shared path of this device, named by the path the peer
    /// asked for. sortby "size" or "date" sorts by length or last write, anything else by name;
    /// pages count from 0. Fails when the path is not shared with the peer.
    /// </summary>
    internal static FSharpList<Tuple<string, EntryMetadata>> listLocalEntries(CoreTypes.Peer peer, CoreTypes.CoreModel model, string path, int pageSize, string filter, string sortby, bool isAsc, bool recursive, int currentPage)
    {
      // A path that does not map and a mask without bit 1 or 2 both throw, so the peer cannot tell
      // a missing share from one it may not read.
      FSharpOption<Tuple<Guid, long, string>> mapped = PeerAPI.pathMapper(peer, model, path);
      if (mapped == null || !PeerAPI.canRead(mapped.Value.Item2))
      {
        throw new UnauthorizedAccessException("Not shared: " + path);
      }
      string root = PeerAPI.localPath(model.Fs, mapped.Value.Item3);
      // Enumeration is lazy, so a missing root fails with DirectoryNotFoundException only when the
      // list is built at the end. Each page request enumerates and sorts the whole folder again.
      IEnumerable<FileSystemInfo> entries = new DirectoryInfo(root).EnumerateFileSystemInfos("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
      if (!string.IsNullOrEmpty(filter))
      {
        // A null or empty filter keeps every entry; otherwise the name must contain it, ignoring
        // case.
        entries = entries.Where(e => e.Name.Contains(filter, StringComparison.OrdinalIgnoreCase));
      }
      Func<FileSystemInfo, IComparable> key;
      if (string.Equals(sortby, "size", StringComparison.OrdinalIgnoreCase))
      {
        // Folders have no length and sort as size 0 among the files.
        key = e => e is FileInfo f ? f.Length : 0L;
      }
      else if (string.Equals(sortby, "date", StringComparison.OrdinalIgnoreCase))
      {
        key = e => e.LastWriteTimeUtc;
      }
      else
      {
        key = e => e.Name;
      }
      IEnumerable<FileSystemInfo> sorted = isAsc ? entries.OrderBy(key) : entries.OrderByDescending(key);
      // Pages count from 0: page 2 of size 100 skips 200 entries and takes up to 100. Names are
      // given back in the peer's own namespace. With path "/g/docs/" and root "C:\S\docs", the
      // entry "C:\S\docs\sub\a.txt" becomes "/g/docs/sub/a.txt", which the peer can pass back to
      // pathMapper.
      IEnumerable<Tuple<string, EntryMetadata>> page = sorted.Skip(currentPage * pageSize).Take(pageSize).Select(e => new Tuple<string, EntryMetadata>(path.TrimEnd('/') + "/" + Path.GetRelativePath(root, e.FullName).Replace('\\', '/'), e is DirectoryInfo ? EntryMetadata.Folder : EntryMetadata.File));
      return ListModule.OfSeq(page);
    }
    /// <summary>
    /// The peer of the device once its channel is open, its Hello has come (the test the mounts
    /// use for a direct connection) and the proxy to its API is built (BuildApi); polls the model every 500 ms until deadline, then
    /// fails with cause as the inner exception.
    /// </summary>
    internal static FSharpAsync<CoreTypes.Peer> waitForPeer(CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, Device device, DateTime deadline, Exception cause)
    {
      // Each poll reads coreClient.Model afresh. The readiness check comes before the deadline
      // check, so a peer that is ready on a late poll is still returned. The deadline uses
      // DateTime.Now, the same clock as the beginOn values the callers pass.
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<CoreTypes.Peer>>(unitVar =>
      {
        FSharpOption<CoreTypes.Peer> found = coreClient.Model.Peers.TryFind(device.PublicKey);
        // The Api check tells whether BuildApi has replaced the placeholder emptyProxy; until it
        // has, every call through the peer's Api would fail.
        if (found != null && found.Value.Config != null && found.Value.DataChannel != null && found.Value.DataChannel.Value.ReadyState.IsOpen && found.Value.Api != PeerAPIImplementation.emptyProxy)
        {
          return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(found.Value);
        }
        if (DateTime.Now > deadline)
        {
          throw new TimeoutException(device.Name + " is not connected", cause);
        }
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(FSharpAsync.Sleep(500), FuncConvert.FromFunc<Unit, FSharpAsync<CoreTypes.Peer>>(unitVar0 => PeerAPI.waitForPeer(coreClient, device, deadline, cause)));
      }));
    }
    /// <summary>
    /// The local path of a path of the VFS: the path the file system mounted there is handed (for
    /// the drives of This Device, which the mapped paths lead to, a path of the local disk). A path
    /// no mount holds is taken as local already.
    /// </summary>
    internal static string localPath(VFS vfs, string path)
    {
      // Resolve runs first, so both MountOf and the wrapper's Inner see the resolved form of the
      // path.
      string inner = vfs.Resolve(path);
      FSharpOption<MountedFileSystemInfo> mount = vfs.MountOf(inner);
      return mount != null && mount.Value.FileSystem is WrapperFileSystem wrapper ? wrapper.Inner(inner) : inner;
    }
    /// <summary>
    /// Moves on this device's own disk, by local paths (localPath): no file system the core mounts
    /// can move.
    /// </summary>
    internal static PeerAPI.DiskService peerDiskService { get; } = new PeerAPI.DiskService();
    /// <summary>
    /// Both methods only build a delayed async: the disk is untouched until it runs, and running it
    /// twice moves twice.
    /// </summary>
    [Serializable]
    internal sealed class DiskService
    {
      public FSharpAsync<Unit> MoveFile(string pathFrom, string pathTo)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new PeerAPI.MoveOnDisk(pathFrom, pathTo, false));
      }
      public FSharpAsync<Unit> MoveDirectory(string pathFrom, string pathTo)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new PeerAPI.MoveOnDisk(pathFrom, pathTo, true));
      }
    }
    /// <summary>
    /// Performs the move chosen by directory when the async runs. Directory.Move and File.Move
    /// throw, for example when the target already exists, and the throw becomes a failure of the
    /// async.
    /// </summary>
    [Serializable]
    internal sealed class MoveOnDisk : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public string pathFrom;
      public string pathTo;
      public bool directory;
      [DebuggerNonUserCode]
      internal MoveOnDisk(string pathFrom, string pathTo, bool directory)
      {
        this.pathFrom = pathFrom;
        this.pathTo = pathTo;
        this.directory = directory;
      }
      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        if (this.directory)
        {
          Directory.Move(this.pathFrom, this.pathTo);
        }
        else
        {
          File.Move(this.pathFrom, this.pathTo);
        }
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }
    /// <summary>
    /// Yields true; movePath runs it only after the move has completed.
    /// </summary>
    [Serializable]
    internal sealed class MoveResult : FSharpFunc<Unit, FSharpAsync<bool>>
    {
      [DebuggerNonUserCode]
      internal MoveResult()
      {
      }
      public override FSharpAsync<bool> Invoke(Unit unitVar)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(true);
      }
      internal static readonly PeerAPI.MoveResult Instance = new PeerAPI.MoveResult();
    }
    /// <summary>
    /// Ignores its unit argument and hands back the stored computation, the continuation after the
    /// move.
    /// </summary>
    [Serializable]
    internal sealed class ContinueAfterMove : FSharpFunc<Unit, FSharpAsync<bool>>
    {
      public FSharpAsync<bool> computation;
      [DebuggerNonUserCode]
      internal ContinueAfterMove(FSharpAsync<bool> computation)
      {
        this.computation = computation;
      }
      public override FSharpAsync<bool> Invoke(Unit unitVar)
      {
        return this.computation;
      }
    }
    /// <summary>
    /// Runs computation, the disk move, and then the computation the binder returns.
    /// </summary>
    [Serializable]
    internal sealed class BindMove : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
    {
      public FSharpAsync<Unit> computation;
      public FSharpFunc<Unit, FSharpAsync<bool>> binder;
      [DebuggerNonUserCode]
      internal BindMove(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<bool>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }
      public override AsyncReturn Invoke(AsyncActivation<bool> ctxt)
      {
        return AsyncPrimitives.Bind<bool, Unit>(ctxt, this.computation, this.binder);
      }
    }
    /// <summary>
    /// The move is refused: false.
    /// </summary>
    [Serializable]
    internal sealed class MoveNotPermitted : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
    {
      [DebuggerNonUserCode]
      internal MoveNotPermitted()
      {
      }
      public override AsyncReturn Invoke(AsyncActivation<bool> ctxt)
      {
        return ctxt.OnSuccess(false);
      }
      internal static readonly PeerAPI.MoveNotPermitted Instance = new PeerAPI.MoveNotPermitted();
    }
    /// <summary>
    /// A source or target path that does not map also answers false, the same as a refused move.
    /// </summary>
    [Serializable]
    internal sealed class MovePathNotMapped : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
    {
      [DebuggerNonUserCode]
      internal MovePathNotMapped()
      {
      }
      public override AsyncReturn Invoke(AsyncActivation<bool> ctxt)
      {
        return ctxt.OnSuccess(false);
      }
      internal static readonly PeerAPI.MovePathNotMapped Instance = new PeerAPI.MovePathNotMapped();
    }
    /// <summary>
    /// The result handleError uses: any failure answers false.
    /// </summary>
    [Serializable]
    internal sealed class ErrorResult : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
    {
      [DebuggerNonUserCode]
      internal ErrorResult()
      {
      }
      public override AsyncReturn Invoke(AsyncActivation<bool> ctxt)
      {
        return ctxt.OnSuccess(false);
      }
      internal static readonly PeerAPI.ErrorResult Instance = new PeerAPI.ErrorResult();
    }
    /// <summary>
    /// IPeerAPI.ListEntries served to the peer: (path, pageSize, filter, sortby, isAsc, recursive,
    /// currentPage).
    /// </summary>
    [Serializable]
    internal sealed class ServeListEntries : FSharpFunc<Tuple<string, int, string, string, bool, bool, int>, FSharpAsync<FSharpList<Tuple<string, EntryMetadata>>>>
    {
      /// <summary>
      /// The peer and client the handler serves; the arguments arrive as one tuple in the order
      /// ListEntriesBody builds.
      /// </summary>
      public CoreTypes.Peer peer;
      public CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient;
      [DebuggerNonUserCode]
      internal ServeListEntries(CoreTypes.Peer peer, CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient)
      {
        this.peer = peer;
        this.coreClient = coreClient;
      }
      public override FSharpAsync<FSharpList<Tuple<string, EntryMetadata>>> Invoke(Tuple<string, int, string, string, bool, bool, int> args)
      {
        // The listing runs inside Delay, so it reads the model when the call runs. An
        // UnauthorizedAccessException or a disk error fails this async, as no TryWith wraps it
        // here.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<FSharpList<Tuple<string, EntryMetadata>>>>(unitVar =>
          ExtraTopLevelOperators.DefaultAsyncBuilder.Return(PeerAPI.listLocalEntries(this.peer, this.coreClient.Model, args.Item1, args.Item2, args.Item3, args.Item4, args.Item5, args.Item6, args.Item7))));
      }
    }
    /// <summary>
    /// IPeerAPI.MovePath served to the peer; a failed move answers false.
    /// </summary>
    [Serializable]
    internal sealed class ServeMovePath : FSharpFunc<CoreTypes.PeerPathOperations, FSharpAsync<bool>>
    {
      public CoreTypes.Peer peer;
      public CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient;
      [DebuggerNonUserCode]
      internal ServeMovePath(CoreTypes.Peer peer, CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient)
      {
        this.peer = peer;
        this.coreClient = coreClient;
      }
      public override FSharpAsync<bool> Invoke(CoreTypes.PeerPathOperations pathOp)
      {
        // Delay puts pathMapper and the rest of movePath inside the TryWith, so a throw while
        // mapping answers false too.
        FSharpAsync<bool> move = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<bool>>(unitVar => PeerAPI.movePath(this.peer, this.coreClient, pathOp, null)));
        return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(move, FuncConvert.FromFunc<Exception, FSharpAsync<bool>>(PeerAPI.handleError));
      }
    }
    /// <summary>
    /// IPeerAPI.FileExists served to the peer: false for a path not shared with it.
    /// </summary>
    [Serializable]
    internal sealed class ServeFileExists : FSharpFunc<string, FSharpAsync<bool>>
    {
      public CoreTypes.Peer peer;
      public CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient;
      [DebuggerNonUserCode]
      internal ServeFileExists(CoreTypes.Peer peer, CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient)
      {
        this.peer = peer;
        this.coreClient = coreClient;
      }
      public override FSharpAsync<bool> Invoke(string path)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<bool>>(unitVar =>
        {
          FSharpOption<Tuple<Guid, long, string>> mapped = PeerAPI.pathMapper(this.peer, this.coreClient.Model, path);
          // FileExists is asked of the VFS with the mapped VFS path, not a disk path; a path that
          // does not map, or a mask without bit 1 or 2, answers false without touching the VFS.
          return mapped != null && PeerAPI.canRead(mapped.Value.Item2) ? this.coreClient.Model.Fs.FileExists(mapped.Value.Item3) : ExtraTopLevelOperators.DefaultAsyncBuilder.Return(false);
        }));
      }
    }
    /// <summary>
    /// IPeerAPI.Ping served to the peer: answers with this device's name.
    /// </summary>
    [Serializable]
    internal sealed class ServePing : FSharpFunc<Unit, FSharpAsync<string>>
    {
      public CoreTypes.Peer peer;
      public CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient;
      [DebuggerNonUserCode]
      internal ServePing(CoreTypes.Peer peer, CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient)
      {
        this.peer = peer;
        this.coreClient = coreClient;
      }
      public override FSharpAsync<string> Invoke(Unit unitVar)
      {
        // The name is read from the model when the ping runs, so a rename shows up in later pings.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<string>>(unitVar0 => ExtraTopLevelOperators.DefaultAsyncBuilder.Return(this.coreClient.Model.Name)));
      }
    }
    /// <summary>
    /// One field of the API of a peer: the argument goes as Thoth JSON in a Request named after the
    /// field, signed over the peer's channel, once a callback for the result type is registered
    /// (AddCallBack) under a fresh id; the peer's Response completes the call, its ResponseError
    /// fails it.
    /// </summary>
    [Serializable]
    internal sealed class RemoteCall<A, R> : FSharpFunc<A, FSharpAsync<R>>
    {
      /// <summary>
      /// The peer is the value captured when the proxy was built; its DataChannel carries every
      /// request of this field.
      /// </summary>
      public CoreTypes.Peer peer;
      public CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient;
      public string name;
      [DebuggerNonUserCode]
      internal RemoteCall(CoreTypes.Peer peer, CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, string name)
      {
        this.peer = peer;
        this.coreClient = coreClient;
        this.name = name;
      }
      /// <summary>
      /// The id pairs this request with its Response. The argument is encoded with Thoth's auto
      /// encoder for type A, with Config.extra coders and indent 4. The callback, which casts the
      /// result to R, is dispatched before the request is sent. The cancel continuation is never
      /// used, so a request with no answer stays pending.
      /// </summary>
      public override FSharpAsync<R> Invoke(A arg)
      {
        return FSharpAsync.FromContinuations(FuncConvert.FromFunc<Tuple<FSharpFunc<R, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>(continuations =>
        {
          Guid callBackId = Guid.NewGuid();
          string args = Thoth.Json.Net.Encode.toString(4, Thoth.Json.Net.Encode.AutoModule.LowLevel.generateEncoderCached<object>(typeof(A), null, FSharpOption<Thoth.Json.Net.ExtraCoders>.Some(Config.extra), null).Invoke(arg));
          // DataChannel.Value requires the option to be Some; waitForPeer only hands out peers
          // whose channel is present and open.
          WebRTC.RTCDataChannelBase channel = this.peer.DataChannel.Value;
          this.coreClient.Dispatch(CoreTypes.CoreMsg.NewAddCallBack(callBackId, typeof(R), FuncConvert.FromFunc<object, Unit>(result => continuations.Item1.Invoke((R)result)), continuations.Item2));
          channel.SendPeerMsg(this.coreClient.Model.KeyPair.Private, WebRTC.PeerMsg.NewRequest(callBackId, this.name, args));
          return null;
        }));
      }
    }
    /// <summary>
    /// Waits for the device's peer to come back, within twice the default timeout counted from
    /// when the connection was first tried; past that the first failure is the inner exception.
    /// </summary>
    [Serializable]
    internal sealed class ReconnectBody : FSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>>
    {
      public CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient;
      public Device device;
      public DateTime beginOn;
      public Exception e;
      [DebuggerNonUserCode]
      internal ReconnectBody(CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, Device device, DateTime beginOn, Exception e)
      {
        this.coreClient = coreClient;
        this.device = device;
        this.beginOn = beginOn;
        this.e = e;
      }
      /// <summary>
      /// Logs the device and the first failure's message, then waits again.
      /// </summary>
      public override FSharpAsync<CoreTypes.Peer> Invoke(Unit unitVar)
      {
        PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<string, string>> format = new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<string, string>>("Reconnecting to %s: %s");
        FSharpFunc<string, string>.InvokeFast(PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, FSharpFunc<string, Unit>>>(Console.Out, format), this.device.Name, this.e.Message);
        // beginOn is when the first attempt started, not now. With a timeout T, the first wait
        // ends at beginOn+T and this one at beginOn+2T, one more T in all.
        return PeerAPI.waitForPeer(this.coreClient, this.device, this.beginOn.AddMilliseconds(2 * CoreState.DEFAULT_TIMEOUT), this.e);
      }
    }
    /// <summary>
    /// Ignores its unit argument and returns the wait built by ReconnectBody.
    /// </summary>
    [Serializable]
    internal sealed class ReconnectContinuation : FSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>>
    {
      public FSharpAsync<CoreTypes.Peer> computation;
      [DebuggerNonUserCode]
      internal ReconnectContinuation(FSharpAsync<CoreTypes.Peer> computation)
      {
        this.computation = computation;
      }
      public override FSharpAsync<CoreTypes.Peer> Invoke(Unit unitVar)
      {
        return this.computation;
      }
    }
    /// <summary>
    /// Runs computation, the unit step after the optional PeerDisconnected, then the wait the
    /// binder returns.
    /// </summary>
    [Serializable]
    internal sealed class ReconnectBind : FSharpFunc<AsyncActivation<CoreTypes.Peer>, AsyncReturn>
    {
      public FSharpAsync<Unit> computation;
      public FSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>> binder;
      [DebuggerNonUserCode]
      internal ReconnectBind(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }
      public override AsyncReturn Invoke(AsyncActivation<CoreTypes.Peer> ctxt)
      {
        return AsyncPrimitives.Bind<CoreTypes.Peer, Unit>(ctxt, this.computation, this.binder);
      }
    }
    /// <summary>
    /// Asks the peer's API for page currentPage; a full page goes on with the next one.
    /// </summary>
    [Serializable]
    internal sealed class ListEntriesBody : FSharpFunc<Unit, global::FSharp.Control.IAsyncEnumerable<Tuple<string, EntryMetadata>>>
    {
      /// <summary>
      /// Every field is passed on unchanged to the next page, except currentPage, which grows by
      /// one.
      /// </summary>
      public FSharpAsync<CoreTypes.Peer> peerTask;
      public string path;
      public int pageSize;
      public string filter;
      public string sortby;
      public bool isAsc;
      public bool recursive;
      public int currentPage;
      [DebuggerNonUserCode]
      internal ListEntriesBody(FSharpAsync<CoreTypes.Peer> peerTask, string path, int pageSize, string filter, string sortby, bool isAsc, bool recursive, int currentPage)
      {
        this.peerTask = peerTask;
        this.path = path;
        this.pageSize = pageSize;
        this.filter = filter;
        this.sortby = sortby;
        this.isAsc = isAsc;
        this.recursive = recursive;
        this.currentPage = currentPage;
      }
      /// <summary>
      /// Each page binds peerTask again, so the connection is checked before every page request.
      /// </summary>
      public override global::FSharp.Control.IAsyncEnumerable<Tuple<string, EntryMetadata>> Invoke(Unit unitVar)
      {
        // The order (path, pageSize, filter, sortby, isAsc, recursive, currentPage) is the order
        // ServeListEntries reads Item1 to Item7 in.
        Tuple<string, int, string, string, bool, bool, int> args = new Tuple<string, int, string, string, bool, bool, int>(this.path, this.pageSize, this.filter, this.sortby, this.isAsc, this.recursive, this.currentPage);
        FSharpAsync<FSharpList<Tuple<string, EntryMetadata>>> page = ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(this.peerTask, FuncConvert.FromFunc<CoreTypes.Peer, FSharpAsync<FSharpList<Tuple<string, EntryMetadata>>>>(peer => peer.Api.ListEntries.Invoke(args)));
        // A page shorter than pageSize, or an empty one, ends the sequence. With pageSize 100,
        // pages of 100, 100 and 37 take three requests; pages of 100 and 100 also take three, the
        // third coming back empty.
        return AsyncSeqExtensions.asyncSeq.Bind(page, FuncConvert.FromFunc<FSharpList<Tuple<string, EntryMetadata>>, global::FSharp.Control.IAsyncEnumerable<Tuple<string, EntryMetadata>>>(entries =>
          entries.IsEmpty || entries.Length < this.pageSize
            ? AsyncSeq.ofSeq<Tuple<string, EntryMetadata>>(entries)
            : AsyncSeq.append<Tuple<string, EntryMetadata>>(AsyncSeq.ofSeq<Tuple<string, EntryMetadata>>(entries), PeerAPI.listEntries(this.peerTask, this.path, this.pageSize, this.filter, this.sortby, this.isAsc, this.recursive, this.currentPage + 1))));
      }
    }
    /// <summary>
    /// The peer of the device that holds the share, once connected; if it does not come within
    /// the default timeout it is dropped and waited for again (reconnectPeer).
    /// </summary>
    [Serializable]
    internal sealed class ConnectSharedPeer : FSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>>
    {
      public CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient;
      public SharedWithMe share;
      public Device device;
      [DebuggerNonUserCode]
      internal ConnectSharedPeer(CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, SharedWithMe share, Device device)
      {
        this.coreClient = coreClient;
        this.share = share;
        this.device = device;
      }
      public override FSharpAsync<CoreTypes.Peer> Invoke(Unit unitVar)
      {
        // Taken once, so both the first deadline and the reconnect deadline count from this
        // moment.
        DateTime beginOn = DateTime.Now;
        // A device that is no peer yet is asked for through the bridge, by the share's id.
        if (this.coreClient.Model.Peers.TryFind(this.device.PublicKey) == null)
          this.coreClient.Dispatch(CoreTypes.CoreMsg.NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg.NewBeginConnectToDevice(this.share.ShareId)));
        // The first wait has no cause; a TimeoutException from it becomes the e that reconnectPeer
        // carries as the cause of its own timeout.
        FSharpAsync<CoreTypes.Peer> connect = PeerAPI.waitForPeer(this.coreClient, this.device, beginOn.AddMilliseconds(CoreState.DEFAULT_TIMEOUT), null);
        // Any failure of the first wait leads to one reconnect attempt; a failure of that attempt
        // is not caught here.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith(connect, FuncConvert.FromFunc<Exception, FSharpAsync<CoreTypes.Peer>>(e => PeerAPI.reconnectPeer(this.coreClient, this.device, beginOn, e)));
      }
    }
    /// <summary>
    /// A share on another device: paths go unchanged to that device's API ("/shareId/..."), which
    /// maps them on its side.
    /// </summary>
    [Serializable]
    internal sealed class SharedFileSystem : IFileSystem
    {
      /// <summary>
      /// The share gives Root and Name; peer is the connect-or-wait computation from sharedFS, run
      /// again by each operation.
      /// </summary>
      public SharedWithMe share;
      public FSharpAsync<CoreTypes.Peer> peer;
      [DebuggerNonUserCode]
      internal SharedFileSystem(SharedWithMe share, FSharpAsync<CoreTypes.Peer> peer)
      {
        this.share = share;
        this.peer = peer;
      }
      /// <summary>
      /// The root is "/" followed by the share id, the same first segment that pathMapper on the
      /// peer's side parses.
      /// </summary>
      public string Root => "/" + this.share.ShareId.ToString();
      public string Name()
      {
        return this.share.Name;
      }
      /// <summary>
      /// The path goes to the peer unchanged; the peer maps it and answers false for anything not
      /// shared with this device.
      /// </summary>
      public FSharpAsync<bool> FileExists(string path)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(this.peer, FuncConvert.FromFunc<CoreTypes.Peer, FSharpAsync<bool>>(p => p.Api.FileExists.Invoke(path)));
      }
      /// <summary>
      /// The entries the peer lists in the folder, through its API (listEntries, pages of 100).
      /// </summary>
      public global::FSharp.Control.IAsyncEnumerable<Tuple<string, EntryMetadata>> ListEntries(string path)
      {
        // Page size 100, no filter, ascending by name, not recursive, starting at page 0.
        return PeerAPI.listEntries(this.peer, path, 100, "", "name", true, false, 0);
      }
      /// <summary>
      /// A file the peer serves, read over a data channel of its own whose label is the
      /// TransferRequest the peer serves on it (binary packets of at most Config.chunkSize bytes).
      /// A path the peer does not serve (FileExists false) is refused before any channel opens.
      /// </summary>
      public FSharpAsync<Streams.IStream> OpenFile(string path)
      {
        // Checks FileExists on the peer, then opens a new data channel for the file and returns
        // the stream once the channel is open.
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        return builder.Bind(this.peer, FuncConvert.FromFunc<CoreTypes.Peer, FSharpAsync<Streams.IStream>>(p => builder.Bind(p.Api.FileExists.Invoke(path), FuncConvert.FromFunc<bool, FSharpAsync<Streams.IStream>>(exists =>
        {
          if (!exists)
          {
            // Thrown before any channel is created, so a refused path costs no channel.
            throw new FileNotFoundException(this.share.Name + " does not serve " + path, path);
          }
          // The label is compact Thoth JSON (indent 0) of a TransferRequest for the path, binary
          // download and Config.chunkSize; the peer reads the label to know what to serve on the
          // channel.
          string label = Thoth.Json.Net.Encode.Auto.toString(0, new CoreTypes.TransferRequest(path, CoreTypes.DownloadType.Binary, Config.chunkSize), null, FSharpOption<Thoth.Json.Net.ExtraCoders>.Some(Config.extra), null);
          return builder.Bind(p.Connection.CreateDataChannel(label, true), FuncConvert.FromFunc<WebRTC.RTCDataChannelBase, FSharpAsync<Streams.IStream>>(channel =>
          {
            // The stream is built before waiting for the open, so its OnMessage handler is in
            // place before the first packet can arrive.
            Streams.IStream stream = new PeerAPI.PeerFileStream(channel);
            return builder.Bind(PeerAPI.channelOpen(channel), FuncConvert.FromFunc<Unit, FSharpAsync<Streams.IStream>>(unitVar => builder.Return(stream)));
          }));
        }))));
      }
    }
    /// <summary>
    /// A file of a peer on a transfer channel: a read asks for its range ("?" and a ReadRequest)
    /// and waits until the packets have filled it (LoadChunk); a packet that is only a position
    /// says the file ends there. A write goes as packets led by their position, which the peer
    /// writes where they belong (ReceiverAgent); a flush sends the count written since the last
    /// one alone and waits for the peer's acknowledgement ("!" and a FlushResponse). Closing the
    /// stream closes the channel.
    /// </summary>
    [Serializable]
    internal sealed class PeerFileStream : Streams.IStream
    {
      /// <summary>
      /// Fed by the channel's OnMessage; NetworkStream and the end-marker handler both listen on
      /// it.
      /// </summary>
      internal readonly FSharpEvent<byte[]> received = new FSharpEvent<byte[]>();
      internal readonly CoreTypes.NetworkStream stream;
      /// <summary>
      /// Unknown length is long.MaxValue, so reads are bounded only by their count until an end
      /// marker arrives.
      /// </summary>
      internal long length = long.MaxValue;
      /// <summary>
      /// Bytes written since the last flush; FlushAsync sends this count and resets it to 0.
      /// </summary>
      internal long written;
      /// <summary>
      /// The pending flush's continuation, taken and cleared by the "!" acknowledgement.
      /// </summary>
      internal FSharpFunc<Unit, Unit> flushed;
      internal PeerFileStream(WebRTC.RTCDataChannelBase channel)
      {
        this.stream = new CoreTypes.NetworkStream(channel, this.received.Publish);
        // An 8-byte packet holds a position in BitConverter's byte order; a value of 1500 sets
        // length to 1500, and later reads stop there.
        this.received.Publish.AddHandler(new FSharpHandler<byte[]>((sender, bytes) =>
        {
          if (bytes.Length == 8)
          {
            this.length = BitConverter.ToInt64(bytes, 0);
          }
        }));
        // Binary messages pass straight on. A string is first tried as URI base64, and only a
        // string that does not decode is checked for the "!" acknowledgement.
        channel.OnMessage = FuncConvert.FromFunc<object, Unit>(message =>
        {
          if (message is byte[] bytes)
          {
            this.received.Trigger(bytes);
          }
          else if (message is string text && Security.FromURIBase64(text) is { } decoded)
          {
            this.received.Trigger(decoded.Value);
          }
          else if (message is string ack && ack.StartsWith("!"))
          {
            // Exchange takes and clears the continuation, so one acknowledgement completes a flush
            // once; an acknowledgement with no flush pending does nothing.
            System.Threading.Interlocked.Exchange(ref this.flushed, null)?.Invoke(null);
          }
          return null;
        });
      }
      public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count)
      {
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        return builder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<int>>(unitVar =>
        {
          // A read never goes past the known length: at Position 900 with length 1000, a count of
          // 4096 gives end 1000.
          long start = this.Position;
          long end = Math.Min(start + count, this.length);
          // At or past the end the read returns 0 and asks the peer for nothing.
          if (end <= start)
          {
            return builder.Return(0);
          }
          return builder.Bind(CoreTypes.LoadChunk(this.stream, offset, buffer, start, end, start), FuncConvert.FromFunc<byte[], FSharpAsync<int>>(filled =>
          {
            // length may have fallen while the chunk loaded; the count returned is taken after
            // clamping. For example, start 0, end 4096 and an end marker of 1000 give Position
            // 1000 and a result of 1000.
            this.Position = Math.Min(end, this.length);
            return builder.Return((int)(this.Position - start));
          }));
        }));
      }
      public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count)
      {
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        return builder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unitVar =>
        {
          // Each packet is its 8-byte position followed by at most Config.chunkSize - 8 bytes, so
          // a packet never exceeds chunkSize. With chunkSize 1024 and 2500 bytes written at 0, the
          // packets go at 0 (1016 bytes), 1016 (1016) and 2032 (468).
          long start = this.Position;
          List<byte[]> packets = new List<byte[]>();
          for (int sent = 0; sent < count;)
          {
            int size = (int)Math.Min(count - sent, Config.chunkSize - 8);
            byte[] packet = new byte[8 + size];
            // Every packet carries at least one data byte, so none is 8 bytes long and none reads
            // as an end marker or a flush count.
            BitConverter.GetBytes(start + sent).CopyTo(packet, 0);
            Array.Copy(buffer, offset + sent, packet, 8, size);
            packets.Add(packet);
            sent += size;
          }
          // Position, written and length are updated before anything is sent. length stays
          // long.MaxValue while it is unknown, since Max keeps the larger value.
          this.Position = start + count;
          this.written += count;
          this.length = Math.Max(this.length, this.Position);
          // Packets go one after another, in the order of the buffer; a count of 0 sends nothing.
          return builder.For(packets, FuncConvert.FromFunc<byte[], FSharpAsync<Unit>>(packet => this.stream.Channel.SendPeerBinary(packet)));
        }));
      }
      public override FSharpAsync<Unit> FlushAsync()
      {
        // The flush completes only on the peer's "!" acknowledgement; no error continuation is
        // used, so a missing acknowledgement leaves it pending.
        return FSharpAsync.FromContinuations(FuncConvert.FromFunc<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>(continuations =>
        {
          // The continuation is stored before the count is sent, so an acknowledgement that
          // arrives quickly still finds it.
          this.flushed = continuations.Item1;
          long target = this.written;
          this.written = 0L;
          // The count goes alone as one 8-byte packet. Writes of 2500 and 500 bytes followed by
          // one flush send 3000.
          FSharpAsync.Start(this.stream.Channel.SendPeerBinary(BitConverter.GetBytes(target)), null);
          return null;
        }));
      }
      /// <summary>
      /// The NotSupportedException is thrown when the returned async runs, not when SetLengthAsync
      /// is called.
      /// </summary>
      public override FSharpAsync<Unit> SetLengthAsync(long length) => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unitVar => throw new NotSupportedException("A file of a peer is not resized from here")));
      public override void Dispose()
      {
        // Closing the channel ends the transfer for the peer as well; the stream cannot be used
        // afterwards.
        this.stream.Channel.Close();
      }
    }
  }
  /// <summary>
  /// The API a peer holds until a proxy to it is built (CoreMsg.BuildApi): nothing reaches the
  /// other device through it, so every call fails.
  /// </summary>
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class PeerAPIImplementation
  {
    /// <summary>
    /// Calling the returned function only builds a delayed async; the InvalidOperationException,
    /// naming the field, comes when that async runs.
    /// </summary>
    internal static FSharpFunc<a, FSharpAsync<b>> notConnected<a, b>(string name)
    {
      return FuncConvert.FromFunc<a, FSharpAsync<b>>(arg => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<b>>(unitVar =>
      {
        throw new InvalidOperationException(name + ": no API proxy to this peer");
      })));
    }
    /// <summary>
    /// Built once, and every peer without a proxy holds this same instance, which is what
    /// waitForPeer compares Api with to tell that BuildApi has run.
    /// </summary>
    public static CoreTypes.IPeerAPI emptyProxy { get; } = new CoreTypes.IPeerAPI(
      PeerAPIImplementation.notConnected<Tuple<string, int, string, string, bool, bool, int>, FSharpList<Tuple<string, EntryMetadata>>>("ListEntries"),
      PeerAPIImplementation.notConnected<CoreTypes.PeerPathOperations, bool>("MovePath"),
      PeerAPIImplementation.notConnected<string, bool>("FileExists"),
      PeerAPIImplementation.notConnected<Unit, string>("Ping"));
  }
}
namespace StartupCode
{
  /// <summary>
  /// Holds the static values that the guidLength and storedGuid properties of WelsaRen.PeerAPI read
  /// and write.
  /// </summary>
  internal static class PeerAPI
  {
    /// <summary>
    /// The length of a Guid in its text form, xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
    /// </summary>
    internal static int guidLength = Guid.Empty.ToString().Length;
    /// <summary>
    /// Backs PeerAPI.storedGuid; it holds whatever was last set there.
    /// </summary>
    internal static Guid storedGuid;
  }
}
