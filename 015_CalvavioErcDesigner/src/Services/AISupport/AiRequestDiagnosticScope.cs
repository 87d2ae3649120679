/*
 * Tracks one AI request for logging. Begin creates a scope that becomes the ambient Current for
 * the async flow, remembers the previous scope and logs the start. Callers record phases, HTTP
 * calls, service errors, retries and tool runs, which update the last-known phase, status, error
 * code and server request ID and write Serilog entries. Complete logs the final outcome once, at
 * Error level when given an exception. Dispose completes the scope if needed and restores the
 * previous ambient scope.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Serilog;

namespace Calvavio.ErcDesigner.Services.AISupport;

/// <summary>
/// Carries a safe diagnostic ID and the latest request phase across the UI,
/// orchestration, HTTP, and tool layers. It intentionally contains no prompts,
/// tool arguments, responses, credentials, or user context.
/// </summary>
internal sealed class AiRequestDiagnosticScope : IDisposable
{
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly AiRequestDiagnosticScope? _previousScope;
    /// <summary>
    /// Ensures Complete logs only once, whether it is called explicitly or from Dispose.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Incremented with Interlocked, so concurrent HTTP calls get distinct numbers starting at 1.
    /// </summary>
    private int _httpCallCount;

    private AiRequestDiagnosticScope(string diagnosticId)
    {
        DiagnosticId = diagnosticId;
        StartedAtUtc = DateTime.UtcNow;
        LastPhase = "Starting";
        // Saving the outer scope allows nesting, because Dispose puts the outer scope back as
        // Current.
        _previousScope = AmbientScope.Value;
        AmbientScope.Value = this;
        Log.Information("Designer AI request started. DiagnosticId={DiagnosticId}", DiagnosticId);
    }

    public static AiRequestDiagnosticScope? Current => AmbientScope.Value;
    public string DiagnosticId { get; }
    public DateTime StartedAtUtc { get; }
    public string? LastPhase { get; private set; }
    public int? LastHttpStatusCode { get; private set; }
    public string? LastServiceErrorCode { get; private set; }
    public string? LastServerRequestId { get; private set; }
    public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;

    public static AiRequestDiagnosticScope Begin(string diagnosticId)
    {
        if (string.IsNullOrWhiteSpace(diagnosticId)) throw new ArgumentException("A diagnostic ID is required.", nameof(diagnosticId));
        return new AiRequestDiagnosticScope(diagnosticId);
    }

    /// <summary>
    /// A detail starting with "Using:" wins. Otherwise "Execute Work Item 3, step" becomes "Execute
    /// Work Item 3"; after that a non-blank detail is used, then the title, then "Processing".
    /// </summary>
    public void SetPhaseFromProgress(string? title, string? detail = null)
    {
        string normalizedDetail = detail?.Trim() ?? string.Empty;
        if (normalizedDetail.StartsWith("Using:", StringComparison.OrdinalIgnoreCase))
        {
            SetPhase(normalizedDetail);
            return;
        }
        string normalizedTitle = title?.Trim() ?? string.Empty;
        if (normalizedTitle.StartsWith("Execute Work Item", StringComparison.OrdinalIgnoreCase))
            SetPhase(normalizedTitle.Split(',')[0]);
        else if (!string.IsNullOrWhiteSpace(normalizedDetail))
            SetPhase(normalizedDetail);
        else
            SetPhase(normalizedTitle.Length == 0 ? "Processing" : normalizedTitle);
    }

    /// <summary>
    /// Clears the previous status, error code and server ID so a new call never reports values left
    /// over from an earlier one.
    /// </summary>
    public int BeginHttpCall()
    {
        int callNumber = Interlocked.Increment(ref _httpCallCount);
        LastHttpStatusCode = null;
        LastServiceErrorCode = null;
        LastServerRequestId = null;
        Log.Debug("Designer AI HTTP request started. DiagnosticId={DiagnosticId} HttpCall={HttpCall} Phase={Phase}",
            DiagnosticId, callNumber, LastPhase);
        return callNumber;
    }

    public void RecordHttpResponse(int callNumber, int statusCode, long durationMilliseconds, string? serverRequestId)
    {
        LastHttpStatusCode = statusCode;
        // A blank ID keeps the stored value, which is normally null after BeginHttpCall.
        if (!string.IsNullOrWhiteSpace(serverRequestId)) LastServerRequestId = serverRequestId;
        Log.Information("Designer AI HTTP response received. DiagnosticId={DiagnosticId} HttpCall={HttpCall} StatusCode={StatusCode} DurationMs={DurationMs} ServerRequestId={ServerRequestId}",
            DiagnosticId, callNumber, statusCode, durationMilliseconds, LastServerRequestId);
    }

    public void RecordHttpFailure(int callNumber, Exception? exception, long durationMilliseconds)
    {
        // Appends the failure to the current phase; SetPhase then caps the combined text at 160
        // characters.
        SetPhase($"{LastPhase} / AI service request {callNumber} failed");
        Log.Warning("Designer AI HTTP request failed. DiagnosticId={DiagnosticId} HttpCall={HttpCall} DurationMs={DurationMs} ExceptionType={ExceptionType} ErrorMessage={ErrorMessage}",
            DiagnosticId, callNumber, durationMilliseconds, exception?.GetType().FullName, exception?.Message);
    }

    public void RecordServiceError(int statusCode, string? errorCode)
    {
        LastHttpStatusCode = statusCode;
        LastServiceErrorCode = string.IsNullOrWhiteSpace(errorCode) ? null : errorCode;
        SetPhase("AI service returned an error");
    }

    /// <summary>
    /// The log rounds the delay up to whole seconds, so 1.65 s is logged as 2.
    /// </summary>
    public void RecordRateLimitRetry(int retryAttempt, int maximumRetries, TimeSpan delay)
    {
        SetPhase($"Waiting for AI processing limit retry {retryAttempt}/{maximumRetries}");
        Log.Warning("Designer AI request temporarily rate limited. DiagnosticId={DiagnosticId} RetryAttempt={RetryAttempt} MaximumRetries={MaximumRetries} RetryAfterSeconds={RetryAfterSeconds}",
            DiagnosticId, retryAttempt, maximumRetries, Math.Ceiling(delay.TotalSeconds));
    }

    /// <summary>
    /// The phase text uses the rate-limit retry maximum as its denominator, and the delay is logged
    /// unrounded.
    /// </summary>
    public void RecordConnectionRetry(int retryAttempt, TimeSpan delay)
    {
        SetPhase($"Waiting for AI connection retry {retryAttempt}/{AiRateLimitRetry.MaximumRetries}");
        Log.Warning("Designer AI connection interrupted. DiagnosticId={DiagnosticId} RetryAttempt={RetryAttempt} RetryAfterSeconds={RetryAfterSeconds}",
            DiagnosticId, retryAttempt, delay.TotalSeconds);
    }

    public void RecordToolStarted(string toolName) => SetPhase("Tool: " + NormalizeIdentifier(toolName));

    public void RecordToolCompleted(string toolName, long durationMilliseconds)
    {
        Log.Debug("Designer AI tool completed. DiagnosticId={DiagnosticId} ToolName={ToolName} DurationMs={DurationMs}",
            DiagnosticId, NormalizeIdentifier(toolName), durationMilliseconds);
    }

    public void RecordToolFailure(string toolName, Exception? exception, long durationMilliseconds)
    {
        SetPhase("Tool failed: " + NormalizeIdentifier(toolName));
        Log.Warning("Designer AI tool failed. DiagnosticId={DiagnosticId} ToolName={ToolName} DurationMs={DurationMs} ExceptionType={ExceptionType} ErrorMessage={ErrorMessage}",
            DiagnosticId, NormalizeIdentifier(toolName), durationMilliseconds, exception?.GetType().FullName, exception?.Message);
    }

    /// <summary>
    /// Only the first call logs anything; later calls, including the one from Dispose, return
    /// immediately.
    /// </summary>
    public void Complete(string outcome, Exception? exception = null)
    {
        if (_completed) return;
        _completed = true;
        _stopwatch.Stop();
        if (exception is null)
            Log.Information("Designer AI request finished. DiagnosticId={DiagnosticId} Outcome={Outcome} DurationMs={DurationMs} LastPhase={LastPhase} HttpStatusCode={HttpStatusCode} ServiceErrorCode={ServiceErrorCode} ServerRequestId={ServerRequestId}",
                DiagnosticId, outcome, ElapsedMilliseconds, LastPhase, LastHttpStatusCode, LastServiceErrorCode, LastServerRequestId);
        else
            Log.Error(exception, "Designer AI request failed. DiagnosticId={DiagnosticId} Outcome={Outcome} DurationMs={DurationMs} LastPhase={LastPhase} HttpStatusCode={HttpStatusCode} ServiceErrorCode={ServiceErrorCode} ServerRequestId={ServerRequestId}",
                DiagnosticId, outcome, ElapsedMilliseconds, LastPhase, LastHttpStatusCode, LastServiceErrorCode, LastServerRequestId);
    }

    public void Dispose()
    {
        if (!_completed) Complete("ScopeDisposedWithoutOutcome", null);
        // Restores the outer scope only while this scope is still Current, so an out-of-order
        // dispose leaves another scope in place.
        if (ReferenceEquals(AmbientScope.Value, this)) AmbientScope.Value = _previousScope;
    }

    /// <summary>
    /// A blank phase becomes "Processing", and text is trimmed and cut to 160 characters; setting
    /// the same phase again does not log a second time.
    /// </summary>
    public void SetPhase(string? phase)
    {
        string normalized = string.IsNullOrWhiteSpace(phase) ? "Processing" : phase.Trim();
        if (normalized.Length > 160) normalized = normalized[..160];
        if (string.Equals(LastPhase, normalized, StringComparison.Ordinal)) return;
        LastPhase = normalized;
        Log.Debug("Designer AI request phase changed. DiagnosticId={DiagnosticId} Phase={Phase} ElapsedMs={ElapsedMs}",
            DiagnosticId, LastPhase, ElapsedMilliseconds);
    }

    /// <summary>
    /// A blank name becomes "Unknown", and longer names are cut to 120 characters.
    /// </summary>
    private static string NormalizeIdentifier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Unknown";
        string normalized = value.Trim();
        return normalized.Length <= 120 ? normalized : normalized[..120];
    }

    /// <summary>
    /// AsyncLocal flows with the execution context, so each concurrent request's async chain sees
    /// its own scope.
    /// </summary>
    private static readonly AsyncLocal<AiRequestDiagnosticScope?> AmbientScope = new();
}
