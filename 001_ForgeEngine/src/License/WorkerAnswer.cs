/*
 * License check outcomes; AccountSession clears account keys on Expired or Revoked.
 */
namespace Forge.Engine.License;

public enum WorkerAnswer
{
    Lease = 0,
    KeyGood = 1,
    Expired = 2,
    Revoked = 3,
    Refused = 4,
    NoPlan = 5,
    Unreachable = 6,
}
