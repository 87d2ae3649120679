using System.Text;

namespace Calvavio.ErcPrimitives.Helpers;

/// <summary>
/// Classe helper per la gestione delle eccezioni.
/// </summary>
public static class ExceptionHelper
{
    /// <summary>
    /// Prende il messaggio dell'eccezione ed il messaggio di tutte le eccezioni interne
    /// </summary>
    /// <param name="ex">L'eccezione</param>
    public static string GetNestedMessage(this Exception ex)
    {
        // The outer message comes first with no leading newline; each inner message follows on its
        // own line, outermost to innermost.
        var sb = new StringBuilder(ex.Message);
        AppendInnerException(sb, ex);
        return sb.ToString();
    }

    private static void AppendInnerException(StringBuilder sb, Exception? ex)
    {
        // Recursion stops at the first exception without an inner one, so a lone exception yields
        // just its own message.
        if (ex is not {InnerException: not null})
            return;
            
        sb.AppendLine();
        sb.Append(ex.InnerException.Message);

        AppendInnerException(sb, ex.InnerException);
    }
}
