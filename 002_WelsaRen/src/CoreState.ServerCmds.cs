/*
 * Builds the client's outgoing commands for the server as deferred F# async computations that each
 * end in a CoreMsg. GenServerConnectionMsg fetches the server ticks, builds a ConnectionMsg from
 * the model's key pair and token, and passes it to SignConnectionMsgAsync, which signs an MD5 hash
 * of its JSON with Ed25519. SendId and CheckServerVersion produce bridge and version-check
 * messages, and runOrReturnDefault turns any failure of a command into a fallback message.
 */
using System;
using System.Security.Cryptography;
using Elmish;
using Fable.SignalR.Elmish;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Shared;
using static Shared.BridgeMessages;
using static Shared.Client;
using static Shared.Security;
using Thoth.Json.Net;
using static WelsaRen.CoreTypes;

namespace WelsaRen
{
    public static partial class CoreState
    {
        private static FSharpAsyncBuilder Async => ExtraTopLevelOperators.DefaultAsyncBuilder;

        /// <summary>
        /// Wraps a C# delegate as an FSharpFunc so lambdas can be passed to the F# async builder's
        /// Bind, Delay and TryWith.
        /// </summary>
        private static FSharpFunc<T, TResult> Fun<T, TResult>(Converter<T, TResult> f) => FSharpFunc<T, TResult>.FromConverter(f);

        #region Server,Rtc Cmd'c

        /// <summary>
        /// Signing of ConnectionMsg is deferred until the async computation runs
        /// </summary>
        private static FSharpAsync<SignedMessage<ConnectionMsg>> SignConnectionMsgAsync(ConnectionMsg connectionMsg, byte[] privateKey)
        {
            return Async.Delay(Fun<Unit, FSharpAsync<SignedMessage<ConnectionMsg>>>(_ =>
                {
                    // The signature covers this exact text, encoded with an indent of 4 and
                    // Config.extra coders, so any change to these arguments changes the hash and
                    // the signature.
                    var jsonStr = Thoth.Json.Net.Encode.Auto.toString<ConnectionMsg>(
                        4,
                        connectionMsg,
                        null,
                        FSharpOption<ExtraCoders>.Some(Config.extra),
                        null);
                    var hash = DependenciesImplementation.md5.Hash(jsonStr);
                    // Ed25519 signs the MD5 digest rather than the JSON itself, using the model's
                    // private key.
                    var signature = DependenciesImplementation.ed25519.Sign(hash, privateKey);
                    return signedConnectionMsg(connectionMsg, signature);
                }
            ));
        }

        public static FSharpAsync<CoreMsg> GenServerConnectionMsg(CoreModel model)
        {
            // Nothing runs until the returned async is started; ticks are fetched from the API
            // first and then used as the message timestamp.
            return Async.Delay(Fun<Unit, FSharpAsync<CoreMsg>>(_ =>
                Async.Bind(API.Ticks.Invoke(null), Fun<long, FSharpAsync<CoreMsg>>(ticks =>
                {
                    // When the token (Token) is None, both the device id and the token text are None; the
                    // Guid nonce is always fresh.
                    var connectionMsg = new ConnectionMsg(
                            new PeerId(
                                model.KeyPair.PublicStr,
                                Guid.NewGuid(),
                                OptionModule.Map(deviceIdOf, model.Token)
                            ),
                            ticks.ToString(),
                            OptionModule.Map(tokenOf, model.Token)
                        );
                    // The nonce is a new Guid on each run, so repeated calls produce different
                    // signed messages.
                    Console.Out.WriteLine("Nonce: " + connectionMsg.PeerId.Nonce.ToString());
                    var signProcess = SignConnectionMsgAsync(connectionMsg, model.KeyPair.Private);
                    return Async.Bind(signProcess, Fun<SignedMessage<ConnectionMsg>, FSharpAsync<CoreMsg>>(signedConnectionMsg =>
                        Async.Return(CoreMsg.NewBridgeMsg(
                            ClientBridgeMsg.NewSendSignedMessage(signedConnectionMsg)))));
                }))));
        }


        public static FSharpAsync<CoreMsg> SendId()
        {
            return Async.Delay(Fun<Unit, FSharpAsync<CoreMsg>>(_ =>
            {
                // The SendId bridge message is returned only after a fixed one-second wait.
                return Async.Bind(FSharpAsync.Sleep(1000), Fun<Unit, FSharpAsync<CoreMsg>>(__ =>
                    Async.Return(CoreMsg.NewBridgeMsg(
                        ClientBridgeMsg.SendId))));
            }));
        }

        public static FSharpAsync<CoreMsg> CheckServerVersion()
        {
            return Async.Delay(Fun<Unit, FSharpAsync<CoreMsg>>(_ =>
                Async.Bind(API.ApiVersion.Invoke(null), Fun<string, FSharpAsync<CoreMsg>>(serverApiVersion =>
                {
                    // The client's own version string is compared with the one the server reports,
                    // and the boolean result is wrapped in ApiVersionIsCompatible.
                    var versionCompatible = ApiVersionModule.isVersionCompatible("0.8.4124", serverApiVersion);
                    return Async.Return(CoreMsg.NewApiVersionIsCompatible(versionCompatible));
                }))));
        }

        #endregion Server,Rtc Cmd'c

        #region HelperMethods

        public static FSharpAsync<CoreMsg> runOrReturnDefault(CoreMsg defaultCmd, FSharpAsync<CoreMsg> aCmd)
        {
            // The inner Delay makes exceptions raised while aCmd runs reach the handler, which
            // replaces them with defaultCmd; for example, a failed version check can yield a
            // chosen fallback message instead of an exception.
            return Async.Delay(Fun<Unit, FSharpAsync<CoreMsg>>(_ =>
                Async.TryWith(
                    Async.Delay(Fun<Unit, FSharpAsync<CoreMsg>>(__ => aCmd)),
                    Fun<Exception, FSharpAsync<CoreMsg>>(e => returnDefaultIgnoringError(defaultCmd, e)))));
        }

        /// <summary>
        /// Discards the exception and returns defaultCmd as a completed async.
        /// </summary>
        public static FSharpAsync<CoreMsg> returnDefaultIgnoringError(CoreMsg defaultCmd, Exception e)
        {
            return Async.Return(defaultCmd);
        }
        #endregion HelperMethods

    }
}
