// The types the client shares with the server and its peers (the server's contract): messages over the
// bridge hub, the HTTP API record, login and device records, and the helpers of the Shared modules.
using System;
using System.Collections;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Shared
{
  /// <summary>
  /// Platform of a device, carried by Icon.Device, Device.DeviceType and
  /// DeviceRegistration.Platform. Each name's number is written out, so reordering the members
  /// keeps every value. Casting an int outside 0–3 still gives a DeviceType, but none of these
  /// names matches it.
  /// </summary>
  public enum DeviceType
  {
    Windows = 0,
    macOS = 1,
    Linux = 2,
    NotSupported = 3
  }

  /// <summary>
  /// A union with a single case, NewTotalTransfered, so Tag is 0 for every value and Item1–Item3
  /// can be read without checking a tag. It is the fourth item of EventType.StreamRequested.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class StreamRequestType
  {
    internal readonly long item1;
    internal readonly long item2;
    internal readonly TimeSpan item3;

    /// <summary>
    /// The constructor is internal, so code outside this assembly gets a value only through
    /// NewTotalTransfered.
    /// </summary>
    internal StreamRequestType(long item1, long item2, TimeSpan item3)
    {
      this.item1 = item1;
      this.item2 = item2;
      this.item3 = item3;
    }

    /// <summary>
    /// Fixed at 0 because there is one case. A second case would need a stored tag and per-case
    /// subclasses, as EventType has.
    /// </summary>
    public int Tag => 0;

    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static StreamRequestType NewTotalTransfered(long item1, long item2, TimeSpan item3) => new StreamRequestType(item1, item2, item3);

    /// <summary>
    /// The two numbers are the case index and the field's position in that case. They tie the
    /// property back to its union field for F# reflection and serializers that read these
    /// attributes.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
    public long Item1 => item1;

    [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
    public long Item2 => item2;

    [CompilationMapping(SourceConstructFlags.Field, 0, 2)]
    public TimeSpan Item3 => item3;
  }

  /// <summary>
  /// The event union is built as a base class that stores the tag, with one nested subclass per
  /// case. Each subclass passes its own number to the base constructor. Callers test Tag against
  /// Tags, or test the subclass type, and then cast to read the items. IPCReceiver logs a message
  /// it could not handle as NewError with the exception's message and stack trace.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class EventType
  {
    /// <summary>
    /// Set only by the constructor. It must agree with the matching Tags constant and with the
    /// UnionCase index on the factory.
    /// </summary>
    internal readonly int _tag;

    internal EventType(int _tag)
    {
      this._tag = _tag;
    }

    public int Tag => _tag;

    /// <summary>
    /// Each constant must equal the number its subclass passes to base(...) and the UnionCase index
    /// of its factory. A switch on Tag that uses these constants breaks silently if they drift
    /// apart.
    /// </summary>
    public static class Tags
    {
      public const int Error = 0;
      public const int Crash = 1;
      public const int StreamRequested = 2;
      public const int RequestReply = 3;
    }

    /// <summary>
    /// The factories return the base type, so callers hold an EventType. The subclass constructors
    /// are internal, so outside the assembly these factories are the only way to make one.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static EventType NewError(string item1, string item2) => new Error(item1, item2);

    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static EventType NewCrash(string item1, string item2) => new Crash(item1, item2);

    [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
    public static EventType NewStreamRequested(Guid item1, string item2, string item3, StreamRequestType item4) => new StreamRequested(item1, item2, item3, item4);

    /// <summary>
    /// The one case that carries a value from the core's own types: a CoreTypes.TransferRequest.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
    public static EventType NewRequestReply(WelsaRen.CoreTypes.TransferRequest item) => new RequestReply(item);

    [Serializable]
    public class Error : EventType
    {
      internal readonly string item1;
      internal readonly string item2;

      /// <summary>
      /// Tag 0. Its two fields carry attributes (0,0) and (0,1).
      /// </summary>
      internal Error(string item1, string item2) : base(0)
      {
        this.item1 = item1;
        this.item2 = item2;
      }

      /// <summary>
      /// In IPCReceiver's use this is the exception's Message, and Item2 is its StackTrace.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
      public string Item1 => item1;

      [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
      public string Item2 => item2;
    }

    [Serializable]
    public class Crash : EventType
    {
      internal readonly string item1;
      internal readonly string item2;

      /// <summary>
      /// Same shape as Error, two strings, but tag 1. Only Tag or the subclass type tells a Crash
      /// from an Error.
      /// </summary>
      internal Crash(string item1, string item2) : base(1)
      {
        this.item1 = item1;
        this.item2 = item2;
      }

      [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
      public string Item1 => item1;

      [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
      public string Item2 => item2;
    }

    [Serializable]
    public class StreamRequested : EventType
    {
      internal readonly Guid item1;
      internal readonly string item2;
      internal readonly string item3;
      internal readonly StreamRequestType item4;

      /// <summary>
      /// Tag 2, with four items: a Guid, two strings and the StreamRequestType that holds the
      /// transfer numbers.
      /// </summary>
      internal StreamRequested(Guid item1, string item2, string item3, StreamRequestType item4) : base(2)
      {
        this.item1 = item1;
        this.item2 = item2;
        this.item3 = item3;
        this.item4 = item4;
      }

      [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
      public Guid Item1 => item1;

      [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
      public string Item2 => item2;

      [CompilationMapping(SourceConstructFlags.Field, 2, 2)]
      public string Item3 => item3;

      [CompilationMapping(SourceConstructFlags.Field, 2, 3)]
      public StreamRequestType Item4 => item4;
    }

    [Serializable]
    public class RequestReply : EventType
    {
      internal readonly WelsaRen.CoreTypes.TransferRequest item;

      /// <summary>
      /// Tag 3. The single item is read through Item, not Item1, because the case has one field.
      /// </summary>
      internal RequestReply(WelsaRen.CoreTypes.TransferRequest item) : base(3)
      {
        this.item = item;
      }

      [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
      public WelsaRen.CoreTypes.TransferRequest Item => item;
    }
  }

  /// <summary>
  /// Every case carries no data, so each is one shared instance made in a static field, and the
  /// properties hand out that instance. Note that BridgeMessages.ClientBridgeMsg also has a
  /// BridgeConnected case, which carries one of these values.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class BridgeConnectionState
  {
    internal readonly int _tag;

    /// <summary>
    /// Each singleton's number must match its Tags constant. Static initializers run in text order
    /// before first use, so all four exist before any property is read.
    /// </summary>
    internal static readonly BridgeConnectionState _unique_InitialState = new BridgeConnectionState(0);
    internal static readonly BridgeConnectionState _unique_BridgeConnected = new BridgeConnectionState(1);
    internal static readonly BridgeConnectionState _unique_BridgeDisconnected = new BridgeConnectionState(2);
    internal static readonly BridgeConnectionState _unique_InGroup = new BridgeConnectionState(3);
    internal BridgeConnectionState(int _tag)
    {
      this._tag = _tag;
    }

    public int Tag => _tag;

    public static class Tags
    {
      public const int InitialState = 0;
      public const int BridgeConnected = 1;
      public const int BridgeDisconnected = 2;
      public const int InGroup = 3;
    }

    public static BridgeConnectionState InitialState
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      get => _unique_InitialState;
    }

    public static BridgeConnectionState BridgeConnected
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      get => _unique_BridgeConnected;
    }

    public static BridgeConnectionState BridgeDisconnected
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      get => _unique_BridgeDisconnected;
    }

    public static BridgeConnectionState InGroup
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      get => _unique_InGroup;
    }
    /// <summary>
    /// Equality compares tags only, and the comparer argument is not used. That is enough because
    /// no case has fields. Two instances with the same tag, even if made separately through the
    /// internal constructor, count as equal.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp) => obj is BridgeConnectionState that && that.Tag == Tag;

    public override bool Equals(object obj) => Equals(obj, LanguagePrimitives.GenericEqualityComparer);

    /// <summary>
    /// The hash is the tag itself, which keeps Equals and GetHashCode consistent: equal values
    /// share a tag, so they share a hash.
    /// </summary>
    public override int GetHashCode() => Tag;

    /// <summary>
    /// Formats with F# "%+A", which prints the union case by its name, so InGroup prints as InGroup
    /// rather than as a number.
    /// </summary>
    public override string ToString() => ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<BridgeConnectionState, string>, Unit, string, string, BridgeConnectionState>("%+A")).Invoke(this);
  }

  /// <summary>
  /// Icon carried in IconOverrides.Icon for a mount. User, Devices and Group carry no data and are
  /// shared instances. Device carries a DeviceType and is a new object on each NewDevice call.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class Icon
  {
    internal readonly int _tag;

    internal static readonly Icon _unique_User = new Icon(0);
    internal static readonly Icon _unique_Devices = new Icon(1);
    internal static readonly Icon _unique_Group = new Icon(2);
    internal Icon(int _tag)
    {
      this._tag = _tag;
    }

    public int Tag => _tag;

    /// <summary>
    /// Device = 3 has no singleton field because its case carries data. To read it, test Tag ==
    /// Tags.Device, then cast to Icon.Device for Item.
    /// </summary>
    public static class Tags
    {
      public const int User = 0;
      public const int Devices = 1;
      public const int Group = 2;
      public const int Device = 3;
    }

    public static Icon User
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      get => _unique_User;
    }

    public static Icon Devices
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      get => _unique_Devices;
    }

    public static Icon Group
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      get => _unique_Group;
    }

    /// <summary>
    /// Each call makes a new object. Two Device icons for the same platform are different
    /// instances, so compare Tag and Item rather than references.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
    public static Icon NewDevice(DeviceType item) => new Device(item);

    [Serializable]
    public class Device : Icon
    {
      internal readonly DeviceType item;

      /// <summary>
      /// Tag 3, matching Tags.Device and the UnionCase index on NewDevice.
      /// </summary>
      internal Device(DeviceType item) : base(3)
      {
        this.item = item;
      }

      [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
      public DeviceType Item => item;
    }
  }

  /// <summary>
  /// Whether an entry is a folder or a file. Tag 0 is Folder and tag 1 is File, each one shared
  /// instance. VFS.ListEntries gives Folder to every entry that stands for a mount below the folder
  /// being listed.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class EntryMetadata
  {
    internal readonly int _tag;

    internal static readonly EntryMetadata _unique_Folder = new EntryMetadata(0);
    internal EntryMetadata(int _tag)
    {
      this._tag = _tag;
    }

    public int Tag => _tag;

    public static EntryMetadata Folder
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      get => _unique_Folder;
    }

    /// <summary>
    /// Declared after the Folder property. Static field initializers run in text order and all
    /// finish before the first member is used, so this placement does not leave File unset.
    /// </summary>
    internal static readonly EntryMetadata _unique_File = new EntryMetadata(1);

    public static EntryMetadata File
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      get => _unique_File;
    }
  }

  /// <summary>
  /// A single case, InvalidCredentials, with tag 0. It appears in the error list of
  /// IDefaultApi.Login's result.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class LoginError
  {
    internal readonly int _tag;

    internal static readonly LoginError _unique_InvalidCredentials = new LoginError(0);
    internal LoginError(int _tag)
    {
      this._tag = _tag;
    }

    public int Tag => _tag;

    public static LoginError InvalidCredentials
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      get => _unique_InvalidCredentials;
    }
  }

  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class Member
  {
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public Guid Id { get; }

    public Member(Guid id)
    {
      this.Id = id;
    }
  }

  /// <summary>
  /// Pairs a member with a permissions value held as a long. What its bits mean is not set in this
  /// file.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class ShareMember
  {
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public Member Member { get; }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public long Permissions { get; }

    public ShareMember(Member member, long permissions)
    {
      this.Member = member;
      this.Permissions = permissions;
    }
  }

  /// <summary>
  /// What a successful Login returns. VFS keeps it with a mount in MountedFileSystemInfo.Token,
  /// where it is optional.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class TokenResult
  {
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string Token { get; }

    /// <summary>
    /// Two levels of map: an outer Guid gives an inner map, and an inner Guid gives the
    /// ShareMember. FSharpMap is immutable, so changing one entry means building a new map and a
    /// new TokenResult.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public FSharpMap<Guid, FSharpMap<Guid, ShareMember>> SharingWith { get; }

    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public Guid DeviceId { get; }

    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public bool IsEnabled { get; }

    /// <summary>
    /// A long like ShareMember.Permissions, kept as a separate field from the per-share values in
    /// SharingWith.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public long MyPermissions { get; }

    [CompilationMapping(SourceConstructFlags.Field, 5)]
    public bool BillingProfileAdded { get; }

    [CompilationMapping(SourceConstructFlags.Field, 6)]
    public int TrialDaysLeft { get; }

    public TokenResult(string token, FSharpMap<Guid, FSharpMap<Guid, ShareMember>> sharingWith, Guid deviceId, bool isEnabled, long myPermissions, bool billingProfileAdded, int trialDaysLeft)
    {
      this.Token = token;
      this.SharingWith = sharingWith;
      this.DeviceId = deviceId;
      this.IsEnabled = isEnabled;
      this.MyPermissions = myPermissions;
      this.BillingProfileAdded = billingProfileAdded;
      this.TrialDaysLeft = trialDaysLeft;
    }
  }

  /// <summary>
  /// A device as returned by GetDevicesForUser, keyed by Guid in the map, and as nested in
  /// SharedWithMe. Its platform uses the DeviceType numbers above.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class Device
  {
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string Name { get; }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public string PublicKey { get; }

    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public DeviceType DeviceType { get; }

    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public bool IsOnline { get; }

    public Device(string name, string publicKey, DeviceType deviceType, bool isOnline)
    {
      this.Name = name;
      this.PublicKey = publicKey;
      this.DeviceType = deviceType;
      this.IsOnline = isOnline;
    }
  }

  /// <summary>
  /// Sent together with LoginModel as the argument pair of IDefaultApi.Login.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class DeviceRegistration
  {
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string PublicKey { get; }

    /// <summary>
    /// An F# option, so None is represented by null here. Check for null before reading Value.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public FSharpOption<string> FcmToken { get; }

    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public string Name { get; }

    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public DeviceType Platform { get; }

    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public string AppVersion { get; }

    public DeviceRegistration(string publicKey, FSharpOption<string> fcmToken, string name, DeviceType platform, string appVersion)
    {
      this.PublicKey = publicKey;
      this.FcmToken = fcmToken;
      this.Name = name;
      this.Platform = platform;
      this.AppVersion = appVersion;
    }
  }

  /// <summary>
  /// Username and password as plain strings, passed with a DeviceRegistration to Login.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class LoginModel
  {
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string Username { get; }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public string Password { get; }

    public LoginModel(string username, string password)
    {
      this.Username = username;
      this.Password = password;
    }
  }

  /// <summary>
  /// One item someone shares with this user. It names the owning Device, and Metadata says whether
  /// it is a folder or a file. GetSharedWithMe returns these in lists under Guid keys, and
  /// IsSharedWithMe gives at most one.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class SharedWithMe
  {
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string Name { get; }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public Guid ShareId { get; }

    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public long Permissions { get; }

    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public Device Device { get; }

    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public EntryMetadata Metadata { get; }

    public SharedWithMe(string name, Guid shareId, long permissions, Device device, EntryMetadata metadata)
    {
      this.Name = name;
      this.ShareId = shareId;
      this.Permissions = permissions;
      this.Device = device;
      this.Metadata = metadata;
    }
  }

  /// <summary>
  /// A record of six fields. Timestamp is a plain long, and its unit is not fixed by this type.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class FileMetaData
  {
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public string Filename { get; }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public long FileSize { get; }

    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public long Timestamp { get; }

    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public int Order { get; }

    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public string Id { get; }

    [CompilationMapping(SourceConstructFlags.Field, 5)]
    public string Message { get; }

    public FileMetaData(string filename, long fileSize, long timestamp, int order, string id, string message)
    {
      this.Filename = filename;
      this.FileSize = fileSize;
      this.Timestamp = timestamp;
      this.Order = order;
      this.Id = id;
      this.Message = message;
    }
  }

  /// <summary>
  /// The HTTP API as a record of functions, one field per remote call. Calls with several arguments
  /// take one F# tuple. Each returns an FSharpAsync, which does nothing until it is started or
  /// awaited.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class IDefaultApi
  {
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public FSharpFunc<Unit, FSharpAsync<string>> ApiVersion { get; }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public FSharpFunc<Unit, FSharpAsync<long>> Ticks { get; }

    /// <summary>
    /// Takes an optional string (null for None) and an EventType, so the same record posts errors,
    /// crashes, stream requests and request replies.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public FSharpFunc<Tuple<FSharpOption<string>, EventType>, FSharpAsync<Unit>> Event { get; }

    /// <summary>
    /// An Ok result carries the TokenResult. An Error result carries a list of LoginError, so
    /// several failures can be returned at once.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public FSharpFunc<Tuple<LoginModel, DeviceRegistration>, FSharpAsync<FSharpResult<TokenResult, FSharpList<LoginError>>>> Login { get; }

    /// <summary>
    /// Takes a string, an optional Guid and a list of Guids, and returns the devices keyed by Guid.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Field, 4)]
    public FSharpFunc<Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>, FSharpAsync<FSharpMap<Guid, Device>>> GetDevicesForUser { get; }

    [CompilationMapping(SourceConstructFlags.Field, 5)]
    public FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<Unit>> SetDeviceName { get; }

    [CompilationMapping(SourceConstructFlags.Field, 6)]
    public FSharpFunc<string, FSharpAsync<FSharpMap<Guid, FSharpList<SharedWithMe>>>> GetSharedWithMe { get; }

    [CompilationMapping(SourceConstructFlags.Field, 7)]
    public FSharpFunc<Tuple<FSharpOption<string>, Guid, Guid>, FSharpAsync<FSharpOption<SharedWithMe>>> IsSharedWithMe { get; }

    /// <summary>
    /// Every function is stored as given; nothing is checked for null.
    /// </summary>
    public IDefaultApi(FSharpFunc<Unit, FSharpAsync<string>> apiVersion, FSharpFunc<Unit, FSharpAsync<long>> ticks, FSharpFunc<Tuple<FSharpOption<string>, EventType>, FSharpAsync<Unit>> @event, FSharpFunc<Tuple<LoginModel, DeviceRegistration>, FSharpAsync<FSharpResult<TokenResult, FSharpList<LoginError>>>> login, FSharpFunc<Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>, FSharpAsync<FSharpMap<Guid, Device>>> getDevicesForUser, FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<Unit>> setDeviceName, FSharpFunc<string, FSharpAsync<FSharpMap<Guid, FSharpList<SharedWithMe>>>> getSharedWithMe, FSharpFunc<Tuple<FSharpOption<string>, Guid, Guid>, FSharpAsync<FSharpOption<SharedWithMe>>> isSharedWithMe)
    {
      this.ApiVersion = apiVersion;
      this.Ticks = ticks;
      this.Event = @event;
      this.Login = login;
      this.GetDevicesForUser = getDevicesForUser;
      this.SetDeviceName = setDeviceName;
      this.GetSharedWithMe = getSharedWithMe;
      this.IsSharedWithMe = isSharedWithMe;
    }
  }

  [CompilationMapping(SourceConstructFlags.Module)]
  public static class ApiVersionModule
  {
    /// <summary>
    /// Versions are major.minor.build; client and server work together while major and minor agree.
    /// </summary>
    public static bool isVersionCompatible(string clientVersion, string serverVersion)
    {
      // Split on '.' yields one part when there is no dot, so a client version must have at least
      // two parts: client[1] is read without a length check.
      var client = clientVersion.Split('.');
      // A null server version becomes "", which splits into one empty part and fails the length
      // test below, so compatibility is false instead of an exception.
      var server = (serverVersion ?? "").Split('.');
      // Parts are compared as ordinal strings, not numbers. "1.2.3" against "1.2.9" is true
      // because build is ignored. "1.2.3" against "1.3.0" is false. "01.2" against "1.2" is false,
      // because the texts differ.
      return server.Length >= 2 && client[0] == server[0] && client[1] == server[1];
    }
  }

  [CompilationMapping(SourceConstructFlags.Module)]
  public static class Client
  {
    /// <summary>
    /// A peer's identity on the bridge: an Id string, a Nonce Guid and an optional DeviceId. It is
    /// carried by most bridge messages and by ConnectionMsg.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class PeerId
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public string Id { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public Guid Nonce { get; }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public FSharpOption<Guid> DeviceId { get; }

      public PeerId(string id, Guid nonce, FSharpOption<Guid> deviceId)
      {
        this.Id = id;
        this.Nonce = nonce;
        this.DeviceId = deviceId;
      }
    }

    /// <summary>
    /// Keeps each key both as bytes and as text. The constructor does not check that each pair
    /// matches; callers must build them from the same key.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class KeyPair
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public byte[] Private { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public string PrivateStr { get; }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public byte[] Public { get; }

      [CompilationMapping(SourceConstructFlags.Field, 3)]
      public string PublicStr { get; }

      public KeyPair(byte[] @private, string privateStr, byte[] @public, string publicStr)
      {
        this.Private = @private;
        this.PrivateStr = privateStr;
        this.Public = @public;
        this.PublicStr = publicStr;
      }
    }

    /// <summary>
    /// The body that is signed when peers connect: the sender's PeerId, Ticks as text rather than a
    /// number, and an optional token. It travels inside SignedMessage in
    /// ClientBridgeMsg.SendSignedMessage and ServerBridgeMsg.PeerConnected.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class ConnectionMsg
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public PeerId PeerId { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public string Ticks { get; }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public FSharpOption<string> Token { get; }

      public ConnectionMsg(PeerId peerId, string ticks, FSharpOption<string> token)
      {
        this.PeerId = peerId;
        this.Ticks = ticks;
        this.Token = token;
      }
    }
  }

  [CompilationMapping(SourceConstructFlags.Module)]
  public static class Security
  {
    /// <summary>
    /// Pairs a message with a signature held as text. The only instantiation in this file is
    /// SignedMessage&lt;ConnectionMsg&gt;.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class SignedMessage<T>
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public T Message { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public string PeerSignature { get; }

      public SignedMessage(T message, string peerSignature)
      {
        this.Message = message;
        this.PeerSignature = peerSignature;
      }
    }

    /// <summary>
    /// Base64 with the URL-safe alphabet ('-' and '_') and no padding, so it can stand in a path or a query.
    /// </summary>
    public static string ToURIBase64(byte[] bytes) =>
      Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// None when the text is not URI base64.
    /// </summary>
    public static FSharpOption<byte[]> FromURIBase64(string text)
    {
      // Null input gives null, which is how None is represented for FSharpOption.
      if (text == null)
        return null;
      // Undoes ToURIBase64's alphabet swap. For example, bytes FB FF encode to "+/8=", which
      // ToURIBase64 turns into "-_8", and this line turns it back into "+/8".
      var base64 = text.Replace('-', '+').Replace('_', '/');
      // Restores the padding ToURIBase64 trimmed. A length of 3 gets (4 − 3) % 4 = 1 '=' to make
      // 4. A length of 8 gets (4 − 0) % 4 = 0. A length of 5 gets 3, giving 8, but such text
      // cannot be valid, and the decode below fails, giving None.
      base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
      // The text length is always at least the decoded size, which is at most three quarters of
      // it, so the decode cannot run out of room.
      var buffer = new byte[base64.Length];
      // The slice copies just the bytes written, so "+/8=" yields the 2 bytes FB FF. Text outside
      // the alphabet makes TryFromBase64String return false, so the result is None.
      return Convert.TryFromBase64String(base64, buffer, out var length) ? FSharpOption<byte[]>.Some(buffer[..length]) : null;
    }
  }

  [CompilationMapping(SourceConstructFlags.Module)]
  public static class RTC
  {
    /// <summary>
    /// SDP type of a session description, as four shared instances with tags 0–3. Equals is not
    /// overridden here, so compare by Tag.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class RTCSdpType
    {
      internal readonly int _tag;

      internal static readonly RTCSdpType _unique_Offer = new RTCSdpType(0);
      internal static readonly RTCSdpType _unique_Pranswer = new RTCSdpType(1);
      internal static readonly RTCSdpType _unique_Answer = new RTCSdpType(2);
      internal static readonly RTCSdpType _unique_Rollback = new RTCSdpType(3);
      internal RTCSdpType(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static class Tags
      {
        public const int Offer = 0;
        public const int Pranswer = 1;
        public const int Answer = 2;
        public const int Rollback = 3;
      }

      public static RTCSdpType Offer
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get => _unique_Offer;
      }

      public static RTCSdpType Pranswer
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get => _unique_Pranswer;
      }

      public static RTCSdpType Answer
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        get => _unique_Answer;
      }

      public static RTCSdpType Rollback
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        get => _unique_Rollback;
      }
    }

    /// <summary>
    /// A session description: its RTCSdpType and the SDP text, passed between peers in the
    /// Received/SendDescription and PassDescription messages.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class RTCSessionDescription
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public RTCSdpType Type { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public string Sdp { get; }

      public RTCSessionDescription(RTCSdpType @type, string sdp)
      {
        this.Type = @type;
        this.Sdp = sdp;
      }
    }
  }

  [CompilationMapping(SourceConstructFlags.Module)]
  public static class BridgeMessages
  {
    /// <summary>
    /// Messages on the client's side of the bridge, 14 cases with tags 0–13. SendId (7) and IdSent
    /// (13) carry no data and are shared instances; every other case is a nested subclass made by
    /// its New* factory. Switch on Tag, then cast to the subclass to read its items.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class ClientBridgeMsg
    {
      internal readonly int _tag;

      /// <summary>
      /// These singletons are given their tags 7 and 13 directly, not 0 and 1, because the tag is
      /// the case's position among all 14 cases.
      /// </summary>
      internal static readonly ClientBridgeMsg _unique_SendId = new ClientBridgeMsg(7);
      internal static readonly ClientBridgeMsg _unique_IdSent = new ClientBridgeMsg(13);
      internal ClientBridgeMsg(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      /// <summary>
      /// Each constant must equal its case's UnionCase index and the number passed to base(...).
      /// The two data-less cases keep their positions, 7 and 13.
      /// </summary>
      public static class Tags
      {
        public const int ReceivedDescription = 0;
        public const int ReceivedIceCandidate = 1;
        public const int SendCandidate = 2;
        public const int SendDescription = 3;
        public const int NewPeer = 4;
        public const int InitialPeers = 5;
        public const int PeerDisconnected = 6;
        public const int SendId = 7;
        public const int BeginConnectToDevice = 8;
        public const int SendSignedMessage = 9;
        public const int BridgeConnected = 10;
        public const int LocalGroupsResponse = 11;
        public const int EncryptLocalGroup = 12;
        public const int IdSent = 13;
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static ClientBridgeMsg NewReceivedDescription(Client.PeerId item1, RTC.RTCSessionDescription item2) => new ReceivedDescription(item1, item2);

      /// <summary>
      /// The candidate is carried as object, so its shape is not checked here. The receiver must
      /// cast it to what the sender put in.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static ClientBridgeMsg NewReceivedIceCandidate(Client.PeerId item1, object item2) => new ReceivedIceCandidate(item1, item2);

      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      public static ClientBridgeMsg NewSendCandidate(Client.PeerId item1, object item2) => new SendCandidate(item1, item2);

      [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      public static ClientBridgeMsg NewSendDescription(Client.PeerId item1, RTC.RTCSessionDescription item2) => new SendDescription(item1, item2);

      /// <summary>
      /// Carries a set of Guids with the new peer's PeerId. InitialPeers carries a list of the same
      /// pairs.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
      public static ClientBridgeMsg NewNewPeer(FSharpSet<Guid> item1, Client.PeerId item2) => new NewPeer(item1, item2);

      [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
      public static ClientBridgeMsg NewInitialPeers(FSharpList<Tuple<FSharpSet<Guid>, Client.PeerId>> item) => new InitialPeers(item);

      [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
      public static ClientBridgeMsg NewPeerDisconnected(Client.PeerId item) => new PeerDisconnected(item);

      public static ClientBridgeMsg SendId
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
        get => _unique_SendId;
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 8)]
      public static ClientBridgeMsg NewBeginConnectToDevice(Guid item) => new BeginConnectToDevice(item);

      [CompilationMapping(SourceConstructFlags.UnionCase, 9)]
      public static ClientBridgeMsg NewSendSignedMessage(Security.SignedMessage<Client.ConnectionMsg> item) => new SendSignedMessage(item);

      /// <summary>
      /// Carries a BridgeConnectionState, a different type from that union's own BridgeConnected
      /// case.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 10)]
      public static ClientBridgeMsg NewBridgeConnected(BridgeConnectionState item) => new BridgeConnected(item);

      /// <summary>
      /// This factory and NewEncryptLocalGroup name their fields, so their subclasses expose
      /// lowercase properties (publicKey, encryptedGroupId) instead of Item1 and Item2.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 11)]
      public static ClientBridgeMsg NewLocalGroupsResponse(string publicKey, string encryptedGroupId) => new LocalGroupsResponse(publicKey, encryptedGroupId);

      [CompilationMapping(SourceConstructFlags.UnionCase, 12)]
      public static ClientBridgeMsg NewEncryptLocalGroup(string publicKey, string connectionId) => new EncryptLocalGroup(publicKey, connectionId);

      public static ClientBridgeMsg IdSent
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 13)]
        get => _unique_IdSent;
      }

      [Serializable]
      public class ReceivedDescription : ClientBridgeMsg
      {
        internal readonly Client.PeerId item1;
        internal readonly RTC.RTCSessionDescription item2;

        /// <summary>
        /// Tag 0. The field attributes' first number repeats this case index in every subclass
        /// below.
        /// </summary>
        internal ReceivedDescription(Client.PeerId item1, RTC.RTCSessionDescription item2) : base(0)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public Client.PeerId Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
        public RTC.RTCSessionDescription Item2 => item2;
      }

      [Serializable]
      public class ReceivedIceCandidate : ClientBridgeMsg
      {
        internal readonly Client.PeerId item1;
        internal readonly object item2;

        internal ReceivedIceCandidate(Client.PeerId item1, object item2) : base(1)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public Client.PeerId Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
        public object Item2 => item2;
      }

      [Serializable]
      public class SendCandidate : ClientBridgeMsg
      {
        internal readonly Client.PeerId item1;
        internal readonly object item2;

        internal SendCandidate(Client.PeerId item1, object item2) : base(2)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        public Client.PeerId Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
        public object Item2 => item2;
      }

      [Serializable]
      public class SendDescription : ClientBridgeMsg
      {
        internal readonly Client.PeerId item1;
        internal readonly RTC.RTCSessionDescription item2;

        internal SendDescription(Client.PeerId item1, RTC.RTCSessionDescription item2) : base(3)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
        public Client.PeerId Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 3, 1)]
        public RTC.RTCSessionDescription Item2 => item2;
      }

      [Serializable]
      public class NewPeer : ClientBridgeMsg
      {
        internal readonly FSharpSet<Guid> item1;
        internal readonly Client.PeerId item2;

        /// <summary>
        /// Tag 4. Item1 is the set of Guids and Item2 the PeerId, in the order NewNewPeer takes
        /// them.
        /// </summary>
        internal NewPeer(FSharpSet<Guid> item1, Client.PeerId item2) : base(4)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
        public FSharpSet<Guid> Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 4, 1)]
        public Client.PeerId Item2 => item2;
      }

      [Serializable]
      public class InitialPeers : ClientBridgeMsg
      {
        internal readonly FSharpList<Tuple<FSharpSet<Guid>, Client.PeerId>> item;

        internal InitialPeers(FSharpList<Tuple<FSharpSet<Guid>, Client.PeerId>> item) : base(5)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
        public FSharpList<Tuple<FSharpSet<Guid>, Client.PeerId>> Item => item;
      }

      [Serializable]
      public class PeerDisconnected : ClientBridgeMsg
      {
        internal readonly Client.PeerId item;

        internal PeerDisconnected(Client.PeerId item) : base(6)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
        public Client.PeerId Item => item;
      }

      [Serializable]
      public class BeginConnectToDevice : ClientBridgeMsg
      {
        internal readonly Guid item;

        internal BeginConnectToDevice(Guid item) : base(8)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 8, 0)]
        public Guid Item => item;
      }

      [Serializable]
      public class SendSignedMessage : ClientBridgeMsg
      {
        internal readonly Security.SignedMessage<Client.ConnectionMsg> item;

        /// <summary>
        /// Tag 9, the client-side case carrying a SignedMessage&lt;ConnectionMsg&gt;. The
        /// server-side counterpart is ServerBridgeMsg.PeerConnected.
        /// </summary>
        internal SendSignedMessage(Security.SignedMessage<Client.ConnectionMsg> item) : base(9)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 9, 0)]
        public Security.SignedMessage<Client.ConnectionMsg> Item => item;
      }

      [Serializable]
      public class BridgeConnected : ClientBridgeMsg
      {
        internal readonly BridgeConnectionState item;

        internal BridgeConnected(BridgeConnectionState item) : base(10)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 10, 0)]
        public BridgeConnectionState Item => item;
      }

      [Serializable]
      public class LocalGroupsResponse : ClientBridgeMsg
      {
        internal readonly string _publicKey;
        internal readonly string _encryptedGroupId;

        /// <summary>
        /// Tag 11. The constructor parameters keep the factory's names, and the fields take a
        /// leading underscore so the public properties can use those names.
        /// </summary>
        internal LocalGroupsResponse(string publicKey, string encryptedGroupId) : base(11)
        {
          this._publicKey = publicKey;
          this._encryptedGroupId = encryptedGroupId;
        }

        [CompilationMapping(SourceConstructFlags.Field, 11, 0)]
        public string publicKey => _publicKey;

        [CompilationMapping(SourceConstructFlags.Field, 11, 1)]
        public string encryptedGroupId => _encryptedGroupId;
      }

      [Serializable]
      public class EncryptLocalGroup : ClientBridgeMsg
      {
        internal readonly string _publicKey;
        internal readonly string _connectionId;

        internal EncryptLocalGroup(string publicKey, string connectionId) : base(12)
        {
          this._publicKey = publicKey;
          this._connectionId = connectionId;
        }

        [CompilationMapping(SourceConstructFlags.Field, 12, 0)]
        public string publicKey => _publicKey;

        [CompilationMapping(SourceConstructFlags.Field, 12, 1)]
        public string connectionId => _connectionId;
      }
    }

    /// <summary>
    /// Messages on the server's side of the bridge, four cases with tags 0–3. Every case carries
    /// data, so there are no shared instances, and each value is a new subclass object from its
    /// New* factory.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class ServerBridgeMsg
    {
      internal readonly int _tag;

      internal ServerBridgeMsg(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static class Tags
      {
        public const int PassCandidate = 0;
        public const int PassDescription = 1;
        public const int ConnectToDevice = 2;
        public const int PeerConnected = 3;
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static ServerBridgeMsg NewPassCandidate(Client.PeerId item1, object item2) => new PassCandidate(item1, item2);

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static ServerBridgeMsg NewPassDescription(Client.PeerId item1, RTC.RTCSessionDescription item2) => new PassDescription(item1, item2);

      /// <summary>
      /// Carries an optional string (null for None) and the Guid of the device to connect to.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      public static ServerBridgeMsg NewConnectToDevice(FSharpOption<string> item1, Guid item2) => new ConnectToDevice(item1, item2);

      [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      public static ServerBridgeMsg NewPeerConnected(Security.SignedMessage<Client.ConnectionMsg> item) => new PeerConnected(item);

      [Serializable]
      public class PassCandidate : ServerBridgeMsg
      {
        internal readonly Client.PeerId item1;
        internal readonly object item2;

        /// <summary>
        /// Tag 0. Like the client's SendCandidate, the candidate is an untyped object.
        /// </summary>
        internal PassCandidate(Client.PeerId item1, object item2) : base(0)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public Client.PeerId Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
        public object Item2 => item2;
      }

      [Serializable]
      public class PassDescription : ServerBridgeMsg
      {
        internal readonly Client.PeerId item1;
        internal readonly RTC.RTCSessionDescription item2;

        internal PassDescription(Client.PeerId item1, RTC.RTCSessionDescription item2) : base(1)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public Client.PeerId Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
        public RTC.RTCSessionDescription Item2 => item2;
      }

      [Serializable]
      public class ConnectToDevice : ServerBridgeMsg
      {
        internal readonly FSharpOption<string> item1;
        internal readonly Guid item2;

        internal ConnectToDevice(FSharpOption<string> item1, Guid item2) : base(2)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        public FSharpOption<string> Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
        public Guid Item2 => item2;
      }

      [Serializable]
      public class PeerConnected : ServerBridgeMsg
      {
        internal readonly Security.SignedMessage<Client.ConnectionMsg> item;

        /// <summary>
        /// Tag 3, carrying the same SignedMessage&lt;ConnectionMsg&gt; shape that the client sends
        /// in SendSignedMessage.
        /// </summary>
        internal PeerConnected(Security.SignedMessage<Client.ConnectionMsg> item) : base(3)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
        public Security.SignedMessage<Client.ConnectionMsg> Item => item;
      }
    }
  }
}
