/*
 * Tests the core's event reporting. An Error sent by CoreState.logEvent must reach a
 * StandInServer, and the search processor must run only the last of several quick posts. A faulted
 * task nobody observes must be logged as a Crash, and a test named through ServiceHelper.runTests
 * must run after the core starts. The tests reassign shared statics, so each instance saves them
 * when constructed and Dispose puts them back.
 */
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;
using StandIn;
using Xunit;

namespace WelsaRen.Tests;

/// <summary>
/// Event logging to the server, crash reports, the search debounce and the test run by name.
/// </summary>
public sealed class EventReportTests : IDisposable
{
    readonly FSharpFunc<Shared.EventType, Unit> savedLogEvent = CoreState.logEvent;
    readonly CoreTypes.CoreModel savedModel = CoreState.currentModel;
    readonly string savedServer = Config.server;
    readonly TextWriter savedOut = Console.Out;
    /// <summary>
    /// RecordEvents fills this list and Logged reads it, both under a lock, since events may come
    /// from other threads such as the finalizer thread.
    /// </summary>
    readonly List<Shared.EventType> logged = new();

    void RecordEvents() => CoreState.logEvent = FuncConvert.FromAction<Shared.EventType>(e => { lock (logged) logged.Add(e); });

    bool Logged(Func<Shared.EventType, bool> match) { lock (logged) return logged.Any(match); }

    [Fact]
    public async Task AnErrorLoggedByTheCoreReachesTheServer()
    {
        // Port 0 asks for any free port; server.Url gives the address actually in use.
        using var server = StandInServer.Start("http://127.0.0.1:0", new ServerSettings { Log = TextWriter.Null });
        Config.server = server.Url;
        // With no current model, the event is expected to arrive at the server without a token.
        CoreState.currentModel = null;
        CoreState.logEvent = CoreState.SendEvent.Instance;

        CoreState.logEvent.Invoke(Shared.EventType.NewError("disk gone", "at Somewhere"));

        // The test polls for up to 10 s, since the event may reach the server after Invoke
        // returns.
        Assert.True(await ServiceRun.Until(() => server.State.Events.Count > 0, 10));
        var received = Assert.Single(server.State.Events);
        Assert.Null(received.Token);
        var error = Assert.IsType<Shared.EventType.Error>(received.Event);
        Assert.Equal(("disk gone", "at Somewhere"), (error.Item1, error.Item2));
    }

    [Fact]
    public async Task OnlyTheLastOfSearchesPostedInQuickSuccessionRuns()
    {
        var ran = new List<string>();
        // A GUID suffix makes each text unique to this run.
        var texts = new[] { "a", "ab", "abc" }.Select(t => t + Guid.NewGuid()).ToArray();
        foreach (var text in texts)
            CoreState.searchProcessor.Post(Tuple.Create(text, FuncConvert.FromAction<Unit>(_ => { lock (ran) ran.Add(text); })));

        Assert.True(await ServiceRun.Until(() => { lock (ran) return ran.Count > 0; }, 5));
        // The extra wait gives a later, unwanted run of an earlier text time to show up before the
        // check.
        await Task.Delay(200);
        Assert.Equal(new[] { texts[2] }, ran);
    }

    /// <summary>
    /// NoInlining keeps the faulted task out of the test method's frame, so nothing there holds it
    /// and the GC can collect it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void LoseAFaultedTask() => Task.FromException(new InvalidOperationException("lost in a task"));

    [Fact]
    public async Task AnUnobservedTaskExceptionIsReportedAsACrash()
    {
        RecordEvents();

        LoseAFaultedTask();

        Assert.True(await ServiceRun.Until(() =>
        {
            // Each poll collects and runs finalizers; finalizing the unobserved faulted task is
            // what raises its exception.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return Logged(e => e is Shared.EventType.Crash c && c.Item1.Contains("lost in a task"));
        }, 10));
    }

    /// <summary>"-t name" after the user, as Main takes it: the test runs once the core has started.</summary>
    [Theory]
    [InlineData("HandlePings", "Test HandlePings passed")]
    [InlineData("Nope", "Test Nope failed: No test named Nope")]
    public async Task ATestNamedAtTheStartRunsOnceTheCoreHasStarted(string name, string result)
    {
        using var server = StandInServer.Start("http://127.0.0.1:0", new ServerSettings { Log = TextWriter.Null });
        using var service = new ServiceRun();
        Service.ServiceHelper.runTests = FSharpOption<string>.Some(name);
        service.Start(server.Url);
        Assert.True(await ServiceRun.Until(() => service.Output.Has(result), 30), service.Output.ToString());
        // A failure is an error of the core, sent to the server.
        if (name == "Nope")
            Assert.True(await ServiceRun.Until(() => server.State.Events.Any(e => e.Event is Shared.EventType.Error { Item1: "No test named Nope" }), 10));
    }

    public void Dispose()
    {
        Console.SetOut(savedOut);
        CoreState.logEvent = savedLogEvent;
        CoreState.currentModel = savedModel;
        Config.server = savedServer;
    }
}
