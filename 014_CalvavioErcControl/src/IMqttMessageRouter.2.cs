/*
 * A router that publishes values by resource type and object id, with an Id and SubscriberPriority
 * like an action subscriber.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;

namespace Calvavio.ErcControl;

public interface IMqttMessageRouter
{
    string Id { get; }

    SubscriberPriority Priority { get; }

    void Publish(ResourceType resourceType, string objectId, object value);
}
