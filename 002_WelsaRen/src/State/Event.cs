/*
 * Turns an F# event into an F# async that completes with the first raised value a filter callback
 * accepts, or fails with a "Timeout" exception when a timer runs out first. waitWithTimeout
 * attaches a listener, optionally starts a timer, and then runs an after-add action. The listener
 * and the timer race through a shared completion flag and two cancellation sources, so the
 * continuation is completed at most once. waitForMsgTimeout uses this to dispatch a message after
 * listening has begun, then waits for an event tuple carrying that message back, matched by
 * reference or, when checkJSON is set, by Thoth JSON text.
 */
using System;
using Thoth.Json.Net;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using System.Threading;
namespace WelsaRen.State
{
    /// <summary>
    /// Holds the flag that the public checkJSON property reads and writes, so the setting is shared
    /// by every caller.
    /// </summary>
    internal static class Event
    {
        internal static bool checkJSON = false;
        internal static int delay = 0;
    }
}

namespace WelsaRen
{
    public static class Event
    {
        /// <summary>
        /// When set, a received message also matches the dispatched one if both have the same Thoth JSON encoding
        /// </summary>
        public static bool checkJSON
        {
            get => global::WelsaRen.State.Event.checkJSON;
            set
            {
                global::WelsaRen.State.Event.checkJSON = value;
            }
        }
        /// <summary>
        /// The filter returns None to keep listening and Some to finish with its value; afterAdd's
        /// result becomes the result of the continuation-starting function.
        /// </summary>
        public static FSharpAsync<B> waitWithTimeout<A, B>(
            FSharpFunc<A, FSharpOption<B>> callback,
            int timeout,
            IEvent<FSharpHandler<A>, A> @event,
            FSharpFunc<Unit, Unit> afterAdd)
        {
            // Only the success and error continuations are read from the tuple; the cancellation
            // continuation is not used.
            return FSharpAsync.FromContinuations<B>(FuncConvert.FromFunc<Tuple<FSharpFunc<B, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>(_arg1 =>
            {
                var success = _arg1.Item1;
                var error = _arg1.Item2;
                // Cancelled by the listener once it accepts a value, which stops the pending
                // sleep.
                var cancelTimeoutSource = new CancellationTokenSource();
                // Cancelled by the timer when it fires, so a listener that accepts a value
                // afterwards skips success.
                var cancelRequestSource = new CancellationTokenSource();
                // Set by whichever of the listener and the timer comes first, so only that one
                // completes the continuation.
                var completed = 0;
                // Declared before the listener and the timer so either can detach the listener
                // through the same delegate that was added.
                FSharpHandler<A> handler = null;
                // Zero or a negative timeout starts no timer, so the wait lasts until the filter
                // accepts a value; wait passes Timeout.Infinite for this.
                if (timeout > 0)
                {
                    var timeoutComputation = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_unit =>
                       ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(
                           FSharpAsync.Sleep(timeout),
                           FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_x1 =>
                           {
                               // The timer gives way if the listener already cancelled it or
                               // already claimed the completion flag.
                               if (cancelTimeoutSource.IsCancellationRequested || Interlocked.Exchange(ref completed, 1) == 1)
                               {
                                   return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                               }
                               else
                               {
                                   cancelRequestSource.Cancel();
                                   // The listener is detached, and one that fires after the
                                   // timeout skips success, so the continuation is completed only
                                   // once, with the timeout error.
                                   @event.RemoveHandler(handler);
                                   error.Invoke(new Exception("Timeout"));
                                   return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                               }
                           })
                       )
                    ));
                    // Starting with the timeout token lets the listener's Cancel call end the
                    // sleep early.
                    FSharpAsync.Start(timeoutComputation, FSharpOption<CancellationToken>.Some(cancelTimeoutSource.Token));
                }
                void listener(object sender, A args)
                {
                    // The filter runs on every raise of the event until it returns Some; earlier
                    // None results leave the handler attached.
                    var matchValue = callback.Invoke(args);
                    if (matchValue != null)
                    {
                        var value = matchValue.Value;
                        @event.RemoveHandler(handler);
                        cancelTimeoutSource.Cancel();
                        // If the timer already won the race, the accepted value is dropped.
                        if (cancelRequestSource.IsCancellationRequested || Interlocked.Exchange(ref completed, 1) == 1)
                        {
                        }
                        else
                        {
                            success.Invoke(value);
                        }
                    }
                }
                handler = new FSharpHandler<A>(listener);
                @event.AddHandler(handler);
                // Running afterAdd only after the handler is attached means a value raised during
                // afterAdd, even synchronously, is still seen.
                return afterAdd.Invoke(null);
            }));
        }

        /// <summary>
        /// Waits with no timer, since Timeout.Infinite is negative, and with an after-add action
        /// that does nothing.
        /// </summary>
        public static FSharpAsync<B> wait<A, B>(
            FSharpFunc<A, FSharpOption<B>> callback,
            IEvent<FSharpHandler<A>, A> @event
        ) => waitWithTimeout<A, B>(callback, Timeout.Infinite, @event, FuncConvert.FromFunc<Unit, Unit>(x => x));

        public static FSharpAsync<B> waitTimeout<A, B>(
            FSharpFunc<A, FSharpOption<B>> callback,
            int timeout,
            IEvent<FSharpHandler<A>, A> @event
        ) => waitWithTimeout<A, B>(callback, timeout, @event, FuncConvert.FromFunc<Unit, Unit>(x => x));

        /// <summary>
        /// The message is dispatched in afterAdd, after the listener is attached, and the wait ends
        /// when a tuple whose third item matches it arrives; sender and client id are ignored.
        /// </summary>
        public static FSharpAsync<Unit> waitForMsgTimeout<A, FromAddress, ClientId, ClientMsg>(
            int timeout,
            FSharpFunc<A, Unit> dispatch,
            A msgToDispatch,
            IEvent<FSharpHandler<Tuple<FromAddress, ClientId, ClientMsg>>, Tuple<FromAddress, ClientId, ClientMsg>> @event
            ) => waitWithTimeout<Tuple<FromAddress, ClientId, ClientMsg>, Unit>(

                // Callback
                callback: FuncConvert.FromFunc<Tuple<FromAddress, ClientId, ClientMsg>, FSharpOption<Unit>>(arg => matchMsg<A, FromAddress, ClientId, ClientMsg>(msgToDispatch, arg)),

                // Timeout
                timeout: timeout,

                // Event
                @event: @event,

                // After listen
                afterAdd: FuncConvert.FromFunc<Unit, Unit>(_ => dispatch.Invoke(msgToDispatch))
            );

        private static FSharpOption<Unit> matchMsg<A, FromAddress, ClientId, ClientMsg>(
            A msgToDispatch,
            Tuple<FromAddress, ClientId, ClientMsg> arg)
        {
            var (sender, clientId, receivedMsg) = arg;
            // ReferenceEquals boxes both arguments, so an equal but separate object, or any value
            // type, matches only through the JSON comparison.
            if (ReferenceEquals(receivedMsg, msgToDispatch) ||
                (checkJSON && jsonEquals<ClientMsg, A>(receivedMsg, msgToDispatch)))
            {
                // Some with a null unit value is F# Some (), which ends the wait with a unit
                // result.
                return FSharpOption<Unit>.Some(null);
            }
            // A null option is F# None, so the listener keeps waiting.
            return null;
        }

        private static bool jsonEquals<X, Y>(X receivedMsg, Y msgToDispatch)
        {
            try
            {
                // Each side is encoded with its own static type and four-space indentation, and an
                // extra coder writes long values as invariant-culture strings, for example 1234567
                // as "1234567", before the two texts are compared.
                return string.Equals(
                    Thoth.Json.Net.Encode.Auto.toString<X>(4, receivedMsg, null, FSharpOption<ExtraCoders>.Some(new ExtraCoders(Guid.NewGuid().ToString(), Thoth.Json.Net.Extra.empty.Coders.Add(typeof(long).FullName, new Tuple<Thoth.Json.Net.BoxedEncoder, Thoth.Json.Net.BoxedDecoder>(Encode.boxEncoder<long>(FuncConvert.FromFunc<long, JToken>(value => new JValue(value.ToString(CultureInfo.InvariantCulture)))), Decode.boxDecoder<long>(Decode.int64))))), null),
                    Thoth.Json.Net.Encode.Auto.toString<Y>(4, msgToDispatch, null, FSharpOption<ExtraCoders>.Some(new ExtraCoders(Guid.NewGuid().ToString(), Thoth.Json.Net.Extra.empty.Coders.Add(typeof(long).FullName, new Tuple<Thoth.Json.Net.BoxedEncoder, Thoth.Json.Net.BoxedDecoder>(Encode.boxEncoder<long>(FuncConvert.FromFunc<long, JToken>(value => new JValue(value.ToString(CultureInfo.InvariantCulture)))), Decode.boxDecoder<long>(Decode.int64))))), null));
            }
            catch (Exception)
            {
                // Any encoding failure counts as a non-match rather than ending the wait with an
                // error.
                return false;
            }
        }
    }
}
