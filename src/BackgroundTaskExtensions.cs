/*
 * Registers background task services and named schedules with a service collection.
 * AddBackgroundTasks adds validated options, a TimeProvider, the task manager and a hosted
 * lifetime service. Each schedule method builds a BackgroundTaskSchedule whose delegate starts the
 * given work under the schedule's name, and startup schedules pass no interval. AddSchedule then
 * rejects blank or duplicate names, makes sure the shared services exist, and adds the schedule as
 * a singleton instance.
 */
using System;
using System.Linq;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixvidor.BackgroundTasks.Internal;

namespace Ixvidor.BackgroundTasks;

public static class BackgroundTaskExtensions
{
    public static IServiceCollection AddBackgroundTasks(this IServiceCollection services, Action<BackgroundTaskOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A negative limit fails when the host starts, and this includes a value set by the
        // configure callback.
        services.AddOptions<BackgroundTaskOptions>()
            .Validate(options => options.CompletedHistoryLimit >= 0, "CompletedHistoryLimit must not be negative.")
            .ValidateOnStart();
        if (configure is not null)
            services.Configure(configure);

        // TryAdd keeps any earlier registration, so the repeated AddBackgroundTasks calls from
        // AddSchedule replace nothing already there.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<IBackgroundTaskManager, BackgroundTaskManager>();
        services.AddHostedService<BackgroundTaskLifetime>();
        return services;
    }

    public static IServiceCollection AddStartupBackgroundTask<TService>(this IServiceCollection services,
        string name,
        Func<TService, IProgress<BackgroundTaskProgress>, CancellationToken, Task> execute)
        where TService : class
    {
        ArgumentNullException.ThrowIfNull(execute);

        return AddSchedule(services, new BackgroundTaskSchedule(
            name,
            null,
            true,
            tasks => tasks.Start<TService>(name, execute)));
    }

    public static IServiceCollection AddPeriodicBackgroundTask<TService>(this IServiceCollection services,
        string name,
        TimeSpan interval,
        Func<TService, IProgress<BackgroundTaskProgress>, CancellationToken, Task> execute,
        bool runOnStartup = false)
        where TService : class
    {
        ArgumentNullException.ThrowIfNull(execute);
        // Task.Delay accepts at most uint.MaxValue - 1 milliseconds, about 49.7 days, so longer
        // and non-positive intervals are rejected at registration.
        if (interval <= TimeSpan.Zero || interval.TotalMilliseconds > uint.MaxValue - 1)
            throw new ArgumentOutOfRangeException(nameof(interval), "Interval must be within the Task.Delay range.");

        return AddSchedule(services, new BackgroundTaskSchedule(
            name,
            interval,
            runOnStartup,
            tasks => tasks.Start<TService>(name, execute)));
    }

    private static IServiceCollection AddSchedule(IServiceCollection services, BackgroundTaskSchedule schedule)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(schedule.Name);
        // Names compare ordinally, so 'Sync' and 'sync' are distinct triggers, and only schedules
        // added as instances are found.
        if (services.Any(item => item.ImplementationInstance is BackgroundTaskSchedule existing &&
            string.Equals(existing.Name, schedule.Name, StringComparison.Ordinal)))
            throw new InvalidOperationException($"Background task trigger '{schedule.Name}' is already registered.");

        services.AddBackgroundTasks();
        services.AddSingleton(schedule);
        return services;
    }
}
