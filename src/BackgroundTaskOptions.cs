/*
 * Task settings: the history limit defaults to 100 and must not be negative.
 */
namespace Ixvidor.BackgroundTasks;

public sealed class BackgroundTaskOptions
{
    public int CompletedHistoryLimit { get; set; } = 100;
}
