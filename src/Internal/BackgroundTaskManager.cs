/*
 * Tracks background jobs from start to finish. Each Start call adds a record and an Execution and
 * hands ExecuteAsync to BackgroundTaskDispatch.Run, which creates a service scope, resolves the
 * requested service and awaits the job. The dictionaries, the completed queue and the flags are
 * shared state guarded by _gate, and Changed is raised after every state change, outside the lock.
 * Jobs can start only after StartAsync and before stopping begins. Stopping comes from the host
 * lifecycle calls or from ApplicationStopping, cancels every active run, and StopAsync waits for
 * their work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ixvidor.BackgroundTasks.Internal;

internal sealed class BackgroundTaskManager : IBackgroundTaskManager, IHostedLifecycleService, IAsyncDisposable {
	private readonly object _gate = new();

	private readonly IServiceScopeFactory _scopes;
	private readonly ILogger<BackgroundTaskManager> _logger;
	private readonly TimeProvider _time;
	private readonly int _historyLimit;
	/// <summary>
	/// Runs that are executing or settling. A run leaves this only at the very end of ExecuteAsync,
	/// after its handle's task is completed.
	/// </summary>
	private readonly Dictionary<Guid, Execution> _active = [];
	/// <summary>
	/// Current info for each active run and each finished run still kept. Every change replaces the
	/// record with a `with` copy.
	/// </summary>
	private readonly Dictionary<Guid, BackgroundTaskInfo> _records = [];
	/// <summary>
	/// Ids of finished runs in completion order. The front is the oldest and is trimmed first.
	/// </summary>
	private readonly Queue<Guid> _completed = new();
	private readonly CancellationTokenRegistration _hostStopping;
	private bool _started;
	private bool _stopping;
	private Task? _stopTask;

    public BackgroundTaskManager(IServiceScopeFactory scopes, IHostApplicationLifetime lifetime, IOptions<BackgroundTaskOptions> options, TimeProvider time, ILogger<BackgroundTaskManager> logger) {
        _scopes = scopes;
        _logger = logger;
        _time = time;
        _historyLimit = options.Value.CompletedHistoryLimit;

		// Stopping begins as soon as the host signals ApplicationStopping, even before
		// StoppingAsync is called. The static lambda gets the manager through state, so it needs
		// no closure.
		_hostStopping = lifetime.ApplicationStopping.UnsafeRegister(static state =>
				((BackgroundTaskManager)state!).BeginStopping(), this);
    }

    public event EventHandler? Changed;

    public BackgroundTaskHandle Start<TService>(string title, Func<TService, IProgress<BackgroundTaskProgress>, CancellationToken, Task> execute)
        where TService : class
    {
        ArgumentNullException.ThrowIfNull(execute);
        // Wraps a job with no result as a typed job that returns a placeholder true, so both
        // overloads share one execution path.
        return Start<TService, bool>(title, async (service, progress, token) => {
			await execute(service, progress, token);
			return true;
		});
    }

    public BackgroundTaskHandle<TResult> Start<TService, TResult>(string title, Func<TService, IProgress<BackgroundTaskProgress>, CancellationToken, Task<TResult>> execute)
        where TService : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(execute);

        // RunContinuationsAsynchronously keeps caller continuations from running inline inside
        // ExecuteAsync while the run is still in _active.
        var completion = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        Execution execution;

		// The check and the registration happen under one lock, so BeginStopping either blocks
		// this start or finds the run in _active and cancels it.
		lock (_gate) {
			if (!_started || _stopping) {
				throw new InvalidOperationException("Background tasks require a started host that is not stopping.");
			}

			var info = new BackgroundTaskInfo {
				Id = Guid.NewGuid(),
				Title = title,
				CreatedAt = _time.GetUtcNow()
			};
			execution = new Execution(this, info.Id);
			_records.Add(info.Id, info);
			_active.Add(info.Id, execution);
			// Work is assigned inside the lock, and StopAsync reads it under the same lock, so
			// StopAsync sees Work set for every run still in _active.
			execution.Work = BackgroundTaskDispatch.Run(() => ExecuteAsync<TService, TResult>(execution, execute, completion));
		}

		NotifyChanged();
		return new BackgroundTaskHandle<TResult>(execution.Id, completion.Task, CancelAsync);
	}

    public IReadOnlyList<BackgroundTaskInfo> GetSnapshot() {
		lock (_gate) {
			// Returns a new list ordered by creation time, which callers can enumerate without
			// holding the lock.
			return [.. _records.Values.OrderBy(static info => info.CreatedAt)];
		}
    }


    /// <summary>
    /// An unknown or already removed id does nothing. For a run that is settling, no new
    /// cancellation is requested; the caller gets the pending cancellation task, if there is one.
    /// </summary>
    public Task CancelAsync(Guid id) {
		Task cancellation;
		lock (_gate) {
			if (!_active.TryGetValue(id, out var execution)) {
				return Task.CompletedTask;
			}
			if (execution.Settling) {
				return execution.Cancellation ?? Task.CompletedTask;
			}
			cancellation = RequestCancellation(execution);
		}

		NotifyChanged();
		return cancellation;
    }

    /// <summary>
    /// Removes only finished records; active runs keep theirs. Changed is raised even when nothing
    /// was removed.
    /// </summary>
    public void ClearCompleted() {
		lock (_gate) {
			while (_completed.TryDequeue(out var id)) {
				_records.Remove(id);
			}
		}

		NotifyChanged();
	}

    public Task StartingAsync(CancellationToken cancellationToken)
		=> Task.CompletedTask;

    /// <summary>
    /// Only this method sets _started, and it refuses once stopping has begun, so the manager
    /// cannot be restarted.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) {
		cancellationToken.ThrowIfCancellationRequested();
		lock (_gate) {
			if (_stopping) {
				throw new InvalidOperationException("A stopped background task manager cannot be restarted.");
			}
			_started = true;
		}
		return Task.CompletedTask;
	}

    public Task StartedAsync(CancellationToken cancellationToken)
		=> Task.CompletedTask;

    public Task StoppingAsync(CancellationToken cancellationToken) {
		BeginStopping();
		return Task.CompletedTask;
	}

    public Task StopAsync(CancellationToken cancellationToken) {
		BeginStopping();
		lock (_gate) {
			// The first call captures the work of every run active at that moment, and later calls
			// return the same task. The set is complete because no run can start once
			// BeginStopping has run.
			return _stopTask ??= Task.WhenAll(_active.Values.Select(static run => run.Work));
		}
	}

    public Task StoppedAsync(CancellationToken cancellationToken)
		=> Task.CompletedTask;

    public async ValueTask DisposeAsync() {
		// Goes through StopAsync so that disposal waits for active runs. The ApplicationStopping
		// registration is dropped after that.
		await StopAsync(CancellationToken.None).ConfigureAwait(false);
		await _hostStopping.DisposeAsync().ConfigureAwait(false);
	}

    /// <summary>
    /// Runs its body only once. It blocks new starts and requests cancellation for each active run
    /// that is not settling.
    /// </summary>
    private void BeginStopping() {
		lock (_gate) {
			if (_stopping) {
				return;
			}
			_stopping = true;
			foreach (var run in _active.Values) {
				if (!run.Settling) {
					RequestCancellation(run);
				}
			}
		}
		NotifyChanged();
	}

    /// <summary>
    /// Called with _gate held. It returns an existing request, so the record flag is set and
    /// CancelAsync is called at most once per run.
    /// </summary>
    private Task RequestCancellation(Execution run) {
		if (run.Cancellation is not null) {
			return run.Cancellation;
		}
		_records[run.Id] = _records[run.Id] with { IsCancellationRequested = true };
		return run.Cancellation = run.Stop.CancelAsync();
	}

    /// <summary>
    /// Runs one job and then settles it. Settling waits for any pending cancellation, disposes the
    /// scope, logs real failures and writes the final state. It then trims the history, completes
    /// the handle's task, and only at the end removes the run from _active.
    /// </summary>
    private async Task ExecuteAsync<TService, TResult>(Execution run, Func<TService, IProgress<BackgroundTaskProgress>, CancellationToken, Task<TResult>> execute, TaskCompletionSource<TResult> completion)
		where TService : class
    {
		var token = run.Stop.Token;
		TResult? result = default;
		Exception? error = null;
		AsyncServiceScope? scope = null;

		try {
			// A run cancelled before it was picked up throws here with its own token. It settles
			// as Canceled and never becomes Running.
			token.ThrowIfCancellationRequested();
			lock (_gate) {
				_records[run.Id] = _records[run.Id] with {
					State = BackgroundTaskState.Running,
					StartedAt = _time.GetUtcNow(),
				};
			}
			NotifyChanged();

			scope = _scopes.CreateAsyncScope();
			result = await execute(scope.Value.ServiceProvider.GetRequiredService<TService>(), run, token);
		} catch (Exception exception) {
			error = exception;
		}

		Task cancellation;
		lock (_gate) {
			// Once Settling is set, Report and BeginStopping leave the run alone and CancelAsync
			// requests nothing new, so no write can land after the final state below.
			run.Settling = true;
			cancellation = run.Cancellation ?? Task.CompletedTask;
		}

		// Only an OperationCanceledException thrown while this run's token is cancelled counts as
		// a cancellation. One thrown with the token not cancelled counts as a failure.
		var userCancellation = error is OperationCanceledException && token.IsCancellationRequested;
		try {
			// If the cancellation request itself faulted, that failure is folded into the error,
			// and the run is then recorded as Failed rather than Canceled.
			await cancellation;
		} catch (Exception exception) {
			error = Combine(error, exception);
			userCancellation = false;
		}

		if (scope is not null) {
			try {
				await scope.Value.DisposeAsync();
			} catch (Exception exception) {
				error = Combine(error, exception);
				userCancellation = false;
			}
		}

		if (error is not null && !userCancellation) {
			try {
				_logger.LogError(error, "Background task {TaskId} failed.", run.Id);
			} catch (Exception) {
			}
		}
		// The token source is disposed only after the job has returned and any CancelAsync on it
		// has completed.
		run.Stop.Dispose();

		lock (_gate) {
			run.Cancellation = null;
			// Example: a job cancelled through CancelAsync that throws OperationCanceledException
			// ends Canceled with no message. If disposing its scope also throws, the run ends
			// Failed with the AggregateException message.
			_records[run.Id] = _records[run.Id] with {
				State = error is null
					? BackgroundTaskState.Succeeded
					: userCancellation ? BackgroundTaskState.Canceled : BackgroundTaskState.Failed,
				CompletedAt = _time.GetUtcNow(),
				ErrorMessage = userCancellation ? null : error?.Message,
			};
			_completed.Enqueue(run.Id);
			// Example: with a limit of 2 and finished runs A and B, finishing C makes the count 3,
			// so A's record is removed. A limit of 0 keeps no finished records.
			while (_completed.Count > _historyLimit) {
				_records.Remove(_completed.Dequeue());
			}
		}

		NotifyChanged();
		if (error is null) {
			completion.SetResult(result!);
		} else if (userCancellation) {
			completion.SetCanceled(token);
		} else {
			completion.SetException(error);
			// Reading Exception marks the faulted task as observed, so a handle nobody awaits does
			// not raise UnobservedTaskException.
			_ = completion.Task.Exception;
		}

		lock (_gate) {
			// Removing the run last means StopAsync's snapshot still covers the run until its
			// handle is completed.
			_ = _active.Remove(run.Id);
		}
	}

    /// <summary>
    /// A single error is kept as it is. A second error wraps both in an AggregateException, with
    /// the earlier error first.
    /// </summary>
    private static Exception Combine(Exception? first, Exception next)
		=> first is null ? next : new AggregateException("Background task execution and cleanup failed.", first, next);

    /// <summary>
    /// Reports from a settling run are dropped so that they cannot overwrite a finished record. A
    /// null report throws back into the job.
    /// </summary>
    private void Report(Execution run, BackgroundTaskProgress progress) {
		ArgumentNullException.ThrowIfNull(progress);
		lock (_gate) {
			if (run.Settling) {
				return;
			}
			_records[run.Id] = _records[run.Id] with { Progress = progress };
		}
		NotifyChanged();
	}

    /// <summary>
    /// Reads the event once and invokes each handler separately, so an observer that throws is
    /// logged and the rest still run. An exception from the logger is swallowed as well.
    /// </summary>
    private void NotifyChanged() {
		var handlers = Changed;
		if (handlers is null) {
			return;
		}

		foreach (var handler in handlers.GetInvocationList()) {
			try {
				((EventHandler)handler)(this, EventArgs.Empty);
			} catch (Exception exception) {
				try {
					_logger.LogError(exception, "A background task observer failed.");
				} catch (Exception) {
				}
			}
		}
	}

    /// <summary>
    /// Per-run state. It is the IProgress passed to the job, and its mutable properties are read
    /// and written under the owner's _gate.
    /// </summary>
    private sealed class Execution(BackgroundTaskManager owner, Guid id) : IProgress<BackgroundTaskProgress>
    {
        public Guid Id {
			get;
		} = id;

        public CancellationTokenSource Stop {
			get;
		} = new();

        public Task? Work {
			get; set;
		}

        public Task? Cancellation {
			get; set;
		}

        public bool Settling {
			get; set;
		}

        public void Report(BackgroundTaskProgress value)
			=> owner.Report(this, value);
    }
}
