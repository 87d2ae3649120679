using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;
using System;
using System.Buffers;

namespace Calvavio.ErcCoreServer.NodeRed
{
    /// <summary>
    /// Message router that publishes ERC states to MQTT for Node-RED
    /// </summary>
    public sealed class MqttMessageRouter : IMqttMessageRouter
    {
        #region --- Members ---
        private readonly MqttService _mqttService;
        #endregion

        #region --- Constructor ---
        /// <summary>
        /// Constructor for injectable message router
        /// </summary>
        public MqttMessageRouter(MqttService mqttService)
        {
            _mqttService = mqttService;
        }
        #endregion

        #region --- Implementation of IMqttMessageRouter ---
        /// <summary>
        /// Unique identifier for this router (from IObserver interface)
        /// </summary>
        public string Id => nameof(MqttMessageRouter);

        /// <summary>
        /// Gets the priority of this subscriber
        /// </summary>
        public SubscriberPriority Priority => default;

        /// <summary>
        /// Publish ERC data state to MQTT
        /// </summary>
        public void Publish(ResourceType resourceType, string objectId, object value)
        {
            _mqttService.Publish($"erc/state/{resourceType.ToString().ToLower()}/{objectId}", new { value }, retainFlag: true);
        }
        #endregion
    }
}
