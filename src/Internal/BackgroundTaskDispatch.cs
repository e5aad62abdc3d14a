/*
 * Starts work on the thread pool without flowing the caller's ExecutionContext.
 */
using System.Threading;

namespace Ixvidor.BackgroundTasks.Internal;

internal static class BackgroundTaskDispatch
{
    public static Task Run(Func<Task> work)
    {
        // SuppressFlow throws when flow is already suppressed.
        if (ExecutionContext.IsFlowSuppressed()) return Task.Run(work);
        using AsyncFlowControl _ = ExecutionContext.SuppressFlow();
        return Task.Run(work);
    }
}
