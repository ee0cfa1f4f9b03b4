// Stand-in for Fable.SignalR's .NET Elmish client (not served here): a hub of server messages S
// and client messages C over Microsoft.AspNetCore.SignalR.Client. Messages travel as Thoth JSON
// strings: S is sent with the hub method "Send", C arrives through "Receive".
using System;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
using Thoth.Json.Net;

namespace Fable.SignalR.Elmish
{
  public static class Elmish
  {
    // int64 as strings, and any object (such as an ICE candidate) as plain JSON.
    public static readonly ExtraCoders extra = Extra.withCustom<object>(
      FuncConvert.FromFunc<object, JToken>(o => o == null ? JValue.CreateNull() : JToken.FromObject(o)),
      FuncConvert.FromFunc<string, FSharpFunc<JToken, FSharpResult<object, Tuple<string, ErrorReason>>>>(path => FuncConvert.FromFunc<JToken, FSharpResult<object, Tuple<string, ErrorReason>>>(token => FSharpResult<object, Tuple<string, ErrorReason>>.NewOk(token))),
      Extra.withInt64(Extra.empty));

    /// <summary>
    /// This hub only starts, sends and is disposed; Fable.SignalR's hub can also invoke server
    /// methods and stream, which this stub does not offer.
    /// </summary>
    public sealed class Hub<S, C> : IDisposable
    {
      internal readonly HubConnection connection;

      internal Hub(HubConnection connection)
      {
        this.connection = connection;
      }

      public System.Threading.Tasks.Task StartAsync() => connection.StartAsync();

      public void Send(S msg) =>
        connection.SendAsync("Send", Encode.Auto.toString(0, msg, null, FSharpOption<ExtraCoders>.Some(extra), null)).Wait();

      public void Dispose() => connection.DisposeAsync().AsTask().Wait();
    }

    public sealed class HubConnectionBuilder<S, SF, ST, C, SS, Msg>
    {
      internal string url;
      internal FSharpFunc<HttpConnectionOptions, Unit> options;
      internal IRetryPolicy retryPolicy;
      internal FSharpFunc<FSharpOption<Exception>, FSharpAsync<Msg>> onClosed;
      internal FSharpFunc<FSharpOption<string>, FSharpAsync<Msg>> onReconnected;
      internal FSharpFunc<C, Msg> onMessage;
      internal FSharpFunc<FSharpOption<Exception>, FSharpAsync<Msg>> onReconnecting;

      public HubConnectionBuilder<S, SF, ST, C, SS, Msg> WithUrl(string url, FSharpFunc<HttpConnectionOptions, Unit> options)
      {
        this.url = url;
        this.options = options;
        return this;
      }

      public HubConnectionBuilder<S, SF, ST, C, SS, Msg> WithAutomaticReconnect(IRetryPolicy retryPolicy)
      {
        this.retryPolicy = retryPolicy;
        return this;
      }

      public HubConnectionBuilder<S, SF, ST, C, SS, Msg> OnClosed(FSharpFunc<FSharpOption<Exception>, FSharpAsync<Msg>> handler)
      {
        onClosed = handler;
        return this;
      }

      public HubConnectionBuilder<S, SF, ST, C, SS, Msg> OnReconnected(FSharpFunc<FSharpOption<string>, FSharpAsync<Msg>> handler)
      {
        onReconnected = handler;
        return this;
      }

      public HubConnectionBuilder<S, SF, ST, C, SS, Msg> OnMessage(FSharpFunc<C, Msg> handler)
      {
        onMessage = handler;
        return this;
      }

      public HubConnectionBuilder<S, SF, ST, C, SS, Msg> OnReconnecting(FSharpFunc<FSharpOption<Exception>, FSharpAsync<Msg>> handler)
      {
        onReconnecting = handler;
        return this;
      }

      internal Hub<S, C> Build(FSharpFunc<Msg, Unit> dispatch)
      {
        IHubConnectionBuilder builder = new HubConnectionBuilder().WithUrl(url, o => options?.Invoke(o));
        if (retryPolicy != null) builder = builder.WithAutomaticReconnect(retryPolicy);
        HubConnection connection = builder.Build();
        void Post<T>(FSharpFunc<T, FSharpAsync<Msg>> handler, T arg)
        {
          if (handler != null) dispatch.Invoke(FSharpAsync.RunSynchronously(handler.Invoke(arg), null, null));
        }
        connection.Closed += e => { Post(onClosed, e == null ? null : FSharpOption<Exception>.Some(e)); return System.Threading.Tasks.Task.CompletedTask; };
        connection.Reconnecting += e => { Post(onReconnecting, e == null ? null : FSharpOption<Exception>.Some(e)); return System.Threading.Tasks.Task.CompletedTask; };
        connection.Reconnected += id => { Post(onReconnected, id == null ? null : FSharpOption<string>.Some(id)); return System.Threading.Tasks.Task.CompletedTask; };
        connection.On<string>("Receive", json =>
        {
          FSharpResult<C, string> msg = Decode.fromString(Decode.Auto.generateDecoder<C>(null, FSharpOption<ExtraCoders>.Some(extra)), json);
          if (msg.IsOk && onMessage != null) dispatch.Invoke(onMessage.Invoke(msg.ResultValue));
        });
        return new Hub<S, C>(connection);
      }
    }
  }

  public static class Cmd
  {
    public static class SignalR
    {
      // Sends msg on the hub when there is one; without a hub nothing is sent.
      public static FSharpFunc<S, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> send<S, C, Msg>(FSharpOption<Elmish.Hub<S, C>> hub) =>
        FuncConvert.FromFunc<S, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>(msg => FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Cons(
          FuncConvert.FromAction<FSharpFunc<Msg, Unit>>(dispatch => { if (hub != null) hub.Value.Send(msg); }),
          FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty));

      // Builds the hub from config, hands it to the program as registerHub's message, and starts it;
      // a hub that fails to start is handed over all the same, so the program can try again.
      public static FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> connect<S, SF, ST, C, SS, Msg>(
        FSharpFunc<Elmish.Hub<S, C>, Msg> registerHub,
        FSharpFunc<Elmish.HubConnectionBuilder<S, SF, ST, C, SS, Msg>, Elmish.HubConnectionBuilder<S, SF, ST, C, SS, Msg>> config) =>
        FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Cons(
          FuncConvert.FromAction<FSharpFunc<Msg, Unit>>(dispatch =>
          {
            Elmish.Hub<S, C> hub = config.Invoke(new Elmish.HubConnectionBuilder<S, SF, ST, C, SS, Msg>()).Build(dispatch);
            dispatch.Invoke(registerHub.Invoke(hub));
            hub.StartAsync().ContinueWith(t => { if (t.IsFaulted) Console.WriteLine($"Hub: {t.Exception.InnerException.Message}"); });
          }),
          FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
    }
  }
}
