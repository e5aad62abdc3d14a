/*
 * A host application that uses Ixvidor.BackgroundTasks: a startup task and a periodic task, a job
 * without a result, one with a result and progress, one cancelled and one that fails, then the
 * snapshot of every record.
 */
using Ixvidor.BackgroundTasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddScoped<Reporter>();
// A CompletedHistoryLimit of 20 caps the finished records kept for GetSnapshot. The history test
// in this document expects the oldest finished records to be dropped first once the cap is passed.
builder.Services.AddBackgroundTasks(options => options.CompletedHistoryLimit = 20);
builder.Services.AddStartupBackgroundTask<Reporter>("warm-up", (reporter, _, _) => reporter.Say("warming up"));
// With runOnStartup set to true, the heartbeat runs once when the host starts and then once after
// each 200 ms interval. Each run becomes its own record titled "heartbeat".
builder.Services.AddPeriodicBackgroundTask<Reporter>("heartbeat", TimeSpan.FromMilliseconds(200), (reporter, _, _) => reporter.Say("heartbeat"), runOnStartup: true);

using var host = builder.Build();
await host.StartAsync();
var tasks = host.Services.GetRequiredService<IBackgroundTaskManager>();

// Changed is raised after every state change; this observer waits for the scheduled runs.
var scheduled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
// The handler reads a fresh snapshot on every change. It completes `scheduled` once the warm-up
// record has finished and at least two heartbeat records have finished. TrySetResult makes later
// raises harmless after that.
tasks.Changed += (_, _) =>
{
    var snapshot = tasks.GetSnapshot();
    if (snapshot.Any(info => info.Title == "warm-up" && info.IsCompleted) && snapshot.Count(info => info.Title == "heartbeat" && info.IsCompleted) >= 2)
        scheduled.TrySetResult();
};

// Awaiting Completion here makes "hello from a job" print before the sum job starts.
await tasks.Start<Reporter>("hello", (reporter, _, _) => reporter.Say("hello from a job")).Completion;

// SumAsync(10) returns 1+2+…+10 = 55. Along the way it reports 10%, 20%, … up to 100% with the
// message "added 10".
var sum = tasks.Start<Reporter, int>("sum", (reporter, progress, token) => reporter.SumAsync(10, progress, token));
Console.WriteLine($"Sum of 1..10: {await sum.Completion}");

// Task.Delay with Timeout.Infinite can end only through the token. The job therefore stays running
// until CancelAsync signals it.
var slow = tasks.Start<Reporter>("slow", (_, _, token) => Task.Delay(Timeout.Infinite, token));
await slow.CancelAsync();
// A cancelled job's Completion throws OperationCanceledException. It is caught so the example can
// go on.
try { await slow.Completion; } catch (OperationCanceledException) { }

// The lambda throws before returning a task. The tests in this document expect that run to end
// Failed, with the exception's message as ErrorMessage.
var broken = tasks.Start<Reporter>("broken", (_, _, _) => throw new InvalidOperationException("Something went wrong."));
try { await broken.Completion; } catch (InvalidOperationException) { }

await scheduled.Task;
foreach (var info in tasks.GetSnapshot())
    Console.WriteLine($"{info.Title,-10} {info.State,-10} {(info.Progress?.Percent is { } percent ? $"{percent}%" : ""),5} {info.Progress?.Message,-10} {info.ErrorMessage}");

// ClearCompleted keeps active records, as the history test expects. The count printed next can be
// above zero if a heartbeat run is in progress.
tasks.ClearCompleted();
Console.WriteLine($"Records left after ClearCompleted: {tasks.GetSnapshot().Count}");
await host.StopAsync();

internal sealed class Reporter
{
    public Task Say(string text)
    {
        Console.WriteLine(text);
        return Task.CompletedTask;
    }

    public async Task<int> SumAsync(int last, IProgress<BackgroundTaskProgress> progress, CancellationToken token)
    {
        var total = 0;
        for (var i = 1; i <= last; i++)
        {
            total += i;
            // Multiplying by 100.0 first keeps the division in floating point: i = 3 with last =
            // 10 gives 30.0, where integer division would give 0 for every i below 10.
            progress.Report(new BackgroundTaskProgress(100.0 * i / last, $"added {i}"));
            // The delay observes the token, so cancelling ends the loop with
            // OperationCanceledException instead of returning a partial total.
            await Task.Delay(20, token);
        }
        return total;
    }
}
