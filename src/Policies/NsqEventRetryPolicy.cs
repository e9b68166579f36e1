/*
 * Computes a retry delay that doubles with each attempt and stops growing at a given maximum.
 */
namespace TELMEVO.Notification.Orchestrator.Policies;

public static class NsqEventRetryPolicy
{
    public static TimeSpan ExponentialBackoff(int attempt, int baseSeconds, int maxSeconds)
    {
        // Attempts 0 and 1 both yield baseSeconds; base 2 at attempt 4 gives 2 × 2³ = 16 seconds,
        // which a max of 10 caps to 10.
        var seconds = baseSeconds * Math.Pow(2, Math.Max(0, attempt - 1));
        return TimeSpan.FromSeconds(Math.Min(seconds, maxSeconds));
    }
}
