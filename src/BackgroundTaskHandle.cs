/*
 * A handle pairs a task id with its completion task and a cancel callback, which CancelAsync
 * invokes with that id.
 */
namespace Ixvidor.BackgroundTasks;

public class BackgroundTaskHandle
{
    private readonly Func<Guid, Task> _cancel;
    public BackgroundTaskHandle(Guid id, Task completion, Func<Guid, Task> cancel)
    {
        ArgumentNullException.ThrowIfNull(completion);
        ArgumentNullException.ThrowIfNull(cancel);
        Id = id;
        Completion = completion;
        _cancel = cancel;
    }

    public Guid Id { get; }
    public Task Completion { get; }
    public Task CancelAsync() => _cancel(Id);
}

public sealed class BackgroundTaskHandle<TResult> : BackgroundTaskHandle
{
    public BackgroundTaskHandle(Guid id, Task<TResult> completion, Func<Guid, Task> cancel) : base(id, completion, cancel) => Completion = completion;
    /// <summary>
    /// Hides the base property, and both return the same task object, which is typed only when
    /// accessed through this class.
    /// </summary>
    public new Task<TResult> Completion { get; }
}
