/*
 * A usage-limit error with a fixed 429 status and fixed message, plus an optional UTC time at
 * which requests may resume.
 */
using System;

namespace Calvavio.ErcDesigner.Services.AISupport
{
    public sealed class AiUsageLimitException : AiServiceException
    {
        public AiUsageLimitException(string errorCode, DateTime? retryAtUtc) : base(429, errorCode, "The monthly AI allowance has been reached.") => RetryAtUtc = retryAtUtc;
        public DateTime? RetryAtUtc { get; }
    }
}
