/*
 * Maps object ids to lists of subscribers, and every access to the map goes through a lock on the
 * dictionary. An empty list's entry is removed, and readers receive array copies.
 */
using System.Collections.Generic;
using System.Linq;

namespace Calvavio.ErcControl.Dispatcher;

public class ConcurrentSubscriptionList<TSubscriber>
{
    private readonly Dictionary<string, List<TSubscriber>> _subscriberDictionary = new();

    /// <summary>
    /// A subscriber already in the list, by default equality, is not added twice.
    /// </summary>
    public void Subscribe(string objectId, TSubscriber subscriber)
    {
        lock (_subscriberDictionary)
        {
            if (!_subscriberDictionary.ContainsKey(objectId))
            {
                _subscriberDictionary.Add(objectId, new List<TSubscriber>());
            }
                
            var subscribers = _subscriberDictionary[objectId];
            
            if (!subscribers.Contains(subscriber))
            {
                subscribers.Add(subscriber);
            }
        }
    }

    /// <summary>
    /// Deleting the entry once its list is empty keeps SubscriberCount at the number of ids that
    /// still have subscribers.
    /// </summary>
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

                if (!subscribers.Any())
                {
                    _subscriberDictionary.Remove(objectType);
                }
            }
        }
    }

    /// <summary>
    /// Returns a copy, so later Subscribe or Unsubscribe calls do not alter an array a caller is
    /// iterating. An unknown id gives an empty array.
    /// </summary>
    public TSubscriber[] GetSubscribers(string objectType)
    {
        lock (_subscriberDictionary)
        {
            if (_subscriberDictionary.ContainsKey(objectType))
            {
                return _subscriberDictionary[objectType].ToArray();
            }

            return [];
        }
    }

    /// <summary>
    /// Counts object ids with at least one subscriber, not subscribers, and is read without the
    /// lock.
    /// </summary>
    public int SubscriberCount => _subscriberDictionary.Count;
}
