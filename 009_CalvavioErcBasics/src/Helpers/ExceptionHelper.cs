using System.Text;

namespace Calvavio.ErcBasics.Helpers;

/// <summary>
/// Provides extension methods for exceptions.
/// </summary>
public static class ExceptionHelper
{
    /// <summary>
    /// Retrieves the nested exception message from the given exception and its inner exceptions.
    /// </summary>
    /// <param name="ex">The exception to retrieve the nested message from.</param>
    /// <returns>The nested exception message.</returns>
    public static string GetNestedMessage(this Exception ex)
    {
        StringBuilder sb = new StringBuilder(ex.Message);
        AppendInnerException(sb, ex);
        return sb.ToString();
    }

    private static void AppendInnerException(StringBuilder sb, Exception ex)
    {
        if (ex?.InnerException != null)
        {
            sb.AppendLine();
            sb.Append(ex.InnerException.Message);
            // Recursive call right here:
            AppendInnerException(sb, ex.InnerException);
        }
    }
}
