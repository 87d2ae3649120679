/*
 * Contract for receivers of dispatched actions, ordered by Priority.
 */
namespace Calvavio.ErcControl.Dispatcher;

public interface IActionSubscriber
{
    void HandleAction(DispatchableAction action);

    string Id { get; }

    SubscriberPriority Priority { get; }
}

/// <summary>
/// ActionDispatcher casts to int, so High (1) runs before Low (0).
/// </summary>
public enum SubscriberPriority
{
    Low,
    High
}
