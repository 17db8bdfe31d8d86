namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Grace window of the metering heartbeat. Start marks a contact the server confirmed; failures
/// that follow are tolerated only until the window has passed since that contact. Reset closes
/// the window, so nothing is tolerated until the next confirmed contact.
/// </summary>
internal sealed class ContinuousFailureWindow(TimeSpan window)
{
    private readonly object gate = new();
    private DateTimeOffset? lastConfirmed;

    public void Start(DateTimeOffset confirmedAt)
    {
        lock (gate)
            lastConfirmed = confirmedAt;
    }

    public void Reset()
    {
        lock (gate)
            lastConfirmed = null;
    }

    /// <summary>
    /// With a 60 s window and a confirmed contact at 0 s, a failure at 30 s is still inside the
    /// grace window, while one at 60 s is not.
    /// </summary>
    public bool IsWithinGrace(DateTimeOffset now)
    {
        lock (gate)
            return lastConfirmed is { } confirmed && now - confirmed < window;
    }
}
