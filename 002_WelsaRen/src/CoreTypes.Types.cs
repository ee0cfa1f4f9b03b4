// The types of the core: its messages and model, peers, the records of its dependencies and
// storage, transfers, notifications, the peer API and the IPC messages of file-system proxies.
using System;
using System.IO;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;

namespace WelsaRen
{
  public static partial class CoreTypes
  {
    /// <summary>
    /// A union of the messages the core handles. Each value carries its case number in _tag. A case
    /// with data is a nested subclass built by its New factory. A case without data is one shared
    /// instance returned by a static property. To read a message, compare Tag with a Tags constant,
    /// then cast to that case's subclass to reach its Items. For example, NewName("x") gives a Name
    /// whose Tag is 8 (Tags.Name) and whose Item is "x".
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class CoreMsg
    {
      /// <summary>
      /// Set once by the constructor. Each subclass passes its own case number here, and that
      /// number has to equal the matching Tags constant and the case number in its UnionCase and
      /// Field attributes.
      /// </summary>
      internal readonly int _tag;

      /// <summary>
      /// The dataless cases (10, 11, 14, 15, 16, 17 and 20) are made once here, so each of their
      /// properties returns the same object every time. A reference check therefore agrees with a
      /// Tag check for them. A new dataless case needs its own instance here, a property that
      /// returns it, and a Tags number no other case uses.
      /// </summary>
      internal static readonly CoreMsg _unique_HardReset = new CoreMsg(10);
      internal static readonly CoreMsg _unique_ShowPopup = new CoreMsg(11);
      internal static readonly CoreMsg _unique_ResetRegistrationAttempt = new CoreMsg(14);
      internal static readonly CoreMsg _unique_HandlePings = new CoreMsg(15);
      internal static readonly CoreMsg _unique_Restart = new CoreMsg(16);
      internal static readonly CoreMsg _unique_CheckHubStatus = new CoreMsg(17);
      internal static readonly CoreMsg _unique_NoOpResponse = new CoreMsg(20);
      /// <summary>
      /// Internal, so code outside this assembly can only get values through the factories and
      /// properties. That keeps every value it sees tagged with one of the Tags numbers.
      /// </summary>
      internal CoreMsg(int _tag)
      {
        this._tag = _tag;
      }

      /// <summary>
      /// For a dataless case the value is a plain CoreMsg with no subclass of its own, so Tag is
      /// the only way to tell HardReset from Restart. A type test cannot do it.
      /// </summary>
      public int Tag => _tag;

      /// <summary>
      /// The numbers run from 0 to 21 without gaps, one per case, in declaration order. The same
      /// number appears in the case's UnionCase attribute, in its subclass's base call and in its
      /// Field attributes, so renumbering a case means changing all of these together.
      /// </summary>
      public static class Tags
      {
        public const int BridgeMsg = 0;
        public const int RTCConfigMsg = 1;
        public const int PeerMsg = 2;
        public const int PeerDataChannelMsg = 3;
        public const int AddCallBack = 4;
        public const int BuildApi = 5;
        public const int AsyncUpdate = 6;
        public const int RegisterHub = 7;
        public const int Name = 8;
        public const int LoginAttempt = 9;
        public const int HardReset = 10;
        public const int ShowPopup = 11;
        public const int ApiVersionIsCompatible = 12;
        public const int AddMappedPath = 13;
        public const int ResetRegistrationAttempt = 14;
        public const int HandlePings = 15;
        public const int Restart = 16;
        public const int CheckHubStatus = 17;
        public const int RefreshFileBrowser = 18;
        public const int AddNewPeerMsg = 19;
        public const int NoOpResponse = 20;
        public const int RunTests = 21;
      }

      /// <summary>
      /// Each factory returns the base type CoreMsg, but the object is the case's subclass. A
      /// reader reaches Item by casting to BridgeMsg after checking Tag == Tags.BridgeMsg.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static CoreMsg NewBridgeMsg(Shared.BridgeMessages.ClientBridgeMsg item) => new BridgeMsg(item);

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static CoreMsg NewRTCConfigMsg(CoreTypes.RTCConfigMsg item) => new RTCConfigMsg(item);

      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      public static CoreMsg NewPeerMsg(Shared.Client.PeerId item1, WebRTC.PeerMsg item2) => new PeerMsg(item1, item2);

      /// <summary>
      /// Carries three parts: the peer's id, the data channel the message came over, and the
      /// message itself, which is the one-case PeerDataChannelMsg union wrapping a TransferRequest.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      public static CoreMsg NewPeerDataChannelMsg(Shared.Client.PeerId item1, WebRTC.RTCDataChannelBase item2, CoreTypes.PeerDataChannelMsg item3) => new PeerDataChannelMsg(item1, item2, item3);

      /// <summary>
      /// The four parts match one entry of CoreModel.Callbacks. The Guid is the key, and the tuple
      /// stored under it holds the Type, the function that takes the boxed result and the function
      /// that takes an exception.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
      public static CoreMsg NewAddCallBack(Guid item1, Type item2, FSharpFunc<object, Unit> item3, FSharpFunc<Exception, Unit> item4) => new AddCallBack(item1, item2, item3, item4);

      [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
      public static CoreMsg NewBuildApi(Shared.Client.PeerId item1, IPeerAPI item2) => new BuildApi(item1, item2);

      /// <summary>
      /// Carries a whole update step as one function. Given the current model, it returns the next
      /// model and the commands to run, the same shape ModelUpdater returns for a message. Each
      /// command is a function that receives the dispatch function.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
      public static CoreMsg NewAsyncUpdate(FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>> item) => new AsyncUpdate(item);

      /// <summary>
      /// The hub is typed by the server and client bridge message unions; CoreModel.Hub holds the
      /// same hub type as an option.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
      public static CoreMsg NewRegisterHub(Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg> item) => new RegisterHub(item);

      [CompilationMapping(SourceConstructFlags.UnionCase, 8)]
      public static CoreMsg NewName(string item) => new Name(item);

      /// <summary>
      /// The two callbacks travel with the login data. The failure callback takes nothing, and the
      /// success callback takes a string.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 9)]
      public static CoreMsg NewLoginAttempt(Shared.LoginModel item1, FSharpFunc<Unit, Unit> _onFail, FSharpFunc<string, Unit> _onSuccess) => new LoginAttempt(item1, _onFail, _onSuccess);

      /// <summary>
      /// Returns the instance made once above, so reading it allocates nothing and every read gives
      /// the same reference.
      /// </summary>
      public static CoreMsg HardReset
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 10)]
        get => _unique_HardReset;
      }

      public static CoreMsg ShowPopup
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 11)]
        get => _unique_ShowPopup;
      }

      /// <summary>
      /// Carries a plain bool, while CoreModel.ApiVersionIsCompatible is an option of bool. The
      /// model can therefore hold no answer at all, but this message always holds one.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 12)]
      public static CoreMsg NewApiVersionIsCompatible(bool item) => new ApiVersionIsCompatible(item);

      /// <summary>
      /// The Guid and the string have the types of one CoreModel.MappedPaths entry (id to path).
      /// The third part is the list of share members.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 13)]
      public static CoreMsg NewAddMappedPath(Guid item1, string item2, FSharpList<Shared.ShareMember> item3) => new AddMappedPath(item1, item2, item3);

      public static CoreMsg ResetRegistrationAttempt
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 14)]
        get => _unique_ResetRegistrationAttempt;
      }

      public static CoreMsg HandlePings
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 15)]
        get => _unique_HandlePings;
      }

      public static CoreMsg Restart
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 16)]
        get => _unique_Restart;
      }

      public static CoreMsg CheckHubStatus
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 17)]
        get => _unique_CheckHubStatus;
      }

      /// <summary>
      /// Each pair is a string with a flag. An empty list is a valid value.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 18)]
      public static CoreMsg NewRefreshFileBrowser(FSharpList<Tuple<string, bool>> item) => new RefreshFileBrowser(item);

      [CompilationMapping(SourceConstructFlags.UnionCase, 19)]
      public static CoreMsg NewAddNewPeerMsg(Peer item) => new AddNewPeerMsg(item);

      public static CoreMsg NoOpResponse
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 20)]
        get => _unique_NoOpResponse;
      }

      /// <summary>
      /// The last case, number 21. A case added after it would take 22 in Tags, in its attributes
      /// and in its base call.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 21)]
      public static CoreMsg NewRunTests(string item) => new RunTests(item);

      /// <summary>
      /// Case 0. Passing 0 to the base makes Tag equal Tags.BridgeMsg. The field is set once, and
      /// Item reads it.
      /// </summary>
      [Serializable]
      public class BridgeMsg : CoreMsg
      {
        internal readonly Shared.BridgeMessages.ClientBridgeMsg item;

        internal BridgeMsg(Shared.BridgeMessages.ClientBridgeMsg item) : base(0)
        {
          this.item = item;
        }

        /// <summary>
        /// The attribute names case 0, field 0. The first number is the case and the second is this
        /// property's position among the case's fields.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public Shared.BridgeMessages.ClientBridgeMsg Item => item;
      }

      /// <summary>
      /// Case 1. Its field is written CoreTypes.RTCConfigMsg because, inside this class, the bare
      /// name RTCConfigMsg would resolve to this nested class rather than to the RTCConfigMsg union
      /// declared further down.
      /// </summary>
      [Serializable]
      public class RTCConfigMsg : CoreMsg
      {
        internal readonly CoreTypes.RTCConfigMsg item;

        internal RTCConfigMsg(CoreTypes.RTCConfigMsg item) : base(1)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public CoreTypes.RTCConfigMsg Item => item;
      }

      /// <summary>
      /// Case 2. Its Field attributes (2, 0) and (2, 1) put the peer id first and the WebRTC
      /// message second, the same order as the factory's parameters.
      /// </summary>
      [Serializable]
      public class PeerMsg : CoreMsg
      {
        internal readonly Shared.Client.PeerId item1;
        internal readonly WebRTC.PeerMsg item2;

        internal PeerMsg(Shared.Client.PeerId item1, WebRTC.PeerMsg item2) : base(2)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        public Shared.Client.PeerId Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
        public WebRTC.PeerMsg Item2 => item2;
      }

      /// <summary>
      /// Case 3 has the same name clash as RTCConfigMsg. Its third field is written
      /// CoreTypes.PeerDataChannelMsg to reach the one-case union below instead of this class.
      /// </summary>
      [Serializable]
      public class PeerDataChannelMsg : CoreMsg
      {
        internal readonly Shared.Client.PeerId item1;
        internal readonly WebRTC.RTCDataChannelBase item2;
        internal readonly CoreTypes.PeerDataChannelMsg item3;

        internal PeerDataChannelMsg(Shared.Client.PeerId item1, WebRTC.RTCDataChannelBase item2, CoreTypes.PeerDataChannelMsg item3) : base(3)
        {
          this.item1 = item1;
          this.item2 = item2;
          this.item3 = item3;
        }

        [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
        public Shared.Client.PeerId Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 3, 1)]
        public WebRTC.RTCDataChannelBase Item2 => item2;

        [CompilationMapping(SourceConstructFlags.Field, 3, 2)]
        public CoreTypes.PeerDataChannelMsg Item3 => item3;
      }

      /// <summary>
      /// Holds the same four values as NewAddCallBack, in the same order. Item2 is a runtime
      /// System.Type object, not a generic parameter, so anything done with it happens at run time.
      /// </summary>
      [Serializable]
      public class AddCallBack : CoreMsg
      {
        internal readonly Guid item1;
        internal readonly Type item2;
        internal readonly FSharpFunc<object, Unit> item3;
        internal readonly FSharpFunc<Exception, Unit> item4;

        internal AddCallBack(Guid item1, Type item2, FSharpFunc<object, Unit> item3, FSharpFunc<Exception, Unit> item4) : base(4)
        {
          this.item1 = item1;
          this.item2 = item2;
          this.item3 = item3;
          this.item4 = item4;
        }

        [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
        public Guid Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 4, 1)]
        public Type Item2 => item2;

        [CompilationMapping(SourceConstructFlags.Field, 4, 2)]
        public FSharpFunc<object, Unit> Item3 => item3;

        [CompilationMapping(SourceConstructFlags.Field, 4, 3)]
        public FSharpFunc<Exception, Unit> Item4 => item4;
      }

      [Serializable]
      public class BuildApi : CoreMsg
      {
        internal readonly Shared.Client.PeerId item1;
        internal readonly IPeerAPI item2;

        internal BuildApi(Shared.Client.PeerId item1, IPeerAPI item2) : base(5)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
        public Shared.Client.PeerId Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 5, 1)]
        public IPeerAPI Item2 => item2;
      }

      /// <summary>
      /// Case 6. Its one field is the whole model-to-(model, commands) function described at
      /// NewAsyncUpdate.
      /// </summary>
      [Serializable]
      public class AsyncUpdate : CoreMsg
      {
        internal readonly FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>> item;

        internal AsyncUpdate(FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>> item) : base(6)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
        public FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>> Item => item;
      }

      [Serializable]
      public class RegisterHub : CoreMsg
      {
        internal readonly Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg> item;

        internal RegisterHub(Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg> item) : base(7)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 7, 0)]
        public Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg> Item => item;
      }

      /// <summary>
      /// Case 8. Its string has the same type as CoreModel.Name.
      /// </summary>
      [Serializable]
      public class Name : CoreMsg
      {
        internal readonly string item;

        internal Name(string item) : base(8)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 8, 0)]
        public string Item => item;
      }

      /// <summary>
      /// The backing fields take a double underscore because the properties already use the names
      /// _onFail and _onSuccess, and a field and a property in one class cannot share a name.
      /// </summary>
      [Serializable]
      public class LoginAttempt : CoreMsg
      {
        internal readonly Shared.LoginModel item1;
        internal readonly FSharpFunc<Unit, Unit> __onFail;
        internal readonly FSharpFunc<string, Unit> __onSuccess;

        internal LoginAttempt(Shared.LoginModel item1, FSharpFunc<Unit, Unit> _onFail, FSharpFunc<string, Unit> _onSuccess) : base(9)
        {
          this.item1 = item1;
          this.__onFail = _onFail;
          this.__onSuccess = _onSuccess;
        }

        [CompilationMapping(SourceConstructFlags.Field, 9, 0)]
        public Shared.LoginModel Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 9, 1)]
        public FSharpFunc<Unit, Unit> _onFail => __onFail;

        [CompilationMapping(SourceConstructFlags.Field, 9, 2)]
        public FSharpFunc<string, Unit> _onSuccess => __onSuccess;
      }

      [Serializable]
      public class ApiVersionIsCompatible : CoreMsg
      {
        internal readonly bool item;

        internal ApiVersionIsCompatible(bool item) : base(12)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 12, 0)]
        public bool Item => item;
      }

      /// <summary>
      /// Case 13. The three fields are in the factory's order: the id, the path string, and the
      /// share members.
      /// </summary>
      [Serializable]
      public class AddMappedPath : CoreMsg
      {
        internal readonly Guid item1;
        internal readonly string item2;
        internal readonly FSharpList<Shared.ShareMember> item3;

        internal AddMappedPath(Guid item1, string item2, FSharpList<Shared.ShareMember> item3) : base(13)
        {
          this.item1 = item1;
          this.item2 = item2;
          this.item3 = item3;
        }

        [CompilationMapping(SourceConstructFlags.Field, 13, 0)]
        public Guid Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 13, 1)]
        public string Item2 => item2;

        [CompilationMapping(SourceConstructFlags.Field, 13, 2)]
        public FSharpList<Shared.ShareMember> Item3 => item3;
      }

      [Serializable]
      public class RefreshFileBrowser : CoreMsg
      {
        internal readonly FSharpList<Tuple<string, bool>> item;

        internal RefreshFileBrowser(FSharpList<Tuple<string, bool>> item) : base(18)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 18, 0)]
        public FSharpList<Tuple<string, bool>> Item => item;
      }

      /// <summary>
      /// Case 19. Carries a whole Peer record, with its status, connection, optional data channel,
      /// API and permissions.
      /// </summary>
      [Serializable]
      public class AddNewPeerMsg : CoreMsg
      {
        internal readonly Peer item;

        internal AddNewPeerMsg(Peer item) : base(19)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 19, 0)]
        public Peer Item => item;
      }

      [Serializable]
      public class RunTests : CoreMsg
      {
        internal readonly string item;

        internal RunTests(string item) : base(21)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 21, 0)]
        public string Item => item;
      }
    }

    /// <summary>
    /// The core's whole state as an immutable record. Every property is get-only and set once by
    /// the constructor, so changing any field means building a new CoreModel from all 17 arguments
    /// and copying the ones that stay. The Field numbers 0 to 16 follow the constructor's parameter
    /// order.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class CoreModel
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public Shared.Client.KeyPair KeyPair { get; }

      /// <summary>
      /// Keyed by a string, not by Shared.Client.PeerId. PendingPeerMessages also keys by a string.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public FSharpMap<string, Peer> Peers { get; }

      /// <summary>
      /// Each Guid is the one given in an AddCallBack. The tuple holds that message's Type, success
      /// function and failure function.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public FSharpMap<Guid, Tuple<Type, FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>>> Callbacks { get; }

      [CompilationMapping(SourceConstructFlags.Field, 3)]
      public Shared.BridgeConnectionState ConnectionState { get; }

      /// <summary>
      /// None when the model holds no hub; otherwise the hub given in a RegisterHub message has
      /// this type.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 4)]
      public FSharpOption<Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg>> Hub { get; }

      [CompilationMapping(SourceConstructFlags.Field, 5)]
      public Dependencies Dependencies { get; }

      [CompilationMapping(SourceConstructFlags.Field, 6)]
      public string Name { get; }

      [CompilationMapping(SourceConstructFlags.Field, 7)]
      public FSharpSet<string> EncryptedGroups { get; }

      [CompilationMapping(SourceConstructFlags.Field, 8)]
      public FSharpOption<Shared.TokenResult> Token { get; }

      /// <summary>
      /// MappedPaths (id to path) and MappedPathIds (path to id) hold the two directions of one
      /// mapping. The constructor does not check that they agree, so code that changes one builds
      /// the new model with the matching change to the other.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 9)]
      public FSharpMap<Guid, string> MappedPaths { get; }

      [CompilationMapping(SourceConstructFlags.Field, 10)]
      public FSharpMap<string, Guid> MappedPathIds { get; }

      [CompilationMapping(SourceConstructFlags.Field, 11)]
      public FSharpMap<Guid, Shared.Device> Devices { get; }

      /// <summary>
      /// The virtual file system the model lists entries through; CoreState's async-list pickler
      /// calls ListEntries on a VFS of this type.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 12)]
      public WelsaRen.Dependencies.VFS Fs { get; }

      [CompilationMapping(SourceConstructFlags.Field, 13)]
      public bool LoginPending { get; }

      /// <summary>
      /// An option, so the model can say nothing about compatibility as well as yes or no.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 14)]
      public FSharpOption<bool> ApiVersionIsCompatible { get; }

      /// <summary>
      /// Bridge messages held per peer key. The key is a string, like the keys of Peers.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 15)]
      public FSharpMap<string, FSharpList<Shared.BridgeMessages.ClientBridgeMsg>> PendingPeerMessages { get; }

      [CompilationMapping(SourceConstructFlags.Field, 16)]
      public bool SentId { get; }

      /// <summary>
      /// Stores every argument exactly as given, with no checks, so a null passed for a map or an
      /// option is kept as is.
      /// </summary>
      public CoreModel(Shared.Client.KeyPair keyPair, FSharpMap<string, Peer> peers, FSharpMap<Guid, Tuple<Type, FSharpFunc<object, Unit>, FSharpFunc<Exception, Unit>>> callbacks, Shared.BridgeConnectionState connectionState, FSharpOption<Fable.SignalR.Elmish.Elmish.Hub<Shared.BridgeMessages.ServerBridgeMsg, Shared.BridgeMessages.ClientBridgeMsg>> hub, Dependencies dependencies, string name, FSharpSet<string> encryptedGroups, FSharpOption<Shared.TokenResult> token, FSharpMap<Guid, string> mappedPaths, FSharpMap<string, Guid> mappedPathIds, FSharpMap<Guid, Shared.Device> devices, WelsaRen.Dependencies.VFS fs, bool loginPending, FSharpOption<bool> apiVersionIsCompatible, FSharpMap<string, FSharpList<Shared.BridgeMessages.ClientBridgeMsg>> pendingPeerMessages, bool sentId)
      {
        this.KeyPair = keyPair;
        this.Peers = peers;
        this.Callbacks = callbacks;
        this.ConnectionState = connectionState;
        this.Hub = hub;
        this.Dependencies = dependencies;
        this.Name = name;
        this.EncryptedGroups = encryptedGroups;
        this.Token = token;
        this.MappedPaths = mappedPaths;
        this.MappedPathIds = mappedPathIds;
        this.Devices = devices;
        this.Fs = fs;
        this.LoginPending = loginPending;
        this.ApiVersionIsCompatible = apiVersionIsCompatible;
        this.PendingPeerMessages = pendingPeerMessages;
        this.SentId = sentId;
      }
    }

    /// <summary>
    /// Two dataless cases, Connecting (0) and Connected (1), each one shared instance. Peer.Status
    /// holds one of them, so a status can be compared by Tag or by reference.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class ConnectionStatus
    {
      internal readonly int _tag;

      internal static readonly ConnectionStatus _unique_Connecting = new ConnectionStatus(0);
      internal static readonly ConnectionStatus _unique_Connected = new ConnectionStatus(1);
      /// <summary>
      /// Internal, so code outside the assembly cannot make a third status value.
      /// </summary>
      internal ConnectionStatus(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static class Tags
      {
        public const int Connecting = 0;
        public const int Connected = 1;
      }

      public static ConnectionStatus Connecting
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get => _unique_Connecting;
      }

      public static ConnectionStatus Connected
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get => _unique_Connected;
      }
    }

    /// <summary>
    /// One connected or connecting peer, as an immutable record. Updating it means building a new
    /// Peer from all eight values. Config and DataChannel are options that may be absent, while
    /// Connection and Api are plain references.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class Peer
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public Shared.Client.PeerId PeerId { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public ConnectionStatus Status { get; }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public FSharpOption<WebRTC.PeerConfig> Config { get; }

      [CompilationMapping(SourceConstructFlags.Field, 3)]
      public WebRTC.IRTCPeerConnection Connection { get; }

      [CompilationMapping(SourceConstructFlags.Field, 4)]
      public FSharpOption<WebRTC.RTCDataChannelBase> DataChannel { get; }

      [CompilationMapping(SourceConstructFlags.Field, 5)]
      public IPeerAPI Api { get; }

      [CompilationMapping(SourceConstructFlags.Field, 6)]
      public FSharpSet<Guid> Permissions { get; }

      /// <summary>
      /// A DateTime stored as given; this record does not fix its Kind.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 7)]
      public DateTime LastSeen { get; }

      public Peer(Shared.Client.PeerId peerId, ConnectionStatus status, FSharpOption<WebRTC.PeerConfig> config, WebRTC.IRTCPeerConnection connection, FSharpOption<WebRTC.RTCDataChannelBase> dataChannel, IPeerAPI api, FSharpSet<Guid> permissions, DateTime lastSeen)
      {
        this.PeerId = peerId;
        this.Status = status;
        this.Config = config;
        this.Connection = connection;
        this.DataChannel = dataChannel;
        this.Api = api;
        this.Permissions = permissions;
        this.LastSeen = lastSeen;
      }
    }

    /// <summary>
    /// Every case carries data, so unlike CoreMsg there are no shared instances. All three cases
    /// carry the peer's id, and ReceivedDataChannel also carries the channel.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class RTCConfigMsg
    {
      internal readonly int _tag;

      internal RTCConfigMsg(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static class Tags
      {
        public const int ReceivedDataChannel = 0;
        public const int DataChannelOpened = 1;
        public const int ConnectionStateChanged = 2;
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static RTCConfigMsg NewReceivedDataChannel(Shared.Client.PeerId item1, WebRTC.RTCDataChannelBase item2) => new ReceivedDataChannel(item1, item2);

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static RTCConfigMsg NewDataChannelOpened(Shared.Client.PeerId item) => new DataChannelOpened(item);

      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      public static RTCConfigMsg NewConnectionStateChanged(Shared.Client.PeerId item) => new ConnectionStateChanged(item);

      [Serializable]
      public class ReceivedDataChannel : RTCConfigMsg
      {
        internal readonly Shared.Client.PeerId item1;
        internal readonly WebRTC.RTCDataChannelBase item2;

        internal ReceivedDataChannel(Shared.Client.PeerId item1, WebRTC.RTCDataChannelBase item2) : base(0)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public Shared.Client.PeerId Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
        public WebRTC.RTCDataChannelBase Item2 => item2;
      }

      [Serializable]
      public class DataChannelOpened : RTCConfigMsg
      {
        internal readonly Shared.Client.PeerId item;

        internal DataChannelOpened(Shared.Client.PeerId item) : base(1)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public Shared.Client.PeerId Item => item;
      }

      [Serializable]
      public class ConnectionStateChanged : RTCConfigMsg
      {
        internal readonly Shared.Client.PeerId item;

        internal ConnectionStateChanged(Shared.Client.PeerId item) : base(2)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        public Shared.Client.PeerId Item => item;
      }
    }

    /// <summary>
    /// Two dataless cases, Binary (0) and Base64 (1). TransferRequest.DownloadType holds one of
    /// them.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class DownloadType
    {
      internal readonly int _tag;

      internal static readonly DownloadType _unique_Binary = new DownloadType(0);
      internal static readonly DownloadType _unique_Base64 = new DownloadType(1);
      internal DownloadType(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static class Tags
      {
        public const int Binary = 0;
        public const int Base64 = 1;
      }

      public static DownloadType Binary
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get => _unique_Binary;
      }

      public static DownloadType Base64
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get => _unique_Base64;
      }
    }

    /// <summary>
    /// Asks for the file at Path in the given encoding, ChunkSize bytes at a time. At
    /// Config.chunkSize's default of 16384, a 40000-byte file takes three chunks of 16384, 16384
    /// and 7232 bytes.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class TransferRequest
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public string Path { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public DownloadType DownloadType { get; }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public long ChunkSize { get; }

      public TransferRequest(string path, DownloadType downloadType, long chunkSize)
      {
        this.Path = path;
        this.DownloadType = downloadType;
        this.ChunkSize = chunkSize;
      }
    }

    /// <summary>
    /// A byte range as a start and a length. LoadChunk builds one from startPosition and
    /// endPosition - startPosition, so asking for 32768 up to 49152 gives Start 32768 and Length
    /// 16384.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class ReadRequest
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public long Start { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public long Length { get; }

      public ReadRequest(long start, long length)
      {
        this.Start = start;
        this.Length = length;
      }
    }

    /// <summary>
    /// A one-case union (TransferRequested), so it has no tag field and no subclasses. The factory
    /// wraps the TransferRequest directly in this class.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class PeerDataChannelMsg
    {
      internal readonly TransferRequest item;

      internal PeerDataChannelMsg(TransferRequest item)
      {
        this.item = item;
      }

      /// <summary>
      /// Fixed at 0 because there is only one case. A second case would need a stored tag, as the
      /// other unions have.
      /// </summary>
      public int Tag => 0;

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static PeerDataChannelMsg NewTransferRequested(TransferRequest item) => new PeerDataChannelMsg(item);

      [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
      public TransferRequest Item => item;
    }

    /// <summary>
    /// Two longs, FlushAt and BytesWritten, set once by the constructor.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class FlushResponse
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public long FlushAt { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public long BytesWritten { get; }

      public FlushResponse(long flushAt, long bytesWritten)
      {
        this.FlushAt = flushAt;
        this.BytesWritten = bytesWritten;
      }
    }

    /// <summary>
    /// Two dataless cases, File (0) and Directory (1). PeerPathOperations.entryType holds one of
    /// them.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class PeerEntryType
    {
      internal readonly int _tag;

      internal static readonly PeerEntryType _unique_File = new PeerEntryType(0);
      internal static readonly PeerEntryType _unique_Directory = new PeerEntryType(1);
      internal PeerEntryType(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static class Tags
      {
        public const int File = 0;
        public const int Directory = 1;
      }

      public static PeerEntryType File
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get => _unique_File;
      }

      public static PeerEntryType Directory
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get => _unique_Directory;
      }
    }

    /// <summary>
    /// A one-case union (Move). The destination comes first and the source second, both in the
    /// factory and in the fields, so swapping the two strings when building one reverses the move.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class PeerPathOperations
    {
      internal readonly string _pathTo;
      internal readonly string _pathFrom;
      internal readonly PeerEntryType _entryType;

      internal PeerPathOperations(string pathTo, string pathFrom, PeerEntryType entryType)
      {
        this._pathTo = pathTo;
        this._pathFrom = pathFrom;
        this._entryType = entryType;
      }

      public int Tag => 0;

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static PeerPathOperations NewMove(string pathTo, string pathFrom, PeerEntryType entryType) => new PeerPathOperations(pathTo, pathFrom, entryType);

      [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
      public string pathTo => _pathTo;

      [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
      public string pathFrom => _pathFrom;

      [CompilationMapping(SourceConstructFlags.Field, 0, 2)]
      public PeerEntryType entryType => _entryType;
    }

    /// <summary>
    /// A sealed record of four functions, not an interface, so a peer's API is built by supplying
    /// the four functions. ListEntries takes all its arguments as one seven-part tuple and answers
    /// with the whole list at once. MovePath and FileExists answer with a bool, and Ping with a
    /// string.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class IPeerAPI
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public FSharpFunc<Tuple<string, int, string, string, bool, bool, int>, FSharpAsync<FSharpList<Tuple<string, Shared.EntryMetadata>>>> ListEntries { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public FSharpFunc<PeerPathOperations, FSharpAsync<bool>> MovePath { get; }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public FSharpFunc<string, FSharpAsync<bool>> FileExists { get; }

      [CompilationMapping(SourceConstructFlags.Field, 3)]
      public FSharpFunc<Unit, FSharpAsync<string>> Ping { get; }

      public IPeerAPI(FSharpFunc<Tuple<string, int, string, string, bool, bool, int>, FSharpAsync<FSharpList<Tuple<string, Shared.EntryMetadata>>>> listEntries, FSharpFunc<PeerPathOperations, FSharpAsync<bool>> movePath, FSharpFunc<string, FSharpAsync<bool>> fileExists, FSharpFunc<Unit, FSharpAsync<string>> ping)
      {
        this.ListEntries = listEntries;
        this.MovePath = movePath;
        this.FileExists = fileExists;
        this.Ping = ping;
      }
    }

    /// <summary>
    /// Both cases carry a percent as a double. Zipping (0) adds the current file's name, and
    /// Uploading (1) adds bps as a long.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class UploadProgress
    {
      internal readonly int _tag;

      internal UploadProgress(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static class Tags
      {
        public const int Zipping = 0;
        public const int Uploading = 1;
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static UploadProgress NewZipping(double percent, string currentFile) => new Zipping(percent, currentFile);

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static UploadProgress NewUploading(double percent, long bps) => new Uploading(percent, bps);

      [Serializable]
      public class Zipping : UploadProgress
      {
        internal readonly double _percent;
        internal readonly string _currentFile;

        internal Zipping(double percent, string currentFile) : base(0)
        {
          this._percent = percent;
          this._currentFile = currentFile;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public double percent => _percent;

        [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
        public string currentFile => _currentFile;
      }

      [Serializable]
      public class Uploading : UploadProgress
      {
        internal readonly double _percent;
        internal readonly long _bps;

        internal Uploading(double percent, long bps) : base(1)
        {
          this._percent = percent;
          this._bps = bps;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public double percent => _percent;

        [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
        public long bps => _bps;
      }
    }

    /// <summary>
    /// A request that carries its own reply channel. Sign expects the signature bytes and Verify
    /// expects a bool. A caller waiting on the reply to a posted request keeps waiting until Reply
    /// is called on that channel, so whatever handles one must answer it, even when the work fails.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class EddsaRequest
    {
      internal readonly int _tag;

      internal EddsaRequest(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static class Tags
      {
        public const int Sign = 0;
        public const int Verify = 1;
      }

      /// <summary>
      /// Takes the hash, the private key and the channel the signature is sent back on.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static EddsaRequest NewSign(byte[] hash, byte[] privateKey, FSharpAsyncReplyChannel<byte[]> signatureChannel) => new Sign(hash, privateKey, signatureChannel);

      /// <summary>
      /// Takes the signature, the hash and the public key, then the channel the result goes back
      /// on. The signature comes first, unlike in Sign.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static EddsaRequest NewVerify(byte[] signature, byte[] hash, byte[] publicKey, FSharpAsyncReplyChannel<bool> verifiedChannel) => new Verify(signature, hash, publicKey, verifiedChannel);

      [Serializable]
      public class Sign : EddsaRequest
      {
        internal readonly byte[] _hash;
        internal readonly byte[] _privateKey;
        internal readonly FSharpAsyncReplyChannel<byte[]> _signatureChannel;

        internal Sign(byte[] hash, byte[] privateKey, FSharpAsyncReplyChannel<byte[]> signatureChannel) : base(0)
        {
          this._hash = hash;
          this._privateKey = privateKey;
          this._signatureChannel = signatureChannel;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public byte[] hash => _hash;

        [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
        public byte[] privateKey => _privateKey;

        [CompilationMapping(SourceConstructFlags.Field, 0, 2)]
        public FSharpAsyncReplyChannel<byte[]> signatureChannel => _signatureChannel;
      }

      [Serializable]
      public class Verify : EddsaRequest
      {
        internal readonly byte[] _signature;
        internal readonly byte[] _hash;
        internal readonly byte[] _publicKey;
        internal readonly FSharpAsyncReplyChannel<bool> _verifiedChannel;

        internal Verify(byte[] signature, byte[] hash, byte[] publicKey, FSharpAsyncReplyChannel<bool> verifiedChannel) : base(1)
        {
          this._signature = signature;
          this._hash = hash;
          this._publicKey = publicKey;
          this._verifiedChannel = verifiedChannel;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public byte[] signature => _signature;

        [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
        public byte[] hash => _hash;

        [CompilationMapping(SourceConstructFlags.Field, 1, 2)]
        public byte[] publicKey => _publicKey;

        [CompilationMapping(SourceConstructFlags.Field, 1, 3)]
        public FSharpAsyncReplyChannel<bool> verifiedChannel => _verifiedChannel;
      }
    }

    /// <summary>
    /// Either progress (0), with a file name and a percent as a double, or the finished bytes (1).
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class ZipRequest
    {
      internal readonly int _tag;

      internal ZipRequest(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static class Tags
      {
        public const int ZipProgress = 0;
        public const int ZipBlob = 1;
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static ZipRequest NewZipProgress(string file, double percent) => new ZipProgress(file, percent);

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static ZipRequest NewZipBlob(byte[] item) => new ZipBlob(item);

      [Serializable]
      public class ZipProgress : ZipRequest
      {
        internal readonly string _file;
        internal readonly double _percent;

        internal ZipProgress(string file, double percent) : base(0)
        {
          this._file = file;
          this._percent = percent;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public string file => _file;

        [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
        public double percent => _percent;
      }

      [Serializable]
      public class ZipBlob : ZipRequest
      {
        internal readonly byte[] item;

        internal ZipBlob(byte[] item) : base(1)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public byte[] Item => item;
      }
    }

    /// <summary>
    /// A one-case union, LocalGroupReceived, with a string, so Tag is 0 for every value.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class NotificationType
    {
      internal readonly string item;

      internal NotificationType(string item)
      {
        this.item = item;
      }

      public int Tag => 0;

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static NotificationType NewLocalGroupReceived(string item) => new NotificationType(item);

      [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
      public string Item => item;
    }

    /// <summary>
    /// Two dataless cases, InProgress (0) and Complete (1), each one shared instance.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class NotificationStatus
    {
      internal readonly int _tag;

      internal static readonly NotificationStatus _unique_InProgress = new NotificationStatus(0);
      internal static readonly NotificationStatus _unique_Complete = new NotificationStatus(1);
      internal NotificationStatus(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static class Tags
      {
        public const int InProgress = 0;
        public const int Complete = 1;
      }

      public static NotificationStatus InProgress
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get => _unique_InProgress;
      }

      public static NotificationStatus Complete
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get => _unique_Complete;
      }
    }

    /// <summary>
    /// A single dataless case, Manual. Notification.Dismiss wraps it in an option, so a
    /// notification can also carry no dismiss type.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class DismissType
    {
      internal readonly int _tag;

      internal static readonly DismissType _unique_Manual = new DismissType(0);
      internal DismissType(int _tag)
      {
        this._tag = _tag;
      }

      public int Tag => _tag;

      public static DismissType Manual
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get => _unique_Manual;
      }
    }

    /// <summary>
    /// One toast. Progress is optional, and Actions is an array that may be empty. The service's
    /// NotificationHandler prints only Title and Message of it.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class Notification
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public Guid Id { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public NotificationType Type { get; }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public NotificationStatus Status { get; }

      [CompilationMapping(SourceConstructFlags.Field, 3)]
      public string Title { get; }

      [CompilationMapping(SourceConstructFlags.Field, 4)]
      public string Message { get; }

      [CompilationMapping(SourceConstructFlags.Field, 5)]
      public string[] Actions { get; }

      [CompilationMapping(SourceConstructFlags.Field, 6)]
      public FSharpOption<DismissType> Dismiss { get; }

      [CompilationMapping(SourceConstructFlags.Field, 7)]
      public FSharpOption<double> Progress { get; }

      [CompilationMapping(SourceConstructFlags.Field, 8)]
      public double Duration { get; }

      public Notification(Guid id, NotificationType @type, NotificationStatus status, string title, string message, string[] actions, FSharpOption<DismissType> dismiss, FSharpOption<double> progress, double duration)
      {
        this.Id = id;
        this.Type = @type;
        this.Status = status;
        this.Title = title;
        this.Message = message;
        this.Actions = actions;
        this.Dismiss = dismiss;
        this.Progress = progress;
        this.Duration = duration;
      }
    }

    /// <summary>
    /// Holds the one function a Notification is shown with.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class NotificationSender
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public FSharpFunc<Notification, Unit> showToast { get; }

      public NotificationSender(FSharpFunc<Notification, Unit> showToast)
      {
        this.showToast = showToast;
      }
    }

    /// <summary>
    /// A key-to-string settings store given as three functions, with helpers built on them.
    /// WriteSetting is curried: WriteSetting.Invoke(key).Invoke(value).
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class StringStorage
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public FSharpFunc<string, string> ReadSetting { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public FSharpFunc<string, FSharpFunc<string, Unit>> WriteSetting { get; }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public FSharpFunc<string, Unit> DeleteSetting { get; }

      public StringStorage(FSharpFunc<string, string> readSetting, FSharpFunc<string, FSharpFunc<string, Unit>> writeSetting, FSharpFunc<string, Unit> deleteSetting)
      {
        this.ReadSetting = readSetting;
        this.WriteSetting = writeSetting;
        this.DeleteSetting = deleteSetting;
      }

      /// <summary>
      /// The device's Ed25519 private key, made and stored under "PrivateKey" on first use.
      /// </summary>
      public byte[] CreateOrGetPrivateKey()
      {
        // FromURIBase64 gives an option; null here means None, so a setting that is missing or
        // does not decode falls through to making a new key.
        var stored = Shared.Security.FromURIBase64(ReadSetting.Invoke("PrivateKey"));
        // A stored value is used only if it decodes to exactly 32 bytes. One that decodes to 31 or
        // 33 bytes is replaced by a new key and lost.
        if (stored != null && stored.Value.Length == 32)
          return stored.Value;
        // A new 32-byte key filled from the cryptographic random generator.
        var privateKey = new byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(privateKey);
        // Written before returning, so the next call reads this same key instead of making
        // another.
        WriteSetting.Invoke("PrivateKey").Invoke(Shared.Security.ToURIBase64(privateKey));
        return privateKey;
      }

      /// <summary>
      /// The mapped paths, id to local path, kept as JSON under "MappedPaths".
      /// </summary>
      public FSharpMap<Guid, string> GetMappedPaths()
      {
        // A missing setting is passed as an empty string instead of null. The decoder uses
        // Config.extra, the same coders SetMappedPaths writes with, so longs are read back from
        // strings.
        var decoded = Decode.fromString(Decode.Auto.generateDecoder<FSharpMap<Guid, string>>(null, FSharpOption<ExtraCoders>.Some(Config.extra)), ReadSetting.Invoke("MappedPaths") ?? "");
        // Text that does not decode as the map gives an empty map instead of an error, so broken
        // stored data reads as having no mapped paths.
        return decoded.IsOk ? decoded.ResultValue : MapModule.Empty<Guid, string>();
      }

      /// <summary>
      /// Encoded with a 4-space indent and the same Config.extra coders GetMappedPaths decodes
      /// with, so a map written here reads back unchanged.
      /// </summary>
      public void SetMappedPaths(FSharpMap<Guid, string> mappedPaths) =>
        WriteSetting.Invoke("MappedPaths").Invoke(Encode.Auto.toString(4, mappedPaths, null, FSharpOption<ExtraCoders>.Some(Config.extra), null));

      /// <summary>
      /// The roots of this machine's fixed drives.
      /// </summary>
      public FSharpList<string> GetDrives() =>
        ListModule.OfSeq(DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName));
    }

    /// <summary>
    /// What the core is handed from its platform: settings storage, naming, notifications and drive
    /// lookup, with the device's type and info. The constructor stores all nine values as given.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class Dependencies
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public StringStorage Storage { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public FSharpFunc<Unit, string> GenerateName { get; }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public NotificationSender Notifications { get; }

      /// <summary>
      /// Maps a drive root to its file system. In the service, FileSystemLookup gives None for a
      /// root that is not an existing directory.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 3)]
      public FSharpFunc<string, FSharpOption<WelsaRen.Dependencies.IFileSystem>> FileSystemForDrive { get; }

      [CompilationMapping(SourceConstructFlags.Field, 4)]
      public FSharpFunc<Unit, string> cdu { get; }

      [CompilationMapping(SourceConstructFlags.Field, 5)]
      public FSharpFunc<string, Unit> cdv { get; }

      [CompilationMapping(SourceConstructFlags.Field, 6)]
      public FSharpFunc<string, bool> cdw { get; }

      [CompilationMapping(SourceConstructFlags.Field, 7)]
      public Shared.DeviceType DeviceType { get; }

      [CompilationMapping(SourceConstructFlags.Field, 8)]
      public string DeviceInfo { get; }

      public Dependencies(StringStorage storage, FSharpFunc<Unit, string> generateName, NotificationSender notifications, FSharpFunc<string, FSharpOption<WelsaRen.Dependencies.IFileSystem>> fileSystemForDrive, FSharpFunc<Unit, string> cdu, FSharpFunc<string, Unit> cdv, FSharpFunc<string, bool> cdw, Shared.DeviceType deviceType, string deviceInfo)
      {
        this.Storage = storage;
        this.GenerateName = generateName;
        this.Notifications = notifications;
        this.FileSystemForDrive = fileSystemForDrive;
        this.cdu = cdu;
        this.cdv = cdv;
        this.cdw = cdw;
        this.DeviceType = deviceType;
        this.DeviceInfo = deviceInfo;
      }
    }

    /// <summary>
    /// A running core that holds a model, takes messages through Dispatch, and reports through two
    /// events. Events carries two models and the message as one triple, and Error carries a model
    /// with the exception. It is disposable.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public interface ICoreClient<TModel, TMsg> : IDisposable
    {
      TModel Model { get; }

      IEvent<FSharpHandler<Tuple<TModel, TModel, TMsg>>, Tuple<TModel, TModel, TMsg>> Events { get; }

      IEvent<FSharpHandler<Tuple<TModel, Exception>>, Tuple<TModel, Exception>> Error { get; }

      void Dispatch(TMsg msg);
    }

    /// <summary>
    /// Called through reflection with the result type of a peer API function, so its typed async
    /// result can be awaited as an object.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class AsyncMethods
    {
      /// <summary>
      /// Casts computation to FSharpAsync&lt;T&gt;, so a wrong T throws InvalidCastException here,
      /// before anything runs. Otherwise it binds the result and returns it boxed. Nothing starts
      /// until the returned async is run.
      /// </summary>
      public static FSharpAsync<object> Unbox<T>(object computation) =>
        ExtraTopLevelOperators.DefaultAsyncBuilder.Bind((FSharpAsync<T>)computation, FuncConvert.FromFunc<T, FSharpAsync<object>>(result => ExtraTopLevelOperators.DefaultAsyncBuilder.Return((object)result)));
    }


    /// <summary>
    /// The messages between the core and the file-system proxies that talk to it over IPC.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class IPCTypes
    {
      /// <summary>
      /// The coders of the IPC messages: Config.extra, and a handler (StreamToolConfig.Handler),
      /// which is this process's end of a channel and cannot travel: it is written as null and
      /// read back as no handler. The stream id beside it names the channel to the other end.
      /// </summary>
      public static ExtraCoders extra { get; } = Extra.withCustom<CoreClient.IPCHandler>(
        FuncConvert.FromFunc<CoreClient.IPCHandler, Newtonsoft.Json.Linq.JToken>(handler => Encode.nil),
        FuncConvert.FromFunc<string, Newtonsoft.Json.Linq.JToken, FSharpResult<CoreClient.IPCHandler, Tuple<string, ErrorReason>>>((path, value) => FSharpResult<CoreClient.IPCHandler, Tuple<string, ErrorReason>>.NewOk(null)),
        Config.extra);

      /// <summary>
      /// A stream id with the handler for it. The IPC coders write Handler as null and read it back
      /// as null, so on the receiving side only StreamId is usable.
      /// </summary>
      [Serializable]
      [CompilationMapping(SourceConstructFlags.RecordType)]
      public sealed class StreamToolConfig
      {
        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public Guid StreamId { get; }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public CoreClient.IPCHandler Handler { get; }

        public StreamToolConfig(Guid streamId, CoreClient.IPCHandler handler)
        {
          this.StreamId = streamId;
          this.Handler = handler;
        }
      }

      /// <summary>
      /// The messages a proxy sends to the core. All five cases carry data, so there are no shared
      /// instances, and Tag is checked against the Tags constants below before casting.
      /// </summary>
      [Serializable]
      [CompilationMapping(SourceConstructFlags.SumType)]
      public class IPCClientMessage
      {
        internal readonly int _tag;

        internal IPCClientMessage(int _tag)
        {
          this._tag = _tag;
        }

        public int Tag => _tag;

        public static class Tags
        {
          public const int CreateProxy = 0;
          public const int NewAsyncList = 1;
          public const int AsyncListNext = 2;
          public const int CreateProxyReceived = 3;
          public const int ReceivedReady = 4;
        }

        /// <summary>
        /// Carries only a Guid, as does CreateProxyReceived (3).
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static IPCClientMessage NewCreateProxy(Guid item) => new CreateProxy(item);

        /// <summary>
        /// Carries two Guids and a string. AsyncListNext (2) carries the same two Guids without the
        /// string.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static IPCClientMessage NewNewAsyncList(Guid item1, Guid item2, string item3) => new NewAsyncList(item1, item2, item3);

        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        public static IPCClientMessage NewAsyncListNext(Guid item1, Guid item2) => new AsyncListNext(item1, item2);

        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        public static IPCClientMessage NewCreateProxyReceived(Guid item) => new CreateProxyReceived(item);

        /// <summary>
        /// Carries a Guid, a string, an optional (path, metadata) entry and a StreamToolConfig,
        /// whose Handler is null once decoded.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
        public static IPCClientMessage NewReceivedReady(Guid item1, string item2, FSharpOption<Tuple<string, Shared.EntryMetadata>> item3, StreamToolConfig item4) => new ReceivedReady(item1, item2, item3, item4);

        [Serializable]
        public class CreateProxy : IPCClientMessage
        {
          internal readonly Guid item;

          internal CreateProxy(Guid item) : base(0)
          {
            this.item = item;
          }

          [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
          public Guid Item => item;
        }

        [Serializable]
        public class NewAsyncList : IPCClientMessage
        {
          internal readonly Guid item1;
          internal readonly Guid item2;
          internal readonly string item3;

          internal NewAsyncList(Guid item1, Guid item2, string item3) : base(1)
          {
            this.item1 = item1;
            this.item2 = item2;
            this.item3 = item3;
          }

          [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
          public Guid Item1 => item1;

          [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
          public Guid Item2 => item2;

          [CompilationMapping(SourceConstructFlags.Field, 1, 2)]
          public string Item3 => item3;
        }

        [Serializable]
        public class AsyncListNext : IPCClientMessage
        {
          internal readonly Guid item1;
          internal readonly Guid item2;

          internal AsyncListNext(Guid item1, Guid item2) : base(2)
          {
            this.item1 = item1;
            this.item2 = item2;
          }

          [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
          public Guid Item1 => item1;

          [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
          public Guid Item2 => item2;
        }

        [Serializable]
        public class CreateProxyReceived : IPCClientMessage
        {
          internal readonly Guid item;

          internal CreateProxyReceived(Guid item) : base(3)
          {
            this.item = item;
          }

          [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
          public Guid Item => item;
        }

        [Serializable]
        public class ReceivedReady : IPCClientMessage
        {
          internal readonly Guid item1;
          internal readonly string item2;
          internal readonly FSharpOption<Tuple<string, Shared.EntryMetadata>> item3;
          internal readonly StreamToolConfig item4;

          internal ReceivedReady(Guid item1, string item2, FSharpOption<Tuple<string, Shared.EntryMetadata>> item3, StreamToolConfig item4) : base(4)
          {
            this.item1 = item1;
            this.item2 = item2;
            this.item3 = item3;
            this.item4 = item4;
          }

          [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
          public Guid Item1 => item1;

          [CompilationMapping(SourceConstructFlags.Field, 4, 1)]
          public string Item2 => item2;

          [CompilationMapping(SourceConstructFlags.Field, 4, 2)]
          public FSharpOption<Tuple<string, Shared.EntryMetadata>> Item3 => item3;

          [CompilationMapping(SourceConstructFlags.Field, 4, 3)]
          public StreamToolConfig Item4 => item4;
        }
      }

      /// <summary>
      /// A one-case union, FuncError, with a Guid and a string, so Tag is 0 for every value.
      /// </summary>
      [Serializable]
      [CompilationMapping(SourceConstructFlags.SumType)]
      public sealed class IPCServerMessage
      {
        internal readonly Guid item1;
        internal readonly string item2;

        internal IPCServerMessage(Guid item1, string item2)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        public int Tag => 0;

        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static IPCServerMessage NewFuncError(Guid item1, string item2) => new IPCServerMessage(item1, item2);

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public Guid Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
        public string Item2 => item2;
      }

      /// <summary>
      /// What the core raises on a proxy client's server (CoreState.currentClients): uploadChunk
      /// carries one encoded IPC message, its chunk number and the client's id.
      /// </summary>
      [Serializable]
      [CompilationMapping(SourceConstructFlags.SumType)]
      public sealed class CoreServerEvents
      {
        /// <summary>
        /// The encoded message, its chunk number and the client's id, in that order, as in the
        /// uploadChunk factory.
        /// </summary>
        internal readonly string item1;
        internal readonly int item2;
        internal readonly Guid item3;

        internal CoreServerEvents(string item1, int item2, Guid item3)
        {
          this.item1 = item1;
          this.item2 = item2;
          this.item3 = item3;
        }

        public int Tag => 0;

        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static CoreServerEvents uploadChunk(string item1, int item2, Guid item3) => new CoreServerEvents(item1, item2, item3);

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public string Item1 => item1;

        [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
        public int Item2 => item2;

        [CompilationMapping(SourceConstructFlags.Field, 0, 2)]
        public Guid Item3 => item3;
      }
    }

    /// <summary>
    /// A data channel to send on, paired with the event that raises each byte array received.
    /// LoadChunk sends its request on Channel and collects the answer from Received.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class NetworkStream
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public WebRTC.RTCDataChannelBase Channel { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public IEvent<FSharpHandler<byte[]>, byte[]> Received { get; }

      public NetworkStream(WebRTC.RTCDataChannelBase channel, IEvent<FSharpHandler<byte[]>, byte[]> received)
      {
        this.Channel = channel;
        this.Received = received;
      }
    }

    /// <summary>
    /// Asks the peer for the bytes from startPosition up to endPosition, with a read request ("?" and the
    /// request as JSON), and completes with the buffer once they have all been placed in it;
    /// buffer[offset] holds the byte at lockedPosition.
    /// </summary>
    internal static FSharpAsync<byte[]> LoadChunk(NetworkStream stream, int offset, byte[] buffer, long lockedPosition, long endPosition, long startPosition) =>
      FSharpAsync.FromContinuations(FuncConvert.FromFunc<Tuple<FSharpFunc<byte[], Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>(continuations =>
      {
        // The number of bytes asked for; with startPosition 32768 and endPosition 49152 it is
        // 16384.
        var count = (int)(endPosition - startPosition);
        // A ref cell, so every call of the handler adds to one running total instead of to a copy.
        var totalDownloaded = new FSharpRef<int>(0);
        // Declared before it is assigned so that removeHandler can refer to it. The lambda reads
        // the variable when it runs, which is after the assignment below.
        FSharpHandler<byte[]> handler = null;
        // Handed to onChunkReceived together with success and the running total, so it can detach
        // this handler from Received.
        var removeHandler = FuncConvert.FromAction(() => stream.Received.RemoveHandler(handler));
        // Completes the async with the same buffer array that was passed in, not a copy.
        var success = FuncConvert.FromAction(() => continuations.Item1.Invoke(buffer));
        handler = new FSharpHandler<byte[]>((sender, bytes) => onChunkReceived<Unit>(offset, buffer, lockedPosition, count, success, continuations.Item2, totalDownloaded, removeHandler, null, bytes));
        // Attached before the request is sent, so bytes that answer it cannot arrive while no
        // handler is listening.
        stream.Received.AddHandler(handler);
        // Encoded with Config.extra, so the long Start and Length travel as JSON strings.
        var request = Encode.Auto.toString(4, new ReadRequest(startPosition, count), null, FSharpOption<ExtraCoders>.Some(Config.extra), null);
        // The send is started without being awaited; the "?" before the JSON marks the message as
        // a read request.
        FSharpAsync.Start(stream.Channel.SendMsg("?" + request), null);
        // The result comes later through the success continuation; this null is the function's
        // Unit return.
        return null;
      }));

    /// <summary>
    /// Maps the model and the commands of a child into a parent's, handing each intent the child
    /// model produces to the intent handler along with its dispatch.
    /// </summary>
    public static Tuple<B, FSharpList<FSharpFunc<FSharpFunc<D, Unit>, Unit>>> modelCmdIntentMap<A, B, C, D, I>(
      FSharpFunc<A, B> modelMapper, FSharpFunc<C, D> cmdMapper, FSharpFunc<B, FSharpFunc<D, Unit>> intentHandler, A model,
      FSharpList<FSharpFunc<FSharpFunc<C, Unit>, Unit>> cmd, I intent)
    {
      // The child model is mapped once. Every intent handled below receives this same mapped
      // model, not one mapped later.
      var mapped = modelMapper.Invoke(model);
      return Tuple.Create(mapped, ListModule.Map(FuncConvert.FromFunc<FSharpFunc<FSharpFunc<C, Unit>, Unit>, FSharpFunc<FSharpFunc<D, Unit>, Unit>>(sub =>
        FuncConvert.FromFunc<FSharpFunc<D, Unit>, Unit>(dispatch => sub.Invoke(FuncConvert.FromFunc<C, Unit>(msg =>
        {
          // Each child message is mapped once, and the intent handler sees the parent message
          // before it is dispatched.
          var parentMsg = cmdMapper.Invoke(msg);
          intentHandler.Invoke(mapped).Invoke(parentMsg);
          return dispatch.Invoke(parentMsg);
        })))), cmd));
    }
  }
}
