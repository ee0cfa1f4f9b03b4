// The stand-in server's state (see Program.cs), in memory only: what the clients have sent.
using Microsoft.FSharp.Core;
using Thoth.Json.Net;

namespace StandIn
{
  /// <summary>
  /// One Event call: the sender's login token (None before login) and the event.
  /// </summary>
  public sealed record ReceivedEvent(FSharpOption<string> Token, Shared.EventType Event, DateTime ReceivedUtc)
  {
    /// <summary>
    /// One line: the sender and the event as the client's JSON, e.g. ["Error","message","details"].
    /// </summary>
    public override string ToString() =>
      $"from {(Token == null ? "(no token)" : Token.Value)}: {Encode.Auto.toString(0, Event, null, FSharpOption<ExtraCoders>.Some(DefaultApi.Extra), null)}";
  }

  public sealed class ServerState
  {
    readonly object gate = new object();

    readonly List<ReceivedEvent> events = new List<ReceivedEvent>();

    /// <summary>
    /// Raised after each event is kept, on the thread of the call that sent it.
    /// </summary>
    public event Action<ReceivedEvent> EventReceived;

    /// <summary>
    /// The events received so far, oldest first.
    /// </summary>
    public IReadOnlyList<ReceivedEvent> Events
    {
      get
      {
        lock (gate)
          return events.ToArray();
      }
    }

    public ReceivedEvent AddEvent(FSharpOption<string> token, Shared.EventType @event)
    {
      var received = new ReceivedEvent(token, @event, DateTime.UtcNow);
      lock (gate)
        events.Add(received);
      EventReceived?.Invoke(received);
      return received;
    }
  }
}
