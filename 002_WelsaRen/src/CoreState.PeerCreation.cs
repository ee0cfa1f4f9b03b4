/*
 * Builds F# async workflows for setting up WebRTC peers and for reading their signed messages.
 * createPeer makes a new connection and a Peer record in the Connecting state, and only the side
 * whose public key sorts lower opens the data channel. peerMessageLoop takes raw strings from a
 * peer's mailbox, decodes them as signed messages and checks the signature against the peer's id.
 * It dispatches each verified message as a CoreMsg and then calls itself to wait for the next one.
 */
using System;
using System.IO;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static WelsaRen.WebRTC;

namespace WelsaRen {
  public static partial class CoreState {
    /// <summary>
    /// Writes the formatted line to Console.Out; the result is a curried function that takes the
    /// single string argument.
    /// </summary>
    private static FSharpFunc<string, Unit> printfn(string format) =>
      PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Unit>>(Console.Out, new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>(format));

    /// <summary>
    /// Wraps an existing peer in a delayed async so it has the same shape as the result of
    /// createPeer.
    /// </summary>
    public static FSharpAsync<CoreTypes.Peer> reuseConnectedPeer(CoreTypes.Peer peer) => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>>.FromConverter(_ => ExtraTopLevelOperators.DefaultAsyncBuilder.Return(peer)));

    /// <summary>
    /// Both sides compare the same two keys with an ordinal comparison, so exactly one of them
    /// takes the master role and opens the channel.
    /// </summary>
    public static FSharpAsync<CoreTypes.Peer> createPeer(CoreTypes.CoreModel model, FSharpSet<Guid> permissions, Shared.Client.PeerId peerId) {
      var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
      return builder.Delay(FSharpFunc<Unit, FSharpAsync<CoreTypes.Peer>>.FromConverter(_ => {
        var connection = CoreTypes.createPeerConnection.Invoke(null);
        // The initial record has no config, no data channel and an empty proxy, and LastSeen is
        // the local time.
        var peerState = new CoreTypes.Peer(peerId, CoreTypes.ConnectionStatus.Connecting, null, connection, null, PeerAPIImplementation.emptyProxy, permissions, DateTime.Now);
        printfn("Nonce: %s").Invoke(peerId.Nonce.ToString());
        // Lower hashes are master
        if (string.CompareOrdinal(model.KeyPair.PublicStr, peerId.Id) < 0) {
          // This peer is the master and is responsible for starting the connection
          var dataChannelTask = connection.CreateDataChannel("main", true);

          // The master's result copies the initial record but carries the new channel as Some;
          // Config is still the null from peerState.
          return builder.Bind(
            dataChannelTask,
            FSharpFunc<RTCDataChannelBase, FSharpAsync<CoreTypes.Peer>>.FromConverter(
              dataChannel => builder.Return(new CoreTypes.Peer(
                peerId,
                CoreTypes.ConnectionStatus.Connecting,
                peerState.Config,
                connection,
                FSharpOption<RTCDataChannelBase>.Some(dataChannel),
                PeerAPIImplementation.emptyProxy,
                permissions,
                peerState.LastSeen
              ))
            )
          );
        }
        else
          return builder.Return(peerState);
      }));
    }

    public static FSharpAsync<T> peerMessageLoop<T>(CoreTypes.Peer peer, FSharpFunc<CoreTypes.CoreMsg, Unit> dispatch, FSharpMailboxProcessor<string> inbox) {
      var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
      return builder.Delay(FSharpFunc<Unit, FSharpAsync<T>>.FromConverter(_ => {
        // A null option is None, so Receive waits with no timeout.
        var messageTask = inbox.Receive(null);
        return builder.Bind(
          messageTask,
          FSharpFunc<string, FSharpAsync<T>>.FromConverter(
            message => {
              printfn("Raw Message %A").Invoke(message);
              var messageResult = Thoth.Json.Net.Decode.fromString(Thoth.Json.Net.Decode.Auto.generateDecoder<Shared.Security.SignedMessage<PeerMsg>>(null, FSharpOption<Thoth.Json.Net.ExtraCoders>.Some(Config.extra)), message);
              FSharpAsync<Unit> handled;

              if (messageResult.IsError)
              {
                // A message that fails to decode is logged and dropped, and the loop still goes on
                // to the next message.
                printfn("Failed to decode: %s").Invoke(messageResult.ErrorValue);
                handled = builder.Zero();
              }
              else
              {
                var signedMessage = messageResult.ResultValue;
                // The signature is checked over the MD5 hash of this re-encoded Message with an
                // indent of 4, not over the raw text that was received.
                var messageJson = Thoth.Json.Net.Encode.Auto.toString(4, signedMessage.Message, null, FSharpOption<Thoth.Json.Net.ExtraCoders>.Some(Config.extra), null);
                var hash = DependenciesImplementation.md5.Hash(messageJson);

                // Validate PeerSignature
                var verification = DependenciesImplementation.ed25519.Verify(OptionModule.DefaultValue<byte[]>(null, Shared.Security.FromURIBase64(signedMessage.PeerSignature)), hash, OptionModule.DefaultValue<byte[]>(null, Shared.Security.FromURIBase64(peer.PeerId.Id)));
                // A signature or peer id that is not valid URI base64 becomes null through
                // DefaultValue before it is passed to Verify.
                handled = builder.Bind(
                  verification,
                  FSharpFunc<bool, FSharpAsync<Unit>>.FromConverter(peerVerified => {
                    // A message that fails verification is dropped silently and is not dispatched.
                    if (peerVerified)
                    {
                      dispatch.Invoke(CoreTypes.CoreMsg.NewPeerMsg(peer.PeerId, signedMessage.Message));
                    }
                    return builder.Zero();
                  })
                );
              }
              // Combine runs the handler first and then the delayed call to the loop again, so the
              // workflow never returns a T; it ends only by cancellation or an exception.
              return builder.Combine(handled, builder.Delay(FSharpFunc<Unit, FSharpAsync<T>>.FromConverter(__ => peerMessageLoop<T>(peer, dispatch, inbox))));
            }
          )
        );
      }));
    }
  }
}
