/*
 * Receives dispatched commands and, unlike action subscribers, declares no priority.
 */
using Calvavio.ErcControl;

namespace Calvavio.ErcControl.Dispatcher
{
    public interface ICommandSubscriber
    {
        void HandleCommand(DispatchableCommand command);

        string Id { get; }
    }
}
