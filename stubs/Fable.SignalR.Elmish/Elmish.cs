// Stand-in for Fable.SignalR's .NET Elmish client (not served here): a hub of server messages S
// and client messages C over Microsoft.AspNetCore.SignalR.Client.
using System;
using Microsoft.AspNetCore.SignalR.Client;

namespace Fable.SignalR.Elmish
{
  public static class Elmish
  {
    public sealed class Hub<S, C> : IDisposable
    {
      internal readonly HubConnection connection;

      internal Hub(HubConnection connection)
      {
        this.connection = connection;
      }

      public System.Threading.Tasks.Task StartAsync() => connection.StartAsync();

      public void Dispose() => connection.DisposeAsync().AsTask().Wait();
    }
  }
}
