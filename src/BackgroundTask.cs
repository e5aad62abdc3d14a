/*
 * Defines job states and the manager contract: starting jobs from a delegate that receives a
 * TService, a progress sink and a cancellation token, plus listing, cancelling and clearing jobs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvidor.BackgroundTasks;

public enum BackgroundTaskState { Pending, Running, Succeeded, Failed, Canceled }

public interface IBackgroundTaskManager
{
    event EventHandler? Changed;
    BackgroundTaskHandle Start<TService>(string title, Func<TService, IProgress<BackgroundTaskProgress>, CancellationToken, Task> execute) where TService : class;
    /// <summary>
    /// Variant for delegates whose task yields a TResult.
    /// </summary>
    BackgroundTaskHandle<TResult> Start<TService, TResult>(string title, Func<TService, IProgress<BackgroundTaskProgress>, CancellationToken, Task<TResult>> execute) where TService : class;
    System.Collections.Generic.IReadOnlyList<BackgroundTaskInfo> GetSnapshot();
    Task CancelAsync(Guid id);
    void ClearCompleted();
}
