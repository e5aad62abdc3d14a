/*
 * Forwards host lifecycle calls to the manager and drives the registered schedules. After the
 * manager has started, each schedule gets its own loop: start a job, wait for it, then repeat
 * after the schedule's interval. Stopping cancels _stop, which is also linked to
 * ApplicationStopping. StopAsync waits for the manager's stop, that cancellation and every loop
 * together. Creating the loops and beginning to stop share _gate, so no loop is created after
 * stopping has begun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixvidor.BackgroundTasks.Internal;

internal sealed class BackgroundTaskLifetime(IBackgroundTaskManager manager, IEnumerable<BackgroundTaskSchedule> schedules, IHostApplicationLifetime lifetime, TimeProvider time, ILogger<BackgroundTaskLifetime> logger) : IHostedLifecycleService, IAsyncDisposable {
	private readonly object _gate = new();
	private readonly CancellationTokenSource _stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime.ApplicationStopping);
	private Task[] _triggers = [];
	private Task? _cancellation;
	private Task? _stopping;

	public Task StartingAsync(CancellationToken cancellationToken)
		=> manager is IHostedLifecycleService lifecycle ? lifecycle.StartingAsync(cancellationToken) : Task.CompletedTask;

	public Task StartAsync(CancellationToken cancellationToken)
		=> manager is IHostedService lifecycle ? lifecycle.StartAsync(cancellationToken) : Task.CompletedTask;

	public async Task StartedAsync(CancellationToken cancellationToken)
	{
		if (manager is IHostedLifecycleService lifecycle) {
			await lifecycle.StartedAsync(cancellationToken).ConfigureAwait(false);
		}

		lock (_gate) {
			// If stopping has begun, no loops are created, so StopCoreAsync cannot miss a loop
			// started after it read _triggers.
			if (_stop.IsCancellationRequested || _cancellation is not null) {
				return;
			}
			_triggers = [.. schedules.Select(schedule => BackgroundTaskDispatch.Run(() => RunAsync(schedule)))];
		}
	}

	public Task StoppingAsync(CancellationToken cancellationToken)
	{
		BeginStopping();
		return manager is IHostedLifecycleService lifecycle
			? lifecycle.StoppingAsync(cancellationToken)
			: Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		BeginStopping();
		lock (_gate) {
			// The first caller builds the stop task, and later callers, including DisposeAsync,
			// reuse it.
			return _stopping ??= StopCoreAsync(cancellationToken);
		}
	}

	public Task StoppedAsync(CancellationToken cancellationToken)
		=> manager is IHostedLifecycleService lifecycle
			? lifecycle.StoppedAsync(cancellationToken)
			: Task.CompletedTask;

	private void BeginStopping()
	{
		lock (_gate) {
			_cancellation ??= _stop.CancelAsync();
		}
	}

	private Task StopCoreAsync(CancellationToken cancellationToken)
	{
		var stopping = manager is IHostedService service
			? service.StopAsync(cancellationToken)
			: Task.CompletedTask;
		// BeginStopping has already run inside StopAsync, so _cancellation is set. _triggers is
		// final here, because StartedAsync adds no loops once _cancellation exists.
		return Task.WhenAll([stopping, _cancellation!, .. _triggers]);
	}

	private async Task RunAsync(BackgroundTaskSchedule schedule)
	{
		try {
			// Without RunOnStartup, the first run waits one interval.
			if (!schedule.RunOnStartup) {
				await Task.Delay(schedule.Interval!.Value, time, _stop.Token).ConfigureAwait(false);
			}

			while (!_stop.IsCancellationRequested) {
				BackgroundTaskHandle handle;
				try {
					handle = schedule.Start(manager);
				} catch (InvalidOperationException) when (_stop.IsCancellationRequested || lifetime.ApplicationStopping.IsCancellationRequested) {
					return;
				}
				try {
					// Waiting for the job means runs of one schedule never overlap, and each
					// interval is counted from the end of the previous run.
					await handle.Completion.ConfigureAwait(false);
				} catch (Exception) {
					// The manager has already logged the failure.
				}
				// A schedule with no Interval runs only once.
				if (schedule.Interval is not { } interval) {
					return;
				}
				await Task.Delay(interval, time, _stop.Token).ConfigureAwait(false);
			}
		} catch (OperationCanceledException) when (_stop.IsCancellationRequested) {
		} catch (Exception exception) {
			logger.LogError(exception, "Background task trigger {TriggerName} stopped unexpectedly.", schedule.Name);
		}
	}

	public async ValueTask DisposeAsync()
	{
		// Stops first so that nothing is still using _stop, then disposes it even if stopping
		// throws.
		try {
			await StopAsync(CancellationToken.None).ConfigureAwait(false);
		} finally {
			_stop.Dispose();
		}
	}
}
