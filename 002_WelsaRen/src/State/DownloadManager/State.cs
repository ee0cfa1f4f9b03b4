/*
 * Holds process-wide static state: cancellation token sources keyed by Guid, and an integer
 * counter that starts at zero.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace WelsaRen.State.DownloadManager
{
    static class State
    {
        internal static readonly Dictionary<Guid, CancellationTokenSource> progress = new Dictionary<Guid, CancellationTokenSource>();
        internal static int totalCount = 0;
    }
}
