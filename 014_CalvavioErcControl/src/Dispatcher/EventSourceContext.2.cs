/*
 * Holds an ambient source and subject in AsyncLocal storage. Values therefore follow the current
 * async flow, and Dispatchable picks them up as defaults.
 */
using System;
using System.Threading;

namespace Calvavio.ErcControl.Dispatcher;

public static class EventSourceContext
{
    public static string Current => Source.Value;

    public static string CurrentSubject => Subject.Value;

    /// <summary>
    /// Saves the current pair, installs the new one and returns a Scope whose Dispose restores the
    /// saved pair. Nested scopes must be disposed in reverse order to unwind correctly.
    /// </summary>
    public static IDisposable Begin(string source, string subject = null)
    {
        var previous = Source.Value;
        var previousSubject = Subject.Value;

        Source.Value = source;
        Subject.Value = subject;

        return new Scope(previous, previousSubject);
    }

    private sealed class Scope : IDisposable
    {
        private readonly string _previous;
        private readonly string _previousSubject;

        public Scope(string previous, string previousSubject)
        {
            _previous = previous;
            _previousSubject = previousSubject;
        }

        public void Dispose()
        {
            Source.Value = _previous;
            Subject.Value = _previousSubject;
        }
    }

    private static readonly AsyncLocal<string> Source = new();
    private static readonly AsyncLocal<string> Subject = new();
}
