/*
 * Handles a bridge connection state change for an Elmish-style core model, and supplies two error
 * fallbacks for async commands. handleBridgeStateChanged stores the new state and builds the
 * follow-up commands. On a disconnect it also replays each known peer as an AddNewPeerMsg.
 * safeCmdOnError and runWithTimeoutOnError log and print an exception, then yield an async that
 * completes with a fallback message instead of failing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Microsoft.FSharp.Core.PrintfModule;
using static Shared.BridgeMessages;
using Shared;
using Elmish;
using static WelsaRen.CoreTypes;
using Microsoft.FSharp.Control;

namespace WelsaRen
{
  public static partial class CoreState
  {
    /// <summary>
    /// Returns the usual update pair: the updated model plus the commands to dispatch.
    /// </summary>
    internal static Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> handleBridgeStateChanged(
      CoreModel model, BridgeConnectionState connected, Unit unitVar)
    {
      FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>> sendIdCmd;
      // The new state suppresses SendId when it is BridgeDisconnected or InGroup. model.ConnectionState still
      // holds the previous state here, so the first change away from InitialState also sends no
      // id.
      if (connected.Equals(BridgeConnectionState.BridgeDisconnected, LanguagePrimitives.GenericEqualityComparer) || connected.Equals(BridgeConnectionState.InGroup, LanguagePrimitives.GenericEqualityComparer) || model.ConnectionState.Equals(BridgeConnectionState.InitialState, LanguagePrimitives.GenericEqualityComparer))
        sendIdCmd = FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty;
      else
        sendIdCmd = Cmd.OfFunc.result<CoreMsg>(CoreMsg.NewBridgeMsg(ClientBridgeMsg.SendId));
      // Copies every field of model unchanged except ConnectionState, which becomes connected.
      CoreModel item2 = new CoreModel(model.KeyPair, model.Peers, model.Callbacks, connected, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId);
      FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>> item3;
      // On disconnect, the rule above has already left sendIdCmd empty, so the batch effectively
      // carries only the peer replays.
      if (connected.Equals(BridgeConnectionState.BridgeDisconnected, LanguagePrimitives.GenericEqualityComparer))
      {
        // Each entry in model.Peers becomes one AddNewPeerMsg carrying only the Peer, and its key is
        // dropped. An empty map yields an empty batch.
        FSharpFunc<KeyValuePair<string, Peer>, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> fsharpFunc = FSharpFunc<KeyValuePair<string, Peer>, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>.FromConverter(pKvp =>
        {
          Peer peer = pKvp.Value;
          return Cmd.OfFunc.result<CoreMsg>(CoreMsg.NewAddNewPeerMsg(peer));
        });
        // Peers is enumerated as key/value pairs into an F# list so ListModule.Map can turn each
        // pair into its own command list.
        FSharpList<KeyValuePair<string, Peer>> keyValuePairList = SeqModule.ToList<KeyValuePair<string, Peer>>(model.Peers);
        FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> fsharpList4 = ListModule.Map<KeyValuePair<string, Peer>, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(fsharpFunc, keyValuePairList);
        FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> x1 = FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>.Cons(sendIdCmd, FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>.Empty);
        // The SendId list goes first, followed by one list per peer. With two peers the batch is
        // [sendIdCmd; cmdA; cmdB], and it dispatches two AddNewPeerMsg when sendIdCmd is empty.
        FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> fsharpList5 = Operators.op_Append<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(x1, fsharpList4);
         item3 = Cmd.batch<FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>, CoreMsg>(fsharpList5);
      }
      else
        item3 = sendIdCmd;
      // In every non-disconnect case the commands are just sendIdCmd, which is either one SendId
      // or nothing.
      return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(item2, item3);
    }

    /// <summary>
    /// Logging and printing run as soon as this method is called, before the returned async is
    /// started.
    /// </summary>
    internal static FSharpAsync<CoreMsg> safeCmdOnError(CoreMsg defaultCmd, Exception e)
    {
      // The logged error event carries both the message and the stack trace, while the console
      // line below shows only the message.
      logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
      var arg00 = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Error: %s");
      var fsharpFunc = PrintFormatToTextWriter<FSharpFunc<string, Unit>>(Console.Out, arg00);
      fsharpFunc.Invoke(e.Message);
      // FromContinuations hands over the success, error and cancel continuations, and only the
      // success one is called. Running the async therefore completes at once with defaultCmd and
      // never raises.
      return FSharpAsync.FromContinuations<CoreMsg>(FSharpFunc<Tuple<FSharpFunc<CoreMsg, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>.FromConverter(tuple =>
      {
        FSharpFunc<CoreMsg, Unit> cont = tuple.Item1;
        return cont.Invoke(defaultCmd);
      }));
    }

    /// <summary>
    /// This has the same behaviour as safeCmdOnError: log, print, and then complete with defaultCmd.
    /// </summary>
    internal static FSharpAsync<CoreMsg> runWithTimeoutOnError(CoreMsg defaultCmd, Exception e)
    {
      // The steps match safeCmdOnError exactly: log the error event, then print "Error: " plus the
      // message to Console.Out.
      logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
      var arg00 = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Error: %s");
      var fsharpFunc = PrintFormatToTextWriter<FSharpFunc<string, Unit>>(Console.Out, arg00);
      fsharpFunc.Invoke(e.Message);
      // As above, only the success continuation is invoked, so whoever awaits this async always
      // receives defaultCmd.
      return FSharpAsync.FromContinuations<CoreMsg>(FSharpFunc<Tuple<FSharpFunc<CoreMsg, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>.FromConverter(tuple =>
      {
        FSharpFunc<CoreMsg, Unit> cont = tuple.Item1;
        return cont.Invoke(defaultCmd);
      }));
    }
  }
}
