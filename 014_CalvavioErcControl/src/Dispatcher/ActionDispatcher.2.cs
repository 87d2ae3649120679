/*
 * Runs subscriber actions and queued callbacks one at a time on a single background thread.
 * EnqueueAction and InvokeAsync both feed one FIFO queue and signal an AutoResetEvent, and
 * ProcessQueue drains that queue. Each DispatchableAction goes to the subscribers of its ObjectId,
 * higher priority first. Each InvokeAsync callback completes the task handed to its caller. Start
 * must run before InvokeAsync accepts work, and Stop ends the thread, fails any callbacks still
 * queued and drops any queued actions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;
using Serilog;

namespace Calvavio.ErcControl.Dispatcher;

public class ActionDispatcher
{
    /// <summary>
    /// Subscribe and Unsubscribe write this from any thread, while DispatchAction reads it on the
    /// processing thread.
    /// </summary>
    private readonly ConcurrentSubscriptionList<IActionSubscriber> _subscriptionList = new();
    /// <summary>
    /// Actions and QueuedWork share one FIFO, so a callback runs only after every action enqueued
    /// before it has been dispatched.
    /// </summary>
    private readonly ConcurrentQueue<object> _actionQueue = new();
    /// <summary>
    /// Guards _started in InvokeAsync and Stop, so once Stop clears the flag no further callback
    /// can be enqueued and then left unfailed by the drain.
    /// </summary>
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Set by every enqueue and by Stop, and waited on by ProcessQueue only once the queue is
    /// empty.
    /// </summary>
    private readonly AutoResetEvent _itemInQueueResetEvent = new(false);
    private Thread _actionThread;
    private bool _cancelProcessing;
    private bool _started;

    /// <summary>
    /// Pairs a callback with the task that InvokeAsync returned, so the processing thread can
    /// complete that task with the callback's outcome.
    /// </summary>
    private sealed record QueuedWork(Action Callback, TaskCompletionSource Completion);

    private static ActionDispatcher _instance;

    private ActionDispatcher()
    {
    }

    /// <summary>
    /// Creates the single instance lazily on first access.
    /// </summary>
    public static ActionDispatcher Instance => _instance ??= new ActionDispatcher();

    /// <summary>
    /// Returns an already faulted task when not started, so callers see failure through the task
    /// rather than an exception.
    /// </summary>
    public Task InvokeAsync(Action callback)
    {
        lock (_lifecycleLock)
        {
            if (!_started)
            {
                return Task.FromException(new InvalidOperationException("Logics are no longer loaded."));
            }

            // On the processing thread itself, for example inside a HandleAction, the callback
            // runs inline. Queuing it would place it behind the current item, and any wait on the
            // task would block the only thread able to run it.
            if (ReferenceEquals(Thread.CurrentThread, _actionThread))
            {
                try
                {
                    callback();
                    return Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    return Task.FromException(ex);
                }
            }

            // RunContinuationsAsynchronously keeps awaiting code from running on the processing
            // thread inside TrySetResult and delaying the queue.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _actionQueue.Enqueue(new QueuedWork(callback, completion));
            _itemInQueueResetEvent.Set();
            return completion.Task;
        }
    }

    public bool Running => _started;

    /// <summary>
    /// Creates a thread only when none exists. Stop resets the field to null, so Start after Stop
    /// always gets a fresh thread, and a second Start returns early.
    /// </summary>
    public void Start()
    {
        if (_started)
        {
            return;
        }

        TraceLog.Info("Start ActionDispatcher");

        // Start queue processor thread
        if (_actionThread == null)
        {
            _cancelProcessing = false;
            _actionThread = new Thread(ProcessQueue);
            _actionThread.Start();
        }
        
        _started = true;
    }

    public void Stop()
    {
        if (!_started)
        {
            return;
        }

        TraceLog.Info("Stop ActionDispatcher");
        lock (_lifecycleLock)
        {
            _started = false;
        }

        // Stop thread
        _cancelProcessing = true;
        // Wakes the thread if it is blocked in WaitOne so it sees _cancelProcessing and exits.
        // Join then waits for the item being handled to finish.
        _itemInQueueResetEvent.Set();
        _actionThread.Join();
        _actionThread = null;
        // Items left once the thread has exited: each callback's task faults, and each
        // DispatchableAction is discarded without being dispatched.
        while (_actionQueue.TryDequeue(out var item))
        {
            if (item is QueuedWork queuedWork)
            {
                queuedWork.Completion.TrySetException(
                    new InvalidOperationException("Logics were unloaded before the update was applied."));
            }
        }
    }

    public void Subscribe(string actionObjectId, IActionSubscriber subscriber)
    {
        _subscriptionList.Subscribe(actionObjectId, subscriber);
        Log.Debug("Action dispatcher subscribe. ObjectId: {ObjectId}, SubscriberId: {SubscriberId}, SubscriberCount: {SubscriberCount}", actionObjectId, subscriber.Id, _subscriptionList.SubscriberCount);
    }

    public void Unsubscribe(string actionObjectId, IActionSubscriber subscriber)
    {
        _subscriptionList.Unsubscribe(actionObjectId, subscriber);
        Log.Debug("Action dispatcher unsubscribe. ObjectId: {ObjectId}, SubscriberId: {SubscriberId}, SubscriberCount: {SubscriberCount}", actionObjectId, subscriber.Id, _subscriptionList.SubscriberCount);
    }

    /// <summary>
    /// Does not check _started, so an action enqueued while stopped stays queued until Start
    /// creates a thread. A null ObjectId is only logged, never thrown to the caller.
    /// </summary>
    public void EnqueueAction(DispatchableAction action)
    {
        try
        {
            if (action.ObjectId == null)
            {
                throw new Exception("Error, ObjectId cannot be null.");
            }

            // Queue action for processing in processor thread
            _actionQueue.Enqueue(action);
            _itemInQueueResetEvent.Set();
        }
        catch (Exception ex)
        {
            TraceLog.Error($"Exception during Enqueue action: Action ObjectId = {action.ObjectId}, Exception: {ex}");
        }
    }

    /// <summary>
    /// The scope sets the action's Source and LogContext for subscriber code and restores the
    /// previous values when the method returns.
    /// </summary>
    private void DispatchAction(DispatchableAction action)
    {
        using var eventSourceScope = EventSourceContext.Begin(action.Source, action.LogContext);

        // Send action to subscribers, higher priority will be processed first
        var subscribers = _subscriptionList
            .GetSubscribers(action.ObjectId)
            .OrderByDescending(x => (int)x.Priority)
            .ToArray();

        if (action.ActionType != ActionType.DeviceActionValue)
        {
            Log.Debug("Dispatch {@Action} to {@Subscribers}", action, subscribers.Select(s => s.Id));
        }

        // A throwing subscriber is logged and the remaining subscribers still receive the action.
        // OrderByDescending is stable, so equal priorities keep subscription order.
        foreach (var actionSubscriber in subscribers)
        {
            try
            {
                actionSubscriber.HandleAction(action);
            }
            catch (Exception ex)
            {
                Log.Error("Exception while dispatching action. Subscriber: {SubscriberId}, Exception: {@Exception}", actionSubscriber.Id, ex);
            }
        }
    }

    /// <summary>
    /// Drains the queue before blocking, so several Set calls that merge into one signal lose no
    /// item. The cancel flag is checked between items, and anything behind the current item is left
    /// for Stop.
    /// </summary>
    private void ProcessQueue()
    {
        while (!_cancelProcessing)
        {
            if (_actionQueue.TryDequeue(out var item))
            {
                if (item is DispatchableAction action)
                {
                    // Dispatch all queued actions
                    DispatchAction(action);
                    continue;
                }

                if (item is QueuedWork queuedWork)
                {
                    try
                    {
                        queuedWork.Callback();
                        queuedWork.Completion.TrySetResult();
                    }
                    catch (Exception ex)
                    {
                        queuedWork.Completion.TrySetException(ex);
                    }
                }

                continue;
            }

            // Wait until queue is gone trough
            _itemInQueueResetEvent.WaitOne();
        }
    }
}
