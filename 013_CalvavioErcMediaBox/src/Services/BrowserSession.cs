namespace Calvavio.ErcMediaBox.Services;

/// <summary>Serializes browser starts and stops and tracks the open url.</summary>
public sealed class BrowserSession
{
    private readonly object _sync = new();
    private string? _url;

    /// <summary>
    /// Starts the browser for a url, restarting it unless the same url is already running and no replacement is
    /// requested.
    /// </summary>
    public void Open(string url, Func<bool> running, Action stop, Action start, bool replace = false)
    {
        lock (_sync)
        {
            if (!replace && _url == url && running()) return;
            stop();
            _url = null;
            start();
            _url = url;
        }
    }

    /// <summary>Stops the browser and forgets its url.</summary>
    public void Close(Action stop)
    {
        lock (_sync)
        {
            stop();
            _url = null;
        }
    }
}
