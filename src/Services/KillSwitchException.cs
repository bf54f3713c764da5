namespace RalsaDex.Services;

/// <summary>
/// Thrown when a kill switch could not be applied.
/// </summary>
public sealed class KillSwitchException : Exception
{
    public KillSwitchException(string message, uint status)
        : base(message)
    {
        Status = status;
    }

    public uint Status { get; }
}
