/*
 * Carries a dispatcher-style Id and Priority and publishes an object's value keyed by resource
 * type and object id.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;

namespace Calvavio.ErcControl
{
    public interface IMqttMessageRouter
    {
        string Id { get; }
        SubscriberPriority Priority { get; }

        void Publish(ResourceType resourceType, string objectId, object value);
    }
}
