namespace Calvavio.ErcCoreWebClient;

/// <summary>
/// A call to the core's web API answered with an unexpected status code or an unreadable body.
/// The message spans several lines: the reason, the status and the start of the response body.
/// </summary>
public class ApiException : Exception
{
    public int StatusCode { get; }

    public string? Response { get; }

    public ApiException(string message, int statusCode, string? response, Exception? innerException)
        : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" +
               (response == null ? "(null)" : response.Substring(0, Math.Min(response.Length, 512))), innerException)
    {
        StatusCode = statusCode;
        Response = response;
    }
}

/// <summary>
/// An <see cref="ApiException"/> whose body could be read as <typeparamref name="TResult"/>.
/// </summary>
public class ApiException<TResult> : ApiException
{
    public TResult Result { get; }

    public ApiException(string message, int statusCode, string? response, TResult result, Exception? innerException)
        : base(message, statusCode, response, innerException)
    {
        Result = result;
    }
}

/// <summary>
/// Error body the core's controllers return (RFC 7807 problem details).
/// </summary>
public class ProblemDetails
{
    public string? Type { get; set; }

    public string? Title { get; set; }

    public int? Status { get; set; }

    public string? Detail { get; set; }

    public string? Instance { get; set; }
}

/// <summary>
/// An API failure re-thrown with the server's problem detail in its one-line message.
/// </summary>
public class ErcServerException : Exception
{
    public ErcServerException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// The core answered 404 on the client compatibility route: it is older than that route.
/// </summary>
public class ClientCompatibilityEndpointNotAvailableException : Exception
{
    public ClientCompatibilityEndpointNotAvailableException(Exception innerException)
        : base("The Calvavio server does not provide the client compatibility endpoint.", innerException)
    {
    }
}
