/*
 * Checks an endpoint list for the three VoiceMeeter roles this code needs, and polls a
 * caller-supplied provider until they resolve as ready or the attempts run out.
 * ResolveRequiredRoles turns one snapshot into three flags. WaitForRequiredRolesAsync calls the
 * provider, resolves the roles, reports each attempt to an optional observer, and returns as soon
 * as the roles report IsReady. Otherwise it waits through an injectable delay and tries again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace LiveCaptionsTranslator.audio;

public static class VoiceMeeterEndpointAvailabilityWaiter
{
    /// <summary>
    /// Flags are passed in this order: Input as render, AUX Input as render, Out B1 as capture.
    /// Each flag only asks whether any endpoint matches, so duplicates still count as present. An
    /// empty collection gives three false flags.
    /// </summary>
    public static VoiceMeeterRequiredEndpointRoles ResolveRequiredRoles(
        IReadOnlyCollection<VbAudioEndpointState> endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        return new VoiceMeeterRequiredEndpointRoles(
            endpoints.Any(endpoint => IsStandardRole(endpoint.FriendlyName, "Voicemeeter Input")
                                      && endpoint.Flow == VoiceMeeterEndpointFlow.Render),
            endpoints.Any(endpoint => IsStandardRole(endpoint.FriendlyName, "Voicemeeter AUX Input")
                                      && endpoint.Flow == VoiceMeeterEndpointFlow.Render),
            endpoints.Any(endpoint => IsStandardRole(endpoint.FriendlyName, "Voicemeeter Out B1")
                                      && endpoint.Flow == VoiceMeeterEndpointFlow.Capture));
    }

    public static async Task<VoiceMeeterEndpointRoleWaitResult> WaitForRequiredRolesAsync(
        Func<CancellationToken, Task<IReadOnlyList<VbAudioEndpointState>>> endpointProvider,
        int maxAttempts,
        TimeSpan pollInterval,
        Action<VoiceMeeterEndpointRoleWaitObservation>? onObserved = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(endpointProvider);
        if (maxAttempts < 1)
            throw new ArgumentOutOfRangeException(nameof(maxAttempts));
        if (pollInterval < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(pollInterval));

        // Callers can supply their own delay so the loop can run without real waiting. The delay
        // receives the same token.
        delayAsync ??= Task.Delay;
        var stopwatch = Stopwatch.StartNew();
        // The loop always runs at least once because maxAttempts is at least 1, so both initial
        // values are always overwritten before they are used.
        IReadOnlyList<VbAudioEndpointState> lastEndpoints = Array.Empty<VbAudioEndpointState>();
        var lastRoles = new VoiceMeeterRequiredEndpointRoles(false, false, false);

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // Cancellation is checked before every provider call, not only inside the delay.
            cancellationToken.ThrowIfCancellationRequested();
            lastEndpoints = await endpointProvider(cancellationToken);
            lastRoles = ResolveRequiredRoles(lastEndpoints);
            onObserved?.Invoke(new VoiceMeeterEndpointRoleWaitObservation(
                attempt,
                maxAttempts,
                lastEndpoints.Count,
                lastRoles,
                stopwatch.Elapsed));

            if (lastRoles.IsReady)
            {
                return new VoiceMeeterEndpointRoleWaitResult(
                    Ready: true,
                    Attempts: attempt,
                    LastEndpointCount: lastEndpoints.Count,
                    MissingRoles: Array.Empty<string>(),
                    Elapsed: stopwatch.Elapsed);
            }

            // No delay follows the last attempt. For example, with maxAttempts 3 and a 500 ms
            // interval there are at most two delays, about 1 s of waiting plus provider time.
            if (attempt < maxAttempts)
                await delayAsync(pollInterval, cancellationToken);
        }

        // A failed result reports the endpoint count and the missing roles from the final attempt
        // only.
        return new VoiceMeeterEndpointRoleWaitResult(
            Ready: false,
            Attempts: maxAttempts,
            LastEndpointCount: lastEndpoints.Count,
            MissingRoles: lastRoles.MissingRoles,
            Elapsed: stopwatch.Elapsed);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, and accepts the exact name or the name
    /// followed by " (". For example, " voicemeeter input (2)" matches "Voicemeeter Input" but
    /// "Voicemeeter Input2" does not. A null name becomes empty and matches nothing.
    /// </summary>
    private static bool IsStandardRole(string? name, string roleName)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        return trimmed.Equals(roleName, StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith(roleName + " (", StringComparison.OrdinalIgnoreCase);
    }
}
