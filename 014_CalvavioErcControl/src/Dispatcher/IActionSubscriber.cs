/*
 * Receives dispatched actions and exposes an Id and a Priority level.
 */
using Calvavio.ErcControl;

namespace Calvavio.ErcControl.Dispatcher
{
    public interface IActionSubscriber
    {
        void HandleAction(DispatchableAction action);
        string Id { get; }
        SubscriberPriority Priority { get; }
    }
}
