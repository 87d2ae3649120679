using System.Globalization;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Calvavio.ErcAudioBox.Services;

/// <summary>
/// Resolves startup behaviour that needs no audio hardware so that the timing rules can be
/// unit-tested without loading ManagedBass or driver bindings. The values are read from
/// configuration on every start (no code change needed to retune a deployment), and a malformed
/// or out-of-range value falls back to the safe default with a warning rather than crashing the
/// service at startup.
/// </summary>
internal static class AudioStartup
{
    internal const int DefaultDetectionDelaySeconds = 15;

    internal const string DetectionDelayKey = "AudioStartup:DetectionDelaySeconds";

    internal static TimeSpan GetDetectionDelay(IConfiguration configuration)
    {
        string? configured = configuration[DetectionDelayKey];
        if (configured is null)
        {
            return TimeSpan.FromSeconds(DefaultDetectionDelaySeconds);
        }

        if (int.TryParse(configured, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds)
            && seconds is >= 0 and <= 300)
        {
            return TimeSpan.FromSeconds(seconds);
        }

        Log.Warning("{Setting} must be a whole number from 0 to 300; using {Default} seconds",
            DetectionDelayKey, DefaultDetectionDelaySeconds);
        return TimeSpan.FromSeconds(DefaultDetectionDelaySeconds);
    }

    /// <summary>
    /// Waits the configured delay so audio hardware can finish bring-up before device
    /// enumeration. Cancelling the shutdown token cancels the wait.
    /// </summary>
    internal static async Task WaitForDetectionAsync(IConfiguration configuration, CancellationToken shutdown)
    {
        shutdown.ThrowIfCancellationRequested();
        TimeSpan delay = GetDetectionDelay(configuration);
        if (delay > TimeSpan.Zero)
        {
            Log.Information("Waiting {DelaySeconds} seconds before audio device detection so hardware can become ready",
                delay.TotalSeconds);
            await Task.Delay(delay, shutdown);
        }

        shutdown.ThrowIfCancellationRequested();
    }
}
