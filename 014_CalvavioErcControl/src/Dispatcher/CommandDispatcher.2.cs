/*
 * Delivers commands synchronously on the caller's thread to every subscriber registered for the
 * command's ObjectId. Registrations live in a ConcurrentSubscriptionList, and the command's Source
 * and LogContext are set for the duration of the dispatch. Unlike ActionDispatcher there is no
 * queue, thread or priority ordering.
 */
using System;
using System.Linq;
using Calvavio.Logging;
using Serilog;

namespace Calvavio.ErcControl.Dispatcher;

public class CommandDispatcher
{
    private static CommandDispatcher _instance;

    private readonly ConcurrentSubscriptionList<ICommandSubscriber> _subscriptionList = new();

    private CommandDispatcher()
    {
    }

    public static CommandDispatcher Instance => _instance ??= new CommandDispatcher();

    /// <summary>
    /// Only logs. DispatchCommand works whether or not Start or Stop has been called.
    /// </summary>
    public void Start()
    {
        TraceLog.Info("Start CommandDispatcher");
    }

    public void Stop()
    {
        TraceLog.Info("Stop CommandDispatcher");
    }

    public void Subscribe(string commandObjectId, ICommandSubscriber subscriber)
    {
        _subscriptionList.Subscribe(commandObjectId, subscriber);
        Log.Debug("Command dispatcher subscribe. ObjectId: {ObjectId}, SubscriberId: {SubscriberId}, SubscriberCount: {SubscriberCount}", commandObjectId, subscriber.Id, _subscriptionList.SubscriberCount);
    }

    public void Unsubscribe(string commandObjectId, ICommandSubscriber subscriber)
    {
        _subscriptionList.Unsubscribe(commandObjectId, subscriber);
        Log.Debug("Command dispatcher unsubscribe. ObjectId: {ObjectId}, SubscriberId: {SubscriberId}, SubscriberCount: {SubscriberCount}", commandObjectId, subscriber.Id, _subscriptionList.SubscriberCount);
    }

    /// <summary>
    /// True when at least one subscriber is registered for objectId at the moment of the call.
    /// </summary>
    public bool HasSubscribers(string objectId)
    {
        return _subscriptionList.GetSubscribers(objectId).Length > 0;
    }

    /// <summary>
    /// Subscribers are called in subscription order. A throwing subscriber is logged and the rest
    /// still get the command.
    /// </summary>
    public void DispatchCommand(DispatchableCommand command)
    {
        using var eventSourceScope = EventSourceContext.Begin(command.Source, command.LogContext);

        var subscribers = _subscriptionList.GetSubscribers(command.ObjectId);

        Log.Debug("Dispatch {@Command} to {@Subscribers}", command, subscribers.Select(s => s.Id));
        
        foreach (var commandSubscriber in subscribers)
        {
            try
            {
                commandSubscriber.HandleCommand(command);
            }
            catch (Exception ex)
            {
                Log.Error("Exception while dispatching command. Subscriber: {SubscriberId}, Exception: {@Exception}", commandSubscriber.Id, ex);
            }
        }
    }
}
