/*
 * Tests the event waits in Event. waitTimeout completes with the first Some the filter returns, or
 * else fails with "Timeout" and stops listening. waitForMsgTimeout dispatches its message at start
 * and completes only on an event that carries that text.
 */
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using WelsaRen;
using Xunit;

namespace WelsaRen.Tests;

public class EventTests
{
    [Fact]
    public async Task WaitTimeoutCompletesWithTheFilteredValue()
    {
        var ev = new FSharpEvent<int>();
        // StartImmediateAsTask runs the wait on this thread up to its first suspension, so it is
        // already listening when Trigger is called.
        var wait = FSharpAsync.StartImmediateAsTask(Event.waitTimeout(
            FuncConvert.FromFunc<int, FSharpOption<string>>(x => x > 2 ? FSharpOption<string>.Some($"got {x}") : null),
            5000, ev.Publish), null);
        // 1 is not above 2, so the filter gives None and the wait goes on.
        ev.Trigger(1);
        Assert.False(wait.IsCompleted);
        ev.Trigger(3);
        Assert.Equal("got 3", await wait);
    }

    [Fact]
    public async Task WaitTimeoutFailsWithTimeoutWhenNothingMatches()
    {
        var ev = new FSharpEvent<int>();
        var filtered = 0;
        var wait = FSharpAsync.StartImmediateAsTask(Event.waitTimeout(
            FuncConvert.FromFunc<int, FSharpOption<int>>(_ => { filtered++; return null; }), 100, ev.Publish), null);
        ev.Trigger(1);
        var error = await Assert.ThrowsAnyAsync<Exception>(() => wait);
        Assert.Equal("Timeout", error.Message);
        // The timed-out wait no longer listens.
        ev.Trigger(2);
        // Still 1: the trigger after the timeout reached no filter.
        Assert.Equal(1, filtered);
    }

    [Fact]
    public async Task WaitForMsgTimeoutCompletesWhenTheDispatchedMessagePasses()
    {
        var ev = new FSharpEvent<Tuple<string, Guid, string>>();
        var dispatched = 0;
        var dispatch = FuncConvert.FromFunc<string, Unit>(msg =>
        {
            dispatched++;
            // Raised during dispatch, before the wait returns; its text differs, so it must not
            // end the wait.
            ev.Trigger(Tuple.Create("other", Guid.NewGuid(), "another message"));
            return null;
        });
        var wait = FSharpAsync.StartImmediateAsTask(
            Event.waitForMsgTimeout(2000, dispatch, "Hello", ev.Publish), null);
        Assert.Equal(1, dispatched);
        Assert.False(wait.IsCompleted);
        ev.Trigger(Tuple.Create("me", Guid.NewGuid(), "Hello"));
        await wait;
    }
}
