/*
 * Defines a rate-limit error that carries an optional server-suggested wait, and a helper that
 * retries a send when it throws that error. Each retry waits the suggested time, defaulting to 60
 * s and never less than 1 s, plus 250 to 1250 ms of jitter. A third consecutive rate-limit error,
 * any other exception, or cancellation propagates to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calvavio.ErcDesigner.Services.AISupport;

public sealed class AiRateLimitedException : AiServiceException
{
    public AiRateLimitedException(int statusCode, string message, string? responseBody, TimeSpan? retryAfter,
        string errorCode = "ai_rate_limited")
        : base(statusCode, errorCode, message, responseBody) =>
        RetryAfter = retryAfter;

    public TimeSpan? RetryAfter { get; }
}

internal static class AiRateLimitRetry
{
    internal const int MaximumRetries = 2;

    internal static TimeSpan Delay(TimeSpan? retryAfter, double jitter)
    {
        TimeSpan wait = retryAfter ?? TimeSpan.FromSeconds(60);
        if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
        // With retryAfter 0.5 s and jitter 0.4, the result is 1 s + 250 ms + 400 ms = 1.65 s.
        return wait + TimeSpan.FromMilliseconds(250 + (Math.Clamp(jitter, 0d, 1d) * 1000));
    }

    internal static async Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> send, CancellationToken ct,
        Action<int, TimeSpan>? onRetry = null, Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        // The wait function is injectable; by default Task.Delay honours ct, so cancellation
        // during a wait throws.
        wait ??= Task.Delay;
        for (int attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // The catch filter lets attempts 0 and 1 retry, so send runs at most three times
            // before attempt 2's error escapes.
            try { return await send(ct); }
            catch (AiRateLimitedException error) when (attempt < MaximumRetries)
            {
                TimeSpan delay = Delay(error.RetryAfter, Random.Shared.NextDouble());
                onRetry?.Invoke(attempt + 1, delay);
                await wait(delay, ct);
            }
        }
    }
}
