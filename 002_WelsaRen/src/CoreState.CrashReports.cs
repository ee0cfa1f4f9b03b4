/*
 * Reports process-wide failures and debounces search requests. Two subscriptions made in the
 * static constructor route AppDomain unhandled exceptions and TaskScheduler unobserved task
 * exceptions into OnUnhandledException and OnUnobservedTaskException. Each handler turns the
 * failure into a Crash or Error EventType of message and stack trace and passes it to logEvent.
 * SendEvent posts an event to the API without waiting for it. The search part uses a mailbox loop
 * that records the latest search string in a shared ref cell and starts a delayed search for each
 * message. After 400 ms a search runs only if its string is still the latest one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;

namespace WelsaRen
{
  public static partial class CoreState
  {
    internal sealed partial class CoreClient : CoreTypes.ICoreClient<CoreTypes.CoreModel, CoreTypes.CoreMsg>
    {
      /// <summary>
      /// Explicit IDisposable implementation with an empty body, so disposing a CoreClient releases
      /// nothing.
      /// </summary>
      void System.IDisposable.Dispose()
      {
      }
    }


    internal sealed class SendEvent : FSharpFunc<EventType, Unit>
    {
      public override Unit Invoke(EventType @event)
      {
        FSharpAsync<Unit> a;
        // A null option is None in F#, so with no model the event goes out without a token;
        // otherwise GetToken is mapped over the model's optional Token.
        FSharpOption<string> token = (coreClientProxy.Model != null) ? OptionModule.Map(GetToken.Instance, coreClientProxy.Model.Token) : null;
        // Catch turns a failed API call into a result value and Ignore discards it, so a send that
        // fails never raises an exception back to the caller.
        a = FSharpAsync.Ignore(FSharpAsync.Catch(CoreTypes.API.Event.Invoke(new Tuple<FSharpOption<string>, EventType>(token, @event))));
        // Starts the send on the thread pool and returns at once; the caller never learns whether
        // delivery succeeded.
        FSharpAsync.Start(a, null);
        return null;
      }

      internal static readonly SendEvent Instance = new SendEvent();
    }

    internal sealed class AddUnhandledExceptionHandler : FSharpFunc<UnhandledExceptionEventHandler, Unit>
    {
      public override Unit Invoke(UnhandledExceptionEventHandler eventDelegate)
      {
        // Subscribes the delegate to currentDomain's UnhandledException event; paired with
        // RemoveUnhandledExceptionHandler so the F# event wrapper can add and remove handlers.
        currentDomain.UnhandledException += eventDelegate;
        return null;
      }

      internal static readonly AddUnhandledExceptionHandler Instance = new AddUnhandledExceptionHandler();
    }

    internal sealed class RemoveUnhandledExceptionHandler : FSharpFunc<UnhandledExceptionEventHandler, Unit>
    {
      public override Unit Invoke(UnhandledExceptionEventHandler eventDelegate)
      {
        currentDomain.UnhandledException -= eventDelegate;
        return null;
      }

      internal static readonly RemoveUnhandledExceptionHandler Instance = new RemoveUnhandledExceptionHandler();
    }

    /// <summary>
    /// Adapts a curried F# function taking sender, then args, to the two-argument shape an
    /// UnhandledExceptionEventHandler delegate needs.
    /// </summary>
    internal sealed class UnhandledExceptionCallback
    {
      public UnhandledExceptionCallback(FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>> callback)
      {
        this.callback = callback;
      }

      internal void Invoke(object delegateArg0, UnhandledExceptionEventArgs delegateArg1)
      {
        // InvokeFast applies both arguments in one call instead of building the intermediate
        // partially applied function.
        FSharpFunc<object, UnhandledExceptionEventArgs>.InvokeFast(callback, delegateArg0, delegateArg1);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>> callback;
    }

    internal sealed class CreateUnhandledExceptionHandler : FSharpFunc<FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>>, UnhandledExceptionEventHandler>
    {
      public override UnhandledExceptionEventHandler Invoke(FSharpFunc<object, FSharpFunc<UnhandledExceptionEventArgs, Unit>> callback)
      {
        // Each call wraps the callback in a new adapter object, so every handler created here is a
        // distinct delegate.
        return new UnhandledExceptionEventHandler(new UnhandledExceptionCallback(callback).Invoke);
      }

      internal static readonly CreateUnhandledExceptionHandler Instance = new CreateUnhandledExceptionHandler();
    }

    /// <summary>
    /// Builds a Crash event from a (message, stack trace) pair; chosen when the runtime reports the
    /// exception as terminating.
    /// </summary>
    internal sealed class NewCrashEvent : FSharpFunc<Tuple<string, string>, EventType>
    {
      public override EventType Invoke(Tuple<string, string> tupledArg)
      {
        string a = tupledArg.Item1;
        string b = tupledArg.Item2;
        return EventType.NewCrash(a, b);
      }

      internal static readonly NewCrashEvent Instance = new NewCrashEvent();
    }

    /// <summary>
    /// Same pair as NewCrashEvent, but produces an Error event for non-terminating exceptions.
    /// </summary>
    internal sealed class NewErrorEvent : FSharpFunc<Tuple<string, string>, EventType>
    {
      public override EventType Invoke(Tuple<string, string> tupledArg)
      {
        string a = tupledArg.Item1;
        string b = tupledArg.Item2;
        return EventType.NewError(a, b);
      }

      internal static readonly NewErrorEvent Instance = new NewErrorEvent();
    }

    internal sealed class OnUnhandledException : FSharpFunc<UnhandledExceptionEventArgs, Unit>
    {
      public override Unit Invoke(UnhandledExceptionEventArgs e)
      {
        // ExceptionObject is typed object and need not be an Exception, so the cast can yield
        // null.
        object exceptionObject = e.ExceptionObject;
        Exception ex = exceptionObject as Exception;
        string a;
        string b;
        if (ex != null)
        {
          a = ex.Message;
          b = ex.StackTrace;
        }
        else
        {
          // Non-Exception throw objects carry no message or trace, so a fixed text and an empty
          // stack trace are sent instead.
          a = "Something went wrong";
          b = "";
        }

        // IsTerminating picks the kind: an exception that ends the process is logged as Crash,
        // otherwise as Error. For example, a terminating InvalidOperationException with message
        // "bad state" becomes Crash("bad state", its stack trace).
        FSharpFunc<Tuple<string, string>, EventType> fSharpFunc = (e.IsTerminating ? NewCrashEvent.Instance : NewErrorEvent.Instance);
        logEvent.Invoke(fSharpFunc.Invoke(new Tuple<string, string>(a, b)));
        return null;
      }

      internal static readonly OnUnhandledException Instance = new OnUnhandledException();
    }

    internal sealed class AddUnobservedTaskExceptionHandler : FSharpFunc<EventHandler<UnobservedTaskExceptionEventArgs>, Unit>
    {
      public override Unit Invoke(EventHandler<UnobservedTaskExceptionEventArgs> eventDelegate)
      {
        // Subscribes to the static TaskScheduler event, which is raised for faulted tasks whose
        // exceptions nobody read.
        TaskScheduler.UnobservedTaskException += eventDelegate;
        return null;
      }

      internal static readonly AddUnobservedTaskExceptionHandler Instance = new AddUnobservedTaskExceptionHandler();
    }

    internal sealed class RemoveUnobservedTaskExceptionHandler : FSharpFunc<EventHandler<UnobservedTaskExceptionEventArgs>, Unit>
    {
      public override Unit Invoke(EventHandler<UnobservedTaskExceptionEventArgs> eventDelegate)
      {
        TaskScheduler.UnobservedTaskException -= eventDelegate;
        return null;
      }

      internal static readonly RemoveUnobservedTaskExceptionHandler Instance = new RemoveUnobservedTaskExceptionHandler();
    }

    internal sealed class UnobservedTaskExceptionCallback
    {
      public UnobservedTaskExceptionCallback(FSharpFunc<object, FSharpFunc<UnobservedTaskExceptionEventArgs, Unit>> callback)
      {
        this.callback = callback;
      }

      internal void Invoke(object delegateArg0, UnobservedTaskExceptionEventArgs delegateArg1)
      {
        FSharpFunc<object, UnobservedTaskExceptionEventArgs>.InvokeFast(callback, delegateArg0, delegateArg1);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<object, FSharpFunc<UnobservedTaskExceptionEventArgs, Unit>> callback;
    }

    internal sealed class CreateUnobservedTaskExceptionHandler : FSharpFunc<FSharpFunc<object, FSharpFunc<UnobservedTaskExceptionEventArgs, Unit>>, EventHandler<UnobservedTaskExceptionEventArgs>>
    {
      public override EventHandler<UnobservedTaskExceptionEventArgs> Invoke(FSharpFunc<object, FSharpFunc<UnobservedTaskExceptionEventArgs, Unit>> callback)
      {
        return new EventHandler<UnobservedTaskExceptionEventArgs>(new UnobservedTaskExceptionCallback(callback).Invoke);
      }

      internal static readonly CreateUnobservedTaskExceptionHandler Instance = new CreateUnobservedTaskExceptionHandler();
    }

    /// <summary>
    /// Used when the task exception was already marked observed; yields an Error event.
    /// </summary>
    internal sealed class NewTaskErrorEvent : FSharpFunc<Tuple<string, string>, EventType>
    {
      public override EventType Invoke(Tuple<string, string> tupledArg)
      {
        string a = tupledArg.Item1;
        string b = tupledArg.Item2;
        return EventType.NewError(a, b);
      }

      internal static readonly NewTaskErrorEvent Instance = new NewTaskErrorEvent();
    }

    /// <summary>
    /// Used when the task exception is still unobserved; yields a Crash event.
    /// </summary>
    internal sealed class NewTaskCrashEvent : FSharpFunc<Tuple<string, string>, EventType>
    {
      public override EventType Invoke(Tuple<string, string> tupledArg)
      {
        string a = tupledArg.Item1;
        string b = tupledArg.Item2;
        return EventType.NewCrash(a, b);
      }

      internal static readonly NewTaskCrashEvent Instance = new NewTaskCrashEvent();
    }

    internal sealed class ExceptionMessage : FSharpFunc<Exception, string>
    {
      /// <summary>
      /// Replaces a null Message with an empty string so string.Join never receives null entries.
      /// </summary>
      public override string Invoke(Exception i)
      {
        string message = i.Message;
        if (!string.Equals(message, null))
        {
          return message;
        }

        return "";
      }

      internal static readonly ExceptionMessage Instance = new ExceptionMessage();
    }

    internal sealed class ExceptionStackTrace : FSharpFunc<Exception, string>
    {
      /// <summary>
      /// Same null-to-empty rule as ExceptionMessage, applied to StackTrace, which is null for
      /// exceptions that were never thrown.
      /// </summary>
      public override string Invoke(Exception i)
      {
        string stackTrace = i.StackTrace;
        if (!string.Equals(stackTrace, null))
        {
          return stackTrace;
        }

        return "";
      }

      internal static readonly ExceptionStackTrace Instance = new ExceptionStackTrace();
    }

    internal sealed class OnUnobservedTaskException : FSharpFunc<UnobservedTaskExceptionEventArgs, Unit>
    {
      public override Unit Invoke(UnobservedTaskExceptionEventArgs e)
      {
        try
        {
          // Observed already true means some handler read the exception, so it is logged as Error;
          // otherwise as Crash.
          FSharpFunc<Tuple<string, string>, EventType> fSharpFunc = (e.Observed ? NewTaskErrorEvent.Instance : NewTaskCrashEvent.Instance);
          // Guards against a null InnerExceptions collection by substituting an empty sequence,
          // which makes both joins below produce an empty string.
          IEnumerable<Exception> b = (LanguagePrimitives.HashCompare.GenericEqualityIntrinsic(e.Exception.InnerExceptions, null) ? SeqModule.Empty<Exception>() : e.Exception.InnerExceptions);
          string message = e.Exception.Message;
          string message2;
          if (!string.Equals(message, null))
          {
            message2 = message;
          }
          else
          {
            message2 = "";
          }

          // Inner messages are joined with blank-line separators and appended directly after the
          // outer message with no separator between them. Example: outer "A" with inners "x" and
          // "y" gives "Ax\n\n\ny".
          string data = message2 + string.Join("\n\n\n", SeqModule.Map(ExceptionMessage.Instance, b));
          // The message variable is reused here to hold the outer stack trace.
          message = e.Exception.StackTrace;
          string stackTrace;
          if (!string.Equals(message, null))
          {
            stackTrace = message;
          }
          else
          {
            stackTrace = "";
          }

          // The stack-trace field is built the same way as the message: outer trace followed by
          // each inner trace joined by "\n\n\n".
          logEvent.Invoke(fSharpFunc.Invoke(new Tuple<string, string>(data, stackTrace + string.Join("\n\n\n", SeqModule.Map(ExceptionStackTrace.Instance, b)))));
        }
        catch (Exception contents)
        {
          // Non-Exception objects thrown from other languages arrive wrapped in
          // RuntimeWrappedException; unwrapping reports the original object when it is an
          // Exception.
          Exception ex = ((contents is RuntimeWrappedException runtimeWrappedException) ? (runtimeWrappedException.WrappedException as Exception) : contents);
          // If building or logging the report itself fails, that failure is logged as a Crash.
          logEvent.Invoke(EventType.NewCrash(ex.Message, ex.StackTrace));
        }

        return null;
      }

      internal static readonly OnUnobservedTaskException Instance = new OnUnobservedTaskException();
    }

    /// <summary>
    /// Crash reports: both handlers are installed once, when the core is first used (after every
    /// static value, logEvent and currentDomain among them, is set), for the whole process.
    /// </summary>
    static CoreState()
    {
      // CreateEvent packages the add, remove and delegate-factory functions as an F# event, and
      // EventModule.Add subscribes OnUnhandledException to it, passing only the event args and
      // dropping the sender.
      EventModule.Add(OnUnhandledException.Instance, Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.CreateEvent<UnhandledExceptionEventHandler, UnhandledExceptionEventArgs>(AddUnhandledExceptionHandler.Instance, RemoveUnhandledExceptionHandler.Instance, CreateUnhandledExceptionHandler.Instance));
      // Same subscription pattern for unobserved task exceptions; the subscriptions made here are
      // never removed.
      EventModule.Add(OnUnobservedTaskException.Instance, Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.CreateEvent<EventHandler<UnobservedTaskExceptionEventArgs>, UnobservedTaskExceptionEventArgs>(AddUnobservedTaskExceptionHandler.Instance, RemoveUnobservedTaskExceptionHandler.Instance, CreateUnobservedTaskExceptionHandler.Instance));
    }

    /// <summary>
    /// Runs after the debounce delay and decides whether this request is still the newest one.
    /// </summary>
    internal sealed class RunSearchIfCurrent : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      /// <summary>
      /// Ref cell shared with the mailbox loop and all pending delayed searches; it always holds
      /// the most recently received search string.
      /// </summary>
      public FSharpRef<string> currentSearchString;

      public string searchString;

      public FSharpFunc<Unit, Unit> search;

      internal RunSearchIfCurrent(FSharpRef<string> currentSearchString, string searchString, FSharpFunc<Unit, Unit> search)
      {
        this.currentSearchString = currentSearchString;
        this.searchString = searchString;
        this.search = search;
      }

      public override FSharpAsync<Unit> Invoke(Unit _arg2)
      {
        // If a newer message replaced currentSearchString during the delay, the strings differ and
        // this search is dropped. Example: "a" arrives at 0 ms and "ab" at 100 ms; at 400 ms the
        // cell holds "ab", so "a" is skipped and "ab" runs at 500 ms.
        if (string.Equals(searchString, currentSearchString.contents))
        {
          // Writes "Searching: " plus the string to standard output before running the search.
          PrintfModule.PrintFormatLineToTextWriter(Console.Out, new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Searching: %s")).Invoke(searchString);
          search.Invoke(null);
          // Both branches finish with an empty async, so the search action itself runs
          // synchronously inside this continuation.
          return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }

    /// <summary>
    /// Sequences the delay computation and then the binder, the same as a let! followed by the rest
    /// of an async block.
    /// </summary>
    internal sealed class BindSearchDelay : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
    {
      internal BindSearchDelay(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
      {
        return AsyncPrimitives.Bind(ctxt, computation, binder);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<Unit> computation;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Unit, FSharpAsync<Unit>> binder;
    }

    internal sealed class DelayedSearch : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      internal DelayedSearch(FSharpRef<string> currentSearchString, string searchString, FSharpFunc<Unit, Unit> search)
      {
        this.currentSearchString = currentSearchString;
        this.searchString = searchString;
        this.search = search;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        // The 400 ms sleep is the debounce window; requests that arrive closer together than this
        // suppress the earlier ones.
        FSharpAsync<Unit> fSharpAsync = FSharpAsync.Sleep(400);
        FSharpFunc<Unit, FSharpAsync<Unit>> fSharpFunc = new RunSearchIfCurrent(currentSearchString, searchString, search);
        return AsyncPrimitives.MakeAsync(new BindSearchDelay(fSharpAsync, fSharpFunc));
      }

      public FSharpRef<string> currentSearchString;

      public string searchString;

      public FSharpFunc<Unit, Unit> search;
    }

    /// <summary>
    /// Handles one mailbox message of (search string, search action), then continues the loop.
    /// </summary>
    internal sealed class HandleSearchMessage<a> : FSharpFunc<Tuple<string, FSharpFunc<Unit, Unit>>, FSharpAsync<a>>
    {
      internal HandleSearchMessage(FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>> inbox, FSharpRef<string> currentSearchString)
      {
        this.inbox = inbox;
        this.currentSearchString = currentSearchString;
      }

      public override FSharpAsync<a> Invoke(Tuple<string, FSharpFunc<Unit, Unit>> tmp0_arg)
      {
        string item = tmp0_arg.Item1;
        FSharpFunc<Unit, Unit> item2 = tmp0_arg.Item2;
        // The shared cell is updated before the delayed search starts, so every earlier pending
        // search that wakes later sees the newer string and skips itself.
        currentSearchString.contents = item;
        FSharpAsync<Unit> inp = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new DelayedSearch(currentSearchString, item, item2));
        // Started separately rather than awaited, so the loop can receive the next message while
        // the delay runs.
        FSharpAsync.Start(inp, null);
        // Continues with searchLoop on the same inbox and cell to receive the next message; the
        // loop has no exit path.
        return searchLoop<a>(inbox, currentSearchString, null);
      }

      public FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>> inbox;

      public FSharpRef<string> currentSearchString;
    }

    /// <summary>
    /// Binds the mailbox receive computation to HandleSearchMessage, so each received message is
    /// handled and the loop then resumes.
    /// </summary>
    internal sealed class BindReceive<a> : FSharpFunc<AsyncActivation<a>, AsyncReturn>
    {
      internal BindReceive(FSharpAsync<Tuple<string, FSharpFunc<Unit, Unit>>> computation, FSharpFunc<Tuple<string, FSharpFunc<Unit, Unit>>, FSharpAsync<a>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<a> ctxt)
      {
        return AsyncPrimitives.Bind(ctxt, computation, binder);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<Tuple<string, FSharpFunc<Unit, Unit>>> computation;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Tuple<string, FSharpFunc<Unit, Unit>>, FSharpAsync<a>> binder;
    }

    internal sealed partial class SearchLoop<a> : FSharpFunc<Unit, FSharpAsync<a>>
    {
      /// <summary>
      /// Holds the inbox and ref cell that every HandleSearchMessage and DelayedSearch created by
      /// this loop shares.
      /// </summary>
      internal SearchLoop(FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>> inbox, FSharpRef<string> currentSearchString)
      {
        this.inbox = inbox;
        this.currentSearchString = currentSearchString;
      }

      public FSharpMailboxProcessor<Tuple<string, FSharpFunc<Unit, Unit>>> inbox;

      public FSharpRef<string> currentSearchString;
    }
  }
}
