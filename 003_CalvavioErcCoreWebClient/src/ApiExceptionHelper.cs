/*
 * Builds one-line exception messages, adding the ProblemDetails Detail for
 * ApiException<ProblemDetails>, and can wrap such exceptions in ErcServerException with the
 * original kept as inner exception.
 */
using System;

namespace Calvavio.ErcCoreWebClient;

public static class ApiExceptionHelper
{
    /// <summary>
    /// Only "\n" becomes a space, so a "\r" stays.
    /// </summary>
    private static string GetSingleLineMessage(this Exception ex) => ex.Message.Replace("\n", " ");

    public static string GetPossibleApiMessage(this Exception ex)
    {
        if (ex is ApiException<ProblemDetails> apiException)
            return apiException.GetSingleLineMessage() + " " + apiException.Result?.Detail;

        return ex.GetSingleLineMessage();
    }

    public static Exception EnrichPossibleApiException(this Exception ex)
    {
        if (ex is ApiException<ProblemDetails> apiException)
            return new ErcServerException(apiException.GetSingleLineMessage() + " " + apiException.Result?.Detail, ex);

        // Any other exception comes back as the same instance, unwrapped.
        return ex;
    }
}
