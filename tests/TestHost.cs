/*
 * Test helpers: a Generic Host built the way an application builds one, a FakeTimeProvider that
 * signals each timer it creates, a logger provider that keeps error entries, and a wait on Changed.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace Ixvidor.BackgroundTasks.Tests;

/// <summary>
/// Registered as scoped by TestHost. Each job gets its own instance, and Disposed shows when that
/// job's scope has ended.
/// </summary>
public sealed class Work : IDisposable
{
    public TaskCompletionSource Gate { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public int Runs;
    public bool Disposed;
    public void Dispose() => Disposed = true;
}

public sealed class SignalingTime : FakeTimeProvider
{
    public SemaphoreSlim Timers { get; } = new(0);

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        var timer = base.CreateTimer(callback, state, dueTime, period);
        // Each created timer releases one count, so NextTimer can wait for the moment the code
        // under test starts waiting on fake time.
        Timers.Release();
        return timer;
    }

    /// <summary>
    /// On timeout, WaitAsync yields false, and the continuation fails the test with "no timer".
    /// </summary>
    public Task NextTimer() => Timers.WaitAsync(TimeSpan.FromSeconds(10)).ContinueWith(t => Assert.True(t.Result, "no timer"));
}

/// <summary>
/// The provider returns itself for every category. It keeps the formatted message and the exception
/// of each Error or Critical entry in a concurrent queue, because entries can arrive from
/// background threads.
/// </summary>
public sealed class ErrorLog : ILoggerProvider, ILogger
{
    public ConcurrentQueue<(string Message, Exception? Error)> Entries { get; } = new();
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (IsEnabled(logLevel))
            Entries.Enqueue((formatter(state, exception), exception));
    }
    public void Dispose() { }
}

public static class TestHost
{
    public static IHost Build(Action<IServiceCollection>? configure = null, TimeProvider? time = null, ErrorLog? log = null)
    {
        var builder = Host.CreateApplicationBuilder();
        // Clearing the default providers leaves ErrorLog, when given, as the only logging sink.
        builder.Logging.ClearProviders();
        if (log is not null)
            builder.Logging.AddProvider(log);
        // The given TimeProvider is registered before the library registration runs. The tests
        // expect the library to use this instance.
        if (time is not null)
            builder.Services.AddSingleton(time);
        builder.Services.AddScoped<Work>();
        (configure ?? (services => services.AddBackgroundTasks())).Invoke(builder.Services);
        return builder.Build();
    }

    public static async Task<(IHost Host, IBackgroundTaskManager Tasks)> StartAsync(Action<IServiceCollection>? configure = null, TimeProvider? time = null, ErrorLog? log = null)
    {
        var host = Build(configure, time, log);
        await host.StartAsync();
        return (host, host.Services.GetRequiredService<IBackgroundTaskManager>());
    }

    /// <summary>Completes with the first record that matches, checked now and after each Changed.</summary>
    public static Task<BackgroundTaskInfo> WaitFor(this IBackgroundTaskManager tasks, Func<BackgroundTaskInfo, bool> match)
    {
        // Asynchronous continuations keep the awaiting test code from running inside the Changed
        // raise.
        var found = new TaskCompletionSource<BackgroundTaskInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Check()
        {
            if (tasks.GetSnapshot().FirstOrDefault(match) is { } info)
                found.TrySetResult(info);
        }
        // The handler is attached before the first check, so a change between the check and the
        // subscription is not missed.
        tasks.Changed += (_, _) => Check();
        Check();
        return found.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Single throws if the record is absent, for example after the history limit has dropped it.
    /// </summary>
    public static BackgroundTaskInfo Record(this IBackgroundTaskManager tasks, Guid id) => tasks.GetSnapshot().Single(info => info.Id == id);
}
