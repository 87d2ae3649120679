/*
 * Holds the outcome of a signature-code request and can be built only through its factory methods.
 * Success holds Code, and every other case holds Error. Status is set for HTTP failures and rate
 * limiting, IsTransportError only when no response arrived, and RetryAfter only for rate limiting.
 */
using System.Net;

namespace Calvavio.ErcCoreServer.Services;

/// <summary>Licensing signaturcode.</summary>
public sealed class SignCodeApiResult
{
    public bool IsSuccess { get; }
    public bool IsTransportError { get; }
    public string? Code { get; }
    public string? Error { get; }
    public HttpStatusCode? Status { get; }
    public TimeSpan? RetryAfter { get; private init; }

    private SignCodeApiResult(bool ok, bool transport, string? code, string? error, HttpStatusCode? status)
    {
        IsSuccess = ok;
        IsTransportError = transport;
        Code = code;
        Error = error;
        Status = status;
    }

    public static SignCodeApiResult Success(string code) => new(true, false, code, null, null);
    public static SignCodeApiResult Fail(string error, HttpStatusCode? status) => new(false, false, null, error, status);
    public static SignCodeApiResult TransportError(string message) => new(false, true, null, message, null);
    /// <summary>
    /// A protocol error has no status and differs from a transport error only in that
    /// IsTransportError is false.
    /// </summary>
    public static SignCodeApiResult ProtocolError(string message) => new(false, false, null, message, null);

    public static SignCodeApiResult RateLimited(TimeSpan retryAfter) => new(
        false, false, null, "RATE_LIMITED", HttpStatusCode.TooManyRequests)
    { RetryAfter = retryAfter };
}
