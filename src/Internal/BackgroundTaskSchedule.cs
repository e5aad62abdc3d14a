/*
 * Bundles a job name, nullable interval, startup flag and starting delegate.
 */
using System;

namespace Ixvidor.BackgroundTasks.Internal;

internal sealed record BackgroundTaskSchedule(
    string Name,
    TimeSpan? Interval,
    bool RunOnStartup,
    Func<IBackgroundTaskManager, BackgroundTaskHandle> Start);
