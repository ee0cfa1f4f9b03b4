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
    [CompilationMapping(SourceConstructFlags.Value)]
    internal static int guidLength
    {
      get
      {
        return global::StartupCode.PeerAPI.guidLength;
      }
    }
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
    internal static FSharpOption<Tuple<Guid, long, string>> mapSharePath(CoreTypes.Peer peer, CoreTypes.CoreModel model, FSharpMap<Guid, FSharpMap<Guid, ShareMember>> allSharingWith, FSharpList<string> segments, string guidStr, Unit unitVar)
    {
      Guid result;
      if (Guid.TryParse(guidStr.Substring(0, PeerAPI.guidLength), out result))
      {
        PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string> resultFormat = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Parsed the share guid: %s");
        PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Unit>>(Console.Out, resultFormat).Invoke(result.ToString());
        FSharpOption<string> key = model.guidToRoot.TryFind(result);
        FSharpOption<FSharpMap<Guid, ShareMember>> fsharpOption = allSharingWith.TryFind(result);
        Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>> value = new Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>(key, fsharpOption);
        FSharpOption<string> fsharpOption2;
        FSharpOption<FSharpMap<Guid, ShareMember>> fsharpOption3;
        FSharpMap<Guid, ShareMember> value2;
        if (key != null)
        {
          fsharpOption2 = key;
          if (fsharpOption != null)
          {
            fsharpOption3 = fsharpOption;
            value2 = fsharpOption3.Value;
            string value3 = fsharpOption2.Value;
            PrintfFormat<FSharpFunc<string, FSharpFunc<FSharpMap<Guid, ShareMember>, Unit>>, TextWriter, Unit, Unit, Tuple<string, FSharpMap<Guid, ShareMember>>> format = new PrintfFormat<FSharpFunc<string, FSharpFunc<FSharpMap<Guid, ShareMember>, Unit>>, TextWriter, Unit, Unit, Tuple<string, FSharpMap<Guid, ShareMember>>>("Found the mapped path and sharing with: %s and %A");
            FSharpFunc<string, FSharpFunc<FSharpMap<Guid, ShareMember>, Unit>> fsharpFunc = PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, FSharpFunc<FSharpMap<Guid, ShareMember>, Unit>>>(Console.Out, format);
            fsharpFunc.Invoke(value3).Invoke(value2);
            long num = SetModule.Fold<Guid, long>(new PeerAPI.AccumulatePermission(value2), 0L, peer.permissions);
            PrintfFormat<FSharpFunc<long, Unit>, TextWriter, Unit, Unit, long> resultFormat2 = new PrintfFormat<FSharpFunc<long, Unit>, TextWriter, Unit, Unit, long>("Effective permissions: %i");
            PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<long, Unit>>(Console.Out, resultFormat2).Invoke(num);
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
        fsharpOption2 = value.Item1;
        fsharpOption3 = value.Item2;
        PrintfFormat<FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>, Unit>, TextWriter, Unit, Unit, Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>> resultFormat3 = new PrintfFormat<FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>, Unit>, TextWriter, Unit, Unit, Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>>("Something wasnt found: %A");
        FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>, Unit> fsharpFunc2 = PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>, Unit>>(Console.Out, resultFormat3);
        FSharpOption<string> item = value.Item1;
        fsharpOption3 = value.Item2;
        fsharpFunc2.Invoke(new Tuple<FSharpOption<string>, FSharpOption<FSharpMap<Guid, ShareMember>>>(item, fsharpOption3));
        return null;
      }
      return null;
    }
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
      PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<FSharpSet<Guid>, Unit>>(Console.Out, resultFormat2).Invoke(peer.permissions);
      FSharpOption<FSharpMap<Guid, FSharpMap<Guid, ShareMember>>> arg = OptionModule.Map<TokenResult, FSharpMap<Guid, FSharpMap<Guid, ShareMember>>>(PeerAPI.GetSharingWith.Instance, model.starkToken);
      if (arg != null)
      {
        FSharpMap<Guid, FSharpMap<Guid, ShareMember>> sharingWith = arg.Value;
        PrintfFormat<Unit, TextWriter, Unit, Unit, Unit> resultFormat3 = new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("I have token");
        PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, resultFormat3);
        if (segments.TailOrNull != null)
        {
          FSharpList<string> list = segments;
          FSharpList<string> tailOrNull = list.TailOrNull;
          string headOrDefault = list.HeadOrDefault;
          bool isShareRoot;
          if (headOrDefault.Length >= PeerAPI.guidLength)
          {
            isShareRoot = ListModule.TryFind<string>(PeerAPI.IsParentSegment.Instance, tailOrNull) == null;
          }
          else
          {
            isShareRoot = false;
          }
          if (isShareRoot)
          {
            tailOrNull = list.TailOrNull;
            headOrDefault = list.HeadOrDefault;
            return PeerAPI.mapSharePath(peer, model, sharingWith, tailOrNull, headOrDefault, null);
          }
        }
        return null;
      }
      return null;
    }
    internal static FSharpAsync<bool> movePath(CoreTypes.Peer peer, CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, CoreTypes.PeerPathOperations pathOp, Unit unitVar)
    {
      CoreTypes.PeerPathOperations.Move move2 = (CoreTypes.PeerPathOperations.Move)pathOp;
      string pathTo = move2._pathTo;
      string pathFrom = move2._pathFrom;
      CoreTypes.PeerEntryType entryType = move2._entryType;
      FSharpOption<Tuple<Guid, long, string>> fsharpOption = PeerAPI.pathMapper(peer, coreClient.Model, pathFrom);
      FSharpOption<Tuple<Guid, long, string>> fsharpOption2 = PeerAPI.pathMapper(peer, coreClient.Model, pathTo);
      if (fsharpOption != null)
      {
        FSharpOption<Tuple<Guid, long, string>> source = fsharpOption;
        if (fsharpOption2 != null)
        {
          FSharpOption<Tuple<Guid, long, string>> fsharpOption3 = fsharpOption2;
          long item = fsharpOption3.Value.Item2;
          string item2 = fsharpOption3.Value.Item3;
          FSharpOption<Tuple<Guid, long, string>> fsharpOption4 = source;
          string item3 = fsharpOption4.Value.Item3;
          long item4 = fsharpOption4.Value.Item2;
          if ((item4 & 9L) == 9L && (item & 6L) == 6L)
          {
            FSharpAsync<Unit> moveTask;
            if (entryType.Equals(CoreTypes.PeerEntryType.File, LanguagePrimitives.GenericEqualityComparer))
            {
              FSharpAsync<Unit> fsharpAsync = coreClient.Model.peerDiskService.MoveFile(item3, item2);
              moveTask = AsyncPrimitives.MakeAsync<Unit>(new PeerAPI.BindMoveFile(fsharpAsync, PeerAPI.AfterMoveFile.Instance));
            }
            else
            {
              FSharpAsync<Unit> fsharpAsync2 = coreClient.Model.peerDiskService.MoveDirectory(item3, item2);
              moveTask = AsyncPrimitives.MakeAsync<Unit>(new PeerAPI.BindMoveDirectory(fsharpAsync2, PeerAPI.AfterMoveDirectory.Instance));
            }
            FSharpAsync<bool> fsharpAsync3 = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<bool>(PeerAPI.MoveResult.Instance);
            FSharpFunc<Unit, FSharpAsync<bool>> rest = new PeerAPI.ContinueAfterMove(fsharpAsync3);
            return AsyncPrimitives.MakeAsync<bool>(new PeerAPI.BindMove(moveTask, rest));
          }
          return AsyncPrimitives.MakeAsync<bool>(PeerAPI.MoveNotPermitted.Instance);
        }
      }
      return AsyncPrimitives.MakeAsync<bool>(PeerAPI.MovePathNotMapped.Instance);
    }
    internal static FSharpAsync<bool> handleError(Exception _arg18)
    {
      return AsyncPrimitives.MakeAsync<bool>(PeerAPI.ErrorResult.Instance);
    }
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1
    })]
    public static CoreTypes.IPeerAPI buildApi<a>(CoreTypes.Peer peer, CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, a dispatch)
    {
      return new CoreTypes.IPeerAPI(new PeerAPI.ApiHandler1(peer, coreClient), new PeerAPI.ApiHandler2(peer, coreClient), new PeerAPI.ApiHandler3(peer, coreClient), new PeerAPI.ApiHandler4(peer, coreClient));
    }
    internal static FSharpAsync<CoreTypes.Peer> reconnectPeer(CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg> coreClient, Device device, DateTime beginOn, Exception e)
    {
      FSharpAsync<Unit> fsharpAsync;
      FSharpOption<CoreTypes.Peer> fsharpOption = coreClient.Model.peers.TryFind(device.PublicKey);
      FSharpOption<CoreTypes.Peer> found;
      CoreTypes.Peer value;
      FSharpAsync<Unit> fsharpAsync2;
      if (fsharpOption != null)
      {
        found = fsharpOption;
        value = found.Value;
        coreClient.Dispatch(CoreTypes.CoreMsg.NewBridgeMsg(BridgeMessages.ClientBridgeMsg.NewPeerDisconnected(value.id)));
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
      FSharpAsync<CoreTypes.Peer> peer = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<CoreTypes.Peer>(new PeerAPI.ConnectSharedPeer(coreClient, share, device));
      return new PeerAPI.SharedFileSystem(share, peer);
    }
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
      public override bool Invoke(string y)
      {
        return string.Equals("..", y);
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
        long num = effectivePermission;
        FSharpFunc<ShareMember, long> @object = PeerAPI.GetPermissions.Instance;
        FSharpMap<Guid, ShareMember> members = this.sharingWith;
        long num2 = num | OptionModule.DefaultValue<long>(effectivePermission, OptionModule.Map<ShareMember, long>(@object, members.TryFind(permission)));
        return num2;
      }
    }
  }
}
