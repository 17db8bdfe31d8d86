using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Carries one stop cause through asynchronous work without threading a parameter
/// through the recognition pipeline. <see cref="AsyncLocal{T}"/> keeps the cause
/// attached to the flow that started the stop.
/// </summary>
public static class RecognitionStopTrace
{
    public sealed record Cause(string CorrelationId, string Source, string Reason, string Input);

    /// <summary>
    /// Restores the cause that was active before, so nested scopes unwind in reverse order when
    /// disposed.
    /// </summary>
    sealed class Scope(Cause? previous) : IDisposable
    {
        public void Dispose() => Ambient.Value = previous;
    }

    static readonly AsyncLocal<Cause?> Ambient = new();

    public static Cause? Current => Ambient.Value;

    public static IDisposable Begin(string source, string reason, string input = "not_applicable")
    {
        var previous = Ambient.Value;
        // Each Begin gets a fresh 32-hex-digit id ("N" format), even if a cause was already
        // active.
        Ambient.Value = new Cause(Guid.NewGuid().ToString("N"), source, reason, input);
        return new Scope(previous);
    }

    /// <summary>
    /// Returns the already-active stop story when one exists. Otherwise a new
    /// scope is begun for the given source and reason.
    /// </summary>
    public static IDisposable Ensure(string source, string reason)
    {
        if (Current is not null)
        {
            // This keeps the outer cause. Disposing this scope reassigns that same cause, so the
            // outer story stays intact.
            return new Scope(Current);
        }

        return Begin(source, reason);
    }

    /// <summary>
    /// Reads Current at call time. Outside any scope, the trace is "unscoped", the source falls
    /// back to the calling member's name, and the remaining fields use fixed placeholders.
    /// </summary>
    public static void Record(string stage, string? runtimeId = null, string? state = null,
        [CallerMemberName] string caller = "") =>
        DiagnosticLog.Info(
            "recognition-stop",
            $"stage={stage};trace={Current?.CorrelationId ?? "unscoped"};" +
            $"source={Current?.Source ?? caller};reason={Current?.Reason ?? "unspecified"};" +
            $"input={Current?.Input ?? "unknown"};runtime={runtimeId ?? "none"};state={state ?? "none"}");

    /// <summary>
    /// Outside any scope, every field except RuntimeId is null.
    /// </summary>
    public static object Payload(string runtimeId) => new
    {
        RuntimeId = runtimeId,
        CorrelationId = Current?.CorrelationId,
        Source = Current?.Source,
        Reason = Current?.Reason,
        Input = Current?.Input
    };
}
