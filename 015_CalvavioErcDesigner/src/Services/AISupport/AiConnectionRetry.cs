using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Calvavio.ErcDesigner.Services.AISupport;

/// <summary>
/// Zentrale Erkennung und Wiederholung transienter KI-Verbindungsfehler.
/// Dieser Handler ist der gemeinsame Zugriffspunkt für KI-Aufrufer.
/// </summary>
internal static class AiConnectionRetry
{
    /// <summary>
    /// Höchstzahl der Wiederholungen nach dem Erstversuch.
    /// </summary>
    internal const int MaximumRetries = 2;

    /// <summary>
    /// Liefert <c>true</c>, wenn die Ausnahme auf einen flüchtigen Transportfehler
    /// zurückzugehen scheint.
    ///
    /// Nur <see cref="HttpRequestException"/> ohne HTTP-Statuscode kommt in Frage:
    /// * <see cref="HttpRequestError.ConnectionError"/>/<see cref="HttpRequestError.ResponseEnded"/>
    ///   decken verworfene Verbindungen und ein vorzeitiges Stream-Ende ab.
    /// * Die innere Fehlerkette prüft auf NetworkDown, NetworkUnreachable, NetworkReset,
    ///   ConnectionAborted (10053), <see cref="SocketError.ConnectionReset"/> (10054),
    ///   TimedOut und HostUnreachable.
    /// HTTP-Statuscodefehler (400/401/429/5xx) bleiben nicht transient.
    /// </summary>
    internal static bool IsTransient(Exception exception)
    {
        if (exception is not HttpRequestException httpRequestException)
        {
            return false;
        }

        // Ausnahmen mit HTTP-Statuscode sind fachlich, Wiederholung ist falsch.
        if (httpRequestException.StatusCode.HasValue)
        {
            return false;
        }

        HttpRequestError error = httpRequestException.HttpRequestError;
        if (error is HttpRequestError.ConnectionError or HttpRequestError.ResponseEnded)
        {
            return true;
        }

        for (Exception? inner = httpRequestException.InnerException; inner != null; inner = inner.InnerException)
        {
            if (inner is not SocketException socketException)
            {
                continue;
            }

            SocketError socketError = socketException.SocketErrorCode;
            return socketError is SocketError.NetworkDown
                                  or SocketError.NetworkUnreachable
                                  or SocketError.NetworkReset
                                  or SocketError.ConnectionAborted
                                  or SocketError.ConnectionReset
                                  or SocketError.TimedOut
                                  or SocketError.HostUnreachable;
        }

        return false;
    }

    /// <summary>
    /// Führt einen AI-Connection-Aufruf mit bis zu <see cref="MaximumRetries"/>
    /// Wiederholungen von transienten Transportfehlern aus.
    ///
    /// Die Ausnahme wird beim letzten Versuch nach außen gereicht.
    ///
    /// Bei Abbruch während einer Wartezeit wird die <see cref="OperationCanceledException"/> aus
    /// <c>Task.Delay</c> durchgereicht; sie wird nicht als transienter Fehler erneut versucht.
    ///
    /// <paramref name="onRetry"/> meldet wiederholten Versuch und Wartezeit an den Aufrufer.
    /// <paramref name="wait"/> kapselt die Zeiteinteilung, Standard ist <c>Task.Delay</c>.
    /// </summary>
    internal static async Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> send,
                                                  CancellationToken ct,
                                                  Action<int, TimeSpan>? onRetry = null,
                                                  Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        wait ??= Task.Delay;
        int attempt = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                return await send(ct);
            }
            catch (HttpRequestException exception) when (!ct.IsCancellationRequested && attempt < MaximumRetries && IsTransient(exception))
            {
                TimeSpan delay = TimeSpan.FromSeconds(2 * (attempt + 1));
                onRetry?.Invoke(attempt + 1, delay);
                await wait(delay, ct);
                attempt++;
            }
        }
    }
}
