/*
 * An immutable snapshot of one task, in which Id and Title must be set when it is created.
 */
namespace Ixvidor.BackgroundTasks;

public sealed record BackgroundTaskInfo
{
    public required Guid Id { get; init; }
    public required string Title { get; init; }
    public BackgroundTaskState State { get; init; }
    public bool IsCancellationRequested { get; init; }
    public BackgroundTaskProgress? Progress { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Succeeded, Failed and Canceled count as completed, and any other state value does not.
    /// </summary>
    public bool IsCompleted => State is BackgroundTaskState.Succeeded or BackgroundTaskState.Failed or BackgroundTaskState.Canceled;
}
