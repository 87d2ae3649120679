/*
 * Runs an in-process MQTTnet broker on a free loopback port. It checks that an MQTT device
 * publishes an output command and takes a state reported back on a state topic. Every publish
 * passing the broker is recorded as a topic and payload pair for the assertions.
 */
using System.Collections.Concurrent;
using System.Net;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcPrimitives.Types;
using MQTTnet;
using MQTTnet.Server;

namespace Calvavio.Tests.ErcControl;

[Collection("ErcControl")]
public class MqttDeviceTests
{
    [Fact]
    public async Task MqttDeviceCommandsAnOutputAndTakesItsReportedStateThroughTheBroker()
    {
        var port = TestPorts.GetFree();
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        var published = new ConcurrentQueue<(string Topic, string Payload)>();
        // The interceptor sees each message published through the broker, including those from the
        // device under test.
        broker.InterceptingPublishAsync += e =>
        {
            published.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        await broker.StartAsync();
        using var host = new ErcControlHost();
        host.Load(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Mqtt1", Type = DeviceType.MqttDevice, IpAddress = "127.0.0.1", Port = port,
                Channels = [new CfgDeviceChannel { Id = 1, ResourceType = ResourceType.Output }]
            }],
            Outputs = [new CfgInputOutput { Id = "Valve", DeviceId = "Mqtt1", ChannelId = 1 }],
        });
        ErcControlHost.WaitUntil(() => host.Module().ConnectionState == DeviceConnectionState.Connected, "the broker connection");

        ErcControlHost.Command("Valve", CommandType.SetHigh);
        // The topic carries the output's Id "Valve", not the device Id "Mqtt1", and the payload is
        // the JSON value 1.
        ErcControlHost.WaitUntil(() => published.Contains(("erc/channel/cmd/output/Valve/setValue", "{\"value\":1}")), "the output command");
        ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Valve"), 1), "the output value");

        // The broker injects the message itself, so no second client is needed. The payload's
        // false must map to output value 0.
        await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder()
            .WithTopic("erc/channel/state/output/Valve").WithPayload("{\"value\":false}").Build()));
        ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Valve"), 0), "the reported output state");
        await broker.StopAsync();
    }
}
