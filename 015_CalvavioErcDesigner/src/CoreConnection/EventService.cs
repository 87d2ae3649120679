/*
 * Applies Core data point updates to the Designer's view models and sets their LED brushes, with a
 * timer that animates output pulses. UpdateDataPoint runs on the UI thread, finds the item with
 * the given id in the view model for the resource type, and sets its value and brush. An output
 * with an animatable pulse starts a shared 50 ms DispatcherTimer whose ticks recompute the brush
 * of every pulsing output. The timer stops itself once no pulse is active, and
 * ClearPulseAnimations stops it and resets all outputs to steady brushes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Converters;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.Logging;

namespace Calvavio.ErcDesigner.CoreConnection;

internal class EventService
{
    /// <summary>
    /// These transparent brushes stay in use when the main window lacks a LedOn or LedOff resource,
    /// so the LEDs then draw invisibly.
    /// </summary>
    private readonly SolidColorBrush _ledOnBrush = new(Colors.Transparent);
    private readonly SolidColorBrush _ledOffBrush = new(Colors.Transparent);
    /// <summary>
    /// Created lazily by the first animatable pulse and reused afterwards; null means no pulse has
    /// been animated yet.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _pulseTimer;

    public EventService()
    {
        if (Application.Current.MainWindow.TryFindResource("LedOn") is SolidColorBrush ledOnBrush)
        {
            _ledOnBrush = ledOnBrush;
        }

        if (Application.Current.MainWindow.TryFindResource("LedOff") is SolidColorBrush ledOffBrush)
        {
            _ledOffBrush = ledOffBrush;
        }
    }

    /// <summary>
    /// Must run on the UI thread because it touches the timer and view models; the hub's Closed
    /// handler queues it there.
    /// </summary>
    internal void ClearPulseAnimations()
    {
        _pulseTimer?.Stop();
        foreach (var output in RoomDirector.Instance.OutputViewModel.ItemCollection)
        {
            output.OutputPulse = null;
            // Only a nonzero int counts as on; a null or non-int value shows the off brush.
            output.ColorValue = output.Value is int value && value != 0
                ? _ledOnBrush
                : _ledOffBrush;
        }
    }

    /// <summary>
    /// Runs on each timer tick. For every output with a pulse, it sets the brush from the pulse
    /// level at the current UTC time, drops finished one-shot pulses, and stops the timer when none
    /// are still animating.
    /// </summary>
    private void UpdatePulseAnimations()
    {
        var hasActivePulse = false;
        var now = DateTime.UtcNow;
        foreach (var output in RoomDirector.Instance.OutputViewModel.ItemCollection)
        {
            var pulse = output.OutputPulse;
            if (pulse == null)
            {
                continue;
            }

            // A value that is not an int is treated as level 0 when the preview computes the pulse
            // level.
            var currentLevel = output.Value is int value ? value : 0;
            var level = OutputPulsePreview.GetValue(currentLevel, pulse, now);
            output.ColorValue = level == 0 ? _ledOffBrush : _ledOnBrush;
            // A pulse that cannot animate keeps its brush and its OutputPulse but does not keep
            // the timer running.
            if (!OutputPulsePreview.CanAnimate(pulse))
            {
                continue;
            }

            // A one-shot pulse ends once its high phase has elapsed since StartedUtc. For example,
            // a pulse started at time t with a 500 ms high duration is cleared on the first tick
            // at or after t plus 500 ms, after that tick's brush is set.
            if (!pulse.Repeating && now >= pulse.StartedUtc + pulse.HighDuration)
            {
                output.OutputPulse = null;
                continue;
            }

            hasActivePulse = true;
        }

        // With no active pulse left the timer stops; only another animatable output update
        // restarts it.
        if (!hasActivePulse)
        {
            _pulseTimer?.Stop();
        }
    }

    /// <summary>
    /// One timer serves every output. The direct update paints the new pulse at once instead of
    /// waiting for the first tick.
    /// </summary>
    private void StartPulseAnimations()
    {
        if (_pulseTimer == null)
        {
            _pulseTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            // The Tick handler is attached only in the creation branch, so restarting the timer
            // never adds duplicate handlers.
            _pulseTimer.Tick += (_, _) => UpdatePulseAnimations();
        }
        _pulseTimer.Start();
        UpdatePulseAnimations();
    }

    #region Publish DataPoint

    /// <summary>
    /// The caller blocks until the update has run on the UI thread. Unknown ids and unlisted
    /// resource types are ignored, and nothing happens when there is no WPF application.
    /// </summary>
    internal void UpdateDataPoint(string name, ResourceType resourceType, string value, DataType dataType, DtoOutputPulse? outputPulse = null)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Converted once up front. The cases that need a typed int or Interpreted test this
            // value, while the others convert again themselves.
            object? dataObject = TypeHelper.ToObject(value, dataType);
            switch (resourceType)
            {
                case ResourceType.Device:
                    var device = RoomDirector.Instance.DeviceViewModel.ItemCollection
                        .FirstOrDefault(dv => dv.Id == name);
                    // Device state is parsed from the raw string as a DeviceConnectionState name
                    // or number, not taken from the converted value.
                    if (device != null && System.Enum.TryParse<DeviceConnectionState>(value, out var state))
                    {
                        device.ConnectionState = state;
                    }

                    break;
                case ResourceType.DeviceNode:
                    // The name is split at its first dot. For example, "D1.N2" gives deviceId "D1"
                    // and subDeviceName "N2". A name with no dot, or one starting with a dot, is
                    // ignored.
                    var nameParts = name.IndexOf('.');
                    if (nameParts > 0 && System.Enum.TryParse(value, out DeviceConnectionState connectionState))
                    {
                        var deviceId = name[..nameParts];
                        var subDeviceName = name[(nameParts + 1)..];
                        var parentDevice = RoomDirector.Instance.DeviceViewModel.ItemCollection
                            .FirstOrDefault(dv => dv.Id == deviceId);
                        // Nodes are searched first, by NodeName; the Modbus device list is checked
                        // by Name only when no node matches.
                        var node = parentDevice?.NodeList?.FirstOrDefault(nd => nd.NodeName == subDeviceName);
                        if (node != null)
                        {
                            node.ConnectionState = connectionState;
                        }
                        else
                        {
                            var modbusDevice = parentDevice?.ModbusDeviceList?.FirstOrDefault(item => item.Name == subDeviceName);
                            if (modbusDevice != null)
                                modbusDevice.ConnectionState = connectionState;
                        }
                    }

                    break;
                case ResourceType.Input:
                    var digitalInput = RoomDirector.Instance.InputViewModel.ItemCollection.FirstOrDefault(dv => dv.Id == name);
                    // A non-int value leaves the input unchanged.
                    if (digitalInput != null && dataObject is int input)
                    {
                        digitalInput.Value = input;
                        digitalInput.ColorValue = input == 0 ? _ledOffBrush : _ledOnBrush;
                    }

                    break;
                case ResourceType.TextInput:
                    var textInput = RoomDirector.Instance.TextInputViewModel.ItemCollection.FirstOrDefault(dv => dv.Id == name);
                    if (textInput != null)
                    {
                        textInput.Value = TypeHelper.ToObject(value, dataType);
                    }

                    break;
                case ResourceType.Output:
                    var digitalOutput = RoomDirector.Instance.OutputViewModel.ItemCollection.FirstOrDefault(dv => dv.Id == name);
                    if (digitalOutput != null && dataObject is int output)
                    {
                        // The pulse is replaced on every output update, so an update without one
                        // clears it. The brush first shows the steady level, and the animation may
                        // then override it.
                        digitalOutput.OutputPulse = outputPulse;
                        digitalOutput.Value = output;
                        digitalOutput.ColorValue = output == 0 ? _ledOffBrush : _ledOnBrush;
                        if (OutputPulsePreview.CanAnimate(outputPulse))
                            StartPulseAnimations();
                    }

                    break;
                case ResourceType.Sensor:
                    var sensor = RoomDirector.Instance.SensorViewModel.ItemCollection.FirstOrDefault(dv => dv.Id == name);
                    // Only the raw value is stored, while the brush follows the interpreted Value.
                    if (sensor != null && dataObject is Interpreted sensorValue)
                    {
                        sensor.RawValue = sensorValue.RawValue;
                        sensor.ColorValue = sensorValue.Value == 0 ? _ledOffBrush : _ledOnBrush;
                    }

                    break;
                case ResourceType.Actuator:
                    var controlObject = RoomDirector.Instance.ControlObjectViewModel.ItemCollection.FirstOrDefault(dv => dv.Id == name);
                    // The converted value is unboxed as a double, multiplied by 100 and rounded,
                    // so 0.4 becomes 40. The right side is evaluated only when a matching item
                    // exists.
                    controlObject?.Value = Math.Round((double) TypeHelper.ToObject(value, dataType)! * 100);
                    break;
                case ResourceType.RfidReader:
                    var rfid = RoomDirector.Instance.RfidViewModel.ItemCollection.FirstOrDefault(dv => dv.Id == name);
                    if (rfid != null)
                    {
                        // The raw token maps to its name in RfidTokenList, or to "-" when unknown,
                        // and the raw string is kept as well. The LED is off only when the raw
                        // value itself is "-".
                        string tokenName = RoomDirector.Instance.RfidViewModel.RfidTokenList.FirstOrDefault(t => t.Token == value)?.Name ?? "-";
                        rfid.Value = tokenName;
                        rfid.RawValue = value;
                        rfid.ColorValue = value == "-" ? _ledOffBrush : _ledOnBrush;
                    }

                    break;
                case ResourceType.Light:
                    var light = RoomDirector.Instance.LightViewModel.ItemCollection.FirstOrDefault(dv => dv.Id == name);
                    if (light != null)
                    {
                        light.Value = TypeHelper.ToObject(value, dataType);
                        // Only a System.Drawing.Color value gets a new brush, converted to a WPF
                        // color; any other value leaves the previous brush in place.
                        light.IsColorActualValue = light.Value is System.Drawing.Color;
                        if (light.IsColorActualValue)
                        {
                            System.Drawing.Color color = (System.Drawing.Color) light.Value!;
                            light.ColorValue = new SolidColorBrush(Calvavio.ErcBasicsUi.Converters.ColorConverter.ToMediaColor(color));
                        }
                    }

                    break;
                case ResourceType.SmartObject:
                    var externalObject = RoomDirector.Instance.ExternalObjectViewModel.ItemCollection.FirstOrDefault(dv => dv.Id == name);
                    if (externalObject != null)
                    {
                        externalObject.Value = TypeHelper.ToObject(value, dataType);
                    }

                    break;
                case ResourceType.InternalObject:
                    var internalObject = RoomDirector.Instance.InternalObjectViewModel.ItemCollection.FirstOrDefault(dv => dv.Id == name);
                    if (internalObject != null)
                    {
                        internalObject.Value = TypeHelper.ToObject(value, dataType);
                    }

                    break;
            }
        });
    }

    #endregion
}
