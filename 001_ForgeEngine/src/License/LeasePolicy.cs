namespace Forge.Engine.License;

/// What Forge will do about the key: remove it or not, and why.
public sealed record LeaseDecision(bool Remove, string Why)
{
    /// No decision at all — the run is as it was.
    public static readonly LeaseDecision Keep = new(false, "");
}

public static class LeasePolicy
{
    /// How long Forge allows the worker's silence before it removes the key.
    public static readonly TimeSpan NoContact = TimeSpan.FromDays(30);

    /// <summary>
    /// Worker refusals win first; an ended key is removed even if the worker says it is good.
    /// Silence counts only when the worker gave no good answer: with last contact 31 days ago the
    /// key is removed, with exactly 30 days it stays.
    /// </summary>
    public static LeaseDecision Decide(DateTimeOffset now, DateTimeOffset? keyEnds, WorkerAnswer answer, DateTimeOffset? lastContact, DateTimeOffset firstCheck)
        => answer switch
        {
            WorkerAnswer.Expired => new(true, "expired"),
            WorkerAnswer.Revoked => new(true, "revoked"),
            WorkerAnswer.NoPlan => new(true, "plan"),
            _ when keyEnds is { } e && e < now => new(true, "ended"),
            _ when answer is WorkerAnswer.KeyGood => LeaseDecision.Keep,
            _ when now - (lastContact ?? firstCheck) > NoContact => new(true, "no-contact"),
            _ => LeaseDecision.Keep
        };
}
