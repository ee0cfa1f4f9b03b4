// Stand-in for the product's server, which is not rebuilt here: a plain ASP.NET Core program bound
// to 127.0.0.1 that serves only what the client calls, keeping its state in memory and computing
// every answer from what it was sent. It serves the reachability probe (GET /); the events received
// (GET /events, one line each); the
// /api/IDefaultApi/{method} calls of DefaultApi.cs: ApiVersion, Ticks, Event, Login (against the
// accounts it was started with: registers the device, gives a token), GetDevicesForUser,
// SetDeviceName; and the bridge hub at /socket/bridge (BridgeHub.cs): BridgeConnected on connect, a
// signed PeerConnected verified against the device's key (IdSent, InitialPeers, NewPeer to the
// account's other peers), PeerDisconnected, ICE candidates and descriptions passed between peers.
//
// Shares and local groups: the shares given with --share (or ServerSettings.Shares) are the owner's
// Login SharingWith (share id -> member account id -> ShareMember; a member's group is its account
// id, as the hub sends peers' groups) and the member's GetSharedWithMe / IsSharedWithMe (the share
// on the owner's device that logged in last). The hub's ConnectToDevice from a member, for an online
// device of an account that shares with it, tells both sides NewPeer. Local groups, in their
// plainest form: when a peer is accepted, for each accepted peer of another account connected from
// the same remote address (here 127.0.0.1), the newcomer is sent LocalGroupsResponse(that peer's
// key, that account's local group id: a Guid the server keeps per account, URI base64) and that
// peer is sent EncryptLocalGroup(the newcomer's key, its connection id).
//
// The update downloads (GET /{os}/{arch}/latest/version.txt and package.zip) are the files
// version.txt and package.zip of the folder given with --updates, for every os and arch.
//
//   dotnet run --project stubs/Server -- [--urls http://127.0.0.1:5080] [--api-version 0.8.4124] [--account alice:secret]... [--updates DIR] [--share alice:SHAREID:Photos:carol:1]...
//
// Tests start it in process: StandInServer.Start("http://127.0.0.1:0", new ServerSettings { Accounts =
// { new("alice", "secret") } }) gives the handle (Url, App, State); disposing the handle
// stops it. State shows the accounts, the registered devices, the tokens, the accepted peers
// (Online) and the refused ones.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandIn
{
  /// <summary>
  /// An account to start the server with: "--account USERNAME:PASSWORD".
  /// </summary>
  public sealed record AccountSetting(string Username, string Password);

  /// <summary>
  /// A share to start the server with: "--share OWNER:SHAREID:NAME:MEMBER:PERMISSIONS". Owner and
  /// Member are usernames of accounts; ShareId is, on the owner's device, the id of a mapped path
  /// (its setting MappedPaths); Permissions are the bits the owner's device grants the member
  /// (1 read, 2 write, 4 and 8 move: 002_WelsaRen/src/PeerAPI.fs.cs movePath).
  /// </summary>
  public sealed record ShareSetting(string Owner, Guid ShareId, string Name, string Member, long Permissions);

  /// <summary>
  /// What the server is started with: the command line, or set by a test.
  /// </summary>
  public sealed class ServerSettings
  {
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// The client's own API version (002_WelsaRen/src/CoreState.Init.cs); a server whose major.minor
    /// differs is incompatible (Shared.ApiVersionModule.isVersionCompatible).
    /// </summary>
    public const string ClientApiVersion = "0.8.4124";

    public const string Usage = "usage: Server [--urls http://127.0.0.1:PORT] [--api-version MAJOR.MINOR.BUILD] [--account USERNAME:PASSWORD]... [--updates DIR] [--share OWNER:SHAREID:NAME:MEMBER:PERMISSIONS]...\n"
      + "  --share: OWNER shares its folder SHAREID (a guid of the MappedPaths setting of OWNER's device) as NAME with the\n"
      + "  account MEMBER; PERMISSIONS are bits: 1 read, 2 write, 4 and 8 move. The share's device is OWNER's device that logged in last.";

    /// <summary>
    /// http://127.0.0.1:PORT (or localhost); port 0 takes a free port, read back from StandInServer.Url.
    /// </summary>
    public string Url { get; set; } = DefaultUrl;

    /// <summary>
    /// The answer to ApiVersion.
    /// </summary>
    public string ApiVersion { get; set; } = ClientApiVersion;

    /// <summary>
    /// The accounts Login accepts, each created when the server starts (its trial begins then).
    /// </summary>
    public List<AccountSetting> Accounts { get; set; } = new List<AccountSetting>();

    /// <summary>
    /// The shares between those accounts (one per member: a share with two members is given twice).
    /// </summary>
    public List<ShareSetting> Shares { get; set; } = new List<ShareSetting>();

    /// <summary>
    /// The folder whose version.txt and package.zip are the latest update (null: none offered).
    /// </summary>
    public string Updates { get; set; }

    /// <summary>
    /// Where the server prints its lines (each call, each event).
    /// </summary>
    public TextWriter Log { get; set; } = Console.Out;

    /// <summary>
    /// Reads "--name value" or "--name=value" options; throws ArgumentException on anything else.
    /// The accounts and shares are checked against each other as the server starts (ServerState).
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
          case "--account":
            var account = Value();
            var colon = account.IndexOf(':');
            if (colon <= 0 || colon == account.Length - 1)
              throw new ArgumentException($"--account takes USERNAME:PASSWORD, not {account}");
            settings.Accounts.Add(new AccountSetting(account.Substring(0, colon), account.Substring(colon + 1)));
            break;
          case "--share":
            settings.Shares.Add(ParseShare(Value()));
            break;
          case "--updates":
            settings.Updates = Value();
            break;
          default:
            throw new ArgumentException($"unknown argument: {arg}");
        }
      }
      return settings;
    }

    /// <summary>
    /// OWNER:SHAREID:NAME:MEMBER:PERMISSIONS; NAME may hold colons.
    /// </summary>
    static ShareSetting ParseShare(string value)
    {
      var parts = value.Split(':');
      if (parts.Length < 5 || parts[0] == "" || !Guid.TryParse(parts[1], out var shareId) || parts[^2] == ""
        || !long.TryParse(parts[^1], out var permissions) || permissions < 0)
        throw new ArgumentException($"--share takes OWNER:SHAREID:NAME:MEMBER:PERMISSIONS (SHAREID a guid, PERMISSIONS a number), not {value}");
      var name = string.Join(':', parts[2..^2]);
      if (name == "")
        throw new ArgumentException($"--share {value}: the share needs a name");
      return new ShareSetting(parts[0], shareId, name, parts[^2], permissions);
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
  /// A running stand-in server: the web application and its in-memory state.
  /// </summary>
  public sealed class StandInServer : IDisposable, IAsyncDisposable
  {
    public WebApplication App { get; }

    public ServerState State { get; }

    /// <summary>
    /// The address it listens on, e.g. http://127.0.0.1:5080 (the real port when 0 was asked).
    /// </summary>
    public string Url { get; }

    StandInServer(WebApplication app, ServerState state, string url)
    {
      App = app;
      State = state;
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
      var state = new ServerState();
      foreach (var account in settings.Accounts)
        state.AddAccount(account.Username, account.Password);
      foreach (var share in settings.Shares)
        state.AddShare(share.Owner, share.ShareId, share.Name, share.Member, share.Permissions);
      builder.Services.AddSingleton(new Bridge(state, log));
      builder.Services.AddSignalR();
      var app = builder.Build();

      var api = new DefaultApi(log);
      api.Handle<Microsoft.FSharp.Core.Unit, string>("ApiVersion", _ => settings.ApiVersion);
      api.Handle<Microsoft.FSharp.Core.Unit, long>("Ticks", _ => DateTime.UtcNow.Ticks);
      api.Handle<Tuple<Microsoft.FSharp.Core.FSharpOption<string>, Shared.EventType>, Microsoft.FSharp.Core.Unit>("Event", argument =>
      {
        var received = state.AddEvent(argument.Item1, argument.Item2);
        log.WriteLine($"event {received}");
        return null;
      });
      api.Handle<Tuple<Shared.LoginModel, Shared.DeviceRegistration>, FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>>("Login", argument =>
      {
        var result = state.Login(argument.Item1, argument.Item2, DateTime.UtcNow);
        log.WriteLine(result.IsOk
          ? $"login {argument.Item1.Username}: device {result.ResultValue.DeviceId} \"{argument.Item2.Name}\" ({argument.Item2.Platform}), trial days left {result.ResultValue.TrialDaysLeft}"
          : $"login {argument.Item1.Username}: invalid credentials");
        return result;
      });
      api.Handle<Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>, FSharpMap<Guid, Shared.Device>>("GetDevicesForUser", argument =>
      {
        // The client always sends None for the Guid option (CoreState.cs, CoreState.ServeTransfer.cs); what
        // Some would mean is not known, so it is only shown.
        var devices = state.DevicesOf(argument.Item1, argument.Item3);
        log.WriteLine($"devices{(argument.Item2 == null ? "" : $" (device {argument.Item2.Value})")}{(argument.Item3.IsEmpty ? "" : $" of [{string.Join(", ", argument.Item3)}]")}: {devices.Count} ({string.Join(", ", devices.Select(d => $"{d.Key} \"{d.Value.Name}\"{(d.Value.IsOnline ? " online" : "")}"))})");
        return devices;
      });
      api.Handle<Tuple<string, Guid, string>, Unit>("SetDeviceName", argument =>
      {
        var device = state.RenameDevice(argument.Item1, argument.Item2, argument.Item3);
        log.WriteLine($"device {device.Id} renamed \"{device.Name}\"");
        return null;
      });

      api.Handle<string, FSharpMap<Guid, FSharpList<Shared.SharedWithMe>>>("GetSharedWithMe", token =>
      {
        var shared = state.SharedWithMe(token);
        log.WriteLine($"shared with {state.AccountOf(state.SessionOf(token).AccountId)?.Username}: {shared.Sum(s => s.Value.Length)} ({string.Join(", ", shared.SelectMany(s => s.Value.Select(share => $"\"{share.Name}\" {share.ShareId} of {state.AccountOf(s.Key)?.Username}{(share.Device.IsOnline ? " online" : "")}")))})");
        return shared;
      });
      api.Handle<Tuple<FSharpOption<string>, Guid, Guid>, FSharpOption<Shared.SharedWithMe>>("IsSharedWithMe", argument =>
      {
        var share = state.IsSharedWithMe(argument.Item1, argument.Item2, argument.Item3);
        log.WriteLine($"share {argument.Item3} of {state.AccountOf(argument.Item2)?.Username ?? argument.Item2.ToString()}: {(share == null ? "not shared with the caller" : $"\"{share.Value.Name}\" shared with the caller")}");
        return share;
      });

      // The reachability probe the service waits on before it starts.
      app.MapGet("/", () => Results.Text("WelsaRen stand-in server\n"));
      // The events received so far, oldest first, one line each as printed, for a run to read back.
      app.MapGet("/events", () => Results.Text(string.Concat(state.Events.Select(e => $"event {e}\n"))));
      app.MapPost("/api/IDefaultApi/{method}", (string method, HttpRequest request) => api.Serve(method, request));
      app.MapHub<BridgeHub>(BridgeHub.Path);
      // The update downloads: the same files for every os and arch; 404 when none is offered.
      app.MapGet("/{os}/{arch}/latest/{file}", (string os, string arch, string file) =>
      {
        var path = settings.Updates == null || (file != "version.txt" && file != "package.zip") ? null : Path.Combine(Path.GetFullPath(settings.Updates), file);
        log.WriteLine($"update {os}/{arch} {file}: {(path != null && File.Exists(path) ? $"{new FileInfo(path).Length} bytes" : "none")}");
        return path != null && File.Exists(path) ? Results.File(path, file == "version.txt" ? "text/plain" : "application/zip") : Results.NotFound();
      });

      await app.StartAsync();
      var bound = app.Urls.First();
      return new StandInServer(app, state, bound);
    }

    public async ValueTask DisposeAsync()
    {
      await App.StopAsync();
      await App.DisposeAsync();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public static int Main(string[] args)
    {
      ServerSettings settings = null;
      StandInServer server;
      try
      {
        settings = ServerSettings.Parse(args);
        server = Start(null, settings);
      }
      catch (ArgumentException e)
      {
        Console.Error.WriteLine(e.Message);
        Console.Error.WriteLine(ServerSettings.Usage);
        return 2;
      }
      catch (IOException e)
      {
        Console.Error.WriteLine($"cannot listen on {settings.Url}: {e.Message}");
        return 1;
      }
      using (server)
      {
        settings.Log.WriteLine($"Stand-in server listening on {server.Url} (API version {settings.ApiVersion}; accounts: {(settings.Accounts.Count == 0 ? "none" : string.Join(", ", settings.Accounts.Select(a => a.Username)))}{(settings.Updates == null ? "" : $"; updates from {Path.GetFullPath(settings.Updates)}")}{(settings.Shares.Count == 0 ? "" : $"; shares: {string.Join(", ", settings.Shares.Select(s => $"{s.Owner}'s \"{s.Name}\" {s.ShareId} with {s.Member} ({s.Permissions})"))}")}); Ctrl-C stops it");
        server.App.WaitForShutdown();
        settings.Log.WriteLine("Stand-in server stopped");
      }
      return 0;
    }
  }
}
