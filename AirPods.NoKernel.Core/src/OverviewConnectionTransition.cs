/*
 * Turns successive home-state strings into a connected flag plus entry and exit animation flags
 * for the overview. The tracker remembers the previous connected value: the first Update only
 * records it and never animates, while later calls animate entry on a false-to-true change and
 * exit on true-to-false.
 */
using System;

namespace AirPods.NoKernel.Core;

internal readonly record struct OverviewConnectionTransitionDecision(
    bool IsConnected,
    bool AnimateEntry,
    bool AnimateExit);

internal sealed class OverviewConnectionTransitionTracker
{
    private bool _initialized;
    private bool _wasConnected;

    public OverviewConnectionTransitionDecision Update(string homeState)
    {
        var isConnected = string.Equals(
            homeState,
            ConnectionDoctorClassifier.ConnectedToThisPc,
            StringComparison.OrdinalIgnoreCase);

        if (!_initialized)
        {
            _initialized = true;
            _wasConnected = isConnected;
            return new OverviewConnectionTransitionDecision(isConnected, false, false);
        }

        var decision = new OverviewConnectionTransitionDecision(
            isConnected,
            AnimateEntry: isConnected && !_wasConnected,
            AnimateExit: !isConnected && _wasConnected);
        _wasConnected = isConnected;
        return decision;
    }
}
