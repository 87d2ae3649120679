/*
 * Drives ErcControlHost with one device at a time and checks that a state the device reports
 * becomes the value of the mapped data point. A TCP custom service, an MQTT broker and a Modbus
 * TCP server each act as the device on loopback. Each test first waits until the host is
 * connected, then causes a change and polls ErcControlHost.Value until the expected value appears.
 */
using System.Collections.Concurrent;
using System.Net;
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ExternalTcpInterface;
using Calvavio.ExternalTcpInterface.Dtos;
using Calvavio.ExternalTcpInterface.Types;
using MQTTnet;
using MQTTnet.Server;
using CommandType = Calvavio.ErcBasics.Types.CommandType;

namespace Calvavio.Tests.ErcControl;

[Collection("ErcControl")]
public class DeviceStateTests
{
    [Fact]
    public void ATcpServicesInputStateReachesItsDataPoint()
    {
        var port = TestPorts.GetFree();
        var requests = new ConcurrentQueue<DtoRequest>();
        // The listener puts every request it receives into the queue, which lets the test see when
        // the host has connected.
        var listener = ExternalServiceTcpTests.StartService(port, requests);
        try
        {
            using var host = new ErcControlHost();
            host.Load(new ResourceConfiguration
            {
                Devices = [new CfgDevice
                {
                    Id = "Service", Type = DeviceType.CustomService, IpAddress = "127.0.0.1", Port = port,
                    Channels = [new CfgDeviceChannel { Id = 1, ExternalObjectName = "Door", ResourceType = ResourceType.Input }]
                }],
                Inputs = [new CfgInputOutput { Id = "DoorContact", DeviceId = "Service", ChannelId = 1 }],
            });
            // The heartbeat challenge shows the connection is established before any state is
            // pushed.
            ErcControlHost.WaitUntil(() => requests.Any(r => r.RequestType == RequestType.HeartBeatChallenge), "the heartbeat");

            // The response names the channel's ExternalObjectName, Door, with state 1, which
            // reaches DoorContact through channel 1.
            listener.SendMessage(new DtoResponse { ResponseType = ResponseType.StateChange, ObjectInfo = new DtoObjectInfo { ControlName = "Door", ObjectState = "1" } });
            ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("DoorContact"), 1), "the reported input state");
        }
        finally
        {
            // The stop sits in finally so that a timed-out wait does not leave the listener
            // running.
            listener.Stop();
        }
    }

    [Fact]
    public async Task AnMqttInputsStateReachesItsDataPoint()
    {
        var port = TestPorts.GetFree();
        // An in-process MQTTnet broker bound to loopback on a free port.
        using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        using var host = new ErcControlHost();
        host.Load(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Mqtt1", Type = DeviceType.MqttDevice, IpAddress = "127.0.0.1", Port = port,
                Channels = [new CfgDeviceChannel { Id = 1, ResourceType = ResourceType.Input }]
            }],
            Inputs = [new CfgInputOutput { Id = "Button", DeviceId = "Mqtt1", ChannelId = 1 }],
        });
        ErcControlHost.WaitUntil(() => host.Module().ConnectionState == DeviceConnectionState.Connected, "the broker connection");

        // The topic ends in the input's id, Button, and the JSON true must read back as the value
        // 1.
        await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder()
            .WithTopic("erc/channel/state/input/Button").WithPayload("{\"value\":true}").Build()));
        ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Button"), 1), "the reported input state");
        await broker.StopAsync();
    }

    [Fact]
    public void AModbusOutputsActualValueFollowsItsPulseWrites()
    {
        // A Modbus TCP server on a local port that counts the requests it answers in RequestCount.
        using var server = new ModbusTcpServerStandIn();
        using var host = new ErcControlHost();
        host.Load(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                // The channel's GroupName selects the Modbus device Dev with unit id 1, whose
                // profile P maps channel address 1 to coil 5.
                Id = "Gw", Type = DeviceType.ModbusTcpGateway, IpAddress = "127.0.0.1", Port = server.Port,
                ModbusDevices = [new CfgModbusDevice { Name = "Dev", ProfileName = "P", UnitId = 1 }],
                Channels = [new CfgDeviceChannel { Id = 1, Address = 1, GroupName = "Dev", ResourceType = ResourceType.Output }]
            }],
            ModbusProfiles = [new CfgModbusProfile { Name = "P", Channels = [
                new CfgModbusProfileChannel { ChannelAddress = 1, ResourceType = ResourceType.Output, DataArea = ModbusDataArea.Coil, RegisterAddress = 5 }] }],
            Outputs = [new CfgInputOutput { Id = "Valve", DeviceId = "Gw", ChannelId = 1 }],
        });
        // The writes wait for the device's first answered poll.
        ErcControlHost.WaitUntil(() => host.Module().ConnectionState == DeviceConnectionState.Connected && server.RequestCount > 0, "the gateway's first poll");

        // A pulse sets no value itself: the output's value is the one the written coils confirm.
        ErcControlHost.Command("Valve", CommandType.PulseOutput, new() { ["Duration"] = TimeSpan.FromSeconds(1) });
        // The value becomes 1 only once the written coil is confirmed, and returns to 0 after the
        // one second pulse ends.
        ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Valve"), 1), "the confirmed pulse start");
        ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Valve"), 0), "the confirmed pulse end");
    }
}
