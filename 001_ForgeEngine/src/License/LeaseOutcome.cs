namespace Forge.Engine.License;

/// What the whole lease flow came down to: the decision, the worker's answer, and the
/// lease file this machine holds (proof for the next run while the worker can't answer).
public sealed record LeaseOutcome(LeaseDecision Decision, WorkerAnswer Answer, long LeaseEnds, byte[]? Lease = null);
