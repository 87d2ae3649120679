/*
 * Contract for receivers of dispatched commands, identified by Id.
 */
namespace Calvavio.ErcControl.Dispatcher;

public interface ICommandSubscriber
{
    void HandleCommand(DispatchableCommand command);

    string Id { get; }
}
