/*
 * Delivers commands synchronously, on the caller's thread, to every subscriber of the command's
 * object id. Each object id can have an optional named hold that withholds commands while it is
 * active. A hold is a lock object with a flag. DispatchCommand checks the flag under that lock,
 * and SetOutputHold changes the flag and may send a carried command under the same lock, so the
 * two never interleave. Object ids without a registered hold take no lock. Start and Stop only
 * write to the log.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;
using Serilog;
namespace Calvavio.ErcControl.Dispatcher;

public class CommandDispatcher
{
    #region sigleton pattern
    /// <summary>
    /// Created lazily on first access, with no lock around the creation.
    /// </summary>
    private static CommandDispatcher _instance;

    private CommandDispatcher()
    {
    }

    /// <summary>
    /// The single dispatcher instance
    /// </summary>
    public static CommandDispatcher Instance
    {
        get
        {
            // Chrck if the object is instanciated
            if (_instance == null)
            {
                System.Threading.Interlocked.CompareExchange(ref _instance, new CommandDispatcher(), null);
            }
            return _instance;
        }
    }

    #endregion sigleton pattern

    private readonly ConcurrentSubscriptionList<ICommandSubscriber> _subscriptionList =
        new ConcurrentSubscriptionList<ICommandSubscriber>();

    /// <summary>
    /// A reference type, so one instance serves as the lock and its flag is shared by every caller
    /// that uses the same id.
    /// </summary>
    private sealed class OutputHold
    {
        public bool Active;
    }

    /// <summary>
    /// Keyed by object id and matched against command.ObjectId. RegisterOutputHold uses TryAdd, so
    /// registering an id twice keeps the existing hold and its state. After UnregisterOutputHold,
    /// commands for that id skip the lock and go straight to Dispatch.
    /// </summary>
    private readonly ConcurrentDictionary<string, OutputHold> _outputHolds = new();

    public void Start()
    {
        TraceLog.Info("Start CommandDispatcher");
    }

    public void Stop()
    {
        TraceLog.Info("Stop CommandDispatcher");
    }

    /// <summary>
    /// Allow subscribe to dispatcher to recive commands from specific object.
    /// </summary>
    public void Subscribe(string commandObjectId, ICommandSubscriber subscriber)
    {
        _subscriptionList.Subscribe(commandObjectId, subscriber);

        Log.Debug("Command dispatcher subscribe. ObjectId: {ObjectId}, SubscriberId: {SubscriberId}, SubscriberCount: {SubscriberCount}",
            commandObjectId, subscriber.Id, _subscriptionList.SubscriberCount);
    }

    /// <summary>
    /// Removes all references to a subscriber.
    /// </summary>
    public void Unsubscribe(string commandObjectId, ICommandSubscriber subscriber)
    {
        _subscriptionList.Unsubscribe(commandObjectId, subscriber);

        Log.Debug("Command dispatcher unsubscribe. ObjectId: {ObjectId}, SubscriberId: {SubscriberId}, SubscriberCount: {SubscriberCount}",
            commandObjectId, subscriber.Id, _subscriptionList.SubscriberCount);
    }

    /// <summary>
    /// Returns whether any output is subscribed to the object. Lets producers skip Dispatchable allocations when an
    /// object has no output bound.
    /// </summary>
    public bool HasSubscribers(string objectId) => _subscriptionList.GetSubscribers(objectId).Length != 0;

    /// <summary>
    /// Registers a named output hold. Holds have no effect until a command with the matching hold id is
    /// applied through the automation layer, so registration can be permanent.
    /// </summary>
    public void RegisterOutputHold(string id) => _outputHolds.TryAdd(id, new OutputHold());

    /// <summary>
    /// Removes a named output hold and with it any command withheld under that hold id.
    /// </summary>
    public void UnregisterOutputHold(string id) => _outputHolds.TryRemove(id, out _);

    /// <summary>
    /// Changes a named hold's state under its lock. Enabling withholds later commands, disabling releases the
    /// carried command (if any). State changes and releases are serialised by the same lock, so a stale release
    /// can never overwrite a newer hold state.
    /// </summary>
    public void SetOutputHold(string id, bool active, DispatchableCommand command = null)
    {
        // The indexer throws KeyNotFoundException for an id that was never registered.
        var hold = _outputHolds[id];
        lock (hold)
        {
            // The carried command goes through Dispatch directly, without a flag check, so it is
            // delivered even when this call enables the hold.
            hold.Active = active;
            if (command is not null)
            {
                Dispatch(command);
            }
        }
    }

    /// <summary>
    /// Dispatch command to the subscribers. A named hold (designer output hold) withholds the command while
    /// engaged, so a group command leaves individually coordinated outputs untouched.
    /// </summary>
    public void DispatchCommand(DispatchableCommand command)
    {
        // No lock for unnamed commands (the designed hot path); named holds are controlled by designs, which
        // are loaded and unloaded in lockstep with the producing logic, so they never race.
        if (_outputHolds.TryGetValue(command.ObjectId, out var hold))
        {
            lock (hold)
            {
                // While the hold is active, the command is dropped, not stored; only a command
                // that is passed to SetOutputHold is sent later.
                if (!hold.Active)
                {
                    Dispatch(command);
                }
            }
            return;
        }

        Dispatch(command);
    }

    private void Dispatch(DispatchableCommand command)
    {
        // Re-establish the request context across the subscriber boundary, so device output events are tagged
        // with the configuration element that produced the command instead of the request-cycle sender.
        using var eventSourceScope = EventSourceContext.Begin(command.Source, command.LogContext);

        // A snapshot delivered in subscription order; unlike actions, commands are not sorted by
        // priority.
        var subscribers = _subscriptionList.GetSubscribers(command.ObjectId);

        Log.Debug("Dispatch {@Command} to {@Subscribers}", command, subscribers.Select(s => s.Id));

        foreach (var subscriber in subscribers)
        {
            // A failing subscriber is logged, and delivery goes on to the others.
            try
            {
                subscriber.HandleCommand(command);
            }
            catch (Exception e)
            {
                Log.Error("Exception while dispatching command. Subscriber: {SubscriberId}, Exception: {@Exception}",
                    subscriber.Id, e);
            }
        }
    }
}
