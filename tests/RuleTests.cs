/*
 * The rules and error paths the jobs rest on, grouped by part: schedules, manager and progress.
 */
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixvidor.BackgroundTasks.Tests;

public class RuleTests
{
    private static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Intervals of 0 and -1 ms are rejected, as is uint.MaxValue ms, one past the largest delay
    /// Task.Delay accepts. All are rejected at registration, before any host exists.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(uint.MaxValue)]
    public void Schedule_IntervalOutsideTaskDelayRange_Throws(double milliseconds)
        => Assert.Throws<ArgumentOutOfRangeException>(() => new ServiceCollection().AddPeriodicBackgroundTask<Work>("poll", TimeSpan.FromMilliseconds(milliseconds), (_, _, _) => Task.CompletedTask));

    [Fact]
    public void Schedule_BlankOrDuplicateName_Throws_ButCaseDiffersIsAnotherName()
    {
        var services = new ServiceCollection();
        // A whitespace-only name is rejected. ThrowsAny also accepts subclasses such as
        // ArgumentNullException.
        Assert.ThrowsAny<ArgumentException>(() => services.AddStartupBackgroundTask<Work>(" ", (_, _, _) => Task.CompletedTask));
        services.AddStartupBackgroundTask<Work>("sync", (_, _, _) => Task.CompletedTask);
        // Names are compared case-sensitively, and across startup and periodic tasks alike. "Sync"
        // is allowed while a second "sync" throws.
        services.AddPeriodicBackgroundTask<Work>("Sync", Minute, (_, _, _) => Task.CompletedTask);
        Assert.Throws<InvalidOperationException>(() => services.AddPeriodicBackgroundTask<Work>("sync", Minute, (_, _, _) => Task.CompletedTask));
    }

    [Fact]
    public async Task Schedule_WithoutRunOnStartup_WaitsOneInterval_ThenOneIntervalAfterEachRunEnds()
    {
        var time = new SignalingTime();
        var runs = 0;
        // The semaphore keeps each run active until the test releases it, so the test decides when
        // a run ends.
        var release = new SemaphoreSlim(0);
        var (host, tasks) = await TestHost.StartAsync(services => services.AddPeriodicBackgroundTask<Work>("poll", Minute, async (_, _, token) =>
        {
            Interlocked.Increment(ref runs);
            await release.WaitAsync(token);
        }), time);
        await time.NextTimer();
        // One tick short of the interval, no run may have started. The final tick that completes
        // the minute starts the first run.
        time.Advance(Minute - TimeSpan.FromTicks(1));
        Assert.Equal(0, runs);
        time.Advance(TimeSpan.FromTicks(1));
        await tasks.WaitFor(info => info.State == BackgroundTaskState.Running);

        // Advancing two minutes while the run is still active must not start another run, because
        // the interval counts from the end of a run.
        time.Advance(Minute * 2);
        release.Release();
        // After the release, the loop creates a new one-minute timer. Again, one tick short of it
        // leaves the run count at 1.
        await time.NextTimer();
        time.Advance(Minute - TimeSpan.FromTicks(1));
        Assert.Equal(1, runs);
        time.Advance(TimeSpan.FromTicks(1));
        await tasks.WaitFor(info => info.State == BackgroundTaskState.Running);
        Assert.Equal(2, runs);
        await host.StopAsync();
    }

    [Fact]
    public async Task Manager_OperationCanceledWithoutCancelRequest_EndsFailed()
    {
        var (host, tasks) = await TestHost.StartAsync();
        // This OperationCanceledException comes without any cancel request, so the run is expected
        // to end Failed with a faulted Completion rather than Canceled.
        var handle = tasks.Start<Work>("job", (_, _, _) => throw new OperationCanceledException("gave up"));
        await Assert.ThrowsAsync<OperationCanceledException>(() => handle.Completion);
        Assert.True(handle.Completion.IsFaulted);
        Assert.Equal((BackgroundTaskState.Failed, false, "gave up"), (tasks.Record(handle.Id).State, tasks.Record(handle.Id).IsCancellationRequested, tasks.Record(handle.Id).ErrorMessage));
        await host.StopAsync();
    }

    [Fact]
    public async Task Manager_CancelUnknownId_CompletesAndChangesNothing()
    {
        var (host, tasks) = await TestHost.StartAsync();
        var gate = new TaskCompletionSource();
        var handle = tasks.Start<Work>("job", (_, _, _) => gate.Task);
        await tasks.WaitFor(info => info.State == BackgroundTaskState.Running);
        var changes = 0;
        tasks.Changed += (_, _) => changes++;
        // Cancelling an id the manager does not hold must complete without raising Changed or
        // flagging the running job.
        await tasks.CancelAsync(Guid.NewGuid());
        Assert.Equal(0, changes);
        Assert.False(tasks.Record(handle.Id).IsCancellationRequested);
        gate.SetResult();
        await handle.Completion;
        await host.StopAsync();
    }

    [Fact]
    public async Task Manager_HistoryLimitZero_KeepsNoFinishedRecord()
    {
        // A limit of 0 should drop every finished record as soon as it ends.
        var (host, tasks) = await TestHost.StartAsync(services => services.AddBackgroundTasks(options => options.CompletedHistoryLimit = 0));
        await tasks.Start<Work>("job", (_, _, _) => Task.CompletedTask).Completion;
        Assert.Empty(tasks.GetSnapshot());
        await host.StopAsync();
    }

    /// <summary>
    /// NaN and both infinities are rejected, as are values just outside the 0 to 100 range.
    /// </summary>
    [Theory]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    [InlineData(double.NegativeInfinity)]
    [InlineData(-0.1)]
    [InlineData(100.1)]
    public void Progress_OutsideZeroToHundred_Throws(double percent)
        => Assert.Throws<ArgumentOutOfRangeException>(() => new BackgroundTaskProgress(percent));

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    [Fact]
    public void Progress_ZeroAndHundred_AreAccepted()
        => Assert.Equal([0d, 100d], new[] { new BackgroundTaskProgress(0), new BackgroundTaskProgress(100) }.Select(progress => progress.Percent));
}
