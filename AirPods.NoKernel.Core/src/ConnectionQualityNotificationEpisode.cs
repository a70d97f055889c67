/*
 * Holds per-episode dismissal and reconnect-failure flags that Observe clears whenever a new
 * suspicion starts, or whenever the state leaves Suspected after having been Suspected or after a
 * failed reconnect.
 */
namespace AirPods.NoKernel.Core;

/// <summary>
/// Tracks whether the connection-quality notification was dismissed or its
/// reconnect failed during one evidence episode.
/// </summary>
public sealed class ConnectionQualityNotificationEpisode
{
    public bool Dismissed { get; private set; }

    public bool ReconnectFailed { get; private set; }

    public void Observe(
        ConnectionQualityState previousState,
        ConnectionQualityDecision decision)
    {
        if (decision.NewlySuspected)
        {
            Dismissed = false;
            ReconnectFailed = false;
            return;
        }

        // Example: going from Suspected to Healthy clears both flags, while going from Healthy to
        // Healthy keeps a lingering Dismissed unless ReconnectFailed is set.
        if (decision.State != ConnectionQualityState.Suspected &&
            (previousState == ConnectionQualityState.Suspected || ReconnectFailed))
        {
            Reset();
        }
    }

    public void MarkReconnectFailed() => ReconnectFailed = true;

    public void Dismiss() => Dismissed = true;

    public void Reset()
    {
        Dismissed = false;
        ReconnectFailed = false;
    }
}
