/*
 * Maps object ids to lists of subscribers, and guards every change and lookup with a lock on the
 * dictionary. Subscribing the same subscriber twice is ignored, and a list that becomes empty is
 * removed on unsubscribe. Lookups return a copied array, so callers can iterate while other
 * threads subscribe or unsubscribe.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Calvavio.ErcControl.Dispatcher;


public class ConcurrentSubscriptionList<TSubscriber>
{
    private readonly Dictionary<string, List<TSubscriber>> _subscriberDictionary = new Dictionary<string, List<TSubscriber>>();

    public void Subscribe(string objectId, TSubscriber subscriber)
    {
        lock (_subscriberDictionary)
        {
            if (!_subscriberDictionary.ContainsKey(objectId))
            {
                _subscriberDictionary.Add(objectId, new List<TSubscriber>());
            }

            var subscribers = _subscriberDictionary[objectId];

            // Contains uses the subscriber's equality, so an equal subscriber is not added a
            // second time.
            if (!subscribers.Contains(subscriber))
            {
                subscribers.Add(subscriber);
            }
        }
    }

    public void Unsubscribe(string objectType, TSubscriber subscriber)
    {
        lock (_subscriberDictionary)
        {
            if (_subscriberDictionary.ContainsKey(objectType))
            {
                var subscribers = _subscriberDictionary[objectType];

                if (subscribers.Contains(subscriber))
                {
                    subscribers.Remove(subscriber);
                }

                // Remove entry if empty
                if (!subscribers.Any())
                {
                    // Removing empty entries keeps SubscriberCount equal to the number of ids that
                    // still have subscribers.
                    _subscriberDictionary.Remove(objectType);
                }
            }
        }
    }

    public TSubscriber[] GetSubscribers(string objectType)
    {
        lock (_subscriberDictionary)
        {
            if (_subscriberDictionary.ContainsKey(objectType))
            {
                return _subscriberDictionary[objectType].ToArray();
            }
        }

        // An unknown id gives an empty array, never null.
        return Array.Empty<TSubscriber>();
    }

    /// <summary>
    /// The number of object ids that have at least one subscriber
    /// </summary>
    public int SubscriberCount => _subscriberDictionary.Count;
}
