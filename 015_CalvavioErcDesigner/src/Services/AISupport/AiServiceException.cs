/*
 * Base error for failed AI service calls, carrying the HTTP status code, a service error code and
 * the optional raw response body.
 */
using System;

namespace Calvavio.ErcDesigner.Services.AISupport;
public class AiServiceException : Exception
{
    public AiServiceException(int statusCode, string errorCode, string message, string? responseBody = null) : base(message)
    {
        StatusCode = statusCode; ErrorCode = errorCode; ResponseBody = responseBody;
    }
    public int StatusCode { get; }
    public string ErrorCode { get; }
    public string? ResponseBody { get; }
}
