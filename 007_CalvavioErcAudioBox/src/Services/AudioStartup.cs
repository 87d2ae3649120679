/*
 * Delays audio device detection at startup by reading a configured wait in seconds and then
 * waiting for it. When a desktop-readiness check is given, it polls that check once a second until
 * it passes, then waits the delay. The whole cycle repeats if the desktop is not ready afterwards.
 * Cancelling the shutdown token ends any wait with an exception.
 */
#nullable disable
using Microsoft.Extensions.Configuration;
using Serilog;
using System.Globalization;

namespace Calvavio.ErcAudioBox.Services;

internal static class AudioStartup
{
    internal const int DefaultDetectionDelaySeconds = 15;
    internal const string DetectionDelayKey = "AudioStartup:DetectionDelaySeconds";

    /// <summary>
    /// A missing key gives 15 seconds and "30" gives 30 seconds, while "-1", "301" or "abc" log a
    /// warning and also give 15 seconds; invariant culture keeps parsing independent of the machine
    /// locale.
    /// </summary>
    internal static TimeSpan GetDetectionDelay(IConfiguration configuration)
    {
        var raw = configuration[DetectionDelayKey];
        if (raw is null)
            return TimeSpan.FromSeconds(DefaultDetectionDelaySeconds);
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) && seconds is >= 0 and <= 300)
            return TimeSpan.FromSeconds(seconds);
        Log.Warning("{Setting} must be a whole number from 0 to 300; using {Default} seconds", DetectionDelayKey, DefaultDetectionDelaySeconds);
        return TimeSpan.FromSeconds(DefaultDetectionDelaySeconds);
    }

    internal static async Task WaitForDetectionAsync(IConfiguration configuration, CancellationToken shutdown, Func<bool> isDesktopReady = null)
    {
        shutdown.ThrowIfCancellationRequested();
        var delay = GetDetectionDelay(configuration);
        do
        {
            // With no check supplied, the invocation yields null, which is not false, so the poll
            // is skipped and only the delay runs, once.
            if (isDesktopReady?.Invoke() == false)
            {
                Log.Information("Waiting for the Windows desktop before starting audio device detection");
                do
                    await Task.Delay(TimeSpan.FromSeconds(1), shutdown);
                while (!isDesktopReady());
                Log.Information("Windows desktop is ready");
            }
            if (delay > TimeSpan.Zero)
            {
                Log.Information("Waiting {DelaySeconds} seconds before audio device detection so hardware can become ready", delay.TotalSeconds);
                await Task.Delay(delay, shutdown);
            }
            // This check catches a cancellation that arrives when no delay ran at all, such as a
            // zero delay with the desktop already ready.
            shutdown.ThrowIfCancellationRequested();
        } while (isDesktopReady?.Invoke() == false);
    }
}
