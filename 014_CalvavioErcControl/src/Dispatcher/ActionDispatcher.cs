/*
 * Runs one background thread that empties a single FIFO queue holding two kinds of work. Actions
 * go to the subscribers of the action's object id in descending priority, and callbacks submitted
 * through InvokeAsync complete a task with their outcome. Producers on any thread enqueue and
 * signal an auto-reset event, and the worker drains the queue before it waits for the next signal.
 * Start creates the thread. Stop clears the started flag, sets a cancel flag, wakes and joins the
 * worker, then empties the queue. A lifecycle lock stops InvokeAsync from enqueuing once Stop has
 * cleared the started flag.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calvavio.ErcControl.Dispatcher;
public class ActionDispatcher
{
    /// <summary>
    /// Null while stopped, so Start knows that it has to create a new thread.
    /// </summary>
    private Thread _actionThread;
    /// <summary>
    /// The worker loop reads this between items, and Stop sets it before it wakes the worker.
    /// </summary>
    private bool _cancelProcessing;
    private readonly ConcurrentSubscriptionList<IActionSubscriber> _subscriptionList = new ConcurrentSubscriptionList<IActionSubscriber>();
    /// <summary>
    /// Actions and QueuedWork share one FIFO, so a callback runs after every action that was
    /// enqueued before it.
    /// </summary>
    private readonly ConcurrentQueue<object> _actionQueue = new ConcurrentQueue<object>();
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Auto-reset event, so one Set releases one wait. Items added while the worker is busy are not
    /// lost, because the worker drains the whole queue before it waits again.
    /// </summary>
    private readonly AutoResetEvent _itemInQueueResetEvent = new AutoResetEvent(false);
    private bool _started;

    /// <summary>
    /// Runs the callback on the dispatcher thread after all actions queued in front of it. Fire-and-forget
    /// callers do not need to await; a callback that throws faults the returned task. If the logics are
    /// unloaded before the callback reaches the queue front, the task faults with
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    public Task InvokeAsync(Action callback)
    {
        lock (_lifecycleLock)
        {
            if (!_started)
            {
                return Task.FromException(new InvalidOperationException("Logics are no longer loaded."));
            }

            // On the worker thread itself, the callback runs inline instead of being queued, and
            // an exception from it faults the returned task.
            if (Thread.CurrentThread == _actionThread)
            {
                try
                {
                    callback();
                    return Task.CompletedTask;
                }
                catch (Exception e)
                {
                    return Task.FromException(e);
                }
            }

            // RunContinuationsAsynchronously keeps awaiting code from continuing on the worker
            // thread when the worker completes the task.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The enqueue happens inside the lock while started is true, so Stop's later drain
            // either sees this item or the worker has already run it.
            _actionQueue.Enqueue(new QueuedWork(callback, completion));
            _itemInQueueResetEvent.Set();
            return completion.Task;
        }
    }

    private sealed record QueuedWork(Action Callback, TaskCompletionSource Completion);

    public bool Running => _started;

    #region sigleton pattern
    /// <summary>
    /// Created lazily on first access, with no lock around the creation.
    /// </summary>
    private static ActionDispatcher _instance;

    private ActionDispatcher() { }

    /// <summary>
    /// Executes a method in the dispatcher thread.
    /// Dispatcher thread is not the main thread.
    /// </summary>
    public static ActionDispatcher Instance
    {
        get
        {
            // Chrck if the object is instanciated
            if (_instance == null)
            {
                Interlocked.CompareExchange(ref _instance, new ActionDispatcher(), null);
            }

            return _instance;
        }
    }
    #endregion

    #region Public API

    /// <summary>
    /// Start the ActionDispatcher
    /// </summary>
    public void Start()
    {
        // Repeated calls while started do nothing.
        if (!_started)
        {
            TraceLog.Info("Start ActionDispatcher");

            // Create and start thread only if it is not created
            if (_actionThread == null)
            {
                // Reset before the new thread starts, so a loop started after an earlier Stop does
                // not exit at once.
                _cancelProcessing = false;
                _actionThread = new Thread(ProcessQueue);
                _actionThread.Start();
            }

            _started = true;
        }
    }

    /// <summary>
    /// Stop the ActionDispatcher
    /// </summary>
    public void Stop()
    {
        if (_started)
        {
            TraceLog.Info("Stop ActionDispatcher");
            lock (_lifecycleLock)
            {
                // Cleared under the lifecycle lock, so no InvokeAsync call can enqueue new work
                // once this block has ended.
                _started = false;
            }

            // Exit from cicle
            _cancelProcessing = true;
            // Wakes the worker if it is blocked waiting, so it sees the cancel flag and leaves its
            // loop.
            _itemInQueueResetEvent.Set();

            // Wait until the thread end
            _actionThread.Join();
            _actionThread = null;

            // Queued updates and callbacks reference the running logics (live products, DMX values). They must
            // not leak into a later start, where a stale update referencing a disposed product could run. Queued
            // callers observe the unload as a faulted task instead of waiting on a thread that will never run
            // them. (Not opting ActionDispatcher out of unload-stop because that would just keep its worker
            // thread alive with a drained dispatch list.)
            while (_actionQueue.TryDequeue(out var item))
            {
                // Queued actions are dropped without being dispatched; only callbacks receive a
                // faulted task.
                if (item is QueuedWork queued)
                {
                    queued.Completion.TrySetException(new InvalidOperationException("Logics were unloaded before the update was applied."));
                }
            }
        }
    }

    /// <summary>
    /// Allow subscribe to dispatcher to recive actions from specific object.
    /// </summary>
    public void Subscribe(string actionObjectId, IActionSubscriber subscriber)
    {
        _subscriptionList.Subscribe(actionObjectId, subscriber);

        Log.Debug("Action dispatcher subscribe. ObjectId: {ObjectId}, SubscriberId: {SubscriberId}, SubscriberCount: {SubscriberCount}",
            actionObjectId, subscriber.Id, _subscriptionList.SubscriberCount);
    }

    /// <summary>
    /// Removes all references to a subscriber.
    /// </summary>
    public void Unsubscribe(string actionObjectId, IActionSubscriber subscriber)
    {
        _subscriptionList.Unsubscribe(actionObjectId, subscriber);

        Log.Debug("Action dispatcher unsubscribe. ObjectId: {ObjectId}, SubscriberId: {SubscriberId}, SubscriberCount: {SubscriberCount}",
            actionObjectId, subscriber.Id, _subscriptionList.SubscriberCount);
    }

    /// <summary>
    /// Enqueue action, if a subscriber has subscribed to the action object
    /// the action will be dispatched to that subscriber.
    /// </summary>
    public void EnqueueAction(DispatchableAction action)
    {
        try
        {
            // A null ObjectId is rejected before queuing. The exception is caught below and only
            // logged, so the caller never sees it.
            if (action.ObjectId == null)
            {
                throw new Exception("Error, ObjectId cannot be null.");
            }

            // Enqueued only while started, under the lifecycle lock, so Stop's drain sees every
            // queued action.
            lock (_lifecycleLock)
            {
                if (!_started)
                {
                    return;
                }

                _actionQueue.Enqueue(action);

                _itemInQueueResetEvent.Set();
            }
        }
        catch (Exception e)
        {
            TraceLog.Error($"Exception during Enqueue action: Action ObjectId = {action.ObjectId}, Exception: {e}");
        }
    }
    #endregion

    /// <summary>
    /// Dispatch Action to the subscribers
    /// </summary>
    private void DispatchAction(DispatchableAction action)
    {
        // Re-establish the request context across the queue: the hop between HandleAction and here is async, so
        // the ambient scope (and its source/subject logging metadata) would otherwise be lost for operator actions.
        using var eventSourceScope = EventSourceContext.Begin(action.Source, action.LogContext);

        // Get priority sorted List of Subscribers
        var subscribers = _subscriptionList.GetSubscribers(action.ObjectId).OrderByDescending(x => (int)x.Priority).ToArray();

        //Log dispatched action and subscribers
        if (action.ActionType != ActionType.ChangeIndication)
        {
            Log.Debug("Dispatch {@Action} to {@Subscribers}", action, subscribers.Select(s => s.Id));
        }
 
        // The subscribers were sorted above by descending Priority value, so higher priorities
        // handle the action first. The array is a snapshot, so subscribing or unsubscribing during
        // delivery does not change this round.
        foreach (var subscriber in subscribers)
        {
            // A failing subscriber is logged, and delivery goes on to the others.
            try
            {
                subscriber.HandleAction(action);
            }
            catch (Exception e)
            {
                Log.Error("Exception while dispatching action. Subscriber: {SubscriberId}, Exception: {@Exception}",
                    subscriber.Id, e);
            }
        }
    }

    /// <summary>
    /// Process Queued items
    /// </summary>
    private void ProcessQueue()
    {
        while (!_cancelProcessing)
        {
            // Empty queue
            while (!_cancelProcessing && _actionQueue.TryDequeue(out object item))
            {
                // Cancellation is checked before each dequeue, so Stop takes effect after the
                // current item and leaves the remaining items to the drain in Stop.
                if (item is DispatchableAction action)
                {
                    DispatchAction(action);
                    continue;
                }

                if (item is QueuedWork work)
                {
                    // An exception from a callback faults its task instead of ending the worker
                    // thread.
                    try
                    {
                        work.Callback();
                        work.Completion.TrySetResult();
                    }
                    catch (Exception e)
                    {
                        work.Completion.TrySetException(e);
                    }
                }
            }
            // Wait until item available on queue
            _itemInQueueResetEvent.WaitOne();
        }
    }
}
