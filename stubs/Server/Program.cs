// Stand-in for the product's server, which is not rebuilt here: a plain ASP.NET Core program bound
// to 127.0.0.1 that serves only what the client calls, keeping its state in memory and computing
// every answer from what it was sent. Now: the reachability probe (GET /) and the
// /api/IDefaultApi/{method} calls of DefaultApi.cs.
//
//   dotnet run --project stubs/Server -- [--urls http://127.0.0.1:5080] [--api-version 0.8.4124]
//
// Tests start it in process: StandInServer.Start("http://127.0.0.1:0") gives the handle (Url, App,
// State, Api, Settings); disposing the handle stops it.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandIn
{
  /// <summary>
  /// What the server is started with: the command line, or set by a test.
  /// </summary>
  public sealed class ServerSettings
  {
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// The client's own API version (002_WelsaRen/src/CoreState.3.cs); a server whose major.minor
    /// differs is incompatible (Shared.ApiVersionModule.isVersionCompatible).
    /// </summary>
    public const string ClientApiVersion = "0.8.4124";

    public const string Usage = "usage: Server [--urls http://127.0.0.1:PORT] [--api-version MAJOR.MINOR.BUILD]";

    /// <summary>
    /// http://127.0.0.1:PORT (or localhost); port 0 takes a free port, read back from StandInServer.Url.
    /// </summary>
    public string Url { get; set; } = DefaultUrl;

    /// <summary>
    /// The answer to ApiVersion.
    /// </summary>
    public string ApiVersion { get; set; } = ClientApiVersion;

    /// <summary>
    /// Where the server prints its lines (each call, each event).
    /// </summary>
    public TextWriter Log { get; set; } = Console.Out;

    /// <summary>
    /// Reads "--name value" or "--name=value" options; throws ArgumentException on anything else.
    /// </summary>
    public static ServerSettings Parse(string[] args)
    {
      var settings = new ServerSettings();
      for (var i = 0; i < args.Length; i++)
      {
        var arg = args[i];
        var eq = arg.IndexOf('=');
        var name = eq > 0 ? arg.Substring(0, eq) : arg;
        string Value()
        {
          if (eq > 0)
            return arg.Substring(eq + 1);
          if (i + 1 >= args.Length)
            throw new ArgumentException($"{name} needs a value");
          return args[++i];
        }
        switch (name)
        {
          case "--urls":
            settings.Url = Value();
            break;
          case "--api-version":
            settings.ApiVersion = Value();
            break;
          default:
            throw new ArgumentException($"unknown argument: {arg}");
        }
      }
      return settings;
    }

    /// <summary>
    /// The port of Url, which must name the loopback address: the server never listens beyond this machine.
    /// </summary>
    internal int LoopbackPort()
    {
      if (Url.Contains(';') || !Uri.TryCreate(Url, UriKind.Absolute, out var uri) || uri.Scheme != "http")
        throw new ArgumentException($"--urls takes one http://127.0.0.1:PORT address, not {Url}");
      if (uri.Host != "127.0.0.1" && uri.Host != "localhost")
        throw new ArgumentException($"the stand-in server listens on 127.0.0.1 only, not {uri.Host}");
      return uri.Port;
    }
  }

  /// <summary>
  /// A running stand-in server: the web application, its in-memory state and its API table.
  /// </summary>
  public sealed class StandInServer : IDisposable, IAsyncDisposable
  {
    public WebApplication App { get; }

    public ServerState State { get; }

    public DefaultApi Api { get; }

    public ServerSettings Settings { get; }

    /// <summary>
    /// The address it listens on, e.g. http://127.0.0.1:5080 (the real port when 0 was asked).
    /// </summary>
    public string Url { get; }

    StandInServer(WebApplication app, ServerState state, DefaultApi api, ServerSettings settings, string url)
    {
      App = app;
      State = state;
      Api = api;
      Settings = settings;
      Url = url;
    }

    public static StandInServer Start(string url, ServerSettings settings = null) =>
      StartAsync(url, settings).GetAwaiter().GetResult();

    /// <summary>
    /// Starts listening on url (null: settings.Url) and returns once the server answers.
    /// </summary>
    public static async Task<StandInServer> StartAsync(string url, ServerSettings settings = null)
    {
      settings ??= new ServerSettings();
      if (url != null)
        settings.Url = url;
      var port = settings.LoopbackPort();
      var log = TextWriter.Synchronized(settings.Log);

      var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
      builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
      builder.Logging.ClearProviders();
      builder.Logging.AddSimpleConsole();
      builder.Logging.SetMinimumLevel(LogLevel.Warning);
      // A port in use is told by the caller (Main prints one line), not as the host's stack trace.
      builder.Logging.AddFilter("Microsoft.Extensions.Hosting.Internal.Host", LogLevel.Critical);
      var app = builder.Build();

      var state = new ServerState();
      var api = new DefaultApi(log);
      api.Handle<Microsoft.FSharp.Core.Unit, string>("ApiVersion", _ => settings.ApiVersion);
      api.Handle<Microsoft.FSharp.Core.Unit, long>("Ticks", _ => DateTime.UtcNow.Ticks);
      api.Handle<Tuple<Microsoft.FSharp.Core.FSharpOption<string>, Shared.EventType>, Microsoft.FSharp.Core.Unit>("Event", argument =>
      {
        var received = state.AddEvent(argument.Item1, argument.Item2);
        log.WriteLine($"event {received}");
        return null;
      });

      // The reachability probe the service waits on before it starts.
      app.MapGet("/", () => Results.Text("WelsaRen stand-in server\n"));
      app.MapPost("/api/IDefaultApi/{method}", (string method, HttpRequest request) => api.Serve(method, request));

      await app.StartAsync();
      var bound = app.Urls.First();
      return new StandInServer(app, state, api, settings, bound);
    }

    public async ValueTask DisposeAsync()
    {
      await App.StopAsync();
      await App.DisposeAsync();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public static int Main(string[] args)
    {
      ServerSettings settings;
      try
      {
        settings = ServerSettings.Parse(args);
        settings.LoopbackPort();
      }
      catch (ArgumentException e)
      {
        Console.Error.WriteLine(e.Message);
        Console.Error.WriteLine(ServerSettings.Usage);
        return 2;
      }
      StandInServer server;
      try
      {
        server = Start(null, settings);
      }
      catch (IOException e)
      {
        Console.Error.WriteLine($"cannot listen on {settings.Url}: {e.Message}");
        return 1;
      }
      using (server)
      {
        settings.Log.WriteLine($"Stand-in server listening on {server.Url} (API version {settings.ApiVersion}); Ctrl-C stops it");
        server.App.WaitForShutdown();
        settings.Log.WriteLine("Stand-in server stopped");
      }
      return 0;
    }
  }
}
