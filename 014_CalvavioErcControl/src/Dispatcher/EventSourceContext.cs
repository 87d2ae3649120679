/*
 * Keeps the current source and subject in AsyncLocal slots. Begin puts in new values and returns a
 * scope whose Dispose restores the previous pair, so nested scopes unwind correctly when they are
 * disposed in reverse order.
 */
using System;
using System.Threading;

namespace Calvavio.ErcControl.Dispatcher;

/// <summary>
/// Ambient source identity and subject for the dispatcher's logging metadata. The request cycle begins a scope
/// whenever it invokes module logic, so commands, actions and change-indication events can be attributed to the
/// configuration element that produced them. Relies on <see cref="AsyncLocal{T}"/> (seeded by the thread pool, so
/// queued work handoffs preserve it) and on async continuations that share its storage context flowing toward the
/// scope owner; synchronous device I/O nested inside a logic handler therefore inherits the producer. The dispatch
/// threads re-establish the scope across their async queue boundaries (see
/// <see cref="DispatchableAction.Source"/>).
/// </summary>
public static class EventSourceContext
{
    private static readonly AsyncLocal<string> Source = new AsyncLocal<string>();
    private static readonly AsyncLocal<string> Subject = new AsyncLocal<string>();

    public static string Current => Source.Value;
    public static string CurrentSubject => Subject.Value;

    public static IDisposable Begin(string source, string subject = null)
    {
        var previousSource = Source.Value;
        var previousSubject = Subject.Value;
        Source.Value = source;
        // The subject is always replaced, so a scope begun without one clears any outer subject
        // until it is disposed.
        Subject.Value = subject;
        return new Scope(previousSource, previousSubject);
    }

    private sealed class Scope(string previous, string previousSubject) : IDisposable
    {
        public void Dispose()
        {
            // Restores the values saved in Begin, not null, so the outer scope's source and
            // subject come back when an inner scope ends.
            Source.Value = previous;
            Subject.Value = previousSubject;
        }
    }
}
