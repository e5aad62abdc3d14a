/*
 * An immutable progress report with an optional percentage and message.
 */
namespace Ixvidor.BackgroundTasks;

public sealed record BackgroundTaskProgress
{
    public BackgroundTaskProgress(double? percent = null, string? message = null)
    {
        // Null is accepted, and 0 and 100 are allowed, while NaN, infinities and values outside
        // that range throw.
        if (percent is < 0 or > 100 or double.NaN or double.PositiveInfinity or double.NegativeInfinity)
            throw new ArgumentOutOfRangeException(nameof(percent), "Progress must be between 0 and 100.");
        Percent = percent;
        Message = message;
    }

    public double? Percent { get; }
    public string? Message { get; }
}
