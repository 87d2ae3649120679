/*
 * Signals that the AI cloud service cannot be reached; the message is fixed, and the error code
 * and optional endpoint are kept as properties.
 */
using System;

namespace Calvavio.ErcDesigner.Services.AISupport;

public sealed class AiSupportCloudUnavailableException : Exception
{
    public AiSupportCloudUnavailableException(
        string errorCode = "AI_CLOUD_NOT_AVAILABLE",
        string? endpoint = null)
        : base("AI_CLOUD_NOT_AVAILABLE") =>
        (ErrorCode, Endpoint) = (errorCode, endpoint);

    public string ErrorCode { get; }
    public string? Endpoint { get; }
}
