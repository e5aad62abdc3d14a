/*
 * One test for each job of shared/JOBS.md, run through the library as a host application joins it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace Ixvidor.BackgroundTasks.Tests;

public class JobTests
{
    /// <summary>
    /// Interval for periodic tasks in these tests. Fake time is advanced by it to trigger runs
    /// without real waiting.
    /// </summary>
    private static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    [Fact]
    public async Task Register_AddsOptionsTimeProviderAndManager_AndNegativeLimitFailsAtStart()
    {
        var time = new FakeTimeProvider();
        var (host, tasks) = await TestHost.StartAsync(services => services.AddBackgroundTasks(options => options.CompletedHistoryLimit = 7), time);
        Assert.Equal(7, host.Services.GetRequiredService<IOptions<BackgroundTaskOptions>>().Value.CompletedHistoryLimit);
        // TestHost registers the FakeTimeProvider before AddBackgroundTasks. The assertion checks
        // that the registration keeps that same instance instead of replacing it.
        Assert.Same(time, host.Services.GetRequiredService<TimeProvider>());
        await tasks.Start<Work>("job", (_, _, _) => Task.CompletedTask).Completion;
        await host.StopAsync();

        // A negative limit is accepted at registration. Only StartAsync validates the options and
        // throws OptionsValidationException.
        using var invalid = TestHost.Build(services => services.AddBackgroundTasks(options => options.CompletedHistoryLimit = -1));
        await Assert.ThrowsAsync<OptionsValidationException>(() => invalid.StartAsync());
    }

    [Fact]
    public async Task StartupTask_RunsOnceAfterStart_TitledWithItsName()
    {
        var runs = 0;
        var (host, tasks) = await TestHost.StartAsync(services => services.AddStartupBackgroundTask<Work>("warm-up", (_, _, _) =>
        {
            // Interlocked is used because the task body runs on a background thread, not on the
            // test's thread.
            Interlocked.Increment(ref runs);
            return Task.CompletedTask;
        }));
        // The startup task runs after StartAsync returns, so the test waits for its record through
        // Changed instead of checking at once.
        var info = await tasks.WaitFor(info => info.Title == "warm-up" && info.IsCompleted);
        await host.StopAsync();
        Assert.Equal(BackgroundTaskState.Succeeded, info.State);
        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task PeriodicTask_WithRunOnStartup_RunsAtStartThenEachInterval()
    {
        // SignalingTime lets the test wait until the periodic loop has created its delay timer, so
        // advancing the clock cannot happen before the loop is waiting on it.
        var time = new SignalingTime();
        var runs = 0;
        var (host, tasks) = await TestHost.StartAsync(services => services.AddPeriodicBackgroundTask<Work>("poll", Minute, (_, _, _) =>
        {
            Interlocked.Increment(ref runs);
            return Task.CompletedTask;
        }, runOnStartup: true), time);
        // The assertion of one run relies on the loop creating its first interval timer only after
        // the startup run has ended.
        await time.NextTimer();
        Assert.Equal(1, runs);
        // Advancing exactly one interval fires the timer. By the time the next timer appears, the
        // second run has finished.
        time.Advance(Minute);
        await time.NextTimer();
        Assert.Equal(2, runs);
        // Every run, startup and periodic alike, is expected as a separate succeeded record titled
        // "poll".
        Assert.All(tasks.GetSnapshot(), info => Assert.Equal(("poll", BackgroundTaskState.Succeeded), (info.Title, info.State)));
        await host.StopAsync();
    }

    [Fact]
    public async Task Start_RunsWorkInItsOwnScope_PendingRunningSucceeded()
    {
        var (host, tasks) = await TestHost.StartAsync();
        var gate = new TaskCompletionSource();
        Work? used = null;
        var handle = tasks.Start<Work>("job", async (work, _, _) =>
        {
            used = work;
            // The gate holds the job in Running until the test releases it.
            await gate.Task;
        });
        // Start may return before the job begins, so either Pending or Running is accepted here.
        Assert.Contains(tasks.Record(handle.Id).State, new[] { BackgroundTaskState.Pending, BackgroundTaskState.Running });
        await tasks.WaitFor(info => info.State == BackgroundTaskState.Running);
        gate.SetResult();
        await handle.Completion;
        Assert.Equal(BackgroundTaskState.Succeeded, tasks.Record(handle.Id).State);
        // Work is registered as scoped. Its Disposed flag shows that the job's own scope was
        // disposed once the job completed.
        Assert.True(used!.Disposed);
        await host.StopAsync();
    }

    [Fact]
    public async Task StartWithResult_CompletionYieldsTheResult()
    {
        var (host, tasks) = await TestHost.StartAsync();
        var handle = tasks.Start<Work, int>("answer", (_, _, _) => Task.FromResult(42));
        Assert.Equal(42, await handle.Completion);
        await host.StopAsync();
    }

    [Fact]
    public async Task Progress_SnapshotShowsTheLatestReport()
    {
        var (host, tasks) = await TestHost.StartAsync();
        var gate = new TaskCompletionSource();
        var handle = tasks.Start<Work>("job", async (_, progress, _) =>
        {
            progress.Report(new BackgroundTaskProgress(10, "start"));
            progress.Report(new BackgroundTaskProgress(50, "half"));
            await gate.Task;
        });
        // The snapshot holds only the latest report, so waiting for the message "half" also proves
        // the earlier "start" report was replaced.
        var info = await tasks.WaitFor(info => info.Progress?.Message == "half");
        Assert.Equal(new BackgroundTaskProgress(50, "half"), info.Progress);
        gate.SetResult();
        await handle.Completion;
        await host.StopAsync();
    }

    [Fact]
    public async Task Snapshot_ListsRecordsOldestFirst_WithStateAndTimes()
    {
        var time = new FakeTimeProvider();
        // The fake clock does not move unless advanced, so every timestamp taken before the
        // Advance below equals `created`.
        var (host, tasks) = await TestHost.StartAsync(time: time);
        var created = time.GetUtcNow();
        var gate = new TaskCompletionSource();
        var first = tasks.Start<Work>("first", (_, _, _) => gate.Task);
        await tasks.WaitFor(info => info.State == BackgroundTaskState.Running);
        // Moving the clock one second before the second job gives that job timestamps that differ
        // from the first.
        time.Advance(TimeSpan.FromSeconds(1));
        var second = tasks.Start<Work>("second", (_, _, _) => Task.CompletedTask);
        await second.Completion;

        var snapshot = tasks.GetSnapshot();
        // Records are listed by creation, oldest first, even though "second" finished while
        // "first" was still running.
        Assert.Equal(["first", "second"], snapshot.Select(info => info.Title));
        Assert.Equal((first.Id, BackgroundTaskState.Running, created, created, null), (snapshot[0].Id, snapshot[0].State, snapshot[0].CreatedAt, snapshot[0].StartedAt, snapshot[0].CompletedAt));
        var later = created.AddSeconds(1);
        // The clock stays still during the second job, so its created, started and completed times
        // are all `created` plus one second.
        Assert.Equal((BackgroundTaskState.Succeeded, later, later, later, false, null, null), (snapshot[1].State, snapshot[1].CreatedAt, snapshot[1].StartedAt, snapshot[1].CompletedAt, snapshot[1].IsCancellationRequested, snapshot[1].Progress, snapshot[1].ErrorMessage));
        gate.SetResult();
        await host.StopAsync();
    }

    [Fact]
    public async Task Cancel_ThroughManagerOrHandle_EndsCanceled()
    {
        var (host, tasks) = await TestHost.StartAsync();
        // Both jobs wait on an infinite delay that only their token can end, so cancellation is
        // the only way either finishes.
        var byManager = tasks.Start<Work>("by manager", (_, _, token) => Task.Delay(Timeout.Infinite, token));
        var byHandle = tasks.Start<Work>("by handle", (_, _, token) => Task.Delay(Timeout.Infinite, token));
        await tasks.CancelAsync(byManager.Id);
        await byHandle.CancelAsync();
        foreach (var handle in new[] { byManager, byHandle })
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => handle.Completion);
            // IsCanceled, not IsFaulted, is what separates a cancelled job from a failed one.
            Assert.True(handle.Completion.IsCanceled);
            var info = tasks.Record(handle.Id);
            Assert.Equal((BackgroundTaskState.Canceled, true, null), (info.State, info.IsCancellationRequested, info.ErrorMessage));
        }
        await host.StopAsync();
    }

    [Fact]
    public async Task Failure_EndsFailedWithMessage_IsLogged_AndFaultsCompletion()
    {
        var log = new ErrorLog();
        var (host, tasks) = await TestHost.StartAsync(log: log);
        // The exception is thrown synchronously inside the lambda. It is still expected to be
        // recorded as Failed and surfaced through Completion.
        var handle = tasks.Start<Work>("job", (_, _, _) => throw new InvalidOperationException("boom"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => handle.Completion);
        Assert.Equal((BackgroundTaskState.Failed, "boom"), (tasks.Record(handle.Id).State, tasks.Record(handle.Id).ErrorMessage));
        // The very exception instance that Completion threw must appear among the Error-level log
        // entries.
        Assert.Contains(log.Entries, entry => entry.Error == error);
        await host.StopAsync();
    }

    [Fact]
    public async Task History_LimitDropsOldestFinished_AndClearCompletedKeepsActive()
    {
        // With a limit of 2, finishing "a", "b" and "c" should leave only the two newest finished
        // records.
        var (host, tasks) = await TestHost.StartAsync(services => services.AddBackgroundTasks(options => options.CompletedHistoryLimit = 2));
        foreach (var title in new[] { "a", "b", "c" })
            await tasks.Start<Work>(title, (_, _, _) => Task.CompletedTask).Completion;
        Assert.Equal(["b", "c"], tasks.GetSnapshot().Select(info => info.Title));

        var gate = new TaskCompletionSource();
        var running = tasks.Start<Work>("running", (_, _, _) => gate.Task);
        // The gated job is still active, so ClearCompleted must leave its record while removing
        // "b" and "c".
        tasks.ClearCompleted();
        Assert.Equal(["running"], tasks.GetSnapshot().Select(info => info.Title));
        gate.SetResult();
        await running.Completion;
        await host.StopAsync();
    }

    [Fact]
    public async Task Changed_RaisedForEachStateChange_AndAThrowingObserverDoesNotStopTheNext()
    {
        var log = new ErrorLog();
        var (host, tasks) = await TestHost.StartAsync(log: log);
        var calls = 0;
        // The first observer always throws. The test expects the second observer to be called
        // anyway and each throw to be logged.
        tasks.Changed += (_, _) => throw new InvalidOperationException("observer");
        tasks.Changed += (_, _) => Interlocked.Increment(ref calls);
        await tasks.Start<Work>("job", (_, _, _) => Task.CompletedTask).Completion;
        // A job that reports no progress is expected to raise Changed three times from start to
        // success.
        Assert.Equal(3, calls);
        Assert.Equal(3, log.Entries.Count(entry => entry.Error?.Message == "observer"));
        await host.StopAsync();
    }

    [Fact]
    public async Task HostLifecycle_NoStartOutsideRun_AndStopCancelsAndWaitsForJobsAndLoops()
    {
        var time = new SignalingTime();
        // The host is built but not started. This checks that Start is refused outside the host's
        // run.
        var host = TestHost.Build(services => services.AddPeriodicBackgroundTask<Work>("poll", Minute, (_, _, _) => Task.CompletedTask), time);
        var tasks = host.Services.GetRequiredService<IBackgroundTaskManager>();
        Assert.Throws<InvalidOperationException>(() => tasks.Start<Work>("early", (_, _, _) => Task.CompletedTask));

        await host.StartAsync();
        // The loop has no runOnStartup, so at this point it is sitting in its first one-minute
        // delay.
        await time.NextTimer();
        var cleaned = false;
        var job = tasks.Start<Work>("long", async (_, _, token) =>
        {
            try { await Task.Delay(Timeout.Infinite, token); }
            finally { await Task.Yield(); cleaned = true; }
        });
        await tasks.WaitFor(info => info.State == BackgroundTaskState.Running);
        // Stopping waits for the loop, which is still in its first delay.
        await host.StopAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(cleaned);
        Assert.True(job.Completion.IsCanceled);
        Assert.Equal(BackgroundTaskState.Canceled, tasks.Record(job.Id).State);
        // After the host stops, Start is refused again.
        Assert.Throws<InvalidOperationException>(() => tasks.Start<Work>("late", (_, _, _) => Task.CompletedTask));
    }
}
