/*
 * Runs the service's work as a hosted background service by bridging between .NET tasks and F#
 * async workflows. ExecuteAsync starts the main workflow from ServiceWorkflows as an F# async tied
 * to the host's cancellation token. waitForInternet and checkForUpdate wrap the retry and update
 * tasks in the same way. The fields hold the host lifetime, an updating flag and Guid-keyed
 * publisher and subscriber pairs, all reachable by the workflows through this instance.
 */
namespace Service;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

using Cloudtoid.Interprocess;
using Bootstrap;

[Serializable]
public class WelsaRenService : BackgroundService
{
    internal IHostApplicationLifetime hostedLifetime;
    internal bool updating;
    internal Dictionary<Guid, Tuple<IPublisher, ISubscriber>> clients = new Dictionary<Guid, Tuple<IPublisher, ISubscriber>>();

    public WelsaRenService(IHostApplicationLifetime hostedLifetime) {
        this.hostedLifetime = hostedLifetime;
    }

    protected override Task ExecuteAsync(CancellationToken ct) {
        // Delay defers creating the workflow task until the async starts; passing ct to
        // StartAsTask cancels the async when the host stops.
        return FSharpAsync.StartAsTask(
            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ => awaitTask(ServiceWorkflows.DelayedWorkflow(this, ct)))),
            null,
            FSharpOption<CancellationToken>.Some(ct));
    }

    /// <summary>
    /// The task as an F# async that is cancelled, not failed, when the task is cancelled.
    /// </summary>
    static FSharpAsync<Unit> awaitTask(Task task) =>
        FSharpAsync.FromContinuations(FuncConvert.FromAction<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>>(c =>
            task.ContinueWith(t => { if (t.IsCanceled) c.Item3.Invoke(new OperationCanceledException()); else if (t.IsFaulted) c.Item2.Invoke(t.Exception.InnerException); else c.Item1.Invoke(null); })));

    internal FSharpAsync<Unit> waitForInternet() {
        // Returns an async that has not started; each time it runs, a fresh DelayedRetry task is
        // created and awaited.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ => FSharpAsync.AwaitTask(ServiceWorkflows.DelayedRetry(this))));
    }

    internal void checkForUpdate(WelsaRen.CoreTypes.StringStorage storage) {
        var check = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ => FSharpAsync.AwaitTask(ServiceWorkflows.AttemptUpdate(this, storage))));
        // Started without being awaited, so checkForUpdate returns before the update attempt has
        // finished.
        FSharpAsync.Start(check, null);
    }
}
